/*
 * Product view for related products, adding a nested related list, brand and condition lists, a
 * post id and a computed price.
 */
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product
{
    public class ProductRelatedView : ProductView
    {
        public decimal Valor
        {
            get
            {
                var Disc = Desconto;
                // Treats Desconto as a percentage: a sale value of 200 with a discount of 15 gives
                // 200 × 0.85 = 170.
                if (Disc > 0M)
                    return ValorVendaProduto * (1 - Disc / 100M);

                return ValorVendaProduto;
            }
        }
        public List<ProductRelatedView> Relacionados { get; set; }

        public decimal ValorView
        {
            get => Valor;
        }

        public List<BrandView> MarcaView { get; set; }

        public List<ProductConditionView> ProdutoCondicaoView { get; set; }

        public long IdPost { get; set; }
    }
}
