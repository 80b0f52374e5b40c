/*
 * Reads and replaces user permissions through the same "api-client" base URL used by the customer
 * calls. Each method gets a bearer token via GetKoToken and throws HttpRequestException when it is
 * blank. It then appends enableApiResponse=true through RequestHelper.BuildUrl and sends the
 * request with the injected IHttpClientService. The two reads return null on a failed status,
 * while the update throws.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Store
{
    public class PermissionService : IPermissionService
    {
        private readonly string _apiUrlBase;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<PermissionService> _logger;


        public PermissionService(IConfiguration configuration, IHttpClientService httpClientService, ILogService<PermissionService> logger)
        {
            _configuration = configuration;
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-client");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        private async Task<string?> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }


        /// <summary>
        /// The path carries no store or user id, so this call does not scope the result to either.
        /// </summary>
        public async Task<IEnumerable<UserPermissionsView>?> GetAllPermissionsAsync()
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            // The header value is the Bearer scheme followed by one space and the raw token.
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
            var extraParams = new Dictionary<string, string?>
            {
                { "enableApiResponse", "true" }
            };

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/permission", extraParams);

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<IEnumerable<UserPermissionsView>>, ApiResponseErrors>(
                url,
                headers
            ).ConfigureAwait(false);

            // Any non-2xx status gives null, and so does a success status without a Body, so null
            // alone does not reveal which of the two happened.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPostsPaginatedAsync"), "Error on GetPostsPaginatedAsync", response);

                return null;
            }

            return result?.Body;
        }

        /// <summary>
        /// Follows the same failure rules as GetAllPermissionsAsync, but is scoped by storeId then
        /// userId in the path.
        /// </summary>
        public async Task<IEnumerable<UserPermissionsView>?> GetUserPermissionsAsync(long storeId, long userId)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var extraParams = new Dictionary<string, string?>
            {
                { "enableApiResponse", "true" }
            };

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/permission/{storeId}/{userId}", extraParams);

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<IEnumerable<UserPermissionsView>>, ApiResponseErrors>(
                url,
                headers
            ).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPostsPaginatedAsync"), "Error on GetPostsPaginatedAsync", response);

                return null;
            }

            return result?.Body;
        }

        /// <summary>
        /// Sends the int list as the PUT body for the given store, user and company. The method
        /// returns true whenever it returns at all, because a failed status throws first; the
        /// response body is not read.
        /// </summary>
        public async Task<bool> UpdateUserPermissionsAsync(long storeId, long userId, long companyId, List<int> request)
        {
            // The timing scope spans the token fetch and the PUT, and it closes even when the
            // failure branch throws.
            using (_logger.MeasureTime("Update Home Edition"))
            {
                var token = await GetToken();

                if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

                // Monta a query string a partir dos extraParams
                var extraParams = new Dictionary<string, string?>
                {
                    { "enableApiResponse", "true" }
                };

                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/permission/{storeId}/{userId}/{companyId}", extraParams);

                var (response, body, errors) = await _httpClientService.PutRequest<List<int>, ApiResponse<object>, ApiResponseErrors>(url, request, headers).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Home Edition", response);
                    throw new HttpRequestException("Error updating Home Edition");
                }
                return response.IsSuccessStatusCode;
            }
        }


    }
}
