// Part of the stand-in for SixLabors.ImageSharp.Drawing: collects the glyph outlines SixLabors.Fonts
// renders as straight edges, and gives how much of each pixel they cover (non-zero winding).
using System.Numerics;
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

internal sealed class GlyphOutlines : IGlyphRenderer
{
    private const int CurveSteps = 8;
    /// <summary>
    /// Anti-aliasing here always uses four sample rows per pixel and ignores GraphicsOptions, whose
    /// Antialias setting the real library honours.
    /// </summary>
    private const int SamplesPerPixel = 4;

    private readonly List<(Vector2 From, Vector2 To)> _edges = new();
    private Vector2 _figureStart;
    private Vector2 _current;

    public void BeginText(in FontRectangle bounds)
    {
    }

    public void EndText()
    {
    }

    public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

    public void EndGlyph()
    {
    }

    public void BeginFigure()
    {
    }

    public void MoveTo(Vector2 point) => _figureStart = _current = point;

    public void LineTo(Vector2 point)
    {
        _edges.Add((_current, point));
        _current = point;
    }

    public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
    {
        var from = _current;
        for (int i = 1; i <= CurveSteps; i++)
        {
            float t = (float)i / CurveSteps, u = 1 - t;
            LineTo((u * u * from) + (2 * u * t * secondControlPoint) + (t * t * point));
        }
    }

    public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
    {
        var from = _current;
        for (int i = 1; i <= CurveSteps; i++)
        {
            float t = (float)i / CurveSteps, u = 1 - t;
            LineTo((u * u * u * from) + (3 * u * u * t * secondControlPoint) + (3 * u * t * t * thirdControlPoint) + (t * t * t * point));
        }
    }

    public void EndFigure()
    {
        if (_current != _figureStart)
        {
            LineTo(_figureStart);
        }
    }

    /// <summary>
    /// No decorations are requested, so underline, overline and strikeout set in the text options
    /// are never drawn, unlike the real DrawText, which draws them.
    /// </summary>
    public TextDecorations EnabledDecorations() => TextDecorations.None;

    public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
    {
    }

    /// <summary>Coverage from 0 to 1 of each pixel, row by row, sampled on four lines per pixel row.</summary>
    public float[] Coverage(int width, int height)
    {
        var coverage = new float[width * height];
        var crossings = new List<(float X, int Winding)>();

        for (int y = 0; y < height; y++)
        {
            for (int sample = 0; sample < SamplesPerPixel; sample++)
            {
                float scanY = y + ((sample + 0.5f) / SamplesPerPixel);
                crossings.Clear();
                foreach (var (from, to) in _edges)
                {
                    if ((from.Y <= scanY) != (to.Y <= scanY))
                    {
                        float x = from.X + ((scanY - from.Y) / (to.Y - from.Y) * (to.X - from.X));
                        crossings.Add((x, to.Y > from.Y ? 1 : -1));
                    }
                }

                crossings.Sort((a, b) => a.X.CompareTo(b.X));
                int winding = 0;
                for (int i = 0; i < crossings.Count - 1; i++)
                {
                    winding += crossings[i].Winding;
                    if (winding != 0)
                    {
                        AddSpan(coverage, y * width, width, crossings[i].X, crossings[i + 1].X);
                    }
                }
            }
        }

        return coverage;
    }

    private static void AddSpan(float[] coverage, int rowStart, int width, float from, float to)
    {
        from = Math.Clamp(from, 0, width);
        to = Math.Clamp(to, 0, width);
        for (int x = (int)from; x < width && x < to; x++)
        {
            coverage[rowStart + x] += (Math.Min(to, x + 1) - Math.Max(from, x)) / SamplesPerPixel;
        }
    }
}
