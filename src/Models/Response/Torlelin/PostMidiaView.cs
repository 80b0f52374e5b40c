using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin;

/// <summary>
/// A media file of a post, the post counterpart of ProductMidiaView.
/// </summary>
public class PostMidiaView
{
    [Key]
    public long IdMidia { get; set; }

    public long IdPost { get; set; }

    [StringLength(200)]
    public string Arquivo { get; set; } = null!;

    [StringLength(200)]
    public string? Url_video { get; set; }
}
