/*
 * Calls need no client certificate here, whereas the real PIX API requires mutual TLS on every
 * request.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Stands in for Efi, the PIX provider, under /efi, kept in memory. POST /oauth/token takes the
/// Basic credentials Efi:ClientId and Efi:Secret and hands out a bearer token, which every other
/// call needs (else 401). POST /v2/cob keeps an immediate charge to the key Efi:PixKey, gives it a
/// txid and its copy-and-paste EMV (pixCopiaECola, a BR Code with its CRC); PUT
/// /v2/gn/pix/{idEnvio}/qrcode pays an active charge by its EMV once; PUT/GET /v2/webhook/{key}
/// keep and read a webhook URL. POST /efi/webhook/cashout takes what a mocked payment posts to
/// the calling app's own receiver and keeps it.
/// </summary>
public class EfiStandIn(IConfiguration configuration)
{
    private readonly ConcurrentDictionary<string, JsonObject> _charges = new();
    private readonly ConcurrentDictionary<string, JsonObject> _payments = new();
    private readonly ConcurrentDictionary<string, JsonObject> _webhooks = new();
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentQueue<JsonNode?> _cashoutWebhooks = new();
    private int _lastLocation;

    public IReadOnlyCollection<JsonNode?> CashoutWebhooks => _cashoutWebhooks;

    public void Map(WebApplication app)
    {
        var efi = app.MapGroup("/efi");
        // The request body, grant_type included, is not read, and expires_in and scope are not
        // enforced. A token stays valid for the life of the process and allows every call.
        efi.MapPost("/oauth/token", (HttpContext context) =>
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration["Efi:ClientId"] + ":" + configuration["Efi:Secret"]));
            if (configuration["Efi:ClientId"] is null || context.Request.Headers.Authorization != expected)
                return Results.Json(new { error = "invalid_client", error_description = "Invalid or inactive credentials" }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = true;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = "cob.write pix.send webhook.write" });
        });
        efi.MapPost("/v2/cob", async (HttpContext context) => Authorized(context) ?? CreateCharge(context, (await JsonNode.ParseAsync(context.Request.Body))!.AsObject()));
        efi.MapPut("/v2/gn/pix/{idEnvio}/qrcode", async (HttpContext context, string idEnvio) => Authorized(context) ?? Pay(idEnvio, (await JsonNode.ParseAsync(context.Request.Body))!.AsObject()));
        // The URL is only stored. Paying a charge never posts to it, unlike the real service,
        // which notifies the registered webhook.
        efi.MapPut("/v2/webhook/{key}", async (HttpContext context, string key) =>
        {
            if (Authorized(context) is { } refused)
                return refused;
            var body = (await JsonNode.ParseAsync(context.Request.Body))!;
            var webhook = _webhooks[key] = new JsonObject { ["webhookUrl"] = body["webhookUrl"]?.DeepClone(), ["chave"] = key, ["criacao"] = DateTime.UtcNow.ToString("O") };
            return Results.Json(webhook);
        });
        efi.MapGet("/v2/webhook/{key}", (HttpContext context, string key) => Authorized(context)
            ?? (_webhooks.TryGetValue(key, out var webhook) ? Results.Json(webhook) : Error(404, "WebhookNaoEncontrado", "Webhook não encontrado", "No webhook for key " + key)));
        efi.MapPost("/webhook/cashout", async (HttpContext context) =>
        {
            _cashoutWebhooks.Enqueue(await JsonNode.ParseAsync(context.Request.Body));
            return Results.Ok(new { });
        });
    }

    /// <summary>Null when the bearer token is one this stand-in handed out, else the 401 answer.</summary>
    private IResult? Authorized(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _tokens.ContainsKey(header["Bearer ".Length..])
            ? null
            : Results.Json(new { nome = "nao_autorizado", mensagem = "Token inválido" }, statusCode: 401);
    }

    private IResult CreateCharge(HttpContext context, JsonObject body)
    {
        if ((string?)body["chave"] != configuration["Efi:PixKey"])
            return Error(400, "CobOperacaoInvalida", "Cobrança inválida.", "A chave não pertence a esta conta.");
        if (!decimal.TryParse((string?)body["valor"]?["original"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return Error(400, "CobOperacaoInvalida", "Cobrança inválida.", "O campo valor.original não respeita o schema.");

        var txid = Guid.NewGuid().ToString("N");
        var locationId = Interlocked.Increment(ref _lastLocation);
        var location = $"{context.Request.Host}/efi/v2/loc/{locationId}";
        var charge = body.DeepClone().AsObject();
        charge["txid"] = txid;
        charge["revisao"] = 0;
        charge["status"] = "ATIVA";
        charge["calendario"] = new JsonObject { ["criacao"] = DateTime.UtcNow.ToString("O"), ["expiracao"] = (int?)body["calendario"]?["expiracao"] ?? 86400 };
        charge["loc"] = new JsonObject { ["id"] = locationId, ["location"] = location, ["tipoCob"] = "cob" };
        charge["location"] = location;
        charge["pixCopiaECola"] = BrCode(location, amount);
        _charges[txid] = charge;
        return Results.Json(charge, statusCode: 201);
    }

    /// <summary>Pays the active, unexpired charge whose EMV the body carries, once per idEnvio.</summary>
    private IResult Pay(string idEnvio, JsonObject body)
    {
        lock (_charges)
        {
            if (_payments.ContainsKey(idEnvio))
                return Error(409, "IdEnvioDuplicado", "Requisição inválida.", "O idEnvio informado já foi utilizado.");
            // Only charges this instance created can be paid. The charge turns CONCLUIDA at once
            // while the payment stays EM_PROCESSAMENTO for good, whereas the real service settles
            // later and updates that status.
            var charge = _charges.Values.FirstOrDefault(c => (string?)c["pixCopiaECola"] == (string?)body["pixCopiaECola"]);
            if (charge is null || (string?)charge["status"] != "ATIVA"
                || DateTime.Parse((string)charge["calendario"]!["criacao"]!, null, DateTimeStyles.RoundtripKind).AddSeconds((int)charge["calendario"]!["expiracao"]!) < DateTime.UtcNow)
                return Error(400, "QrCodeInvalido", "QR Code inválido.", "O QR Code informado não está ativo.");
            charge["status"] = "CONCLUIDA";
            // The e2eId is "E" plus 31 random hex digits, without the participant code and time a
            // real end-to-end id carries.
            var payment = _payments[idEnvio] = new JsonObject
            {
                ["idEnvio"] = idEnvio,
                ["e2eId"] = "E" + Guid.NewGuid().ToString("N")[..31],
                ["valor"] = decimal.Parse((string)charge["valor"]!["original"]!, CultureInfo.InvariantCulture),
                ["horario"] = new JsonObject { ["solicitacao"] = DateTime.UtcNow.ToString("O") },
                ["status"] = "EM_PROCESSAMENTO"
            };
            return Results.Json(payment, statusCode: 201);
        }
    }

    private static IResult Error(int status, string type, string title, string detail)
        => Results.Json(new { type = "https://pix.bcb.gov.br/api/v2/error/" + type, title, status, detail }, statusCode: status);

    /// <summary>A dynamic BR Code: EMV fields id + two-digit length + value, closed by CRC16-CCITT (field 63).</summary>
    private static string BrCode(string location, decimal amount)
    {
        static string Field(string id, string value) => id + value.Length.ToString("00") + value;
        // The merchant name and city are fixed values, not the account holder's.
        var payload = Field("00", "01") + Field("01", "12") + Field("26", Field("00", "br.gov.bcb.pix") + Field("25", location))
            + Field("52", "0000") + Field("53", "986") + Field("54", amount.ToString("0.00", CultureInfo.InvariantCulture))
            + Field("58", "BR") + Field("59", "STAND IN") + Field("60", "SAO PAULO") + Field("62", Field("05", "***")) + "6304";
        ushort crc = 0xFFFF;
        foreach (var b in Encoding.UTF8.GetBytes(payload))
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return payload + crc.ToString("X4");
    }
}
