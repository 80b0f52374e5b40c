/*
 * Wraps the customer endpoints of the service whose base URL is read from the "api-client"
 * configuration entry: fetch one customer, create a customer, and page through a store's
 * customers. Each public method first gets a bearer token through GetKoToken and throws
 * HttpRequestException when it is blank. It then builds a query string with enableApiResponse=true
 * through RequestHelper.BuildUrl and sends the request with the injected IHttpClientService.
 * Responses arrive wrapped in ApiResponse, and the methods return its Body. Failures are handled
 * differently: the lookup returns null, creation throws, and paging returns an empty page after
 * shifting timestamps into a requested time zone.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Store
{
    public class CustomerService: ICustomerService
    {
        /// <summary>
        /// Resolved once in the constructor, so this instance keeps the URL it was built with even
        /// if the configuration changes later.
        /// </summary>
        private readonly string _apiUrlBase;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<CustomerService> _logger;


        public CustomerService(IConfiguration configuration, IHttpClientService httpClientService, ILogService<CustomerService> logger)
        {
            _configuration = configuration;
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-client");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        /// <summary>
        /// The class keeps no token of its own; each public method calls this once before building
        /// its request.
        /// </summary>
        private async Task<string?> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }

        public async Task<UserView?> GetCustomerByIdAsync(long storeId, long userId)
        {
            var token = await GetToken();

            // A null, empty or whitespace token stops the call before any customer request is
            // sent, so callers get an exception rather than a null result.
            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            var extraParams = new Dictionary<string, string?>
            {
                { "enableApiResponse", "true" }
            };

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/customer/{storeId}/{userId}", extraParams);

            // ConfigureAwait(false) lets the rest of the method continue without the caller's
            // synchronization context.
            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<UserView>, ApiResponseErrors>(
                url,
                headers
            ).ConfigureAwait(false);

            // Any non-2xx status, 404 included, yields null, so the return value alone does not
            // tell a missing customer from a server failure.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPostsPaginatedAsync"), "Error on GetPostsPaginatedAsync", response);

                return null;
            }

            // A success status with no parsed envelope or no Body also gives null.
            return result?.Body;
        }

        public async Task<UserView?> CreateCustomerAsync(long storeId, Models.Request.Torlelin.UserRequest request)
        {
            // The timing scope covers both the token fetch and the POST, and it closes when the
            // using block exits, whether by return or by exception.
            using (_logger.MeasureTime("Create Store"))
            {
                var token = await GetToken();

                if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                var extraParams = new Dictionary<string, string?>
                {
                    { "enableApiResponse", "true" }
                };

                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/customer/{storeId}", extraParams);

                var (response, body, errors) = await _httpClientService.PostRequest<Models.Request.Torlelin.UserRequest, ApiResponse<UserView>, ApiResponseErrors>(url, request, headers).ConfigureAwait(false);
                // Unlike the lookup, a failed create throws, so a null return here only means a
                // success status without a Body.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error creating Home Edition", response);
                    throw new HttpRequestException("Error creating Home Edition");
                }
                return body?.Body;
            }

        }

        /// <summary>
        /// pagesPerSet is never sent to the server; it only fills the empty pages built in this
        /// method. orderByField and orderByDirection must not be null, because Uri.EscapeDataString
        /// throws on null.
        /// </summary>
        public async Task<PagedResult<UserView>?> GetPaginatedCustomers(long storeId, string? keyword = null, int pageNumber = 1, int pageSize = 10, string? orderByField = "datacadastro", string? orderByDirection = "DESC", int pagesPerSet = 5, string timeZoneId = "UTC")
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            var extraParams = new Dictionary<string, string?>
            {
                {"pageSize", pageSize.ToString()},
                {"pageNumber", pageNumber.ToString()},
                {"orderBy", Uri.EscapeDataString(orderByField!)},
                {"orderDirection", Uri.EscapeDataString(orderByDirection!)},
                { "enableApiResponse", "true" }
            };

            // A blank keyword is left out of the query entirely rather than sent as an empty
            // value.
            if (!string.IsNullOrWhiteSpace(keyword)) extraParams.Add("keyword", keyword);

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/customer/{storeId}", extraParams);

            var (response, body, errors) = await _httpClientService.GetRequest<ApiResponse<PagedResult<UserView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

            // On failure, returns an empty page that echoes the request instead of throwing. For
            // example, pageNumber 3 and pageSize 10 give CurrentPage 3, PageSize 10 and TotalItems
            // 0.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPostsPaginatedAsync"), "Error on GetPostsPaginatedAsync", response!);
                return new PagedResult<UserView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<UserView>(),
                    PageSize = pageSize,
                    PagesPerSet = pagesPerSet,
                    TotalItems = 0
                };
            }

            var items = body?.Body?.Items;

            if (items is null)
                return new PagedResult<UserView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<UserView>(),
                    PageSize = pageSize,
                    PagesPerSet = pagesPerSet,
                    TotalItems = 0
                };

            // An unknown or corrupt zone id is logged and replaced by UTC, so a bad timeZoneId
            // does not fail the request.
            TimeZoneInfo destinationTimeZone;
            try
            {
                destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException ex)
            {
                _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                destinationTimeZone = TimeZoneInfo.Utc;
            }
            catch (InvalidTimeZoneException ex)
            {
                _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                destinationTimeZone = TimeZoneInfo.Utc;
            }

            // Each timestamp is treated as UTC and overwritten in place. For example, 12:00
            // becomes 09:00 for a zone three hours behind UTC, and the default "UTC" leaves the
            // values unchanged.
            items.ForEach(i =>
            {
                i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
                i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
            });

            body!.Body!.Items = items;

            return body?.Body;
        }
    }
}
