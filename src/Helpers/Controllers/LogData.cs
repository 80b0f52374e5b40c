/*
 * Builds log payloads for an HTTP request and its response from the wrapped HttpRequest and the
 * current Activity. Each property is computed on every read rather than captured at construction,
 * so values reflect the request at the time the payload is serialized. Headers and query fields
 * are filtered to fixed allow-lists and each value is cut to 256 characters. ResponseLogData
 * reuses RequestLogData's URL and header helpers, so both payloads share the same filtering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace obrono.lib.helpers.Helpers.Controllers;

internal sealed class RequestLogData
{
    private const int MaxValueChars = 256;

    /// <summary>
    /// Matching ignores case, so "content-type" passes; any header not in this set is left out of
    /// the payload.
    /// </summary>
    private static readonly HashSet<string> AllowedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type",
        "User-Agent",
        "Accept",
        "TraceParent",
        "X-Correlation-ID",
    };

    private static readonly HashSet<string> AllowedQueryFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "pageNumber",
        "pageSize",
        "overwriteCache",
    };

    private readonly HttpRequest _request;

    public RequestLogData(HttpRequest request, bool authenticated)
    {
        _request = request;
        Authenticated = authenticated;
    }

    public bool Authenticated { get; }
    public string Path => _request.Path.ToString();
    public string Method => _request.Method;
    /// <summary>
    /// Null when no Activity is current, for example outside a traced request.
    /// </summary>
    public string? TraceId => Activity.Current?.TraceId.ToString();
    public string? SpanId => Activity.Current?.SpanId.ToString();
    public string DisplayUrl => UrlWithoutQuery(_request);
    public Dictionary<string, string> Headers => HeadersOf(_request);

    /// <summary>
    /// A query key with several values becomes one comma-joined string through
    /// StringValues.ToString before truncation.
    /// </summary>
    public Dictionary<string, string> QueryStrings =>
        _request.Query
            .Where(q => AllowedQueryFields.Contains(q.Key))
            .ToDictionary(q => q.Key, q => Limit(q.Value.ToString()));

    // Multipart/form-data bodies can be large, binary (file uploads), and contain unvetted data.
    // Never surface form values in log payloads.
    public Dictionary<string, string> Forms => new();

    /// <summary>
    /// Includes PathBase but never the query string, so query values only reach logs through the
    /// filtered QueryStrings.
    /// </summary>
    internal static string UrlWithoutQuery(HttpRequest r)
        => $"{r.Scheme}://{r.Host}{r.PathBase}{r.Path}";

    internal static Dictionary<string, string> HeadersOf(HttpRequest r)
        => r.Headers
            .Where(h => AllowedHeaders.Contains(h.Key))
            .ToDictionary(h => h.Key, h => Limit(h.Value.ToString()));

    /// <summary>
    /// Null passes through unchanged; a 300-character value keeps its first 256 characters.
    /// </summary>
    private static string Limit(string value)
        => value is null || value.Length <= MaxValueChars ? value : value[..MaxValueChars];
}

internal sealed class ResponseLogData
{
    private readonly HttpRequest _request;

    /// <summary>
    /// StatusCode is nullable so a payload can be built before a status is known.
    /// </summary>
    public ResponseLogData(HttpRequest request, int? statusCode)
    {
        _request = request;
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
    public string Path => _request.Path.ToString();
    public string Method => _request.Method;
    public string? TraceId => Activity.Current?.TraceId.ToString();
    public string? SpanId => Activity.Current?.SpanId.ToString();
    public string DisplayUrl => RequestLogData.UrlWithoutQuery(_request);
    public Dictionary<string, string> Headers => RequestLogData.HeadersOf(_request);
}
