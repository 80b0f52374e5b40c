/*
 * Contract for outbound HTTP calls. The generic REST methods return a tuple of the raw
 * HttpResponseMessage, a body typed TOk and a body typed TErrors, so callers can receive both the
 * success shape and the error shape; all three parts are nullable. The Elasticsearch-style methods
 * instead return a single TOut and take an optional index and optional username and password.
 * Every method accepts optional extra headers and an optional certificate path.
 */
using obrono.lib.helpers.Models.Response;
using Microsoft.AspNetCore.Http;

namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IHttpClientService
{
    /// <summary>
    /// Only DeleteRequest and GetRequest expose ignoreHttpError; the POST and PUT methods have no
    /// such switch.
    /// </summary>
    Task<(HttpResponseMessage? Result, TOk? Ok, TErrors? Errors)> DeleteRequest<TOk, TErrors>(
        string uri, Dictionary<string, string>? headers = null, bool ignoreHttpError = false, string? certificatePath = null);

    Task<(HttpResponseMessage? Result, TOk? Ok, TErrors? Errors)> GetRequest<TOk, TErrors>(string uri
    , Dictionary<string, string> headers = null, bool ignoreHttpError = false, string? certificatePath = null);

    Task<(HttpResponseMessage? Result, TOk? Ok, TErrors? Errors)> PostRequest<TIn, TOk, TErrors>(string uri
    , TIn content, Dictionary<string, string> headers = null, string? certificatePath = null);

    Task<(HttpResponseMessage? Result, TOk? Ok, TErrors? Errors)> PostFormRequest<TOk, TErrors>(string uri
    , Dictionary<string, string> content, Dictionary<string, string> headers = null, string? certificatePath = null);

    /// <summary>
    /// This PostFormRequest overload can also carry a file name and the current HttpContext
    /// alongside the form fields, while the other overload takes only key/value pairs.
    /// </summary>
    Task<(HttpResponseMessage? Result, TOk? Ok, TErrors? Errors)> PostFormRequest<TOk, TErrors>(string uri, Dictionary<string, string> formData, string? fileName = null, HttpContext httpContext = null
    , Dictionary<string, string> headers = null, string? certificatePath = null);

    Task<(HttpResponseMessage? Result, TOk? Ok, TErrors? Errors)> PutRequest<TIn, TOk, TErrors>(string uri
    , TIn content, Dictionary<string, string> headers = null, string? certificatePath = null);

    /// <summary>
    /// Unlike PutRequest, the error part is fixed to ApiResponseErrors, so callers supply only the
    /// input and success types.
    /// </summary>
    Task<(HttpResponseMessage? Result, TOk? Ok, ApiResponseErrors? Errors)> PutRequestErrorDefault<TIn, TOk>(string uri, TIn content
    , Dictionary<string, string> headers = null, string? certificatePath = null);

    Task<TOut> PostElasticRequest<TIn, TOut>(TIn content
    ,string uri
    , string? index = null, string? username = null, string? password = null, Dictionary<string, string> headers = null, string? certificatePath = null);

    Task<TOut> PutElasticRequest<TIn, TOut>(string id, TIn content
    , string uri
    , string? index = null, string? username = null, string? password = null, Dictionary<string, string> headers = null, string? certificatePath = null);

    /// <summary>
    /// Fetches one document by id and is the only Elasticsearch method with a required type
    /// argument.
    /// </summary>
    Task<TOut> GetElasticRequest<TOut>(string id
    , string uri
    , string type, string index = null, string? username = null, string? password = null, Dictionary<string, string> headers = null, string? certificatePath = null);

    Task<TOut> GetListElasticRequest<TOut>(
        string uri
    , string? index = null, string? username = null, string? password = null, Dictionary<string, string> headers = null, string? certificatePath = null);
}
