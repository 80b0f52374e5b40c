/*
 * Middleware that lets the rest of the pipeline run and then, if the response status is 401,
 * records a warning. The warning holds the path, method, user name, query string and request
 * headers. Headers whose name contains "auth" or "cookie" are left out.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using obrono.lib.helpers.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Helpers.Middleware
{
    public class UnauthorizedLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogService<UnauthorizedLoggingMiddleware> _logger;
        private readonly IConfiguration _configuration;

        public UnauthorizedLoggingMiddleware(RequestDelegate next, ILogService<UnauthorizedLoggingMiddleware> logger, IConfiguration configuration)
        {
            _next = next;
            _logger = logger;
            _configuration = configuration;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Logging happens after the call, so the status checked is whatever downstream
            // components set.
            await _next(context);

            if (context.Response.StatusCode == 401)
            {
                // Unauthenticated requests usually carry no name, so "anonymous" is logged for
                // them.
                var username = context.User?.Identity?.Name ?? "anonymous";
                
                var logData = new
                {
                    Path = context.Request.Path.ToString(),
                    Method = context.Request.Method,
                    Username = username,
                    QueryString = context.Request.QueryString.ToString(),
                    Headers = context.Request.Headers
                        .Where(w =>
                            w.Key.ToLower().Contains("auth") == false &&
                            w.Key.ToLower().Contains("cookie") == false)
                        .ToDictionary(h => h.Key, h => h.Value.ToString())
                };

                // The entry goes out through LogCustomAsync as a Warning with type "Unauthorized"
                // and fixed tags. Its operation name joins the method and path, e.g. "GET
                // /orders".
                await _logger.LogCustomAsync(new Models.Log.LogResult
                {
                    AdditionalData = logData,
                    LogLevel = LogLevel.Warning,
                    Type = "Unauthorized",
                    OperationName = context.Request.Method + " " + context.Request.Path.ToString(),
                    Tags = ["unauthorized","security","auth"],
                    AppVersion = _configuration["Program:AppVersion"]
                });
            }
        }
    }
}
