/*
 * Pairs a product id with a decimal category discount.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product
{
    public class ProductDiscountCategoryView
    {
        public decimal Desconto { get; set; }

        public long IdProduto { get; set; }
    }
}
