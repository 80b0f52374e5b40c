/*
 * Describes a content block of a store with its name, HTML, script, partial view, parameters,
 * tags, status, order and timestamps. IdConteudo carries [Key], and Html, Script and Parametros
 * have no length cap.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;
public class ContentRequest
{
    [Key]
    public long IdConteudo { get; set; }

    public long IdLoja { get; set; }

    public long Ordem { get; set; }

    [StringLength(400)]
    public string Nome { get; set; }

    public string Html { get; set; }

    public string Script { get; set; }

    [StringLength(300)]
    public string PartialView { get; set; }

    public string Parametros { get; set; }

    [StringLength(600)]
    public string Tags { get; set; }

    public string Status { get; set; }

    public DateTime CreateTimestamp { get; set; }

    public DateTime UpdateTimestamp { get; set; }
}
