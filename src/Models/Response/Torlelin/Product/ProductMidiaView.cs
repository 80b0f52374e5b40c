/*
 * Describes one product media item: id, product, file name, optional video URL, and flags for
 * whether it is offered to Google Merchant and to the online store.
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;
public class ProductMidiaView
{
    [Key]
    public long IdMidia { get; set; }

    public long IdProduto { get; set; }

    [StringLength(200)]
    public string Arquivo { get; set; } = null!;

    [StringLength(200)]
    public string? Url_video { get; set; }

    public bool DisponivelGoogleMerchant { get; set; }

    public bool DisponivelLojaVirtual { get; set; }

}
