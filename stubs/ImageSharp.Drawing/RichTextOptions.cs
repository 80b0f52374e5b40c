// Stands in for SixLabors.ImageSharp.Drawing's RichTextOptions, which is not served here: the text
// options DrawText takes, with the alignment, origin, wrapping and DPI of SixLabors.Fonts' TextOptions.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

public class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font)
        : base(font)
    {
    }
}
