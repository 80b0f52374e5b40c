/*
 * Describes a store page: its name, template, SEO title, description, tags and URL, active flag,
 * status and timestamps. IdPagina carries [Key]. Every string except Status has a maximum length,
 * enforced only when DataAnnotations validation runs.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class PageRequest
{
    [Key]
    public long IdPagina { get; set; }

    public long IdLoja { get; set; }

    [StringLength(380)]
    public string Nome { get; set; }

    [StringLength(300)]
    public string Template { get; set; }

    [StringLength(200)]
    public string TituloSeo { get; set; }

    [StringLength(400)]
    public string DescricaoSeo { get; set; }

    [StringLength(600)]
    public string TagsSeo { get; set; }

    [StringLength(350)]
    public string UrlSeo { get; set; }

    public bool PaginaAtiva { get; set; }

    public string Status { get; set; }

    public DateTime CreateTimestamp { get; set; }
    public DateTime UpdateTimestamp { get; set; }
}
