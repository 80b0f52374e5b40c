/*
 * Describes a brand in a store: id, store, a name of up to 80 characters, and an optional selected
 * flag.
 */
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;
public class BrandView
{

    [Key]
    public long IdMarca { get; set; }

    public long IdLoja { get; set; }

    [StringLength(80)]
    public string Nome { get; set; } = null!;

    // Extra campos
    public bool? Selecionada { get; set; }
}
