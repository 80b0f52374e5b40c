/*
 * Logs the start and end of every controller request, times it, and refuses calls before the
 * action runs. OnActionExecuting starts a timer kept in _requestTimer and logs the request's
 * headers (dropping any whose name contains "auth" or "cookie"), its query and its form fields
 * (dropping keys containing "pass"). It then returns 403 when the user is not authenticated and
 * AllowAnonymous is on neither the action nor the controller. It returns 400 when
 * GetSessionStore() finds nothing and KoWithoutStoreIdSession is absent. OnActionExecuted logs the
 * end with the status and disposes the same timer, so the two hooks share that field.
 */
using obrono.lib.helpers.Logging;
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.Helpers.Controllers;
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Controllers;

public abstract class KoApiManagerController<T>(IConfiguration configuration, ILogService<T> logger)
    : KoApiActionResult<T>(configuration, logger)
{
    private readonly IConfiguration _configuration = configuration;
    private readonly ILogService<T> _logger = logger;
    private IDisposable? _requestTimer;

    /// <summary>
    /// Looks on both the action method and the controller's runtime type, inherited attributes
    /// included, so an attribute on a derived controller class counts. The action lookup gives
    /// false when the descriptor is not a ControllerActionDescriptor.
    /// </summary>
    private (bool hasClass, bool hasAction) CheckAttribute<TAttribute>(ActionExecutingContext context)
        where TAttribute : Attribute
    {
        var action = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo;
        var hasAttributeAction = action?.GetCustomAttributes(typeof(TAttribute), true).Any() ?? false;
        var hasAttributeClass = GetType().GetCustomAttributes(typeof(TAttribute), true).Any();

        return (hasAttributeClass, hasAttributeAction);
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var url = context.HttpContext.Request.GetDisplayUrl();
        var method = context.HttpContext.Request.Method;
        var isAuthenticated = context.HttpContext.User.Identity?.IsAuthenticated ?? false;
        
        // The returned disposable ends the measurement, so every exit path below must dispose it.
        _requestTimer = _logger.MeasureTime(
            "Operation: " + url,
            "request"
        );

        // The name test is case-insensitive through ToLower, so "Authorization" and "Cookie" are
        // both dropped. A header with several values becomes one comma-joined string.
        var headers = context.HttpContext.Request.Headers
            .Where(w =>
                w.Key.ToLower().Contains("auth") == false &&
                w.Key.ToLower().Contains("cookie") == false)
            .ToDictionary(h => h.Key, h => h.Value.ToString());

        var query = context.HttpContext.Request.Query
            .ToDictionary(q => q.Key, q => q.Value.ToString());

        // The form is read only for form content types, so a JSON body logs an empty dictionary
        // here.
        var formData = context.HttpContext.Request.HasFormContentType
            ? context.HttpContext.Request.Form
                .Where(f => f.Key.ToLower().Contains("pass") == false)
                .ToDictionary(f => f.Key, f => f.Value.ToString())
            : new Dictionary<string, string>();

        _logger.LogInformation("Begin of operation",
            new
            {
                headers,
                query,
                form = formData,
                controllerAction = context.HttpContext.Request.Path.ToString(),
                operation = method,
                operationUrl = url,
                isAuthenticated
            }, new[] { "request" });
        
        var allowAnonymous = CheckAttribute<AllowAnonymousAttribute>(context);
        
        // The call is refused only when all three are false; an attribute on either the class or
        // the action is enough to let an anonymous caller through.
        if (!allowAnonymous.hasAction && !allowAnonymous.hasClass && !isAuthenticated)
        {
            context.Result = Forbidden("Not authenticated");
            // OnActionExecuted does not run for a refused call, so the timing ends here.
            _requestTimer?.Dispose();

            return;
        }
        
        var koWithoutStoreId = CheckAttribute<KoWithoutStoreIdSessionAttribute>(context);

        if (!koWithoutStoreId.hasAction && !koWithoutStoreId.hasClass && context.HttpContext.GetSessionStore() == null)
        {
            context.Result = BadRequest(new List<Error> { new("Missing session parameters") });
            _requestTimer?.Dispose();

            return;
        }
        
        // Reached only when neither check set a Result.
        base.OnActionExecuting(context);
    }

    public override void OnActionExecuted(ActionExecutedContext context)
    {
        var requestUrl = context.HttpContext.Request.GetDisplayUrl();
        // Null when the result is not an ObjectResult, or when it is one without a StatusCode set.
        var status = (context.Result as ObjectResult)?.StatusCode;
        var requestHeaders = context.HttpContext.Request.Headers
            .Where(w =>
                w.Key.ToLower().Contains("auth") == false &&
                w.Key.ToLower().Contains("cookie") == false)
            .ToDictionary(h => h.Key, h => h.Value.ToString());

        _logger.LogInformation("End of operation",
            new
            {
                headers = requestHeaders,
                status = status,
                controllerAction = context.HttpContext.Request.Path.ToString(),
                operation = context.HttpContext.Request.Method,
                operationUrl = requestUrl
            }, new[] { "response" });

        _requestTimer?.Dispose();

        base.OnActionExecuted(context);
    }

    /// <summary>
    /// Only delegates to the base, which runs the two synchronous hooks around the action.
    /// </summary>
    public override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        return base.OnActionExecutionAsync(context, next);
    }
}
