/*
 * Holds a QR code payload together with its image.
 */
namespace obrono.lib.helpers.Models.Response.Efi;

public class QrcodeLocationImage
{
    public string qrcode { get; set; }
    public string qrcodeImage { get; set; }
}
