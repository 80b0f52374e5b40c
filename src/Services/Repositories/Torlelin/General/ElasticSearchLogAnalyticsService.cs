/*
 * Sends log documents to a log API over HTTP and resolves the API's base address once, in the
 * constructor, from several sources. Ingestion failures are written to the console instead of
 * being thrown to the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Models.Log;
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.General;

public class ElasticSearchLogAnalyticsService : Interfaces.Torlelin.General.IElasticSearchLogAnalyticsService
{
    private string _logApiBaseUrl;

    private readonly IHttpClientService _httpClientService;

    private readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings();

    public ElasticSearchLogAnalyticsService(IConfiguration configuration, IHttpClientService httpClientService)
    {
        CommandLineArgs commandLineArgs = new CommandLineArgs(System.Environment.GetCommandLineArgs());

        // A LogApiBaseUrl value on the command line wins over the environment variable of the same
        // name; the configuration value below overrides both when it is not blank.
        _logApiBaseUrl = commandLineArgs["LogApiBaseUrl"] ?? System.Environment.GetEnvironmentVariable("LogApiBaseUrl");

        if (configuration != null && !string.IsNullOrWhiteSpace(configuration["Program:LogApiBaseUrl"]))
        {
            _logApiBaseUrl = configuration["Program:LogApiBaseUrl"];
        }

        // When no source supplies a URL, one is composed from the ShortEnvironmentName,
        // NamespaceApis and MainDomainApis settings, or a fixed development address is used if
        // ShortEnvironmentName is blank.
        if (string.IsNullOrWhiteSpace(_logApiBaseUrl))
        {
            if (!string.IsNullOrWhiteSpace(configuration["Program:ShortEnvironmentName"]))
            {
                _logApiBaseUrl = $"http://api-log-{configuration["Program:ShortEnvironmentName"]}.{configuration["Program:NamespaceApis"]}.{configuration["Program:MainDomainApis"]}";
            }
            else
            {
                _logApiBaseUrl = "http://api-log-dev.apis.example";
            }
        }

        // Slashes are trimmed from both ends, so a base that ends in '/' still produces a single
        // slash before the appended internal/save path.
        _logApiBaseUrl = _logApiBaseUrl.Trim('/');

        _httpClientService = httpClientService;

        _jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
        _jsonSerializerSettings.DateParseHandling = DateParseHandling.None;
        _jsonSerializerSettings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
        _jsonSerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
        // These settings camel-case property names, write enums as their names, skip null members
        // and keep dates as ISO strings in UTC.
        _jsonSerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        _jsonSerializerSettings.Converters.Add(new StringEnumConverter());
    }

    public async Task CreateDocument(LogResult document)
    {
        try
        {
            // Posts the document to the internal/save endpoint; no response body is read here.
            await _httpClientService.PostRequest<LogResult, object, object>(_logApiBaseUrl + "/internal/save", document);
        }
        catch (System.Exception ex)
        {
            // Any failure, such as an unreachable API, is only printed, so a caller never sees an
            // exception from logging.
            System.Console.WriteLine("Failed to ingest on elastic: " + ex.Message);
        }
    }
}
