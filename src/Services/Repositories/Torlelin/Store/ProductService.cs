/*
 * Reads products from the service whose base URL comes from the "api-product" configuration entry:
 * a store's highlights, one product by id, and a filtered, paged list. Each method gets a bearer
 * token via GetKoToken and throws HttpRequestException when it is blank. It adds overwriteCache
 * and enableApiResponse=true to the query through RequestHelper.BuildUrl and unwraps
 * ApiResponse.Body. Failures are split by status class: a 4xx is logged as a warning and becomes
 * an empty result, while a 5xx is logged as an error and thrown.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin.Product;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Store
{
    public class ProductService : IProductService
    {
        private readonly string _apiUrlBase;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<MenuService> _logger;


        public ProductService(IConfiguration configuration, IHttpClientService httpClientService, ILogService<MenuService> logger)
        {
            _configuration = configuration;
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-product");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        private async Task<string?> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }

        public async Task<List<CustomProductView>> GetHighlightsAsync(long storeId, bool overwriteCache = false)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // bool.ToString gives "True" or "False", so the cache flag reaches the server
            // capitalized.
            var extraParams = new Dictionary<string, string?>
            {
                {"overwriteCache", overwriteCache.ToString()},
                { "enableApiResponse", "true" }
            };

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/product/{storeId}/highlights", extraParams);

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<List<CustomProductView>>, object>(
                url,
                headers
            ).ConfigureAwait(false);
            // Status classes are checked by integer range: 404 falls in 400–499 and returns an
            // empty list, while 503 falls in 500–599 and throws. Any other code, such as a 3xx,
            // passes both checks and reaches the Body return.
            if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
            {
                _logger.LogWarning("Any product found", response);
                return new List<CustomProductView>();
            }
            if ((int)response.StatusCode >= 500 && (int)response.StatusCode < 600)
            {
                _logger.LogError("Error retrieving products highlights", response);
                throw new HttpRequestException("Error retrieving products highlights");
            }
            // An empty list, not null, also comes back when a success status carries no Body.
            return result?.Body ?? new List<CustomProductView>();
        }

        public async Task<CustomProductView?> GetById(long storeId, long productId, bool overwriteCache = false)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            var extraParams = new Dictionary<string, string?>
            {
                {"overwriteCache", overwriteCache.ToString()},
                { "enableApiResponse", "true" }
            };

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/product/{storeId}/{productId}", extraParams);

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<CustomProductView>, object>(
                url,
                headers
            ).ConfigureAwait(false);

            // A 4xx gives null, so a missing product and a rejected request look the same to the
            // caller; only a 5xx throws.
            if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
            {
                _logger.LogWarning("Product not found", response);
                return null;
            }

            if ((int)response.StatusCode >= 500 && (int)response.StatusCode < 600)
            {
                _logger.LogError("Error retrieving GetById", response);
                throw new HttpRequestException("Error retrieving product");
            }

            return result?.Body;
        }

        /// <summary>
        /// searchTerm has no default but may be null or empty, in which case it is left out of the
        /// query.
        /// </summary>
        public async Task<CustomProductPagingView> GetListAsync(long storeId,
                                                                                string searchTerm,
                                                                                  long? categoryIds = null,
                                                                                  long? brandIds = null,
                                                                                  bool? active = null,
                                                                                  bool? selling = null,
                                                                                    int pageNumber = 1,
                                                                                  int pageSize = 12,
                                                                                  string? filters = null,
                                                                                  string orderBy = "idproduto",
                                                                                  string orderDirection = "DESC",
                                                                                  bool overwriteCache = false)
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token)) throw new HttpRequestException("Not authenticated");

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // Paging, sort and cache values are always sent, and orderBy and orderDirection go in
            // unchanged. The defaults give pageSize=12, pageNumber=1, orderBy=idproduto and
            // orderDirection=DESC.
            var extraParams = new Dictionary<string, string?>
            {
                {"pageSize", pageSize.ToString()},
                {"pageNumber", pageNumber.ToString()},
                {"orderBy", orderBy},
                {"overwriteCache", overwriteCache.ToString()},
                { "enableApiResponse", "true" },
                {"orderDirection", orderDirection}
            };
            // Each optional value is added only when set, so leaving it out means no filter rather
            // than an empty one, and booleans again appear as "True" or "False". searchTerm and
            // filters use IsNullOrEmpty, so a whitespace-only value is still sent.
            if (categoryIds is not null) extraParams.Add("categoryIds", categoryIds.Value.ToString());
            if (brandIds is not null) extraParams.Add("brandIds", brandIds.Value.ToString());
            if (!string.IsNullOrEmpty(searchTerm)) extraParams.Add("searchTerm", searchTerm);
            if (active is not null) extraParams.Add("active", active.Value.ToString());
            if (selling is not null) extraParams.Add("selling", selling.Value.ToString());
            if (!string.IsNullOrEmpty(filters)) extraParams.Add("filters", filters);

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/product/{storeId}", extraParams);

            var (response, result, errors) = await _httpClientService.GetRequest<ApiResponse<CustomProductPagingView>, object>(
                url,
                headers
            ).ConfigureAwait(false);
            // A 4xx yields a new CustomProductPagingView with whatever defaults that type sets,
            // not one that echoes pageNumber or pageSize.
            if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
            {
                _logger.LogWarning("Product not found", response);
                return new CustomProductPagingView();
            }
            if ((int)response.StatusCode >= 500 && (int)response.StatusCode < 600)
            {
                _logger.LogError("Error retrieving product list", response);
                throw new HttpRequestException("Error retrieving products");
            }
            // A success status without a Body also gives an empty paging view, so this method does
            // not return null.
            return result?.Body ?? new CustomProductPagingView();
        }
    }
}
