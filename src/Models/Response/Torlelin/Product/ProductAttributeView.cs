/*
 * One product attribute and its value, with category and product ids and a flag for use as a
 * filter.
 */
namespace obrono.lib.helpers.Models.Response.Torlelin.Product;
public class ProductAttributeView
{
    public string Caracteristica { get; set; }

    public string Valor { get; set; }

    public bool DisponivelComoFiltro { get; set; }

    public long IdCategoria { get; set; }

    public long IdProduto { get; set; }
}
