/*
 * Wraps a Pix payment provider's HTTP API. Each public call first gets an OAuth client-credentials
 * token, then sends an authenticated request using the configured client certificate. CreateQrcode
 * posts a charge and attaches the returned copy-and-paste code plus a locally rendered QR image.
 * PayQrcode and the webhook methods send PUT or GET requests and return the response, or null on a
 * non-success status. A new token is fetched for every request, and the only shared state is the
 * injected config and clients.
 */
using System.Drawing;
using System.Text;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Response.Efi;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia;

public class PartnerWooviService : LogBaseService<PartnerEfiService>, IPartnerService
{
    private readonly Config _config;
    private readonly IHttpClientService _httpClientService;
    private readonly IPostgresqlClientService _postgresqlClientService;

    string IPartnerService.ProviderName => "WOOVI";

    public PartnerWooviService(IOptions<Config> config, IPostgresqlClientService postgresqlClientService, IHttpClientService httpClientService, ILogService<PartnerEfiService> logger) : base(logger)
    {
        _config = config.Value;
        _postgresqlClientService = postgresqlClientService;
        _httpClientService = httpClientService;
    }

    /// <summary>
    /// Base64-encodes "clientId:secret" as HTTP Basic credentials and posts
    /// grant_type=client_credentials to /oauth/token with the certificate, returning the
    /// access_token field. A non-success status or any exception yields null, which string
    /// concatenation in callers turns into a bare "Bearer " header.
    /// </summary>
    private async Task<string> GetAccessTokenAsync()
    {
        string authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(_config.EfiClientId + ":" + _config.EfiSecret));

        Dictionary<string, string> requestHeaders = new()
        {
            { "Authorization", "Basic " + authorization }
        };

        try
        {
            var result = await _httpClientService.PostRequest<object, JObject, object>($"{_config.EfiUrlBase}/oauth/token", new JObject() { { "grant_type", "client_credentials" } }, requestHeaders, _config.EfiCertificatePath).ConfigureAwait(false);

            if (result.Result.IsSuccessStatusCode)
                return result.Ok["access_token"].ToString();
            else return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Posts the charge to /v2/cob. On success, the EMV string in pixCopiaECola is kept as qrcode
    /// and also rendered as a data-URI image in the requested format, then attached as
    /// result.Ok.imagem. A non-success status returns null, and exceptions from PostRequest are not
    /// caught here.
    /// </summary>
    public async Task<Models.Response.ApiPix.Root> CreateQrcode(Models.Request.ApiPix.Root qrcodeRequest, QRCoder.Base64QRCode.ImageType EmvBase64ImageType = QRCoder.Base64QRCode.ImageType.Png)
    {
        using var measure = MeasureTime("Create qrcode");

        string url = $"{_config.EfiUrlBase}/v2/cob";

        Dictionary<string, string> requestHeaders = new()
        {
            { "Authorization", "Bearer " + await GetAccessTokenAsync() },
            { "Content-Type", "application/json" },
        };

        var result = await _httpClientService.PostRequest<Models.Request.ApiPix.Root, Models.Response.ApiPix.Root, object>(url, qrcodeRequest, requestHeaders, _config.EfiCertificatePath).ConfigureAwait(false);

        if (result.Result.IsSuccessStatusCode)
        {
            var imagem = new Models.Response.Efi.QrcodeLocationImage()
            {
                qrcode = result.Ok.pixCopiaECola,
                qrcodeImage = GenerateQRCodeImage(result.Ok.pixCopiaECola, EmvBase64ImageType)
            };

            result.Ok.imagem = imagem;

            return result.Ok;
        }
        else return null;
    }

    public async Task<PixTransaction> PayQrcode(string clientRequestId, dynamic payment)
    {
        using var measure = MeasureTime("Pay qrcode");

        var url = $"{_config.EfiUrlBase}/v2/gn/pix/{clientRequestId}/qrcode";

        Dictionary<string, string> requestHeaders = new()
        {
            { "Authorization", "Bearer " + await GetAccessTokenAsync() },
        };


        // Casting the dynamic payment to object keeps this generic call statically bound instead
        // of resolved at runtime.
        var result = await _httpClientService.PutRequest<object, PixTransaction, object>(url, (object)payment, requestHeaders, _config.EfiCertificatePath).ConfigureAwait(false);

        return result.Result.IsSuccessStatusCode ? result.Ok : null;
    }

    public async Task<string> SetWebhookByKey(string key, string webhookUrl)
    {
        using var measure = MeasureTime("Pay qrcode");

        var url = $"{_config.EfiUrlBase}/v2/webhook/{key}";

        Dictionary<string, string> requestHeaders = new()
        {
            { "Authorization", "Bearer " + await GetAccessTokenAsync() },
            {"x-skip-mtls-checking", "true" }
        };

        // Appends an empty "ignorar" query parameter using '&' if the URL already has a query
        // string, otherwise '?'. For example, "/cb" becomes "/cb?ignorar=" and "/cb?a=1" becomes
        // "/cb?a=1&ignorar=".
        if (webhookUrl.IndexOf('?') > -1)
        {
            webhookUrl += "&ignorar=";
        }
        else
        {
            webhookUrl += "?ignorar=";
        }

        // The anonymous object serializes as {"webhookUrl": ...}, taking the property name from
        // the variable.
        var body = new { webhookUrl };
        var result = await _httpClientService.PutRequest<object, object, object>(url, body, requestHeaders, _config.EfiCertificatePath).ConfigureAwait(false);

        if (result.Result.IsSuccessStatusCode)
        {
            // The provider's response object is re-serialized to a JSON string for the caller.
            return JsonConvert.SerializeObject(result.Ok);
        }

        return null;
    }

    public async Task<string> GetWebhookByKey(string key)
    {
        using var measure = MeasureTime("Get transfer details");

        var url = $"{_config.EfiUrlBase}/v2/webhook/{key}";

        Dictionary<string, string> requestHeaders = new()
        {
            { "Authorization", "Bearer " + await GetAccessTokenAsync() }
        };

        var result = await _httpClientService.GetRequest<object, object>(url, requestHeaders, false, _config.EfiCertificatePath).ConfigureAwait(false);

        if (result.Result.IsSuccessStatusCode)
        {
            return JsonConvert.SerializeObject(result.Ok);
        }

        return null;
    }

    /// <summary>
    /// Encodes the EMV text with error-correction level Q (about 25% recoverable). It renders 20
    /// pixels per module, black on white, with the quiet zone drawn. The result is prefixed as a
    /// data URI, so ImageType.Png gives "data:image/png;base64,...".
    /// </summary>
    public string GenerateQRCodeImage(string emv, QRCoder.Base64QRCode.ImageType imgType)
    {
        var qrGenerate = new QRCoder.QRCodeGenerator();
        var codeData = qrGenerate.CreateQrCode(emv, QRCoder.QRCodeGenerator.ECCLevel.Q);

        var qrCode = new QRCoder.Base64QRCode(codeData);

        return "data:image/" + imgType.ToString().ToLower() + ";base64," + qrCode.GetGraphic(20, Color.Black, Color.White, true, imgType);
    }

    /// <summary>
    /// Uses the same encoding and scale as the overload above, but returns raw bitmap bytes instead
    /// of a base64 data URI.
    /// </summary>
    public byte[] GenerateQRCodeImage(string emv)
    {
        using var memoryStream = new System.IO.MemoryStream();

        var qrGenerate = new QRCoder.QRCodeGenerator();
        var codeData = qrGenerate.CreateQrCode(emv, QRCoder.QRCodeGenerator.ECCLevel.Q);

        var qrCode = new QRCoder.BitmapByteQRCode(codeData);

        return qrCode.GetGraphic(20);
    }

    /// <summary>
    /// Completes immediately and ignores all of its arguments.
    /// </summary>
    public Task MockPixPayment(string mockedUrlBaseWebHook, string e2eId, string txId)
    {
        return Task.CompletedTask;
    }
}
