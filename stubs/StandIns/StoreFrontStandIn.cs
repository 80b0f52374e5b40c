using System.Collections.Concurrent;

namespace StandIns;

/// <summary>
/// Stands in for a store's storefront, reached at the store's Dominio (over HTTPS when the host is
/// given a certificate). GET /StoreCache/Invalidate?feature=a&amp;feature=b drops those parts of its
/// cache when it knows them all (StoreFront:Features, comma-separated), else answers 400; GET
/// /StoreToRedis/Index reloads the whole cache. It keeps each call it took, with the host it was
/// reached at.
/// </summary>
public class StoreFrontStandIn(IConfiguration configuration)
{
    public sealed record Call(string Host, string Action, string[] Features);

    private readonly ConcurrentQueue<Call> _calls = new();

    public IReadOnlyCollection<Call> Calls => _calls;

    public void Map(WebApplication app)
    {
        app.MapGet("/StoreCache/Invalidate", (HttpContext context) =>
        {
            var known = (configuration["StoreFront:Features"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var features = context.Request.Query["feature"].OfType<string>().ToArray();
            if (features.Length == 0 || features.Any(f => !known.Contains(f)))
                return Results.BadRequest(new { error = "Unknown feature" });
            _calls.Enqueue(new Call(context.Request.Host.Value ?? "", "invalidate", features));
            return Results.Ok(new { invalidated = features });
        });
        app.MapGet("/StoreToRedis/Index", (HttpContext context) =>
        {
            _calls.Enqueue(new Call(context.Request.Host.Value ?? "", "reload", []));
            return Results.Ok(new { reloaded = true });
        });
    }
}
