/*
 * Describes an editorial section of a store with its SEO fields, home layout and scripts, order,
 * flags and timestamps. IdEditoria carries [Key], and the layout and script strings have no length
 * cap.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class EditorialRequest
{
    [Key]
    public long IdEditoria { get; set; }

    public long IdLoja { get; set; }

    [StringLength(80)]
    public string Nome { get; set; }

    public bool Ativa { get; set; }

    [StringLength(550)]
    public string TituloSeo { get; set; }

    [StringLength(900)]
    public string DescricaoSeo { get; set; }

    [StringLength(300)]
    public string TagsSeo { get; set; }

    [StringLength(550)]
    public string UrlSeo { get; set; }

    /// <summary>
    /// Nullable, so a section can have no IdEditoriaPai; Ordem below is optional in the same way.
    /// </summary>
    public long? IdEditoriaPai { get; set; }

    public int? Ordem { get; set; }
    public string LayoutHome { get; set; }


    public string ScriptHome { get; set; }

    public string ScriptInterno { get; set; }

    public bool MostrarNomeHome { get; set; }

    public DateTime CreateTimestamp { get; set; }

    public DateTime UpdateTimestamp { get; set; }
}
