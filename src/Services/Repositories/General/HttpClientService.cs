/*
 * Wraps outbound HTTP calls so callers get the raw response plus a typed success or error payload,
 * and reads and writes Elasticsearch-style indices named after the current UTC hour. Each public
 * method builds its own HttpClient through CreateHttpClient, which can attach a client
 * certificate. It then applies caller headers and a trace header through AddHeaders, sends the
 * request and reads the whole body as a string. The tuple-returning methods set at most one of TOk
 * or TErrors, chosen by the body being blank and by the status code, and DeserializeResponse does
 * the conversion. The Elastic methods also add Basic auth and throw CustomException on a
 * non-success status instead of returning error payloads.
 */
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Logging;
using ExecutionContext = obrono.lib.helpers.Logging.ExecutionContext;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace obrono.lib.helpers.Services.Repositories.General;

/// <summary>
/// Resolved with its configuration, factory and logger; none of the methods keep per-request state
/// in fields, so one instance can serve many calls.
/// </summary>
public class HttpClientService : LogBaseService<HttpClientService>, IHttpClientService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogService<HttpClientService> _logger;
    private readonly string _indexPrefix;
    /// <summary>
    /// A custom DateTime format, so every index name carries a date and a 24-hour hour stamp, and a
    /// new index name starts each UTC hour.
    /// </summary>
    private readonly string _indexSuffix = "yyyy-MM-dd-HH";

    /// <summary>
    /// Shared serializer settings for every outgoing JSON body: null properties are dropped,
    /// reference loops are skipped rather than throwing, dates are written as ISO strings in UTC,
    /// and names pass through the contract resolver. Responses are not read with these settings.
    /// </summary>
    private JsonSerializerSettings _jsonWriter = new JsonSerializerSettings
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore,
        Formatting=Formatting.Indented,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling =  DateTimeZoneHandling.Utc,
        ContractResolver = new LowercaseFirstLetterContractResolver()
    };
    
    public HttpClientService(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogService<HttpClientService> logger) : base(logger)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        // Lookup order is the flat key, then Program:ShortEnvironmentName, then
        // ASPNETCORE_ENVIRONMENT compared case-insensitively. For example, "Production" gives
        // "prod", while "Staging" or a missing key gives "dev", so the prefix becomes
        // "dev-obrono-log-api".
        string shortEnvironmentName = configuration["ShortEnvironmentName"]?? 
                   configuration["Program:ShortEnvironmentName"] ??
                   (configuration["ASPNETCORE_ENVIRONMENT"]?.ToLower() == "production" ? "prod" : "dev");
        _logger = logger;
        
        //dev-obrono-log-api
        
        _indexPrefix = shortEnvironmentName + "-obrono-log-api";
    }

    /// <summary>
    /// A new handler and client are made per call. With a null or empty path the client has no
    /// certificate.
    /// </summary>
    private HttpClient CreateHttpClient(string certificatePath)
    {
        var handler = new HttpClientHandler();
        
        if (!string.IsNullOrEmpty(certificatePath))
        {
            // The path is resolved against the folder of the executing assembly. Path.Combine
            // returns certificatePath unchanged when it is already rooted.
            var localPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),certificatePath);
            FileInfo cert = new FileInfo(localPath);
            _logger.LogWarning("Certificate path settled", new{cert.FullName, cert.Exists});
            if (cert.Exists)
            {
                var clientCertificate = new X509Certificate2(localPath);
                handler.ClientCertificates.Add(clientCertificate);
            }
            else
            {
                // When the certificate file is missing the client is still returned without it,
                // and the folder listing is logged so the expected location can be compared with
                // what is deployed.
                var files = cert.Directory.EnumerateFiles().Select(file => file.FullName);
                
                _logger.LogWarning("Certificate path settled but file not found", new {Files = files.ToList()});
            }
        }

        return new HttpClient(handler);
    }

    private void AddHeaders(HttpClient httpClient, Dictionary<string, string>? headers)
    {
        if (headers != null)
        {
            foreach (var header in headers)
            {
                // TryAddWithoutValidation accepts header names and values that the typed header
                // setters would reject, and it adds nothing on failure instead of throwing.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        // The trace header name is read from configuration on every call. When it is unset, no
        // trace header is sent.
        var xTraceIdName = _configuration["Program:XTraceIdName"];
        // The Contains check lets a trace header passed in the caller's dictionary win over the
        // ambient ExecutionContext value.
        if (!string.IsNullOrEmpty(xTraceIdName) && !httpClient.DefaultRequestHeaders.Contains(xTraceIdName))
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(xTraceIdName, ExecutionContext.TraceIdentifier ?? "");
        }
    }
    
    /// <summary>
    /// Sends nothing unless both username and password are non-empty. For example, "u" and "p"
    /// encode "u:p" as "dTpw", giving the header "Basic dTpw".
    /// </summary>
    private void AddBasicAuthHeader(HttpClient httpClient, string username, string password)
    {
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            var credentials = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{username}:{password}"));

            httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
        }
    }

    /// <summary>
    /// When ignoreHttpError is true, an error body is parsed as TOk just like a success body. A
    /// blank body returns both payloads as default whatever the status, so callers must check the
    /// response in that case.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, TErrors)> GetRequest<TOk, TErrors>(string uri,
        Dictionary<string, string>? headers = null, bool ignoreHttpError = false,
        string? certificatePath = null)
    {
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);

        HttpResponseMessage response;
        try
        {
            
            // HttpRequestException is rewrapped below as InvalidOperationException, the same type
            // DeserializeResponse throws, so callers catch one type for both network and parse
            // failures. Other exceptions, such as a timeout's TaskCanceledException, pass through
            // unwrapped.
            response = await httpClient.GetAsync(uri).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Network error occurred during HTTP GET request.", ex);
        }

        var responseBody = await response?.Content?.ReadAsStringAsync();

        // Handle empty response body
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return (response, default, default);
        }

        // Handle errors
        if (!response.IsSuccessStatusCode && !ignoreHttpError)
        {
            // The body is parsed as TErrors only when the status is non-success and the caller has
            // not asked to ignore HTTP errors.
            var errors = DeserializeResponse<TErrors>(responseBody);
            return (response, default, errors);
        }

        // Handle success
        var result = DeserializeResponse<TOk>(responseBody);
        return (response, result, default);
    }
    
    /// <summary>
    /// Follows the same flow and result rules as GetRequest, sending DELETE instead of GET.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, TErrors)> DeleteRequest<TOk, TErrors>(string uri,
        Dictionary<string, string>? headers = null, bool ignoreHttpError = false,
        string? certificatePath = null)
    {
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);

        HttpResponseMessage response;
        try
        {
            
            response = await httpClient.DeleteAsync(uri).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Network error occurred during HTTP GET request.", ex);
        }

        var responseBody = await response?.Content?.ReadAsStringAsync();

        // Handle empty response body
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return (response, default, default);
        }

        // Handle errors
        if (!response.IsSuccessStatusCode && !ignoreHttpError)
        {
            var errors = DeserializeResponse<TErrors>(responseBody);
            return (response, default, errors);
        }

        // Handle success
        var result = DeserializeResponse<TOk>(responseBody);
        return (response, result, default);
    }

    /// <summary>
    /// There is no ignoreHttpError option here: any non-success status with a body produces
    /// TErrors.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, TErrors)> PostRequest<TIn, TOk, TErrors>(string uri, TIn content, Dictionary<string, string>? headers = null,
        string? certificatePath = null)
    {
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
        // Null properties of content are omitted from the JSON, so the receiver sees missing
        // fields rather than explicit nulls.
        var body = JsonConvert.SerializeObject(content,_jsonWriter);
        var httpContent = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = httpContent
        };

        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Network error occurred during HTTP request.", ex);
        }

        // Check for empty response body
        var responseBody =  await response?.Content?.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return (response, default, default);
        }

        // Handle error responses
        if (!response.IsSuccessStatusCode)
        {
            var errors = DeserializeResponse<TErrors>(responseBody);
            return (response, default, errors);
        }

        // Handle successful response
        var result = DeserializeResponse<TOk>(responseBody);
        return (response, result, default);
    }
    
    /// <summary>
    /// Static, so it reads with Newtonsoft's default settings, not with _jsonWriter. When T is
    /// string the raw body is returned untouched, which lets callers receive plain-text or HTML
    /// bodies.
    /// </summary>
    private static T DeserializeResponse<T>(string responseBody)
    {
        // Check if we are dealing with plain text
        if (typeof(T) == typeof(string))
        {
            return (T)(object)responseBody;
        }
        
        // Deserialize JSON
        try
        {
            return JsonConvert.DeserializeObject<T>(responseBody);
        }
        catch (JsonException ex)
        {
            // Only JsonException is wrapped. Any other exception from deserialization propagates
            // as thrown.
            throw new InvalidOperationException("Failed to deserialize the response.", ex);
        }
    }

    /// <summary>
    /// Sends the dictionary as application/x-www-form-urlencoded. It returns results under the same
    /// rules as PostRequest.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, TErrors)> PostFormRequest<TOk, TErrors>(string uri, Dictionary<string, string> content, Dictionary<string, string>? headers = null,
        string? certificatePath = null)
    {
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
        var formContent = new FormUrlEncodedContent(content);
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = formContent
        };

        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Network error occurred during HTTP POST request.", ex);
        }

        // Check for an empty response body
        var responseBody = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return (response, default, default);
        }

        // Handle error responses (non-success HTTP status codes)
        if (!response.IsSuccessStatusCode)
        {
            var errors = DeserializeResponse<TErrors>(responseBody);
            return (response, default, errors);
        }

        // Handle successful response
        var result = DeserializeResponse<TOk>(responseBody);
        return (response, result, default);
    }
    
    /// <summary>
    /// Builds multipart/form-data from formData and, optionally, files taken from the current
    /// incoming request. A non-blank fileName requires a non-null httpContext whose request carries
    /// a form.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, TErrors)> PostFormRequest<TOk, TErrors>(string uri,
        Dictionary<string, string> formData,
        string fileName = null, // can be multiple file but with this version only single file only
        HttpContext httpContext = null, Dictionary<string, string>? headers = null,
        string? certificatePath = null)
    {
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
// Prepare Multipart Form Data Content
        var multipartContent = new MultipartFormDataContent();

        // Add form fields
        foreach (var field in formData)
        {
            // Each field becomes a separate text part named by its dictionary key.
            multipartContent.Add(new StringContent(field.Value), field.Key);
        }

        // Add file field (if specified)
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var files = httpContext.Request.Form.Files;
            foreach (var file in files)
            {
                // The match on the form field name is case-sensitive. Every uploaded file with
                // that name is added as its own part, keeping the uploaded file name and content
                // type.
                if (file.Name == fileName)
                {
                    var streamContent = new StreamContent(file.OpenReadStream());
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.ContentType);
                    multipartContent.Add(streamContent, fileName, file.FileName);
                }
            }
            
        }

        // Prepare HTTP Request
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = multipartContent
        };

        // Send the request; the response is handed back undisposed, as the other methods do.
        var response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);

        // Read the response content
        var responseBody = await response.Content.ReadAsStringAsync();

        // Handle empty response body
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            // Unlike the other methods, a send failure here is not wrapped, and TOk and TErrors
            // are read with JsonConvert directly. A plain-text body is therefore not passed
            // through as a string.
            return (response, default, default);
        }

        // Handle error responses (non-success HTTP status codes)
        if (!response.IsSuccessStatusCode)
        {
            // Optionally deserialize error response into TErrors if needed
            try
            {
                var errors = JsonConvert.DeserializeObject<TErrors>(responseBody);
                return (response, default, errors);
            }
            catch (Exception ex)
            {
                // Any parse failure of an error body is rethrown as InvalidOperationException, not
                // only JsonException.
                throw new InvalidOperationException("Failed to deserialize the error response.", ex);
            }
        }

        // Handle a successful response
        try
        {
            var result = JsonConvert.DeserializeObject<TOk>(responseBody);
            return (response, result, default);
        }
        catch (Exception)
        {
            try
            {
                // A 2xx body that cannot be read as TOk gets a second try as TErrors. The method
                // throws only when both reads fail.
                var errors = JsonConvert.DeserializeObject<TErrors>(responseBody);
                return (response, default, errors);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Failed to deserialize both success and error responses.", e);
            }
        }
    }

    /// <summary>
    /// Follows PostRequest for transport and HTTP errors, then also checks 2xx bodies for an
    /// embedded status envelope.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, TErrors)> PutRequest<TIn, TOk, TErrors>(string uri, TIn content, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);

        // SerializeObject writes the runtime type's properties, not only those of TIn.
        var stringContent = new StringContent(JsonConvert.SerializeObject(content, _jsonWriter), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            response = await httpClient.PutAsync(uri, stringContent).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Network error occurred during HTTP PUT request.", ex);
        }

        var responseBody = await response.Content.ReadAsStringAsync();

        // Handle empty response body
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return (response, default, default);
        }

        // Handle error responses (non-success HTTP status codes or API-specific error in 'status' field)
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status is handled before the envelope check, so the Status field is
            // read only for 2xx responses.
            var errors = DeserializeResponse<TErrors>(responseBody);
            return (response, default, errors);
        }
        
        //api
        // A 2xx response whose body reports Status above 299 returns neither value, so the caller
        // has to inspect the response itself. A body whose status is not a number (another API's
        // own status, such as "EM_PROCESSAMENTO") is not that envelope and reads as a success.
        ApiResponseErrors? apiResponse;
        try { apiResponse = DeserializeResponse<ApiResponseErrors>(responseBody); }
        catch (InvalidOperationException) { apiResponse = null; }
        // When apiResponse is null, either because parsing failed or because the JSON was null,
        // the lifted comparison is false and the body continues as a success.
        if (apiResponse?.Status > 299)
        {
            return (response, default, default);
        }
        
        // Handle success response
        var result = DeserializeResponse<TOk>(responseBody);
        return (response,result, default);
    }

    /// <summary>
    /// Like PutRequest, but the error payload is always the ApiResponseErrors envelope. It is
    /// returned both for non-success statuses and for 2xx bodies whose Status is above 299.
    /// </summary>
    public async Task<(HttpResponseMessage, TOk, ApiResponseErrors)> PutRequestErrorDefault<TIn, TOk>(string uri, TIn content,
        Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);

        var stringContent = new StringContent(JsonConvert.SerializeObject(content, _jsonWriter), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            response = await httpClient.PutAsync(uri, stringContent).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Network error occurred during HTTP PUT request.", ex);
        }

        var responseBody = await response.Content.ReadAsStringAsync();

        // Handle empty response body
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            // An empty body returns a null error, so the caller has to read the status from the
            // response itself.
            return (response, default, null);
        }

        // Handle error responses (non-success HTTP status codes or API-specific error in 'status' field)
        var apiResponse = DeserializeResponse<ApiResponseErrors>(responseBody);
        if (!response.IsSuccessStatusCode)
        {
            return (response, default, apiResponse);
        }
        
        //api
        if (apiResponse.Status > 299)
        {
            // For example, a 200 response whose body has Status 404 returns the envelope and no
            // TOk.
            return (response, default, apiResponse);
        }
        
        // Handle success response
        var result = DeserializeResponse<TOk>(responseBody);
        // Reached only when the envelope's Status is 299 or lower, or is absent.
        return (response,result, null);
    }
    
    
    // elastic search engine

    public async Task<TOut> PostElasticRequest<TIn, TOut>(TIn content, string uri, string index = null,
        string username = null, string password = null, Dictionary<string, string> headers = null, string? certificatePath = null)
    {
        // The index is always built from the configured prefix and the current UTC hour, giving a
        // name shaped like dev-obrono-log-api-yyyy-MM-dd-HH.
        index = _indexPrefix + "-" + DateTime.UtcNow.ToString(_indexSuffix);
        // The document type segment is the lower-cased CLR name of TIn, so a type named EventInfo
        // posts to {uri}/{index}/eventinfo.
        var finalUri = $"{uri}/{index.ToLower()}/{typeof(TIn).Name.ToLower()}";
        
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
        AddBasicAuthHeader(httpClient, username, password);

        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, finalUri)
        {
            Content = new StringContent(JsonConvert.SerializeObject(content, _jsonWriter), Encoding.UTF8, "application/json")
        };

        // This response is disposed here because only the deserialized body is returned, unlike
        // the tuple methods, which hand the response back.
        using var response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The exception message is the response body when there is one, otherwise the HTTP
            // reason phrase.
            throw new CustomException(string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return string.IsNullOrWhiteSpace(responseBody) ? default : JsonConvert.DeserializeObject<TOut>(responseBody);
    }
    
    /// <summary>
    /// Writes a document with PUT to {uri}/{index}/{type name}/{id}. It uses the same error and
    /// empty-body rules as PostElasticRequest.
    /// </summary>
    public async Task<TOut> PutElasticRequest<TIn, TOut>(string id, TIn content, string uri, string index = null,
        string username = null, string password = null, Dictionary<string, string> headers = null, string? certificatePath = null)
    {
        // The document id is a fresh GUID on every call, so each call writes a new document path
        // rather than replacing an earlier one.
        id = Guid.NewGuid().ToString();
        index = _indexPrefix + "-" + DateTime.UtcNow.ToString(_indexSuffix);
        
        
        var finalUri = $"{uri}/{index.ToLower()}/{typeof(TIn).Name.ToLower()}/{id}";
        
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers);
        AddBasicAuthHeader(httpClient, username, password);

        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, finalUri)
        {
            Content = new StringContent(JsonConvert.SerializeObject(content, _jsonWriter), Encoding.UTF8, "application/json")
        };

        using var response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new CustomException(string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return string.IsNullOrWhiteSpace(responseBody) ? default : JsonConvert.DeserializeObject<TOut>(responseBody);
    }

    /// <summary>
    /// Fetches one document by id from the current hour's index. A document written in an earlier
    /// hour lives under another index name and is not reached by this path.
    /// </summary>
    public async Task<TOut> GetElasticRequest<TOut>(string id, string uri,
        string type,
        string index = null, string username = null, string password = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        
        
        // validating type
        if (string.IsNullOrWhiteSpace(type) )
        {
            // Checked before any request is built, so a blank type never reaches the network.
            throw new CustomException( "Please insert a type");
        }
        
        index = _indexPrefix + "-" + DateTime.UtcNow.ToString(_indexSuffix);
        
        // dev-obrono-log-api-2023-01-01-00/eventinfo/{id}
        var finalUri = $"{uri}/{index.ToLower()}/{type.ToLower()}/{id}";
        
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers); // Assuming this method adds headers to the HttpClient
        AddBasicAuthHeader(httpClient, username, password);

        using var response = await httpClient.GetAsync(finalUri).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new CustomException( string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return string.IsNullOrWhiteSpace(responseBody) ? default : JsonConvert.DeserializeObject<TOut>(responseBody);
    }

    /// <summary>
    /// Runs _search with a GET and no query body against the current hour's index only.
    /// </summary>
    public async Task<TOut> GetListElasticRequest<TOut>(string uri, string index = null, string username = null,
        string password = null, Dictionary<string, string>? headers = null, string? certificatePath = null)
    {
        index = _indexPrefix + "-" + DateTime.UtcNow.ToString(_indexSuffix);
        // Plain concatenation, so a trailing slash on uri yields a double slash in the path.
        var finalUri = uri + "/" + index.ToLower() + "/_search";
        
        using HttpClient httpClient = CreateHttpClient(certificatePath);
        AddHeaders(httpClient, headers); // Assuming this method adds headers to the HttpClient
        AddBasicAuthHeader(httpClient, username, password);

        using var response = await httpClient.GetAsync(finalUri).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new CustomException( string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody);
        }

        return string.IsNullOrWhiteSpace(responseBody) ? default : JsonConvert.DeserializeObject<TOut>(responseBody);
    }
    
    // check if json is compatible with model
    
    private bool IsJsonCompatibleWithModel<T>(string jsonString)
    {
        // Only JSON that is malformed or cannot be converted returns false. Under Newtonsoft's
        // default settings, missing or extra properties do not throw, so partly matching JSON
        // still counts as compatible.
        try
        {
            // Attempt to deserialize the JSON string into the model type
            JsonConvert.DeserializeObject<T>(jsonString);
            return true; // No exception was thrown, JSON is compatible with the model
        }
        catch (JsonSerializationException)
        {
            // A serialization exception indicates the JSON does not match the model
            return false;
        }
        catch (JsonReaderException)
        {
            // A reader exception indicates the JSON is not well-formed
            return false;
        }
    }
}
