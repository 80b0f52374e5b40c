/*
 * Extends the product view with attributes, media, variations, brand and condition lists, and
 * variation option items, while a paging wrapper adds the attributes available for search. Two
 * read-only properties derive a comma-joined option list and whether any variation exists.
 */
using obrono.lib.helpers.Models.Response.Torlelin.DTO.ElasticSearch;
using System.Collections.Generic;
using System.Linq;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;

public class CustomProductPagingView : PagingResponse<CustomProductView>
{
    public IEnumerable<ProductAttributeView> SearchAttributes { get; set; }
}

public class CustomProductView : ProductView
{
    #region Caracteristicas
    public IEnumerable<ProductAttributeView> Caracteristicas { get; set; }
    #endregion
    public IEnumerable<ProductMidiaView> Midias { get; set; }

    #region Variações
    public IEnumerable<CustomProductView> Variacoes { get; set; }


    public IEnumerable<BrandView> MarcaView { get; set; }

    public IEnumerable<ProductConditionView> ProdutoCondicaoView { get; set; }
    public IEnumerable<ProductVariationOptionItemView> Opcoes { get; set; }

    public string ListarOpcoesPorVirgula
    {
        // Joins the option values with ", ", so values Red and M give "Red, M"; null or empty
        // options give null.
        get => Opcoes?.Count() > 0 ? string.Join(", ", Opcoes.Select(s => s.Valor)) : null;
    }
    public List<ProductGroupedVariationOptionView> OpcoesAgrupadas { get; set; }

    
    public bool PossuiVariacao
    {
        // Null variations count as none.
        get => Variacoes?.Any() ?? false;
    }
    #endregion

}
