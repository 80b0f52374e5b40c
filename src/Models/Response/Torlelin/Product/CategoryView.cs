namespace obrono.lib.helpers.Models.Response.Torlelin.Product;

/// <summary>
/// A category a product belongs to.
/// </summary>
public class CategoryView
{
    public long IdCategoria { get; set; }
    public string Nome { get; set; }
}
