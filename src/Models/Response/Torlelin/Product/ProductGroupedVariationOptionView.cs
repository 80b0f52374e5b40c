/*
 * Groups the values of one variation option under its id and name, each value possibly carrying an
 * image.
 */
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;
public class ProductGroupedVariationOptionView
{
    public long IdOpcao { get; set; }

    public string Nome { get; set; } = null!;
    public List<ProductGroupedVariationOptionValueView> ValoresDasOpcoesAgrupadas { get; set; }
}
