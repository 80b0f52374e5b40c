using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Stands in for the log API: POST {any prefix}/internal/save keeps what it receives (a batch,
/// sent as a JSON array, is kept item by item), and GET on the same path reads all of it back.
/// </summary>
public class LogApiStandIn
{
    private readonly ConcurrentQueue<JsonNode?> _documents = new();

    public IReadOnlyCollection<JsonNode?> Documents => _documents;

    public void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.Value?.EndsWith("/internal/save", StringComparison.OrdinalIgnoreCase) != true)
            {
                await next();
                return;
            }

            if (HttpMethods.IsGet(context.Request.Method))
            {
                await context.Response.WriteAsJsonAsync(_documents.ToArray());
                return;
            }

            if (!HttpMethods.IsPost(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }

            JsonNode? received;
            try
            {
                received = await JsonNode.ParseAsync(context.Request.Body);
            }
            catch (JsonException)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var items = received is JsonArray batch ? batch.Select(i => i?.DeepClone()).ToList() : [received];
            foreach (var item in items)
                _documents.Enqueue(item);

            await context.Response.WriteAsJsonAsync(new { saved = items.Count });
        });
    }
}
