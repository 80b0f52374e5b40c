/*
 * Sends HTTP requests with JSON, URL-encoded form or multipart bodies and returns the raw response
 * together with the body parsed either as a success model or as an error model. Every public
 * request method runs through the same steps: CreateHttpClient picks a factory client or a
 * certificate-bearing handler, AddHeaders applies caller headers and then the trace header,
 * optional Basic credentials are set, the request is sent, the body is read once as a string, and
 * TryDeserialize picks TOk or TErrors by status. Each request builds and disposes its own client,
 * so headers set on DefaultRequestHeaders stay within that one call. The Elastic methods add
 * index/type/id path building and throw CustomException when the status is not a success.
 */
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Logging;
using ExecutionContext = obrono.lib.helpers.Logging.ExecutionContext;

namespace obrono.lib.helpers.Services.Repositories.General;

/// <summary>
/// HTTP client service with distributed tracing and proper error handling
/// Follows Microsoft's recommended patterns for HTTP client usage
/// </summary>
public class HttpClientServiceV2(
    IConfiguration configuration,
    IHttpClientFactory httpClientFactory,
    ILogService<HttpClientServiceV2> logger) : LogBaseService<HttpClientServiceV2>(logger), IHttpClientService
{
    private readonly IConfiguration _configuration = configuration;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    /// <summary>
    /// The same logger instance is handed to the base class; here it is used for the
    /// certificate-path and deserialization messages.
    /// </summary>
    private readonly ILogService<HttpClientServiceV2> _logger = logger;

    /// <summary>
    /// Lookup order is ShortEnvironmentName, then Program:ShortEnvironmentName. Otherwise "prod" is
    /// used only when ASPNETCORE_ENVIRONMENT equals "production" in any case, and "dev" for
    /// anything else or when it is unset. For example, with neither short name set and
    /// ASPNETCORE_ENVIRONMENT=Production, the prefix is "prod-obrono-log-api".
    /// </summary>
    private readonly string _indexPrefix = (configuration["ShortEnvironmentName"] 
        ?? configuration["Program:ShortEnvironmentName"]
        ?? (configuration["ASPNETCORE_ENVIRONMENT"]?.ToLower() == "production" ? "prod" : "dev"))
        + "-obrono-log-api";
        
    /// <summary>
    /// DateTime format string that yields year-month-day-hour, so a generated index name changes
    /// once every UTC hour and writes roll over to a new index hourly.
    /// </summary>
    private readonly string _indexSuffix = "yyyy-MM-dd-HH";

    /// <summary>
    /// Used only to serialize outgoing JSON payloads; responses are read with JsonConvert's default
    /// settings. With ReferenceLoopHandling.Ignore, a property that points back to an object
    /// already being written is skipped instead of throwing, and null properties are left out of
    /// the body.
    /// </summary>
    private readonly JsonSerializerSettings _jsonWriter = new ()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
        Formatting = Formatting.Indented,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        ContractResolver = new LowercaseFirstLetterContractResolverV2()
    };

    /// <summary>
    /// Reads the timeout from configuration each time it is called. For example, "30" gives 30
    /// seconds, while "0", "-5", "abc" or a missing key all fall back to 100 seconds.
    /// </summary>
    private TimeSpan GetDefaultTimeout()
    {
        if (int.TryParse(_configuration["HttpClient:TimeoutSeconds"], out var seconds) && seconds > 0)
            return TimeSpan.FromSeconds(seconds);

        return TimeSpan.FromSeconds(100);
    }

    // Use the factory client, but create a new HttpMessageHandler when a client certificate is needed
    private HttpClient CreateHttpClient(string certificatePath, TimeSpan? timeout = null)
    {
        // Without a certificate, the factory supplies the client and its pooled handler; the
        // timeout is set on this client instance only.
        if (string.IsNullOrWhiteSpace(certificatePath))
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = timeout ?? GetDefaultTimeout();
            return client;
        }

        // A client certificate has to be attached to a handler, so this branch builds its own
        // handler, which the HttpClient then owns and disposes along with itself.
        var handler = new HttpClientHandler();
        // If the certificate file is missing or fails to load, the handler is left without one and
        // the request still goes out without a client certificate.
        AttachCertificate(handler, certificatePath);

        var httpClient = new HttpClient(handler);
        httpClient.Timeout = timeout ?? GetDefaultTimeout();
        return httpClient;
    }

    private void AttachCertificate(HttpClientHandler handler, string certificatePath)
    {
        if (string.IsNullOrWhiteSpace(certificatePath)) return;

        // A relative path is resolved against the directory of the executing assembly. For
        // example, "certs/client.pfx" becomes "{assembly directory}/certs/client.pfx"; a rooted
        // path is used as given.
        var assemblyDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        var resolvedPath = Path.IsPathRooted(certificatePath)
            ? certificatePath
            : Path.Combine(assemblyDirectory, certificatePath);

        var fileInfo = new FileInfo(resolvedPath);
        _logger.LogWarning("Certificate path resolved", new { path = fileInfo.FullName, exists = fileInfo.Exists });

        // When the file is absent, the full names of the other files in the target directory are
        // logged to help find a misnamed certificate, and the method returns without attaching
        // anything.
        if (!fileInfo.Exists)
        {
            var siblings = fileInfo.Directory?.EnumerateFiles().Select(s => s.FullName);
            _logger.LogWarning("Certificate file not found", new { availableFiles = siblings?.ToList() });
            return;
        }

        try
        {
            // The file is loaded without a password. Any load failure is logged and swallowed, so
            // the caller never sees it.
            var certificate = new X509Certificate2(resolvedPath);
            handler.ClientCertificates.Add(certificate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load certificate", new { directory = fileInfo.FullName });
        }
    }

    /// <summary>
    /// Caller headers are written to the client's DefaultRequestHeaders. Each request has its own
    /// client, so these headers apply to this one request only.
    /// </summary>
    private void AddHeaders(HttpClient httpClient, Dictionary<string, string>? headers)
    {
        if (headers != null)
        {
            // Entries with a blank key or value are skipped. An existing header is removed first so
            // the caller's value replaces it rather than adding a second one. A content header such
            // as Content-Type is never among the request headers and is left out: the content
            // carries its own.
            foreach (var header in headers.Where(h => !string.IsNullOrWhiteSpace(h.Key) && !string.IsNullOrWhiteSpace(h.Value)))
            {
                // NonValidated lets the lookup match names that TryAddWithoutValidation stored
                // earlier without checking them; removing the old entry first keeps a single value
                // per name.
                if (httpClient.DefaultRequestHeaders.NonValidated.Contains(header.Key))
                    httpClient.DefaultRequestHeaders.Remove(header.Key);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        // Add trace header if X-TraceId name is configured and not already present
        var xTraceIdName = _configuration["Program:XTraceIdName"];
        // Caller headers are applied first, so a caller-supplied header with the trace name wins
        // and the ambient trace id is not added next to it.
        if (!string.IsNullOrEmpty(xTraceIdName) && !httpClient.DefaultRequestHeaders.Contains(xTraceIdName))
        {
            // When no trace identifier is set, the header is still sent, with an empty value.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(xTraceIdName, ExecutionContext.TraceIdentifier ?? "");
        }
    }

    private void AddBasicAuthHeader(HttpClient httpClient, string? username, string? password)
    {
        // Both values must be non-blank, or no Authorization header is set. Only the Elastic
        // methods pass credentials; the other request methods pass null.
        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
        {
            // User "a" and password "b" give "a:b", whose UTF-8 bytes encode to "YTpi", so the
            // header becomes "Basic YTpi".
            var authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authToken);
        }
    }

    /// <summary>
    /// Returns an empty string when the response or its content is null, so callers can go straight
    /// to deserializing.
    /// </summary>
    private static async Task<string> ReadContentAsync(HttpResponseMessage response)
    {
        return response?.Content == null
            ? string.Empty
            : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a body into T. The string type short-circuits before the blank check, so a blank body
    /// comes back as an empty string rather than null.
    /// </summary>
    private T DeserializeResponse<T>(string responseBody)
    {
        // Allow callers to receive the raw string even if the response is not JSON
        if (typeof(T) == typeof(string))
        {
            return (T)(object)responseBody;
        }

        if (string.IsNullOrWhiteSpace(responseBody))
        {
            // A blank body gives default(T), which is null for reference types, instead of a JSON
            // error.
            return default;
        }

        try
        {
            return JsonConvert.DeserializeObject<T>(responseBody);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize the response", new { typePath = typeof(T).Name });
            // The failure is logged with the target type name and rethrown wrapped, keeping the
            // JSON exception as the inner exception.
            throw new InvalidOperationException("Failed to deserialize the response.", ex);
        }
    }

    /// <summary>
    /// Wraps DeserializeResponse so that any exception ends as false with a default result. Bodies
    /// that cannot be parsed therefore show up as null models in the returned tuples, not as
    /// exceptions, although the failure is still logged.
    /// </summary>
    private bool TryDeserialize<T>(string responseBody, out T result)
    {
        try
        {
            result = DeserializeResponse<T>(responseBody);
            return true;
        }
        catch
        {
            result = default;
            return false;
        }
    }

    /// <summary>
    /// Shared path for every JSON request. The returned tuple carries the response plus at most one
    /// parsed value: errors when the status failed and ignoreHttpError is false, otherwise the
    /// model.
    /// </summary>
    private async Task<(HttpResponseMessage response, TOk model, TErrors errors)> SendJsonAsync<TIn, TOk, TErrors>(
                    HttpMethod method,
                    string uri,
                    TIn payload,
                    Dictionary<string, string>? headers,
                    bool ignoreHttpError,
                    string? certificatePath,
                    string? username = null,
                    string? password = null,
                    CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the client when the method returns; the response and its
        // already-read body are still handed back to the caller.
        using var httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
        AddBasicAuthHeader(httpClient, username, password);

        using HttpRequestMessage requestMessage = new(method, uri);
        // GET and DELETE never carry a body here, even when a payload is given; a null payload
        // also leaves the request without content.
        if (payload != null && method != HttpMethod.Get && method != HttpMethod.Delete)
        {
            var payloadString = JsonConvert.SerializeObject(payload, _jsonWriter);
            requestMessage.Content = new StringContent(payloadString, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is wrapped; a cancelled token or a client timeout surfaces
            // as the cancellation exception that SendAsync throws.
            response = await httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException($"Network error occurred during HTTP {method.Method} request.", exception);
        }

        var responseBody = await ReadContentAsync(response).ConfigureAwait(false);

        // With ignoreHttpError true, a failed status falls through, so an error body such as a 500
        // page is parsed as TOk and errors stay default.
        if (!response.IsSuccessStatusCode && !ignoreHttpError)
        {
            var errors = TryDeserialize<TErrors>(responseBody, out var parsedErrors) ? parsedErrors : default;
            return (response, default, errors);
        }

        var model = TryDeserialize<TOk>(responseBody, out var parsedModel) ? parsedModel : default;
        return (response, model, default);
    }

    /// <summary>
    /// Same flow as SendJsonAsync but always POST with caller-built content and no Basic
    /// credentials. The content belongs to the request message and is disposed with it.
    /// </summary>
    private async Task<(HttpResponseMessage response, TOk model, TErrors errors)> SendFormAsync<TOk, TErrors>(
        string uri,
        HttpContent content,
        Dictionary<string, string>? headers,
        string? certificatePath,
        bool ignoreHttpError = false,
        CancellationToken cancellationToken = default)
    {
        using var httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);

        using HttpRequestMessage requestMessage = new(HttpMethod.Post, uri) { Content = content };
        HttpResponseMessage response;

        try
        {
            // Network failures are wrapped the same way as in SendJsonAsync; cancellation is not.
            response = await httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException("Network error occurred during HTTP POST request.", exception);
        }

        var responseBody = await ReadContentAsync(response).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode && !ignoreHttpError)
        {
            var errors = TryDeserialize<TErrors>(responseBody, out var parsedErrors) ? parsedErrors : default;
            return (response, default, errors);
        }

        var model = TryDeserialize<TOk>(responseBody, out var parsedModel) ? parsedModel : default;
        return (response, model, default);
    }

    /// <summary>
    /// Returns the Task of the async version without a cancellation token; it does not block the
    /// caller.
    /// </summary>
    public Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> GetRequest<TOk, TErrors>(string uri, Dictionary<string, string> headers = null, bool ignoreHttpError = false, string? certificatePath = null)
        => GetRequestAsync<TOk, TErrors>(uri, headers, ignoreHttpError, certificatePath);

    /// <summary>
    /// Passes a null payload and no credentials, so the request carries no body and no
    /// Authorization header unless the caller's headers include one.
    /// </summary>
    public async Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> GetRequestAsync<TOk, TErrors>(string uri, Dictionary<string, string> headers = null, bool ignoreHttpError = false, string? certificatePath = null, CancellationToken cancellationToken = default)
        => await SendJsonAsync<object, TOk, TErrors>(HttpMethod.Get, uri, null, headers, ignoreHttpError, certificatePath, null, null, cancellationToken).ConfigureAwait(false);

    public Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> DeleteRequest<TOk, TErrors>(string uri, Dictionary<string, string> headers = null, bool ignoreHttpError = false, string? certificatePath = null)
        => DeleteRequestAsync<TOk, TErrors>(uri, headers, ignoreHttpError, certificatePath);

    public async Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> DeleteRequestAsync<TOk, TErrors>(string uri, Dictionary<string, string> headers = null, bool ignoreHttpError = false, string? certificatePath = null, CancellationToken cancellationToken = default)
        => await SendJsonAsync<object, TOk, TErrors>(HttpMethod.Delete, uri, null, headers, ignoreHttpError, certificatePath, null, null, cancellationToken).ConfigureAwait(false);

    public Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PostRequest<TIn, TOk, TErrors>(string uri, TIn content, Dictionary<string, string> headers = null, string? certificatePath = null)
        => PostRequestAsync<TIn, TOk, TErrors>(uri, content, headers, certificatePath);

    /// <summary>
    /// HTTP errors are never ignored here, so a failed status always yields parsed errors and a
    /// default model.
    /// </summary>
    public async Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PostRequestAsync<TIn, TOk, TErrors>(string uri, TIn content, Dictionary<string, string> headers = null, string? certificatePath = null, CancellationToken cancellationToken = default)
        => await SendJsonAsync<TIn, TOk, TErrors>(HttpMethod.Post, uri, content, headers, false, certificatePath, null, null, cancellationToken).ConfigureAwait(false);

    public Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PutRequest<TIn, TOk, TErrors>(string uri, TIn content, Dictionary<string, string> headers = null, string? certificatePath = null)
        => PutRequestAsync<TIn, TOk, TErrors>(uri, content, headers, certificatePath);

    public async Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PutRequestAsync<TIn, TOk, TErrors>(string uri, TIn content, Dictionary<string, string> headers = null, string? certificatePath = null, CancellationToken cancellationToken = default)
    {
        // SendJsonAsync has already read the body; it is read again below because the success case
        // needs a second check on the same text.
        var (response, model, errors) = await SendJsonAsync<TIn, TOk, TErrors>(HttpMethod.Put, uri, content, headers, false, certificatePath, null, null, cancellationToken).ConfigureAwait(false);

        var responseBody = await ReadContentAsync(response).ConfigureAwait(false);
        // Some APIs return a 200 OK status even for errors, so we need to check the content to determine if it's an error response
        if (response.IsSuccessStatusCode && TryDeserialize<ApiResponseErrors>(responseBody, out var apiErrors) && apiErrors?.Status > 299)
        {
            // A success status whose body parses as ApiResponseErrors with Status above 299 yields
            // both values as default. For example, 200 with {"status":404} returns (response,
            // default, default); when Status is missing, the comparison is false and the model is
            // kept.
            return (response, default, default);
        }

        return (response, model, errors);
    }

    public Task<(HttpResponseMessage Result, TOk Ok, ApiResponseErrors Errors)> PutRequestErrorDefault<TIn, TOk>(string uri, TIn content, Dictionary<string, string>? headers = null, string? certificatePath = null)
        => PutRequestErrorDefaultAsync<TIn, TOk>(uri, content, headers, certificatePath);

    public async Task<(HttpResponseMessage Result, TOk Ok, ApiResponseErrors Errors)> PutRequestErrorDefaultAsync<TIn, TOk>(string uri, TIn content, Dictionary<string, string>? headers = null, string? certificatePath = null, CancellationToken cancellationToken = default)
    {
        // ignoreHttpError is true, so every body, whether the status failed or not, is parsed as
        // TOk; the same body is then read as the error envelope, which is what the checks below
        // hand back.
        var (response, model, _) = await SendJsonAsync<TIn, TOk, ApiResponseErrors>(HttpMethod.Put, uri, content, headers, true, certificatePath, null, null, cancellationToken).ConfigureAwait(false);
        // A blank body parses to null, and an unparseable body gives null as well, so errors is
        // null in both cases.
        var errors = TryDeserialize<ApiResponseErrors>(await ReadContentAsync(response).ConfigureAwait(false), out var parsedErrors) ? parsedErrors : null;

        // A failed status returns the parsed error envelope and drops the model that was parsed
        // from the same body.
        if (!response.IsSuccessStatusCode) { return (response, default, errors); }
        // Covers a success status whose body still reports a failure through Status, such as 200
        // with a status of 500.
        if (errors?.Status > 299) { return (response, default, errors); }

        return (response, model, default);
    }

    public Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PostFormRequest<TOk, TErrors>(string uri, Dictionary<string, string> content, Dictionary<string, string> headers = null, string? certificatePath = null)
        => PostFormRequestAsync<TOk, TErrors>(uri, content, headers, certificatePath);

    public async Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PostFormRequestAsync<TOk, TErrors>(string uri, Dictionary<string, string> content, Dictionary<string, string> headers = null, string? certificatePath = null, CancellationToken cancellationToken = default)
    {
        // A null dictionary sends an empty form. For example, {"a":"1","b":"x y"} is encoded as
        // "a=1&b=x+y".
        var formData = new FormUrlEncodedContent(content ?? new Dictionary<string, string>());
        return await SendFormAsync<TOk, TErrors>(uri, formData, headers, certificatePath, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Post a form request with a file.
    /// </summary>
    /// <param name="uri">The URI of the request</param>
    /// <param name="formData">A dictionary of form data to post</param>
    /// <param name="fileName">The name of the file to post</param>
    /// <param name="httpContext">Your current context from the controller action</param>
    public Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PostFormRequest<TOk, TErrors>(string uri, Dictionary<string, string> formData, string? fileName = null, HttpContext? httpContext = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
        => PostFormRequestAsync<TOk, TErrors>(uri, formData, fileName, httpContext, headers, certificatePath);

    /// <summary>
    /// Builds the multipart request itself rather than going through SendFormAsync, so a network
    /// HttpRequestException propagates unwrapped and a failed status is always parsed as TErrors.
    /// </summary>
    public async Task<(HttpResponseMessage Result, TOk Ok, TErrors Errors)> PostFormRequestAsync<TOk, TErrors>(string uri, Dictionary<string, string> formData, string? fileName = null, HttpContext? httpContext = null, Dictionary<string, string>? headers = null, string? certificatePath = null, CancellationToken cancellationToken = default)
    {
        using var httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
        // Not in a using of its own; it becomes the request's content and is disposed along with
        // the request message.
        var formContent = new MultipartFormDataContent();
        if (formData != null)
        {
            foreach (var item in formData)
            {
                // Null values are sent as empty string parts under their key.
                formContent.Add(new StringContent(item.Value ?? string.Empty), item.Key);
            }
        }

        // Files are taken only from the incoming request in httpContext; with no context, no form
        // or a blank fileName, only the text fields are posted.
        if (!string.IsNullOrWhiteSpace(fileName) && httpContext?.Request?.Form?.Files != null)
        {
            foreach (var formFile in httpContext.Request.Form.Files)
            {
                // Only files whose form field name exactly matches fileName are forwarded; if
                // several share that name, each one is added.
                if (formFile.Name != fileName) continue;

                var fileStreamContent = new StreamContent(formFile.OpenReadStream());
                fileStreamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(formFile.ContentType);
                // Each file part keeps the original file name and content type of the uploaded
                // file and is posted under the fileName field.
                formContent.Add(fileStreamContent, fileName, formFile.FileName);
            }
        }

        using HttpRequestMessage requestMessage = new(HttpMethod.Post, uri)
        {
            Content = formContent
        };
        // The request is sent with the caller's token; cancellation and network exceptions reach
        // the caller directly.
        var response = await httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
        var responseBody = await ReadContentAsync(response).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var errors = TryDeserialize<TErrors>(responseBody, out var parsedErrors) ? parsedErrors : default;
            return (response, default, errors);
        }

        TOk model = TryDeserialize<TOk>(responseBody, out var parsedModel) ? parsedModel : default;
        return (response, model, default);
    }

    /// <summary>
    /// A blank index becomes the configured prefix plus the current UTC hour stamp, for example
    /// "dev-obrono-log-api-{yyyy-MM-dd-HH}"; a given index is returned unchanged and lowercased by
    /// the callers, so "MyIndex" becomes "myindex".
    /// </summary>
    private string ResolveElasticIndex(string index)
        => string.IsNullOrWhiteSpace(index)
            ? _indexPrefix + "-" + DateTime.UtcNow.ToString(_indexSuffix)
            : index;

    public async Task<TOut> PostElasticRequest<TIn, TOut>(TIn content, string uri, string index = null, string username = null, string password = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        // The type segment comes from typeof(TIn).Name, which has no namespace; a generic type
        // such as List<T> yields "list`1".
        var resolvedIndex = ResolveElasticIndex(index).ToLowerInvariant();
        // The path is uri/index/type name in lowercase. For a TIn named LogEntry and a blank
        // index, that gives "{uri}/dev-obrono-log-api-{hour stamp}/logentry". A trailing slash
        // on uri would produce a double slash.
        var requestUri = $"{uri}/{resolvedIndex}/{typeof(TIn).Name.ToLowerInvariant()}";

        // Credentials are applied as Basic auth; network errors arrive as
        // InvalidOperationException from SendJsonAsync before the status check below.
        var (response, model, _) = await SendJsonAsync<TIn, TOut, ApiResponseErrors>(HttpMethod.Post, requestUri, content, headers, false, certificatePath, username, password).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await ReadContentAsync(response).ConfigureAwait(false);
            // The exception message is the raw response body, or the reason phrase when the body
            // is blank; the parsed error tuple entry is not used.
            throw new CustomException(string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return model;
    }

    public async Task<TOut> PutElasticRequest<TIn, TOut>(string id, TIn content, string uri, string index = null, string username = null, string password = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        var resolvedIndex = ResolveElasticIndex(index).ToLowerInvariant();
        // A blank id is replaced with a new GUID, so the document is written under a freshly
        // generated id.
        var resolvedId = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
        var requestUri = $"{uri}/{resolvedIndex}/{typeof(TIn).Name.ToLowerInvariant()}/{resolvedId}";

        var (response, model, _) = await SendJsonAsync<TIn, TOut, ApiResponseErrors>(HttpMethod.Put, requestUri, content, headers, false, certificatePath, username, password).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await ReadContentAsync(response).ConfigureAwait(false);
            throw new CustomException(string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return model;
    }

    public async Task<TOut> GetElasticRequest<TOut>(string id, string uri, string type, string index = null, string username = null, string password = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        // The type is checked before any request is built, so a blank type throws without network
        // traffic.
        if (string.IsNullOrWhiteSpace(type))
        {
            throw new CustomException("Please insert a type");
        }

        // A blank id becomes a new GUID here as well, so the GET targets an id that was just
        // generated.
        var resolvedId = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
        var resolvedIndex = ResolveElasticIndex(index).ToLowerInvariant();
        var requestUri = $"{uri}/{resolvedIndex}/{type.ToLowerInvariant()}/{resolvedId}";

        var (response, model, _) = await SendJsonAsync<object, TOut, ApiResponseErrors>(HttpMethod.Get, requestUri, null, headers, false, certificatePath, username, password).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await ReadContentAsync(response).ConfigureAwait(false);
            throw new CustomException(string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return model;
    }

    public async Task<TOut> GetListElasticRequest<TOut>(string uri, string index = null, string username = null, string password = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        var resolvedIndex = ResolveElasticIndex(index).ToLowerInvariant();
        // The search is sent as a GET with no body, so no query is included; the model is whatever
        // TOut the response body parses to.
        var requestUri = $"{uri}/{resolvedIndex}/_search";

        var (response, model, _) = await SendJsonAsync<object, TOut, ApiResponseErrors>(HttpMethod.Get, requestUri, null, headers, false, certificatePath, username, password).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await ReadContentAsync(response).ConfigureAwait(false);
            throw new CustomException(string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return model;
    }

    /// <summary>
    /// Reports whether the string parses as T. Only serialization and reader errors return false;
    /// any other exception, such as one raised on a null string, propagates to the caller.
    /// </summary>
    private bool IsJsonCompatibleWithModel<T>(string jsonString)
    {
        try
        {
            JsonConvert.DeserializeObject<T>(jsonString);
            return true;
        }
        catch (JsonSerializationException)
        {
            return false;
        }
        catch (JsonReaderException)
        {
            return false;
        }
    }
}
