/*
 * Base Razor Pages model that gates every page handler on sign-in and on a store held in the
 * session, then logs and times the request and turns handler exceptions into a redirect to an
 * error page. OnPageHandlerExecuting runs before the handler and OnPageHandlerExecuted after it,
 * sharing the timer kept in _requestTimer. Derived pages also get claim, timezone and
 * session-store helpers. They also get a storefront cache invalidation call that contacts the
 * store's own domain and falls back to a reload endpoint when targeted invalidation does not
 * succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;
using System.Net;

namespace obrono.lib.helpers.Helpers.Controllers;

public class KoManagerPageModel<T> : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly ILogService<T> _logger;
    /// <summary>
    /// Set only once both access checks in OnPageHandlerExecuting pass, and disposed in
    /// OnPageHandlerExecuted, so it may still be null there.
    /// </summary>
    private IDisposable? _requestTimer;

    public KoManagerPageModel(IConfiguration configuration, ILogService<T> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public string? CurrentCulture { get; set; }

    /// <summary>
    /// Both properties re-read the session on every access rather than caching a value.
    /// </summary>
    public StoreView? Store => GetStore();
    public long StoreId => GetStoreId();

    #region Logger
        protected void LogInformation(string message, object additionalData)
        {
            _logger.LogInformation(message, additionalData);
        }

        protected void LogWarning(string message, object additionalData)
        {
            _logger.LogWarning(message, additionalData);
        }

        protected void LogError(string message)
        {
            _logger.LogError(message);
        }

        protected void LogError(Exception ex, string message)
        {
            _logger.LogError(ex, message);
        }

        protected void LogError(string message, object additionalData)
        {
            _logger.LogError(message, additionalData);
        }
    #endregion

    #region Private
        /// <summary>
        /// Returns (onModel, onHandler), checking the page model type and the handler method, both
        /// with inheritance. A null handler method counts as not marked. Callers only OR the two
        /// flags, so the order they destructure them in does not change the outcome.
        /// </summary>
        private (bool onModel, bool onHandler) CheckAttribute<TAttribute>(PageHandlerExecutingContext context) where TAttribute : Attribute
        {
            var attributeOnHandler = context.HandlerMethod?.MethodInfo.GetCustomAttributes(typeof(TAttribute), true).Any() == true;
            var attributeOnModel = GetType().GetCustomAttributes(typeof(TAttribute), true).Any();
            return (attributeOnModel, attributeOnHandler);
        }

        /// <summary>
        /// Order matters: the sign-in check comes before the store check, and both come before any
        /// ViewData, logging or timing. A redirected request therefore never starts the timer.
        /// </summary>
        public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
        {
            CurrentCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
            // The same value goes to both redirects, which encode it once as a route value, and to
            // ViewData["ReturnUrl"].
            var returnUrl = RequestHelper.CurrentUrl(HttpContext);
            var authenticated = context.HttpContext.User.Identity?.IsAuthenticated ?? false;

            (bool hasAttrAnon, bool hasAttrAnonPage) = CheckAttribute<AllowAnonymousAttribute>(context);
            // Marking either the model class or the handler method with AllowAnonymous is enough.
            // The anonymous object becomes a returnUrl query value on the sign-in page.
            if (!hasAttrAnonPage && !hasAttrAnon && !authenticated)
            {
                context.Result = new RedirectToPageResult("/SignIn", new { returnUrl });
                return;
            }

            (bool hasAttr, bool hasAttrPage) = CheckAttribute<KoWithoutStoreIdSessionAttribute>(context);
            // This check also applies to anonymous pages. For example, a page marked
            // AllowAnonymous but not KoWithoutStoreIdSession, with no store in the session, is
            // sent to /Context/Choose.
            if (!hasAttrPage && !hasAttr && HttpContext.GetSessionStore() is null)
            {
                context.Result = new RedirectToPageResult("/Context/Choose", new { returnUrl });
                return;
            }

            ViewData["ReturnUrl"] = returnUrl;
            ViewData["ContextStoreName"] = HttpContext.GetSessionStore()?.Dominio;
            ViewData["Version"] = _configuration["Program:AppVersion"];

            var url = context.HttpContext.Request.GetDisplayUrl();
            var method = context.HttpContext.Request.Method;
            // Header names containing "auth" or "cookie" in any case, such as Authorization,
            // Set-Cookie or X-Auth-Token, are dropped before logging.
            var headers = context.HttpContext.Request.Headers
                .Where(h => !h.Key.ToLower().Contains("auth") && !h.Key.ToLower().Contains("cookie"))
                .ToDictionary(h => h.Key, h => h.Value.ToString());

            var query = context.HttpContext.Request.Query
                .ToDictionary(q => q.Key, q => q.Value.ToString());

            // The form is only read for form content types. Fields whose names contain "pass",
            // such as Password or ConfirmPassword, are left out. Other requests log an empty
            // dictionary.
            var form = context.HttpContext.Request.HasFormContentType
                ? context.HttpContext.Request.Form
                    .Where(f => !f.Key.ToLower().Contains("pass"))
                    .ToDictionary(f => f.Key, f => f.Value.ToString())
                : [];

            // The timer label embeds the full display URL, including the query string.
            _requestTimer = _logger.MeasureTime($"Page: {url}", tags: ["request"]);

            _logger.LogInformation(
                operationName: "Begin Page Handler",
                additionalData: new
                {
                    Headers = headers,
                    Query = query,
                    Form = form,
                    ItemList = context.HttpContext.Request.Path.ToString(),
                    Method = method,
                    Url = url,
                    Authenticated = authenticated
                },
                tags: ["request"]);

            base.OnPageHandlerExecuting(context);
        }

        public override void OnPageHandlerExecuted(PageHandlerExecutedContext context)
        {
            var displayUrl = context.HttpContext.Request.GetDisplayUrl();
            // Only an ObjectResult carries a status code here. Page, redirect and other results
            // log null.
            var statusCode = (context.Result as ObjectResult)?.StatusCode;
            var headers = context.HttpContext.Request.Headers
                .Where(w => !w.Key.ToLower().Contains("auth") && !w.Key.ToLower().Contains("cookie"))
                .ToDictionary(h => h.Key, h => h.Value.ToString());

            if (context.Exception is not null)
            {
                // Marking the exception handled keeps it from propagating. The handler's result is
                // replaced by the redirect to /Error below.
                context.ExceptionHandled = true;

                _logger.LogError(
                    ex: context.Exception,
                    operationName: "Unhandled exception in Razor Page",
                    additionalData: new
                    {
                        Headers = headers,
                        Path = context.HttpContext.Request.Path,
                        Method = context.HttpContext.Request.Method,
                        StatusCode = statusCode
                    });

                // If no TempData factory is registered, the message and stack trace are simply not
                // passed on. The redirect to /Error still happens.
                var tempDataFactory = context.HttpContext.RequestServices.GetService(typeof(ITempDataDictionaryFactory)) as ITempDataDictionaryFactory;
                var tempData = tempDataFactory?.GetTempData(context.HttpContext);
                if (tempData is not null)
                {
                    tempData["ExceptionMessage"] = context.Exception.Message;
                    tempData["ExceptionStackTrace"] = context.Exception.StackTrace;
                }

                context.Result = new RedirectToPageResult("/Error");
            }
            else
            {
                _logger.LogInformation(operationName: "End Page Handler",
                   additionalData: new
                   {
                       Headers = headers,
                       StatusCode = statusCode,
                       Path = context.HttpContext.Request.Path,
                       Method = context.HttpContext.Request.Method,
                       DisplayUrl = displayUrl
                   },
                   tags: ["response"]);
            }

            // Null-conditional because the timer is only created when the executing step ran to
            // the end.
            _requestTimer?.Dispose();
            base.OnPageHandlerExecuted(context);
        }
    #endregion

    #region context

        protected Dictionary<string, string>? GetUserClaims()
        {
            return User?.GetUserClaims();
        }
        protected string? GetClaimValue(string claimType)
        {
            return User?.GetClaimValue(claimType);
        }
        protected string GetTimezoneId()
        {
            return HttpContext.GetTimezoneId();
        }
        protected TimeZoneInfo GetTimezoneInfo()
        {
            return HttpContext.GetTimezoneInfo();
        }
        protected string? SetTimezoneId(string timezoneId)
        {
            return HttpContext.SetTimezoneId(timezoneId);
        }
        protected string? GetClientId()
        {
            return User?.GetClientId();
        }

        protected StoreView? GetStore()
        {
            return HttpContext.GetSessionStore();
        }
        protected long GetStoreId()
        {
            return HttpContext.GetStoreId();
        }
        protected string? GetAccountId()
        {
            return User?.GetAccountId();
        }
        protected List<string>? GetUserRoles()
        {
            return User?.GetUserRoles();
        }

        protected async Task InvalidateStoreFrontCacheAsync(params string[] features)
        {
            // Normalizes the feature names. For example, {" Menu ", "menu", "", null} becomes
            // {"menu"}, and a null array is treated as empty.
            var validFeatures = (features ?? Array.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.Trim().ToLowerInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no usable features or no store domain, the method returns without any request
            // or log entry.
            if (validFeatures.Count == 0)
            {
                return;
            }

            var domain = GetStore()?.Dominio;
            if (string.IsNullOrWhiteSpace(domain))
            {
                return;
            }

            // The HTTP client is resolved from the request's services on each call. If it is
            // absent, only a warning is logged and no fallback is attempted.
            var httpClientService = HttpContext.RequestServices.GetService(typeof(IHttpClientService)) as IHttpClientService;
            if (httpClientService is null)
            {
                _logger.LogWarning(
                    operationName: "IHttpClientService not available to invalidate storefront cache",
                    additionalData: new
                    {
                        Domain = domain,
                        Features = validFeatures
                    });
                return;
            }

            var featuresQuery = string.Join("&", validFeatures.Select(f => $"feature={WebUtility.UrlEncode(f)}"));
            var invalidateUrl = $"https://{domain}/StoreCache/Invalidate?{featuresQuery}";

            try
            {
                // A success status is the only path that skips the legacy reload below. A
                // non-success status or a thrown exception is logged and then falls through to the
                // fallback.
                var invalidateResult = await httpClientService.GetRequest<object, object>(invalidateUrl).ConfigureAwait(false);
                if (invalidateResult.Result?.IsSuccessStatusCode == true)
                {
                    return;
                }

                _logger.LogWarning(
                    operationName: "Storefront cache invalidation endpoint returned non-success",
                    additionalData: new
                    {
                        Url = invalidateUrl,
                        StatusCode = (int?)invalidateResult.Result?.StatusCode,
                        Features = validFeatures
                    });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    operationName: "Storefront cache invalidation endpoint failed",
                    additionalData: new
                    {
                        Url = invalidateUrl,
                        Features = validFeatures,
                        Error = ex.Message
                    });
            }

            // Fallback to legacy reload if targeted invalidation is unavailable.
            var legacyReloadUrl = $"https://{domain}/StoreToRedis/Index";
            try
            {
                // The fallback's response is ignored. Only an exception from it is logged, and the
                // method never throws to its caller.
                await httpClientService.GetRequest<object, object>(legacyReloadUrl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    operationName: "Storefront legacy cache reload fallback failed",
                    additionalData: new
                    {
                        Url = legacyReloadUrl,
                        Error = ex.Message
                    });
            }
        }
    #endregion
}

/// <summary>
/// Applied to a page model class or a handler method, it skips the session-store check in
/// OnPageHandlerExecuting. Because it is inherited, subclasses of a marked model skip the check as
/// well.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class KoWithoutStoreIdSessionAttribute : Attribute
{
    public KoWithoutStoreIdSessionAttribute() { }
}
