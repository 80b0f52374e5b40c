/*
 * Summarizes a post listed next to another post, with text, image, SEO and byline fields and
 * per-field length limits. Three read-only properties derive YouTube data from UrlVideo: a video
 * id cut from the URL, and two thumbnail URLs built from that id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class PostRelatedView
{
    [Key]
    public long IdPost { get; set; }

    public long IdTipoPost { get; set; }

    public long IdLoja { get; set; }

    [StringLength(200)]
    public string Titulo { get; set; } = null!;

    [StringLength(8000)]
    public string Texto { get; set; }

    [Display(Name = "Imagem Principal")]
    public string? ImagemPrincipal { get; set; }

    [Display(Name = "Crédito da Imagem Principal")]
    [StringLength(100)]
    public string? CreditoImagemPrincipal { get; set; }

    [StringLength(600)]
    public string? Tags { get; set; }

    public DateTime DataPublicacao { get; set; }

    [StringLength(200)]
    public string? TituloSeo { get; set; }

    [StringLength(300)]
    public string? DescricaoSeo { get; set; }

    [StringLength(600)]
    public string? TagsSeo { get; set; }

    [StringLength(500)]
    public string? UrlSeo { get; set; }

    [StringLength(200)]
    public string? Autor { get; set; }

    [StringLength(500)]
    public string? LinhaFina { get; set; }

    [StringLength(100)]
    public string? Chapeu { get; set; }

    [StringLength(150)]
    public string? TituloHome { get; set; }

    [StringLength(300)]
    public string? UrlVideo { get; set; }

    public string? YouTubeId
    {
        get
        {
            // Matches only a non-empty URL that contains "youtube.com", checked case-sensitively,
            // and has "v=" in any case after its first character.
            if (!string.IsNullOrEmpty(UrlVideo)
                && UrlVideo.IndexOf("youtube.com") > -1
                && UrlVideo.ToLower().IndexOf("v=") > 0)
            {
                // Takes the text after the first "v=", appends a fixed suffix so at least 11
                // characters exist, and keeps the first 11: "watch?v=abcdefghijk&t=5" gives
                // "abcdefghijk".
                return (UrlVideo.Split(new[]{"v="}, StringSplitOptions.None)[1] + @"&from=torlelin").Remove(11);
            }

            return null;
        }
    }

    public string? YouTubeImgAlta
    {
        get
        {
            // Requires an 11-character id and builds the high-resolution thumbnail address.
            if (! string.IsNullOrEmpty(YouTubeId) && YouTubeId.Length == 11)
            {
                return "https://i.ytimg.com/vi/" + YouTubeId + "/maxresdefault.jpg";
            }

            return null;
        }
    }
    public string? YouTubeImgBaixa
    {
        get
        {
            // Same check, but builds the medium-quality thumbnail address.
            if (!string.IsNullOrEmpty(YouTubeId) && YouTubeId.Length == 11)
            {
                return "https://i.ytimg.com/vi/" + YouTubeId + "/mqdefault.jpg";
            }

            return null;
        }
    }

    public long IdPostRelacionado { get; set; }
}
