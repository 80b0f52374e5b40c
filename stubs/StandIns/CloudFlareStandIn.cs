/*
 * Zone ids are new random GUIDs on every start and all records are lost on restart, whereas the
 * real API keeps zone ids and records stable.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Stands in for the DNS provider's API, under /cloudflare/client/v4: token verify, the zone list,
/// and a zone's DNS records (list, create, update, delete), kept in memory. The zones are the
/// names in CloudFlare:Zones (comma separated), and every call must carry
/// "Bearer {CloudFlare:Token}". Answers use the provider's envelope: success, errors, messages,
/// result and, on lists, result_info.
/// </summary>
public class CloudFlareStandIn
{
    private readonly string? _token;
    private readonly List<JsonObject> _zones;
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> _records = new();

    public CloudFlareStandIn(IConfiguration configuration)
    {
        _token = configuration["CloudFlare:Token"];
        _zones = (configuration["CloudFlare:Zones"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = name, ["status"] = "active" })
            .ToList();
        foreach (var zone in _zones)
            _records[(string)zone["id"]!] = new ConcurrentDictionary<string, JsonObject>();
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/cloudflare/client/v4");
        api.AddEndpointFilter(async (context, next) =>
            !string.IsNullOrEmpty(_token) && context.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + _token
                ? await next(context)
                : Failure(StatusCodes.Status401Unauthorized, 10000, "Authentication error"));

        api.MapGet("/user/tokens/verify", () => Success(new JsonObject { ["id"] = "stand-in-token", ["status"] = "active" }));

        api.MapGet("/zones", (int? page, int? per_page) => Page(_zones, page, per_page));

        api.MapGet("/zones/{zoneId}/dns_records", (string zoneId, int? page, int? per_page)
            => _records.TryGetValue(zoneId, out var records)
                ? Page(records.Values.OrderBy(r => (string?)r["created_on"]).ToList(), page, per_page)
                : Failure(StatusCodes.Status404NotFound, 7003, "Could not route to /zones/" + zoneId));

        api.MapPost("/zones/{zoneId}/dns_records", async (string zoneId, HttpRequest request)
            => await Save(zoneId, Guid.NewGuid().ToString("N"), request, create: true));

        api.MapPut("/zones/{zoneId}/dns_records/{dnsId}", async (string zoneId, string dnsId, HttpRequest request)
            => await Save(zoneId, dnsId, request, create: false));

        api.MapDelete("/zones/{zoneId}/dns_records/{dnsId}", (string zoneId, string dnsId)
            => _records.TryGetValue(zoneId, out var records) && records.TryRemove(dnsId, out _)
                ? Success(new JsonObject { ["id"] = dnsId })
                : Failure(StatusCodes.Status404NotFound, 81044, "Record does not exist."));
    }

    private async Task<IResult> Save(string zoneId, string dnsId, HttpRequest request, bool create)
    {
        var zone = _zones.FirstOrDefault(z => (string?)z["id"] == zoneId);
        if (zone is null || !_records.TryGetValue(zoneId, out var records))
            return Failure(StatusCodes.Status404NotFound, 7003, "Could not route to /zones/" + zoneId);
        if (!create && !records.ContainsKey(dnsId))
            return Failure(StatusCodes.Status404NotFound, 81044, "Record does not exist.");

        JsonObject? body;
        try
        {
            body = await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            body = null;
        }
        if (body is null || string.IsNullOrEmpty((string?)body["type"]) || string.IsNullOrEmpty((string?)body["name"]) || string.IsNullOrEmpty((string?)body["content"]))
            return Failure(StatusCodes.Status400BadRequest, 9000, "DNS record type, name and content are required.");

        var now = DateTime.UtcNow.ToString("O");
        // The name is stored exactly as sent and an identical record is accepted again. The real
        // API expands a relative name to the full host name and refuses an exact duplicate.
        var record = new JsonObject
        {
            ["id"] = dnsId,
            ["zone_id"] = zoneId,
            ["zone_name"] = (string?)zone["name"],
            ["type"] = (string?)body["type"],
            ["name"] = (string?)body["name"],
            ["content"] = (string?)body["content"],
            ["ttl"] = body["ttl"]?.GetValue<int>() is > 0 and var ttl ? ttl : 1,
            ["proxied"] = body["proxied"]?.GetValue<bool>() ?? false,
            ["proxiable"] = true,
            ["locked"] = false,
            ["created_on"] = create ? now : (string?)records[dnsId]["created_on"],
            ["modified_on"] = now
        };
        records[dnsId] = record;
        return Success(record);
    }

    private static IResult Page(List<JsonObject> items, int? page, int? perPage)
    {
        // Both lists default to 20 a page and accept any size, while the real API defaults DNS
        // record lists to 100 and bounds per_page.
        var size = perPage is > 0 ? perPage.Value : 20;
        var number = page is > 0 ? page.Value : 1;
        var slice = items.Skip((number - 1) * size).Take(size).Select(i => i.DeepClone()).ToArray();
        return Results.Json(new JsonObject
        {
            ["success"] = true,
            ["errors"] = new JsonArray(),
            ["messages"] = new JsonArray(),
            ["result"] = new JsonArray(slice),
            ["result_info"] = new JsonObject
            {
                ["page"] = number,
                ["per_page"] = size,
                ["count"] = slice.Length,
                ["total_count"] = items.Count,
                ["total_pages"] = (items.Count + size - 1) / size
            }
        });
    }

    private static IResult Success(JsonObject result)
        => Results.Json(new JsonObject
        {
            ["success"] = true,
            ["errors"] = new JsonArray(),
            ["messages"] = new JsonArray(),
            ["result"] = result.DeepClone()
        });

    private static IResult Failure(int status, int code, string message)
        => Results.Json(new JsonObject
        {
            ["success"] = false,
            ["errors"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }),
            ["messages"] = new JsonArray(),
            ["result"] = null
        }, statusCode: status);
}
