/*
 * Carries a post with its text, images, tags, publication date, SEO fields, author, video and
 * scripts, together with the editorials, media and related posts linked to it.
 * CheckStatusAvailable tests the Status string against a fixed list of accepted values before the
 * post is used.
 */
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class PostRequest
{
    [Key]
    public long IdPost { get; set; }

    [Required]
    public long IdLoja { get; set; }

    public long IdTipoPost { get; set; }

    [Required]
    [StringLength(200)]
    public string Titulo { get; set; }

    [Required]
    [StringLength(50000)]
    public string Texto { get; set; }

    [Display(Name = "Imagem Principal")]
    [StringLength(60)]
    public string ImagemPrincipal { get; set; }

    [Display(Name = "Crédito da Imagem Principal")]
    [StringLength(100)]
    public string CreditoImagemPrincipal { get; set; }

    [StringLength(800)]

    public string Tags { get; set; }

    [Required]
    public DateTime DataPublicacao { get; set; }

    [StringLength(200)]
    public string TituloSeo { get; set; }

    [StringLength(300)]
    public string DescricaoSeo { get; set; }

    [StringLength(800)]
    public string TagsSeo { get; set; }

    [StringLength(500)]
    public string UrlSeo { get; set; }

    [StringLength(200)]
    public string Autor { get; set; }

    [StringLength(500)]
    public string LinhaFina { get; set; }
    [StringLength(100)]
    public string Chapeu { get; set; }
    [StringLength(150)]
    public string TituloHome { get; set; }

    [StringLength(300)]
    public string UrlVideo { get; set; }

    public string Scripts { get; set; }

    /// <summary>
    /// Editorias holds view objects, while IdsEditoria and ListIdsEditoria hold editorial ids as
    /// one string and as a list; the class does not convert between these three forms.
    /// </summary>
    public List<EditorialView> Editorias { get; set; }
    public List<PostMidiaView> Midias { get; set; }

    /// <summary>
    /// IdsPostsRelated holds bare ids, while Relacionados below holds view objects for related
    /// posts.
    /// </summary>
    public List<long> IdsPostsRelated { get; set; }

    public string IdsEditoria { get; set; }
    public List<long> ListIdsEditoria { get; set; }
    public List<PostRelatedView> Relacionados { get; set; }

    public DateTime CreateTimestamp { get; set; }
    public DateTime UpdateTimestamp { get; set; }

    public string Status { get; set; }

    public string ImportKey { get; set; }

    public string? RedirectUrl { get; set; }

    public string? TemplatePath { get; set; }


    /// <summary>
    /// Returns true only when Status exactly equals PUBLISHED, DRAFT or DELETED. The comparison is
    /// ordinal and case-sensitive, so "draft" or " DRAFT" returns false. A null or empty Status
    /// returns false before the list is checked.
    /// </summary>
    public bool CheckStatusAvailable()
    {
        if (string.IsNullOrEmpty(Status))
        {
            return false;
        }

        // A new array is built on each call. Any stops at the first match, so "DRAFT" is accepted
        // on the second element.
        var keys = new[]
        {
            "PUBLISHED",
            "DRAFT",
            "DELETED",
        };
        if (!keys.Any(a => Status == a))
        {
            return false; ;
        }

        return true;
    }
}
