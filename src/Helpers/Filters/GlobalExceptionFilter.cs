/*
 * Exception filter that records an unhandled MVC exception as a structured LogResult tagged with
 * the request method and path. It then answers with a 500 ApiResponseErrors carrying a fixed
 * message instead of the exception text, unlike CustomControllerExceptionFilter.
 */
using obrono.lib.helpers.Models.Log;
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Helpers.Filters
{
    public class GlobalExceptionFilter : IExceptionFilter
    {
        private readonly ILogService<GlobalExceptionFilter> _logger;
        private readonly IConfiguration _configuration;

        public GlobalExceptionFilter(ILogService<GlobalExceptionFilter> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public void OnException(ExceptionContext context)
        {
            var ex = context.Exception;

            var log = new LogResult
            {
                Exception = ex,
                LogLevel = LogLevel.Error,
                Type = "UnhandledException",
                OperationName = $"{context.HttpContext.Request.Method} {context.HttpContext.Request.Path}",
                Tags = new[] { "error", "exception" },
                AppVersion = _configuration["Program:AppVersion"]
            };

            _logger.LogCustomAsync(log);

            // The fixed "An internal error occurred." keeps exception details out of the reply;
            // only the logged LogResult holds them.
            context.Result = new ObjectResult(new ApiResponseErrors(_configuration["Program:AppVersion"], 500, new List<Error> { new("An internal error occurred.") })) { StatusCode = 500 };

            // Without this, MVC rethrows the exception and the Result above is not sent.
            context.ExceptionHandled = true;
        }
    }
}
