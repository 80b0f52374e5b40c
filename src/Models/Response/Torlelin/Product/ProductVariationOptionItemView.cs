/*
 * Option item tied to a product variation, adding the product and parent product ids, the option
 * name and a sale value.
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;
public class ProductVariationOptionItemView : OptionItemView
{
    public long IdProduto { get; set; }

    public long IdProdutoPai { get; set; }

    public string OpcaoNome { get; set; }

    public decimal ValorVenda { get; set; }

}
