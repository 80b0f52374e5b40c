/*
 * Wraps a remote user API for a single store. Each public method gets a bearer token through
 * GetToken and throws HttpRequestException if the token is blank. It then builds a URL from the
 * configured "api-client" base with enableApiResponse=true, sends the request through
 * IHttpClientService and unwraps the ApiResponse body. Failures are reported differently by
 * method: the single read returns null, the listings return an empty page, create, update and
 * password changes throw, and delete returns false. The listings also convert timestamps from UTC
 * into a requested time zone.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using Microsoft.Extensions.Configuration;
using System.Net;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Store
{
    /// <summary>
    /// The fields are set once in the constructor and each call fetches its own token, so calls
    /// need no particular order.
    /// </summary>
    public class UserService : IUserService
    {
        /// <summary>
        /// This is the root for every endpoint below. Each URL appends a path such as
        /// /user/{storeId} or /customer/{storeId} to it.
        /// </summary>
        private readonly string _apiUrlBase;
        /// <summary>
        /// This is kept past construction because GetToken passes it to the token helper on every
        /// call.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<StoreService> _logger;

        public UserService(IConfiguration configuration,
            IHttpClientService httpClientService,
            ILogService<StoreService> logger)
        {
            _configuration = configuration;
            // The base URL is resolved once here, so an existing instance keeps the value it read
            // at construction.
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-client");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        /// <summary>
        /// Delegates to GetKoToken.GetAsync with the stored configuration and HTTP client. Callers
        /// treat a null, empty or whitespace result as not authenticated.
        /// </summary>
        private async Task<string> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }


        /// <summary>
        /// Reads one user. A non-success status is logged and gives null, and a success without an
        /// envelope or body also gives null through the null-conditional, so the return value alone
        /// does not separate the two cases.
        /// </summary>
        public async Task<UserView?> GetUserByIdAsync(long storeId, long userId)
        {
            // authentication
            var token = await GetToken();
            // The check runs before any request is sent, so a missing token throws instead of
            // producing a call with an empty bearer value.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // setting request
            var queryParams = new
               Dictionary<string, string>{ { "enableApiResponse", "true" } };
            // For storeId 7 and userId 42 this gives {base}/user/7/42 with the enableApiResponse
            // query appended by RequestHelper.BuildUrl.
            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/{storeId}/{userId}", queryParams);

            // Get response
            var (httpResponseMessage, response, _)
            = await _httpClientService.GetRequest<ApiResponse<UserView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
            // Only the status of the raw HttpResponseMessage decides success. The error payload in
            // the tuple's third item is not read.
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPostsPaginatedAsync"), "Error on GetPostsPaginatedAsync", httpResponseMessage);
                return null;
            }
            return response?.Body;
        }

        /// <summary>
        /// Posts the request to the store's user collection. Unlike the read, a non-success status
        /// is logged and then throws, so a null return can only mean a successful response that
        /// carried no body.
        /// </summary>
        public async Task<UserView?> CreateUserAsync(long storeId, UserRequest request)
        {
            // The timing scope is disposed when the block exits, including when the
            // not-authenticated or failure exception is thrown.
            using (_logger.MeasureTime("Create Store"))
            {
                var token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                var queryParams = new
                   Dictionary<string, string>{ { "enableApiResponse", "true" }
                };
                // The create path has no userId segment: storeId 7 gives {base}/user/7.
                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/{storeId}", queryParams);
                var (httpResponseMessage, response, _)
                    = await _httpClientService.PostRequest<UserRequest, ApiResponse<UserView>, ApiResponseErrors>(url, request, headers)
                    .ConfigureAwait(false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    _logger.LogError("Error creating Home Edition", httpResponseMessage);
                    throw new HttpRequestException("Error creating Home Edition");

                }
                return response?.Body;
            }
        }
        /// <summary>
        /// Follows the same flow as CreateUserAsync, but uses PUT on /user/{storeId}/{userId}, the
        /// path the read and delete methods also use.
        /// </summary>
        public async Task<UserView?> UpdateUserAsync(long storeId, long userId, UserRequest request)
        {
            using (_logger.MeasureTime("Update Home Edition"))
            {
                // authentication
                var token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                var queryParams = new
                   Dictionary<string, string>{ { "enableApiResponse", "true" }
                };
                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/{storeId}/{userId}", queryParams);
                var (httpResponseMessage, response, _)
                    = await _httpClientService.PutRequest<UserRequest, ApiResponse<UserView>, ApiResponseErrors>(url, request, headers)
                    .ConfigureAwait(false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Home Edition", httpResponseMessage);
                    throw new HttpRequestException("Error updating Home Edition");

                }
                return response?.Body;
            }
        }

        /// <summary>
        /// Replaces a password without the old one by sending the new password string as the PUT
        /// body to /user/password/replace/{storeId}/{userId}. The returned body is typed as object
        /// and not used.
        /// </summary>
        public async Task<bool> UpdateUserPasswordAsync(long storeId, long userId, string newPassword)
        {
            using (_logger.MeasureTime("Update Home Edition"))
            {
                // authentication
                var token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                // setting request
                var queryParams = new
                    Dictionary<string, string>{ { "enableApiResponse", "true" }};
                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/password/replace/{storeId}/{userId}", queryParams);

                // Put request
                var (httpResponseMessage, response, errors)
                    = await _httpClientService.PutRequest<string, object, ApiResponseErrors>(url, newPassword, headers)
                    .ConfigureAwait(false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Home Edition", httpResponseMessage);
                    throw new HttpRequestException("Error updating Home Edition");

                }
                // This line is reached only after a success status, since failures throw above, so
                // it evaluates to true.
                return httpResponseMessage.IsSuccessStatusCode;
            }
        }
        /// <summary>
        /// This overload sends both the old and the new password in a ChangePasswordRequest to
        /// /user/password/{storeId}/{userId}, a path without the replace segment. Failures throw as
        /// in the other overload.
        /// </summary>
        public async Task<bool> UpdateUserPasswordAsync(long storeId, long userId, string oldPassword, string newPassword)
        {
            using (_logger.MeasureTime("Update Home Edition"))
            {
                var token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
                // setting request
                var queryParams = new
                    Dictionary<string, string>{ { "enableApiResponse", "true" }
                };
                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/password/{storeId}/{userId}", queryParams);
                var request = new ChangePasswordRequest
                {
                    NewPassword = newPassword,
                    OldPassword = oldPassword
                };

                // Put request
                var (httpResponseMessage, response, errors)
                    = await _httpClientService.PutRequest<ChangePasswordRequest, object, ApiResponseErrors>(url, request, headers)
                    .ConfigureAwait(false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Home Edition", httpResponseMessage);
                    throw new HttpRequestException("Error updating Home Edition");

                }
                // As in the other overload, only a success status gets here, so the result is
                // true.
                return httpResponseMessage.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Deletes through /user/{storeId}/{userId}. This is the one write that reports a failed
        /// status as false instead of throwing, though a blank token still throws.
        /// </summary>
        public async Task<bool> DeleteUserAsync(long storeId, long userId)
        {
            using (_logger.MeasureTime("Update Home Edition"))
            {
                var token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                // The header is added with Add rather than an initializer, but the result is the
                // same single Authorization header the other methods send.
                var headers = new Dictionary<string, string>();
                headers.Add("Authorization", "Bearer " + token);
                // setting request
                var queryParams = new
                    Dictionary<string, string>{ { "enableApiResponse", "true" }
                };
                var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/{storeId}/{userId}", queryParams);

                // A failed status is logged and gives false rather than throwing.
                var (httpResponseMessage, response, errors)
                    = await _httpClientService.DeleteRequest<ApiResponse<object>, ApiResponseErrors>(url, headers)
                    .ConfigureAwait(false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    _logger.LogError("Error deleting user", httpResponseMessage);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Lists a store's users one page at a time. pagesPerSet is never sent to the server; it is
        /// only copied into the empty fallback result. timeZoneId is applied on the client side to
        /// the returned timestamps.
        /// </summary>
        public async Task<PagedResult<UserView>?> GetPaginatedUsers(
          long storeId,
          string? keyword = null,
          int pageNumber = 1,
          int pageSize = 10,
          string orderByField = "updatetimestamp",
          string orderByDirection = "DESC",
          int pagesPerSet = 5,
          string timeZoneId = "UTC"
        )
        {
            // authentication
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // setting request
            var queryParams = new Dictionary<string, string>
            {
                { "pageSize", pageSize.ToString() },
                { "pageNumber", pageNumber.ToString() },
                { "orderBy", Uri.EscapeDataString(orderByField) },
                { "orderDirection", Uri.EscapeDataString(orderByDirection) },
                { "enableApiResponse", "true" }
            };
            // A null, empty or whitespace keyword adds no keyword parameter, so the server
            // receives an unfiltered request.
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                queryParams.Add("keyword", keyword);
            }
            // queryParams now holds five entries, or six with a keyword. The sort values were
            // passed through Uri.EscapeDataString, so "updatetimestamp" and "DESC" go unchanged
            // while a space would become %20.
            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/user/{storeId}", queryParams);

            // Get response
            var (httpResponseMessage, response, _)
            = await _httpClientService.GetRequest<ApiResponse<PagedResult<UserView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
            // A failed status is logged and turned into an empty page that echoes the requested
            // page number, size and pages-per-set with TotalItems 0. For example, page 3 of size
            // 10 comes back as page 3, size 10, with no items.
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPaginatedUsers"), "Error on GetPaginatedUsers", httpResponseMessage);
                return new PagedResult<UserView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<UserView>(),
                    PageSize = pageSize,
                    PagesPerSet = pagesPerSet,
                    TotalItems = 0
                };
            }
            var items = response?.Body?.Items;
            // A success whose envelope, body or item list is missing gives the same empty page as
            // a failed status.
            if (items == null)
            {
                return new PagedResult<UserView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<UserView>(),
                    PageSize = pageSize,
                    PagesPerSet = pagesPerSet,
                    TotalItems = 0
                };
            }

            // Resolver TimeZone
            TimeZoneInfo destinationTimeZone;
            // An unknown or invalid zone id is logged and replaced by UTC rather than failing the
            // call. With the default "UTC", or with any bad id, the clock values stay the same.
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

            // Convertir tiempos
            items.ForEach(i => {
                // Both timestamps are read as UTC and overwritten in place with the chosen zone's
                // local time. For example, 12:00 UTC becomes 09:00 in a zone that is three hours
                // behind UTC on that date.
                i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
                i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
            });

            // items is the same list taken from response.Body, so this stores back the list
            // already converted above. A non-null items also means response and its Body are
            // non-null here.
            response.Body.Items = items;
            return response?.Body;
        }
       
        /// <summary>
        /// Follows the same flow as GetPaginatedUsers, with the same empty-page fallbacks and
        /// time-zone conversion, but reads {base}/customer/{storeId}. Its items are still typed as
        /// UserView.
        /// </summary>
        public async Task<PagedResult<UserView>?> GetPaginatedCustomers(
          long storeId,
          string? keyword = null,
          int pageNumber = 1,
          int pageSize = 10,
          string orderByField = "updatetimestamp",
          string orderByDirection = "DESC",
          int pagesPerSet = 5,
          string timeZoneId = "UTC"
        )
        {
            // authentication
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };

            // setting request
            var queryParams = new Dictionary<string, string>
            {
                { "pageSize", pageSize.ToString() },
                { "pageNumber", pageNumber.ToString() },
                { "orderBy", Uri.EscapeDataString(orderByField) },
                { "orderDirection", Uri.EscapeDataString(orderByDirection) },
                { "enableApiResponse", "true" }
            };
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                queryParams.Add("keyword", keyword);
            }
            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/customer/{storeId}", queryParams);

            // Get response
            var (httpResponseMessage, response, _)
            = await _httpClientService.GetRequest<ApiResponse<PagedResult<UserView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
            // A failed status gives an empty page built from the request arguments, as in the user
            // listing.
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPaginatedCustomers"), "Error on GetPaginatedCustomers", httpResponseMessage);
                return new PagedResult<UserView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<UserView>(),
                    PageSize = pageSize,
                    PagesPerSet = pagesPerSet,
                    TotalItems = 0
                };
            }
            var items = response?.Body?.Items;
            if (items == null)
            {
                return new PagedResult<UserView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<UserView>(),
                    PageSize = pageSize,
                    PagesPerSet = pagesPerSet,
                    TotalItems = 0
                };
            }

            // Resolver TimeZone
            TimeZoneInfo destinationTimeZone;
            // Falls back to UTC on a missing or invalid zone id, logging the exception first.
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

            // Convertir tiempos
            items.ForEach(i => {
                i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
                i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
            });

            // Writes back the same list that was converted in place above.
            response.Body.Items = items;
            return response?.Body;
        }

    }
}
