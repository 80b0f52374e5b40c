/*
 * Declares a payment partner contract: creating a QR code from a request Root, rendering an emv
 * string as a byte array or, given a QRCoder ImageType, as a string, paying, getting and setting a
 * webhook by key, and exposing a provider name.
 */
using obrono.lib.helpers.Models.Response.ApiPix;
using obrono.lib.helpers.Models.Response.Efi;
using static QRCoder.Base64QRCode;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia;

public interface IPartnerService
{
    /// <summary>
    /// The request type is written with its full namespace because a response Root is also in
    /// scope.
    /// </summary>
    Task<Root> CreateQrcode(Models.Request.ApiPix.Root qrcodeRequest, ImageType EmvBase64ImageType = ImageType.Png);
    byte[] GenerateQRCodeImage(string emv);
    string GenerateQRCodeImage(string emv, ImageType EmvBase64ImageType);
    Task<PixTransaction> PayQrcode(string clientRequestId, object pagar);
    Task<string> SetWebhookByKey(string key, string webhookUrl);
    Task<string> GetWebhookByKey(string key);
    string ProviderName { get; }
    Task MockPixPayment(string mockedUrlBaseWebHook, string e2eId, string txId);
}
