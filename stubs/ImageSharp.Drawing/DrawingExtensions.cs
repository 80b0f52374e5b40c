// Stands in for SixLabors.ImageSharp.Drawing's Fill and DrawText, which are not served here: Fill
// paints every pixel, DrawText lays the text out with SixLabors.Fonts and fills its glyphs in.
using System.Numerics;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing;

public static class DrawingExtensions
{
    public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color)
    {
        var paint = color.ToPixel<RgbaVector>().ToVector4();
        return source.ProcessPixelRowsAsVector4(row => row.Fill(paint));
    }

    public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions textOptions, string text, Color color)
    {
        var outlines = new GlyphOutlines();
        SixLabors.Fonts.TextRenderer.RenderTextTo(outlines, text, textOptions);

        var size = source.GetCurrentSize();
        float[] coverage = outlines.Coverage(size.Width, size.Height);
        var ink = color.ToPixel<RgbaVector>().ToVector4();

        return source.ProcessPixelRowsAsVector4((row, start) =>
        {
            for (int x = 0; x < row.Length; x++)
            {
                float covered = coverage[(start.Y * size.Width) + start.X + x];
                if (covered > 0)
                {
                    row[x] = Vector4.Lerp(row[x], ink, Math.Min(covered, 1));
                }
            }
        });
    }
}
