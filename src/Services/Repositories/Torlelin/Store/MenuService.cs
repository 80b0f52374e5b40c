/*
 * Wraps the menu endpoints of the service whose base URL comes from the "api-menu" configuration
 * entry: list, lookup, option search, create, update and tree for a store. Each method gets a
 * bearer token via GetKoToken and throws HttpRequestException when it is blank. It builds its URL
 * by string interpolation, writing any query value directly into the string, and unwraps
 * ApiResponse.Body from the reply. A failed status makes most methods throw HttpRequestException;
 * only the option search falls back to an empty list instead.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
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
    public class MenuService : IMenuService
    {
        private readonly string _apiUrlBase;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<MenuService> _logger;

        public MenuService(IConfiguration configuration, IHttpClientService httpClientService, ILogService<MenuService> logger)
        {
            _configuration = configuration;
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-menu");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        private async Task<string?> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }

        /// <summary>
        /// Returns an empty list, not null, when a success status carries no Body.
        /// </summary>
        public async Task<List<MenuView>> GetAllMenusAsync(long storeId, bool overwriteCache = false)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // A bool interpolates as "True" or "False", so the query reads overwriteCache=True or
            // overwriteCache=False. Unlike the client and product calls, no enableApiResponse flag
            // is added here.
            var url = $"{_apiUrlBase}/basic/{storeId}?overwriteCache={overwriteCache}";

            // On these GET calls the error payload is typed only as object, not as
            // ApiResponseErrors.
            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<List<MenuView>>, object>(
                url,
                headers
            ).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error retrieving menus", response);
                throw new HttpRequestException("Error retrieving menus");
            }

            return result?.Body ?? new List<MenuView>();
        }
        public async Task<MenuView?> GetMenuByIdAsync(long storeId, long menuId, bool overwriteCache = false)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var url = $"{_apiUrlBase}/basic/{storeId}/{menuId}?overwriteCache={overwriteCache}";

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<MenuView>, object>(
                url,
                headers
            ).ConfigureAwait(false);

            // Any non-2xx status throws, so a missing menu surfaces as an exception; a null return
            // only means a success status without a Body.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error retrieving menu", response);
                throw new HttpRequestException("Error retrieving menu");
            }

            return result?.Body;
        }

        public async Task<IEnumerable<OptionsForMenuUrlView>?> GetOptionsForMenuUrlAsync(long storeId, string keyword)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // A null keyword is sent as an empty value. The keyword is percent-encoded, so "a b"
            // becomes keyword=a%20b, and the path keeps a trailing "/" before the query.
            var url = $"{_apiUrlBase}/basic/options/{storeId}/?keyword={Uri.EscapeDataString(keyword ?? string.Empty)}";

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<IEnumerable<OptionsForMenuUrlView>>, object>(
                url,
                headers
            ).ConfigureAwait(false);

            // A failed status is logged and answered with an empty list instead of an exception,
            // unlike every other method in this class. A success status without a Body still gives
            // null.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error retrieving options menu", response);
                return new List<OptionsForMenuUrlView>();
            }

            return result?.Body;
        }

        public async Task<MenuView?> CreateMenuAsync(long storeId, MenuRequest menuRequest)
        {
            // The timing scope covers the token fetch and the POST, and it closes on exit even
            // when the failure branch throws.
            using (_logger.MeasureTime("Create Menu"))
            {
                var token = await GetToken();

                if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

                var url = $"{_apiUrlBase}/basic/{storeId}";

                var (response, body, errors) = await _httpClientService.PostRequest<MenuRequest, ApiResponse<MenuView>, ApiResponseErrors>(url, menuRequest, headers).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error creating menu", response);
                    throw new HttpRequestException("Error creating menu");
                }
                return body?.Body;
            }
        }

        /// <summary>
        /// Uses the same path as CreateMenuAsync but with PUT. The URL holds no menu id, so the
        /// menu to change is given only through menuRequest.
        /// </summary>
        public async Task<MenuView?> UpdateMenuAsync(long storeId, MenuRequest menuRequest)
        {
            using (_logger.MeasureTime("Update Menu"))
            {
                var token = await GetToken();

                if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

                var url = $"{_apiUrlBase}/basic/{storeId}";

                var (response, body, errors) = await _httpClientService.PutRequest<MenuRequest, ApiResponse<MenuView>, ApiResponseErrors>(url, menuRequest, headers).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating menu", response);
                    throw new HttpRequestException("Error updating menu");
                }
                return body?.Body;
            }
        }

        /// <summary>
        /// Same contract as GetAllMenusAsync, but against the tree path. The items are read as
        /// CustomMenuView, so each keeps its Children. The return type is nullable, yet this
        /// method never returns null.
        /// </summary>
        public async Task<List<MenuView>?> GetMenuTreeAsync(long storeId, bool overwriteCache = false)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var url = $"{_apiUrlBase}/basic/tree/{storeId}?overwriteCache={overwriteCache}";

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<List<CustomMenuView>>, object>(
                url,
                headers
            ).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error retrieving menu tree", response);
                throw new HttpRequestException("Error retrieving menu tree");
            }

            // IEnumerable covariance lets ToList<MenuView> copy the CustomMenuView items into a
            // List<MenuView> without converting them, so callers can cast the elements back to
            // CustomMenuView.
            return result?.Body?.ToList<MenuView>() ?? new List<MenuView>();
        }
    }
}
