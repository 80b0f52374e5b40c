/*
 * Talks to a Pix payment provider's HTTP API to create charges with QR codes, pay QR codes, and
 * register or read webhooks, and can post a fake payment webhook. Each public API call first
 * obtains a fresh access token through GetAccessTokenAsync and sends it as a Bearer header.
 * Requests go through the injected HTTP client service, which is always given the configured
 * certificate path. A non-success status is logged with the whole response, result and error tuple
 * and returned as null. Configuration and clients are set once in the constructor and only read
 * afterwards.
 */
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Request.ApiPix;
using obrono.lib.helpers.Models.Response.ApiPix;
using obrono.lib.helpers.Models.Response.Efi;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using obrono.lib.helpers.Helpers.General;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using static QRCoder.Base64QRCode;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia
{
    /// <summary>
    /// Exposes the provider operations behind IPartnerService, using the timing and warning helpers
    /// inherited from LogBaseService.
    /// </summary>
    public class PartnerEfiService : LogBaseService<PartnerEfiService>, IPartnerService
    {
        private readonly Config _config;
        private readonly IHttpClientService _httpClientService;
        private readonly IPostgresqlClientService _postgresqlClientService;
        /// <summary>
        /// Fixed identifier the interface uses to tell this provider apart from other
        /// IPartnerService implementations.
        /// </summary>
        string IPartnerService.ProviderName => "EFI";

        public PartnerEfiService(Microsoft.Extensions.Options.IOptions<Config> config, IPostgresqlClientService postgresqlClientService, IHttpClientService httpClientService, ILogService<PartnerEfiService> logger) : base(logger){
            _config = config.Value;
            _postgresqlClientService = postgresqlClientService;
            _httpClientService = httpClientService;
        }

        /// <summary>
        /// Fetches a client-credentials token on every call; nothing is cached, so each public
        /// method makes two HTTP round trips.
        /// </summary>
        private async Task<string> GetAccessTokenAsync()
        {
            // Builds the Basic credential from "clientId:secret", so id "a" and secret "b" become
            // "a:b", which encodes to "YTpi".
            string authString = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            _config.EfiClientId + ":" + _config.EfiSecret));

            Dictionary<string, string> headerAdditional = new()
            {
                { "Authorization", "Basic " + authString }
            };

            var jsonData = new JObject(
                new JProperty("grant_type", "client_credentials")
            );

            var (response, accessTokenResponse, _) = await _httpClientService.PostRequest<object, JObject, object>(_config.EfiUrlBase + "/oauth/token", jsonData, headerAdditional, _config.EfiCertificatePath).ConfigureAwait(false);

            // Only on success is the "access_token" property read; any other status returns null
            // rather than throwing.
            if (response.IsSuccessStatusCode)
            {
                return accessTokenResponse["access_token"].ToString();
            }

            return null;
        }

        /// <summary>
        /// Sends the payment object as a PUT body to the QR code endpoint for the given request id
        /// and returns the deserialized transaction, or null on failure.
        /// </summary>
        public async Task<PixTransaction> PayQrcode(string clientRequestId, object payment)
        {
            using (MeasureTime("Pay qrcode"))
            {
                // The request id is inserted into the path as given, with no escaping.
                var url = _config.EfiUrlBase + $"/v2/gn/pix/{clientRequestId}/qrcode";

                var token = await GetAccessTokenAsync();

                Dictionary<string, string> headerAdditional = new()
                {
                    { "Authorization", $"Bearer {token}" }
                };

                var (response, result, error) = await _httpClientService.PutRequest<object, PixTransaction, PaymentError>(url, payment, headerAdditional, _config.EfiCertificatePath).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    return result;
                }
                else
                {
                    LogWarning("Payment qrcode not set sucessfully", (response, result, error));
                    return null;
                }
            }
        }


        /// <summary>
        /// Posts the charge request to the cob endpoint and, on success, attaches the
        /// copy-and-paste code and a rendered image of it to the response before returning it.
        /// </summary>
        public async Task<Models.Response.ApiPix.Root> CreateQrcode(Models.Request.ApiPix.Root qrcodeRequest, ImageType EmvBase64ImageType = ImageType.Png)
        {
            using (MeasureTime("Create qrcode"))
            {
                var url = _config.EfiUrlBase + "/v2/cob";

                var token = await GetAccessTokenAsync();

                Dictionary<string, string> headerAdditional = new()
                {
                    { "Authorization", $"Bearer {token}" },
                    { "Content-Type", "application/json" }
                };

                var (response, result, error) = await _httpClientService.PostRequest<Models.Request.ApiPix.Root, Models.Response.ApiPix.Root, object>(url, qrcodeRequest, headerAdditional, _config.EfiCertificatePath).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {

                    // The image is generated locally from the returned pixCopiaECola text; no
                    // image is requested from the provider.
                    var qrcodeLocationImage = new QrcodeLocationImage()
                    {
                        qrcode = result.pixCopiaECola,
                        qrcodeImage = GenerateQRCodeImage(result.pixCopiaECola, EmvBase64ImageType)
                    };

                    result.imagem = qrcodeLocationImage;
                    return result;
                }
                else
                {
                    LogWarning("Qrcode not created successfully", (response, result, error));
                    return null;
                }
            }
        }

        /// <summary>
        /// Registers a webhook URL for a Pix key with a PUT and returns the provider's reply
        /// re-serialized as a JSON string.
        /// </summary>
        public async Task<string> SetWebhookByKey(string key, string webhookUrl)
        {
            using (MeasureTime("Pay qrcode"))
            {
                var url = _config.EfiUrlBase + "/v2/webhook/" + key;
                var token = await GetAccessTokenAsync();

                Dictionary<string, string> headerAdditional = new()
                {
                    { "Authorization", $"Bearer {token}" },
                    { "x-skip-mtls-checking", "true" }
                };

                // Adds an empty "ignorar" query parameter, choosing the separator by whether a
                // query already exists: "/hook" becomes "/hook?ignorar=" and "/hook?a=1" becomes
                // "/hook?a=1&ignorar=". A null webhookUrl throws here.
                if (webhookUrl.IndexOf('?') > -1)
                {
                    webhookUrl += "&ignorar=";
                }
                else
                {
                    webhookUrl += "?ignorar=";
                }

                var bodyWebhook = new
                {
                    webhookUrl = webhookUrl
                };

                var (response, result, error) = await _httpClientService.PutRequest<object, dynamic, dynamic>(url, bodyWebhook, headerAdditional, _config.EfiCertificatePath).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // The dynamic result is turned back into JSON text so callers get a string
                    // regardless of its shape.
                    return JsonConvert.SerializeObject(result);
                }
                else
                {
                    LogWarning("Webhook not set sucessfully", (response, (object)result, (object)error));
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads the webhook registered for a Pix key with a GET and returns the reply as a JSON
        /// string, or null on a non-success status.
        /// </summary>
        public async Task<string> GetWebhookByKey(string key)
        {
            using (MeasureTime("Get transfer details"))
            {
                var url = _config.EfiUrlBase + "/v2/webhook/" + key;
                var headerAdditional = new Dictionary<string, string>();
                var token = await GetAccessTokenAsync();
                headerAdditional.Add("Authorization", $"Bearer {token}");
                var (response, result, error) = await _httpClientService.GetRequest<object, dynamic>(url, headerAdditional, false, _config.EfiCertificatePath).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.SerializeObject(result);
                }
                else
                {
                    LogWarning("Webhook not get sucessfully", (response, (object)result, (object)error));
                    return null;
                }
            }
        }

        /// <summary>
        /// Encodes the text as a QR code with error-correction level Q, 20 pixels per module, black
        /// on white with quiet zones, and wraps it in a data URI whose subtype is the lowercased
        /// enum name, e.g. ImageType.Png gives "data:image/png;base64,...".
        /// </summary>
        public string GenerateQRCodeImage(string emv, ImageType imgType)
        {
            var qrGenerator = new QRCodeGenerator();
            var qrCodeData = qrGenerator.CreateQrCode(emv, QRCodeGenerator.ECCLevel.Q);
            var qrCodeImage = new QRCoder.Base64QRCode(qrCodeData);
            var qrCodeAsBase64 = qrCodeImage.GetGraphic(20, Color.Black, Color.White, true, imgType);
            return $"data:image/{imgType.ToString().ToLower()};base64,{qrCodeAsBase64}";
        }

        /// <summary>
        /// Same encoding as the data-URI overload, but returns the raw bitmap bytes at 20 pixels
        /// per module instead of a string.
        /// </summary>
        public byte[] GenerateQRCodeImage(string emv)
        {
            using MemoryStream ms = new();
            var qrGenerator = new QRCodeGenerator();
            var qrCodeData = qrGenerator.CreateQrCode(emv, QRCodeGenerator.ECCLevel.Q);
            var qrCodeImage = new BitmapByteQRCode(qrCodeData);
            return qrCodeImage.GetGraphic(20);
        }

        /// <summary>
        /// Simulates a confirmed incoming Pix by posting a webhook-shaped body to the given base
        /// URL.
        /// </summary>
        public async Task MockPixPayment(string mockedUrlBaseWebHook, string e2eId, string txId)
        {
            using (MeasureTime("MockPixPayment"))
            {
                // Exact, case-sensitive comparison: only the value "Production" blocks the call,
                // and it throws before any token or network request.
                if (_config.EnvironmentName == "Production")
                {
                    throw new ApplicationException("Impossible call mock in production enviroment");
                }

                var url = mockedUrlBaseWebHook + "/efi/webhook/cashout";

                var token = await GetAccessTokenAsync();

                Dictionary<string, string> headerAdditional = new()
                {
                    { "Authorization", $"Bearer {token}" },
                    { "Content-Type", "application/json" }
                };

                // Fixed body: one Pix entry with status "CONFIRMADO", value "0.02", the current
                // UTC time, and the supplied end-to-end and transaction ids.
                var webHookcall = new CallWebhook
                {
                    Pix = new List<WebhookPix>()
                {
                    new() {
                        Chave = "teste@teste.com",
                        EndToEndId = e2eId,
                        Horario = DateTime.UtcNow,
                        InfoPagador = "Mock",
                        Status= "CONFIRMADO",
                        Txid= txId,
                        Valor= "0.02"
                    }
                }
                };

                // The response tuple is discarded, so a non-success status is neither logged nor
                // reported to the caller.
                await _httpClientService.PostRequest<CallWebhook, CallWebhook, object>(url, webHookcall, headerAdditional, _config.EfiCertificatePath).ConfigureAwait(false);

            }
        }
    }
}
