/*
 * CacheBypassHelper reads a cache-bypass flag from the query string. The result classes wrap their
 * bodies or errors in response envelopes that carry the Program:AppVersion setting and a status
 * code. Each class also sets the HTTP StatusCode to that same number, so the envelope and the
 * response status agree.
 */
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Net;

namespace obrono.lib.helpers.Helpers.General;

public static class CacheBypassHelper
{
    public static bool ShouldBypassCache(HttpRequest? request)
    {
        return request is not null && ShouldBypassCache(request.Query);
    }

    /// <summary>
    /// overwriteCache takes precedence, and "cache" is read only when overwriteCache is absent. For
    /// example, ?overwriteCache=false&amp;cache=true gives false.
    /// </summary>
    public static bool ShouldBypassCache(IQueryCollection? query)
    {
        if (query == null)
        {
            return false;
        }

        if (query.TryGetValue("overwriteCache", out var overwriteCache))
        {
            return ParseBypassFlag(overwriteCache);
        }

        if (query.TryGetValue("cache", out var cache))
        {
            return ParseBypassFlag(cache);
        }

        return false;
    }

    /// <summary>
    /// Blank gives false, and "true"/"false" parse as booleans in any case. "0", "no" and "off"
    /// give false. Any other text gives true, e.g. "1", "yes" or "x". Repeated keys are
    /// comma-joined first, so "a,b" gives true.
    /// </summary>
    private static bool ParseBypassFlag(Microsoft.Extensions.Primitives.StringValues values)
    {
        var text = values.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim();
        if (bool.TryParse(normalized, out var parsed))
        {
            return parsed;
        }

        if (string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "no", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "off", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}

public class CustomOkResult<T> : ObjectResult
{
    public CustomOkResult(IConfiguration configuration, T body) : base(
        new ApiMiddlewareResponse<T>(configuration["Program:AppVersion"], 200, body))
    {
        StatusCode = 200;
    }
}

public class CustomOkEmptyResult : ObjectResult
{
    public CustomOkEmptyResult(IConfiguration configuration) : base(
        new ApiEmptyResponse(configuration["Program:AppVersion"], 200))
    {
        StatusCode = 200;
    }
}

public class CustomCreatedResult<T> : ObjectResult
{
    public CustomCreatedResult(IConfiguration configuration, T body) : base(
        new ApiMiddlewareResponse<T>(configuration["Program:AppVersion"], 201, body))
    {
        StatusCode = 201;
    }
}

public class CustomCreatedEmptyResult : ObjectResult
{
    public CustomCreatedEmptyResult(IConfiguration configuration) : base(
        new ApiEmptyResponse(configuration["Program:AppVersion"], 201))
    {
        StatusCode = 201;
    }
}

/// <summary>
/// The envelope still holds a body slot, set to default(T), e.g. null for reference types.
/// </summary>
public class CustomNoContentResult<T> : ObjectResult
{
    public CustomNoContentResult(IConfiguration configuration) : base(new ApiMiddlewareResponse<T>(
        configuration["Program:AppVersion"], 204, default(T)))
    {
        StatusCode = 204;
    }
}

public class CustomBadRequestResult : ObjectResult
{
    /// <summary>
    /// The list is passed through as given, so an empty list gives an error envelope with no
    /// errors.
    /// </summary>
    public CustomBadRequestResult(IConfiguration configuration, List<Error> errors) : base(new ApiResponseErrors(
        configuration["Program:AppVersion"], 400, errors))
    {
        StatusCode = 400;
    }
}

public class CustomForbiddenResult : ObjectResult
{
    public CustomForbiddenResult(IConfiguration configuration, List<Error> errors) : base(new ApiResponseErrors(
        configuration["Program:AppVersion"], 403, errors))
    {
        StatusCode = 403;
    }
}

public class CustomNotFoundResult : ObjectResult
{
    /// <summary>
    /// The single message becomes a one-item error list.
    /// </summary>
    public CustomNotFoundResult(IConfiguration configuration, string errorMessage) : base(new ApiResponseErrors(
        configuration["Program:AppVersion"], 404, new List<Error> { new(errorMessage) }))
    {
        StatusCode = 404;
    }
}

public class CustomInternalServerErrorResult : ObjectResult
{
    public CustomInternalServerErrorResult(IConfiguration configuration, string errorMessage) : base(
        new ApiResponseErrors(configuration["Program:AppVersion"], 500,
            new List<Error> { new(errorMessage) }))
    {
        StatusCode = 500;
    }
}

/// <summary>
/// Any status in the error envelope; a null message gives an empty error list.
/// </summary>
public class AnyErrorResult : ObjectResult
{
    /// <summary>
    /// The enum is cast to its number, e.g. HttpStatusCode.Conflict gives 409 in both the envelope
    /// and the response.
    /// </summary>
    public AnyErrorResult(IConfiguration configuration, HttpStatusCode statusCode, string? errorMessage) : base(
        new ApiResponseErrors(configuration["Program:AppVersion"], (int)statusCode,
            errorMessage is null ? new List<Error>() : new List<Error> { new(errorMessage) }))
    {
        StatusCode = (int)statusCode;
    }
}
