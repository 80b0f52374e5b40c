/*
 * Documents live in one dictionary keyed by index, type and id. Unlike Elasticsearch, answers
 * carry no _version, _shards or _score, a body need not be a JSON object, and a missing index
 * gives a flat error instead of a nested one.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Stands in for the search engine that the document indexing calls reach, under /elastic:
/// POST /{index}/{type} stores a document under a new id, PUT /{index}/{type}/{id} stores or
/// replaces it, GET /{index}/{type}/{id} reads it, and GET /{index}/_search lists the index.
/// Documents are kept in memory.
/// </summary>
public class SearchStandIn
{
    private readonly ConcurrentDictionary<(string Index, string Type, string Id), JsonNode?> _documents = new();

    public void Map(WebApplication app)
    {
        var search = app.MapGroup("/elastic");

        search.MapPost("/{index}/{type}", async (string index, string type, HttpRequest request)
            => await Store(index, type, Guid.NewGuid().ToString("N"), request));

        search.MapPut("/{index}/{type}/{id}", async (string index, string type, string id, HttpRequest request)
            => await Store(index, type, id, request));

        search.MapGet("/{index}/{type}/{id}", (string index, string type, string id)
            => _documents.TryGetValue((index, type, id), out var source)
                ? Results.Json(new { _index = index, _type = type, _id = id, found = true, _source = source })
                : Results.Json(new { _index = index, _type = type, _id = id, found = false }, statusCode: StatusCodes.Status404NotFound));

        search.MapGet("/{index}/_search", (string index) =>
        {
            var hits = _documents
                .Where(d => d.Key.Index == index)
                .Select(d => new { _index = d.Key.Index, _type = d.Key.Type, _id = d.Key.Id, _source = d.Value })
                .ToList();

            return hits.Count == 0
                ? Results.Json(new { error = "index_not_found", index }, statusCode: StatusCodes.Status404NotFound)
                : Results.Json(new { hits = new { total = hits.Count, hits } });
        });
    }

    private async Task<IResult> Store(string index, string type, string id, HttpRequest request)
    {
        JsonNode? document;
        try
        {
            document = await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { error = "invalid_json" });
        }

        var created = true;
        _documents.AddOrUpdate((index, type, id), document, (_, _) => { created = false; return document; });
        return Results.Json(new { _index = index, _type = type, _id = id, result = created ? "created" : "updated" },
            statusCode: created ? StatusCodes.Status201Created : StatusCodes.Status200OK);
    }
}
