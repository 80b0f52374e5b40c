/*
 * Logs each controller action's request and response through the injected log service.
 * OnActionExecuting records a UTC start time and logs the request's headers, query and form
 * values. OnActionExecuted works out the final status code and maps it to a stage, level and tags.
 * It then logs the elapsed time and any exception. OnActionExecuting must run before
 * OnActionExecuted on the same instance, because the elapsed time is computed from the start time
 * the first call stores.
 */
using System;
using System.Linq;
using obrono.lib.helpers.Helpers.Controllers;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Log;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Controllers;

/// <summary>
/// Derived controllers get the request and response logging by inheriting both overrides, which
/// call the base filter methods only after logging.
/// </summary>
public abstract class KoApiController<T> : KoApiActionResult<T>
{
  private readonly IConfiguration _configuration;
  private readonly ILogService<T> _logger;
  /// <summary>
  /// Round-trip ("o") UTC timestamp, written in OnActionExecuting and parsed back in
  /// OnActionExecuted to measure elapsed time.
  /// </summary>
  private string _startTime;

  public KoApiController(IConfiguration configuration, ILogService<T> logger) : base(configuration, logger)
  {
    _configuration = configuration;
    _logger = logger;
  }

  [NonAction]
  public bool OverwriteCache()
  {
    // NonAction keeps MVC from exposing this helper as an endpoint; actions call it to decide from
    // the current request whether to skip cached data.
    return CacheBypassHelper.ShouldBypassCache(Request);
  }

  public override void OnActionExecuting(ActionExecutingContext context)
  {
    var fullUrl = context.HttpContext.Request.GetDisplayUrl();

    _startTime = DateTime.UtcNow.ToString("o");

    // The key is lowercased before matching, so Authorization, Cookie and any header name
    // containing either fragment stay out of the log.
    var headers = context.HttpContext.Request.Headers
      .Where(h => !h.Key.ToLower().Contains("auth") && !h.Key.ToLower().Contains("cookie"))
      .ToDictionary(h => h.Key, h => h.Value.ToString());

    var query = context.HttpContext.Request.Query
      .ToDictionary(q => q.Key, q => q.Value.ToString());

    // Form is read only for form content types, since reading it otherwise throws; fields whose
    // name contains "pass", such as password or passcode, are dropped.
    var form = context.HttpContext.Request.HasFormContentType
      ? context.HttpContext.Request.Form
          .Where(f => !f.Key.ToLower().Contains("pass"))
          .ToDictionary(f => f.Key, f => f.Value.ToString())
      : [];

    _logger.LogCustomAsync(new LogResult
    {
      AdditionalData = new { headers, query, form, Path = context.HttpContext.Request.Path.ToString(), context.HttpContext.Request.Method, fullUrl },
      StartTime = _startTime,
      LogLevel = LogLevel.Information,
      Type = "request",
      OperationName = $"{context.HttpContext.Request.Method} {context.HttpContext.Request.Path}",
      Tags = ["request", "controller"]
    });

    base.OnActionExecuting(context);
  }

  public override void OnActionExecuted(ActionExecutedContext context)
  {
    var fullUrl = $"{context.HttpContext.Request.Scheme}://{context.HttpContext.Request.Host}{context.HttpContext.Request.Path}{context.HttpContext.Request.QueryString}";
    // The result's own status comes first (an ObjectResult's, or a status-only result's such as
    // NotFound), because the response status may not be set yet when the action returns.
    var statusCode = (context.Result as IStatusCodeActionResult)?.StatusCode ?? context.HttpContext.Response.StatusCode;

    var headers = context.HttpContext.Request.Headers
    .Where(h => !h.Key.ToLower().Contains("auth") && !h.Key.ToLower().Contains("cookie"))
    .ToDictionary(h => h.Key, h => h.Value.ToString());

    var exception = context.Exception;

    // A thrown exception overrides whatever status the result reported, so the call is logged as a
    // server error.
    if (exception != null)
      statusCode = 500;

    (string stage, LogLevel logLevel, string[] tags) = GetLogMetadataByStatusCode(statusCode);

    var endTime = DateTime.UtcNow.ToString("o");
    // Both timestamps are parsed back from their "o" strings; for example, starting at
    // 12:00:00.100Z and ending at 12:00:00.350Z gives 250 ms.
    var elapsedMilliseconds = (DateTime.Parse(endTime) - DateTime.Parse(_startTime)).TotalMilliseconds;

    var logResult = new LogResult
    {
      AdditionalData = (statusCode, context.HttpContext.Request.Path.ToString(), context.HttpContext.Request.Method, fullUrl),
      LogLevel = logLevel,
      Type = stage,
      OperationName = $"{context.HttpContext.Request.Method} {context.HttpContext.Request.Path} {statusCode}",
      Tags = tags,
      StartTime = _startTime,
      EndTime = endTime,
      ElapsedMilliseconds = elapsedMilliseconds
    };

    if (exception != null)
      logResult.Exception = exception;

    _logger.LogCustomAsync(logResult);

    base.OnActionExecuted(context);
  }

  /// <summary>
  /// Checks run from most to least specific, so 401, 403 and 404 get their own stage before the
  /// general 4xx branch. For example, 404 gives "notFound" and 422 gives "clientError", and codes
  /// below 200 get a plain "response" without the success tag.
  /// </summary>
  private (string, LogLevel, string[]) GetLogMetadataByStatusCode(int statusCode)
  {
    if (statusCode >= 500)
      return ("responseError", LogLevel.Error, ["response", "error", "server", "elapsedtime"]);

    if (statusCode == 401)
      return ("unauthorized", LogLevel.Warning, ["response", "unauthorized"]);

    if (statusCode == 403)
      return ("forbidden", LogLevel.Warning, ["response", "forbidden"]);

    if (statusCode == 404)
      return ("notFound", LogLevel.Warning, ["response", "notfound"]);

    if (statusCode >= 400)
      return ("clientError", LogLevel.Warning, ["response", "client"]);

    if (statusCode >= 300)
      return ("redirect", LogLevel.Information, ["response", "redirect"]);

    if (statusCode >= 200)
      return ("response", LogLevel.Information, ["response", "success", "elapsedtime"]);

    return ("response", LogLevel.Information, ["response"]);
  }
}
