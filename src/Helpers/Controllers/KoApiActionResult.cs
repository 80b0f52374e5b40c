/*
 * Base for API controllers whose result helpers either wrap the reply in a configuration-aware
 * Custom*Result envelope or fall back to the plain ControllerBase result, decided per call by
 * EnableApiResponse. That decision starts from Program:EnableApiResponse and can be flipped for a
 * single request with the enableApiResponse query parameter. The object-typed Ok and Created
 * overloads reach their generic twins through reflection, so the envelope is typed by the body's
 * runtime type. Identity helpers come from KoApiAuthenticatedMethods.
 */
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Net;

namespace obrono.lib.helpers.Helpers.Controllers
{
    public class KoApiActionResult<T> : KoApiAuthenticatedMethods<T>
    {
        private readonly IConfiguration _configuration;
        private readonly ILogService<T> _logger;

        private bool _enableApiResponseStandard;

        public KoApiActionResult(IConfiguration configuration, ILogService<T> logger) : base(configuration, logger)
        {
            _configuration = configuration;
            _logger = logger;

            // A missing key counts as "true"; a value Convert.ToBoolean cannot parse makes the
            // constructor throw.
            _enableApiResponseStandard = Convert.ToBoolean(_configuration["Program:EnableApiResponse"] ?? "true");
        }

        [NonAction]
        private bool EnableApiResponse()
        {
            // An absent parameter leaves value empty, so the configured default applies;
            // ?enableApiResponse=false turns the envelope off for this request, while
            // ?enableApiResponse=yes fails conversion and the catch returns the default.
            Request.Query.TryGetValue("enableApiResponse", out var value);

            try
            {
                return string.IsNullOrWhiteSpace(value) ? _enableApiResponseStandard : Convert.ToBoolean(value);
            }
            catch
            {
                return _enableApiResponseStandard;
            }
        }

        protected IActionResult Ok<TBody>(TBody body)
        {
            if (EnableApiResponse())
                return new CustomOkResult<TBody>(_configuration, body);

            return base.Ok(body);
        }

        protected new IActionResult Ok(object body)
        {
            // The search covers non-public instance methods, which include the protected
            // Ok<TBody>, and closes it over the runtime type, so a List<Order> body ends up in
            // CustomOkResult<List<Order>>. A null body throws at body.GetType().
            if (EnableApiResponse())
                return GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "Ok" && m.IsGenericMethodDefinition)?.MakeGenericMethod(body.GetType()).Invoke(this, new object[] { body }) as IActionResult;

            return base.Ok(body);
        }

        protected new IActionResult Ok()
        {
            if (EnableApiResponse())
                return new CustomOkEmptyResult(_configuration);

            return base.Ok();
        }

        protected IActionResult BadRequest(List<Error> errors)
        {
            if (EnableApiResponse())
                return new CustomBadRequestResult(_configuration, errors);

            return base.BadRequest(errors);
        }

        /// <summary>
        /// Wraps one message in a single-item error list for the plain-result branches below.
        /// </summary>
        List<Error> BuildError(string errorMessage) { return new List<Error> { new Error(errorMessage) }; }

        protected IActionResult BadRequest()
        {
            if (EnableApiResponse())
                return new CustomBadRequestResult(_configuration, new List<Error> { new Error("There is an unmapped request error") });

            return base.BadRequest(BuildError("There is an unmapped request error"));
        }

        protected IActionResult BadRequest(string message)
        {
            if (EnableApiResponse())
                return new CustomBadRequestResult(_configuration, BuildError(message));

            return base.BadRequest(BuildError(message));
        }

        /// <summary>
        /// Without the envelope the reply is a raw 403 status carrying the error list as its body.
        /// </summary>
        protected IActionResult Forbidden(string message)
        {
            if (EnableApiResponse())
                return new CustomForbiddenResult(_configuration, BuildError(message));

            return base.StatusCode(403, BuildError(message));
        }

        protected IActionResult NotFound(string message)
        {
            // The envelope takes the bare message, while the plain branch wraps it in an error
            // list.
            if (EnableApiResponse())
                return new CustomNotFoundResult(_configuration, message);

            return base.NotFound(BuildError(message));
        }
        protected IActionResult NotFound()
        {
            if (EnableApiResponse())
                return new CustomNotFoundResult(_configuration, "Entity not found");

            return base.NotFound(BuildError("Entity not found"));
        }

        protected IActionResult InternalServerError(string message)
        {
            if (EnableApiResponse())
                return new CustomInternalServerErrorResult(_configuration, message);

            return base.StatusCode(500, BuildError(message));
        }

        protected IActionResult Created<TBody>(TBody body)
        {
            if (EnableApiResponse())
                return new CustomCreatedResult<TBody>(_configuration, body);

            // The plain branch passes an empty location URI to ControllerBase.Created.
            return base.Created(string.Empty, body);
        }

        protected IActionResult Created(object body)
        {
            if (EnableApiResponse())
                return GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "Created" && m.IsGenericMethodDefinition)?.MakeGenericMethod(body.GetType()).Invoke(this, new object[] { body }) as IActionResult;

            return base.Created(string.Empty, body);
        }

        protected IActionResult Created()
        {
            if (EnableApiResponse())
                return new CustomCreatedEmptyResult(_configuration);

            return base.Created(string.Empty, null);
        }

        protected IActionResult NoContent()
        {
            if (EnableApiResponse())
            {
                // Reflection builds CustomNoContentResult<string> with the configuration as its
                // only constructor argument; Activator throws if no matching public constructor
                // exists.
                return (IActionResult)Activator.CreateInstance(typeof(CustomNoContentResult<>).MakeGenericType(typeof(string)), _configuration);
            }
            return base.NoContent();
        }

        protected IActionResult StatusCode(int statusCode, string value)
        {
            // The int is cast straight to HttpStatusCode, so any number is accepted; for example,
            // 499 passes as (HttpStatusCode)499.
            if (EnableApiResponse())
                return new AnyErrorResult(_configuration, (HttpStatusCode)statusCode, value);

            return base.StatusCode(statusCode, value);
        }

        protected IActionResult StatusCode(int statusCode)
        {
            if (EnableApiResponse())
                return new AnyErrorResult(_configuration, (HttpStatusCode)statusCode, null);

            return base.StatusCode(statusCode);
        }
    }
}
