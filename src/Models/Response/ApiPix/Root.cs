/*
 * Extends Request.ApiPix.Root with the response fields: txid, revision, location data, status,
 * value, the Pix copy-and-paste code and an Efi QR-code image.
 */
namespace obrono.lib.helpers.Models.Response.ApiPix;

public class Root : Request.ApiPix.Root
{
    public string txid { get; set; }

    public int revisao { get; set; }

    public Loc loc { get; set; }

    public string location { get; set; }


    public string status { get; set; }


    public Request.ApiPix.Valor valor { get; set; }

    public string pixCopiaECola { get; set; }

    public Response.Efi.QrcodeLocationImage imagem { get; set; }

}
