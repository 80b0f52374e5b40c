/*
 * Replaces the JWT bearer handler's default 401 challenge. It logs a warning with the request's
 * method, path, URL and filtered headers, then writes its own JSON ApiResponseErrors body with
 * "Access denied". The log call is awaited before the response is written, and HandleResponse
 * stops the handler from adding its own challenge reply.
 */
using obrono.lib.helpers.Logging;
using obrono.lib.helpers.Models.Log;
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using ExecutionContext = obrono.lib.helpers.Logging.ExecutionContext;

namespace obrono.lib.helpers.Helpers.Events
{
    public class CustomJwtBearerEvents : JwtBearerEvents
    {
        private readonly ILogService<CustomJwtBearerEvents> _logger;
        private readonly IConfiguration _configuration;

        public CustomJwtBearerEvents(ILogService<CustomJwtBearerEvents> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public override async Task Challenge(JwtBearerChallengeContext context)
        {
            string traceId = ExecutionContext.TraceIdentifier ?? context.HttpContext.TraceIdentifier;

            string url = context.HttpContext.Request.GetDisplayUrl();

            // Header names containing "auth" or "cookie" in any case are dropped, such as
            // Authorization, Cookie and X-Auth-Token, so credentials stay out of the log;
            // multi-valued headers become one comma-joined string.
            var headers = context.HttpContext.Request.Headers.Where(h => h.Key.ToLower().Contains("auth") == false && h.Key.ToLower().Contains("cookie") == false).ToDictionary(h => h.Key, h => h.Value.ToString());

            await _logger.LogCustomAsync(new LogResult()
            {
                AdditionalData = new
                {
                    Headers = headers,
                    Path = context.HttpContext.Request.Path.ToString(),
                    Method = context.HttpContext.Request.Method,
                    Url = url
                },
                LogLevel = Microsoft.Extensions.Logging.LogLevel.Warning,
                Type = "Unauthenticated",
                OperationName = $"{context.HttpContext.Request.Method} {context.HttpContext.Request.Path} 401",
                Tags = new[] { "unauthentication", "error" },
                AppVersion = _configuration["Program:AppVersion"]
            });

            // Marks the challenge handled so the bearer handler skips its default 401 with a
            // WWW-Authenticate header, and the body written below is the whole reply.
            context.HandleResponse();

            context.Response.StatusCode = 401;
            context.Response.ContentType = "application/json";

            var response = new ApiResponseErrors(_configuration["Program:AppVersion"], 401, new List<Error> { new("Access denied") });
            // Camel-case names and ignored nulls shape the JSON clients see; for example, a null
            // field is omitted rather than sent as null.
            await context.Response.WriteAsync(JsonConvert.SerializeObject(response, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            }));
        }
    }
}
