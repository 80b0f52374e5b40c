/*
 * Logs any exception escaping an MVC action and turns it into a 500 ApiResponseErrors reply tagged
 * with the configured Program:AppVersion, carrying the exception's Message as its single error.
 */
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Helpers.Controllers
{
    public class CustomControllerExceptionFilter : IExceptionFilter
    {
        private readonly ILogService<CustomControllerExceptionFilter> _logger;
        private readonly IConfiguration _configuration;

        public CustomControllerExceptionFilter(IConfiguration configuration, ILogService<CustomControllerExceptionFilter> logger)
        {
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// Unlike GlobalExceptionFilter, this puts the exception message in the client reply.
        /// </summary>
        public void OnException(ExceptionContext context)
        {
            _logger.LogError(context.Exception, "Middleware Exception");

            // A missing AppVersion key gives null here.
            ApiResponseErrors body = new ApiResponseErrors(_configuration["Program:AppVersion"], 500, new List<Error> { new Error(context.Exception.Message) });

            context.Result = new ObjectResult(body) { StatusCode = 500 };

            // Marking the exception handled makes MVC send the Result set above instead of
            // rethrowing the exception up the pipeline.
            context.ExceptionHandled = true;
        }
    }
}
