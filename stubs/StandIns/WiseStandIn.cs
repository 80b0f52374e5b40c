/*
 * Imitates the Wise endpoints a client calls, keeping quotes, recipients, transfers, payments and
 * balances in process memory. Rates, fees, balances, profile and token come from configuration
 * rather than from the live service, so prices never move and balances change only when a BALANCE
 * payment is made here.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Stands in for Wise, the currency provider, under /wise, kept in memory, for the one profile
/// Wise:ProfileId and the bearer token Wise:Token (else 401). Quotes are priced with the rates in
/// Wise:Rates ("BRL-EUR=0.16,…"; one currency to itself is 1): fees are percentages of the source
/// amount, TRANSFERWISE (Wise:FeePercent) and, from BRL, BRL_TAX (Wise:IofPercent), offered for
/// the pay-ins PIX and BALANCE. Recipients need a valid IBAN; a transfer needs a known quote and
/// recipient and is kept once per customerTransactionId; a BALANCE payment takes the quote's source
/// amount from the balances Wise:Balances ("BRL=1000,EUR=50"), or is REJECTED when it is short.
/// </summary>
public class WiseStandIn(IConfiguration configuration)
{
    private readonly ConcurrentDictionary<string, JsonObject> _quotes = new();
    private readonly ConcurrentDictionary<int, JsonObject> _transfers = new();
    private readonly ConcurrentDictionary<int, JsonObject> _payments = new();
    private readonly ConcurrentDictionary<int, JsonObject> _recipients = new();
    private readonly ConcurrentDictionary<string, decimal> _balances = new((configuration["Wise:Balances"] ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(b => b.Split('='))
        .ToDictionary(b => b[0], b => decimal.Parse(b[1], CultureInfo.InvariantCulture)));
    private int _lastId = 50_000;

    private int ProfileId => int.Parse(configuration["Wise:ProfileId"] ?? "0");

    public void Map(WebApplication app)
    {
        var wise = app.MapGroup("/wise");
        // Authorization is an exact string match against the one configured Wise:Token, whereas
        // Wise issues and checks its own tokens.
        wise.AddEndpointFilter(async (context, next) => context.HttpContext.Request.Headers.Authorization == "Bearer " + configuration["Wise:Token"]
            ? await next(context)
            : Results.Json(new { error = "invalid_token", error_description = "Invalid token" }, statusCode: 401));

        wise.MapPost("/v3/profiles/{profileId:int}/quotes", (int profileId, JsonObject body) => Profile(profileId) ?? CreateQuote(body));
        wise.MapGet("/v3/profiles/{profileId:int}/quotes/{id}", (int profileId, string id) =>
            Profile(profileId) ?? (_quotes.TryGetValue(id, out var quote) ? Results.Json(quote) : NotFound("quote")));
        wise.MapPost("/v1/transfer-requirements", (JsonObject body) => Requirements(body));
        wise.MapPost("/v1/transfers", (JsonObject body) => CreateTransfer(body));
        wise.MapPost("/v2/profiles/{profileId:int}/third-party-transfers", (int profileId, JsonObject body) => Profile(profileId) ?? CreateTransfer(body));
        wise.MapPost("/v3/profiles/{profileId:int}/transfers/{id:int}/payments", (int profileId, int id, JsonObject body) => Profile(profileId) ?? Fund(id, (string?)body["type"]));
        wise.MapGet("/v1/transfers/{id:int}/payment", (int id) => _payments.TryGetValue(id, out var payment) ? Results.Json(payment) : NotFound("payment"));
        wise.MapGet("/v1/transfers", (HttpRequest request) => Results.Json(ListTransfers(request.Query)));
        wise.MapGet("/v3/profiles/{profileId:int}/transfers/{id:int}", (int profileId, int id) =>
            Profile(profileId) ?? (_transfers.TryGetValue(id, out var transfer) ? Results.Json(transfer) : NotFound("transfer")));
        wise.MapGet("/v1/profiles/{profileId:int}/transfers/{id:int}/deposit-details/bank-transfer", (int profileId, int id) =>
            Profile(profileId) ?? (_transfers.TryGetValue(id, out var transfer)
                ? Results.Json(new { id, currency = (string?)transfer["sourceCurrency"], bankName = "Stand-in Bank", bankCode = "000", accountNumber = "12345-6", accountHolderName = "Wise stand-in", iban = (string?)null })
                : NotFound("transfer")));
        wise.MapGet("/v1/borderless-accounts", (int profileId) => Profile(profileId) ?? Results.Json(new[]
        {
            new { id = ProfileId + 1, profileId, recipientId = ProfileId + 2, active = true, eligible = true, creationTime = DateTime.UtcNow, modificationTime = DateTime.UtcNow,
                  balances = _balances.Select((b, i) => new { id = i + 1, balanceType = "AVAILABLE", currency = b.Key, amount = new { value = b.Value, currency = b.Key }, reservedAmount = new { value = 0m, currency = b.Key } }).ToArray() }
        }));
        wise.MapGet("/v1/profiles", () => Results.Json(new[] { new { id = ProfileId, type = "business", details = new { name = "Stand-in business" } } }));
        wise.MapGet("/v2/accounts", () => Results.Json(new JsonObject { ["content"] = new JsonArray([.. _recipients.Values.OrderBy(r => (int)r["id"]!).Select(r => r.DeepClone())]) }));
        wise.MapPost("/v1/accounts", (JsonObject body) => CreateRecipient(body));
        wise.MapGet("/v4/profiles/{profileId:int}/balances", (int profileId) => Profile(profileId) ?? Results.Json(_balances.Select((b, i) => new
        {
            id = i + 1, currency = b.Key, type = "STANDARD", amount = new { value = b.Value, currency = b.Key }, reservedAmount = new { value = 0m, currency = b.Key },
            cashAmount = new { value = b.Value, currency = b.Key }, totalWorth = new { value = b.Value, currency = b.Key }, visible = true, primary = i == 0,
            creationTime = DateTime.UtcNow, modificationTime = DateTime.UtcNow
        })));
    }

    private IResult? Profile(int profileId) => profileId == ProfileId ? null : NotFound("profile");

    private static IResult NotFound(string what) => Results.Json(new { error = what + " not found" }, statusCode: 404);

    private static IResult Invalid(string code, string message, string field)
        => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message, ["field"] = field }) }, statusCode: 422);

    private decimal Percent(string key) => decimal.Parse(configuration[key] ?? "0", CultureInfo.InvariantCulture) / 100;

    private decimal? Rate(string source, string target)
    {
        if (source == target)
            return 1;
        var rate = (configuration["Wise:Rates"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => r.Split('=')).FirstOrDefault(r => r[0] == source + "-" + target);
        return rate is null ? null : decimal.Parse(rate[1], CultureInfo.InvariantCulture);
    }

    /// <summary>Prices a quote from its source or its target amount; the fees are percentages of the source amount.</summary>
    private IResult CreateQuote(JsonObject body)
    {
        string source = (string)body["sourceCurrency"]!, target = (string)body["targetCurrency"]!;
        // The rate comes from Wise:Rates and never moves, unlike Wise, where a quote carries a
        // live rate.
        if (Rate(source, target) is not { } rate)
            return Invalid("error.route.not.supported", $"We don't support {source} to {target}.", "targetCurrency");
        decimal fee = Percent("Wise:FeePercent"), iof = source == "BRL" ? Percent("Wise:IofPercent") : 0;
        decimal sourceAmount = (decimal?)body["sourceAmount"] ?? Math.Round((decimal)body["targetAmount"]! / rate / (1 - fee - iof), 2);
        decimal feeAmount = Math.Round(sourceAmount * fee, 2), iofAmount = Math.Round(sourceAmount * iof, 2);
        decimal targetAmount = (decimal?)body["targetAmount"] ?? Math.Round((sourceAmount - feeAmount - iofAmount) * rate, 2);

        // Quotes here carry no expiry and stay PENDING indefinitely, unlike Wise, whose quotes
        // expire.
        var quote = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["profile"] = ProfileId,
            ["sourceCurrency"] = source,
            ["targetCurrency"] = target,
            ["sourceAmount"] = sourceAmount,
            ["targetAmount"] = targetAmount,
            ["rate"] = rate,
            ["payOut"] = body["payOut"]?.DeepClone(),
            ["preferredPayIn"] = body["preferredPayIn"]?.DeepClone(),
            ["targetAccount"] = body["targetAccount"]?.DeepClone(),
            ["status"] = "PENDING",
            ["paymentOptions"] = new JsonArray([.. new[] { "PIX", "BALANCE" }.Select(payIn => (JsonNode)new JsonObject
            {
                ["payIn"] = payIn,
                ["payOut"] = body["payOut"]?.DeepClone(),
                ["sourceAmount"] = sourceAmount,
                ["targetAmount"] = targetAmount,
                ["price"] = new JsonObject
                {
                    ["items"] = new JsonArray(
                        new JsonObject { ["type"] = "TRANSFERWISE", ["value"] = new JsonObject { ["amount"] = feeAmount, ["currency"] = source } },
                        new JsonObject { ["type"] = "BRL_TAX", ["value"] = new JsonObject { ["amount"] = iofAmount, ["currency"] = source } })
                }
            })])
        };
        _quotes[(string)quote["id"]!] = quote;
        return Results.Json(quote);
    }

    private IResult Requirements(JsonObject body)
    {
        if (!_quotes.ContainsKey((string?)body["quoteUuid"] ?? ""))
            return Invalid("error.quote.notfound", "Quote not found.", "quoteUuid");
        JsonObject Field(string name, string key, string type, bool required) => new()
        {
            ["name"] = name,
            ["group"] = new JsonArray(new JsonObject { ["key"] = key, ["name"] = name, ["type"] = type, ["required"] = required, ["refreshRequirementsOnChange"] = false })
        };
        // Whatever the quote, the requirements are the same two optional fields, whereas Wise
        // returns requirements that depend on the route and recipient.
        return Results.Json(new JsonArray(new JsonObject
        {
            ["type"] = "transfer",
            ["fields"] = new JsonArray(Field("Transfer reference", "reference", "text", false), Field("Source of funds", "sourceOfFunds", "select", false))
        }));
    }

    /// <summary>A transfer for a known quote and recipient; the same customerTransactionId gives the same transfer.</summary>
    private IResult CreateTransfer(JsonObject body)
    {
        if (!_quotes.TryGetValue((string?)body["quoteUuid"] ?? "", out var quote))
            return Invalid("error.quote.notfound", "Quote not found.", "quoteUuid");
        if (!_recipients.ContainsKey((int?)body["targetAccount"] ?? 0))
            return Invalid("error.targetAccount.notfound", "Recipient account not found.", "targetAccount");
        lock (_transfers)
        {
            var customerTransactionId = (string?)body["customerTransactionId"];
            if (_transfers.Values.FirstOrDefault(t => (string?)t["customerTransactionId"] == customerTransactionId) is { } existing)
                return Results.Json(existing);
            var id = Interlocked.Increment(ref _lastId);
            var transfer = _transfers[id] = new JsonObject
            {
                ["id"] = id,
                ["user"] = ProfileId,
                ["targetAccount"] = body["targetAccount"]!.DeepClone(),
                ["quoteUuid"] = quote["id"]!.DeepClone(),
                ["customerTransactionId"] = customerTransactionId,
                ["status"] = "incoming_payment_waiting",
                ["reference"] = body["details"]?["reference"]?.DeepClone(),
                ["details"] = body["details"]?.DeepClone(),
                ["originator"] = body["originator"]?.DeepClone(),
                ["sourceCurrency"] = quote["sourceCurrency"]!.DeepClone(),
                ["sourceValue"] = quote["sourceAmount"]!.DeepClone(),
                ["targetCurrency"] = quote["targetCurrency"]!.DeepClone(),
                ["targetValue"] = quote["targetAmount"]!.DeepClone(),
                ["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            };
            return Results.Json(transfer);
        }
    }

    /// <summary>Pays a waiting transfer from the balance of its source currency.</summary>
    private IResult Fund(int id, string? type)
    {
        if (!_transfers.TryGetValue(id, out var transfer))
            return NotFound("transfer");
        if (type != "BALANCE")
            return Results.Json(new { error = "Only BALANCE payments are supported" }, statusCode: 400);
        lock (_balances)
        {
            string currency = (string)transfer["sourceCurrency"]!;
            decimal amount = (decimal)transfer["sourceValue"]!;
            if ((string?)transfer["status"] != "incoming_payment_waiting")
                return Results.Json(new { error = "Transfer is already funded" }, statusCode: 409);
            if (_balances.GetValueOrDefault(currency) < amount)
                return Results.Json(new { type = "BALANCE", status = "REJECTED", errorCode = "balance.payment-option-unavailable" });
            _balances[currency] -= amount;
            // The transfer stops at processing and nothing here moves it on, unlike Wise, where a
            // funded transfer advances through later states until it is sent.
            transfer["status"] = "processing";
            var payment = _payments[id] = new JsonObject { ["type"] = "BALANCE", ["status"] = "COMPLETED", ["balanceTransactionId"] = Interlocked.Increment(ref _lastId), ["amount"] = amount, ["currency"] = currency };
            return Results.Json(payment);
        }
    }

    private JsonArray ListTransfers(IQueryCollection query)
    {
        DateTime? Day(string key) => DateTime.TryParse(query[key], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var day) ? day : null;
        DateTime? from = Day("createdDateStart"), to = Day("createdDateEnd")?.AddDays(1);
        var found = _transfers.Values.OrderBy(t => (int)t["id"]!).Where(t =>
        {
            var created = DateTime.Parse((string)t["created"]!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            return (string.IsNullOrEmpty(query["sourceCurrency"]) || query["sourceCurrency"] == (string?)t["sourceCurrency"])
                && (string.IsNullOrEmpty(query["targetCurrency"]) || query["targetCurrency"] == (string?)t["targetCurrency"])
                && (from is null || created >= from) && (to is null || created < to);
        });
        int offset = int.TryParse(query["offset"], out var o) ? o : 0, limit = int.TryParse(query["limit"], out var l) ? l : 100;
        return new JsonArray([.. found.Skip(offset).Take(limit).Select(t => t.DeepClone())]);
    }

    /// <summary>A recipient with a valid IBAN (ISO 13616: the rearranged number is 1 modulo 97).</summary>
    private IResult CreateRecipient(JsonObject body)
    {
        var iban = ((string?)body["details"]?["iban"] ?? "").Replace(" ", "").ToUpperInvariant();
        var digits = string.Concat((iban.Length > 4 ? iban[4..] + iban[..4] : "").Select(c => char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
        if (iban.Length < 15 || !iban.All(char.IsLetterOrDigit) || !BigInteger.TryParse(digits, out var number) || number % 97 != 1)
            return Invalid("NOT_VALID", "Please specify a valid IBAN.", "iban");
        var id = Interlocked.Increment(ref _lastId);
        var recipient = _recipients[id] = new JsonObject
        {
            ["id"] = id,
            ["profile"] = body["profile"]?.DeepClone(),
            ["accountHolderName"] = body["accountHolderName"]?.DeepClone(),
            ["currency"] = body["currency"]?.DeepClone(),
            ["type"] = body["type"]?.DeepClone(),
            ["ownedByCustomer"] = body["ownedByCustomer"]?.DeepClone(),
            ["details"] = body["details"]?.DeepClone()
        };
        return Results.Json(recipient);
    }

}
