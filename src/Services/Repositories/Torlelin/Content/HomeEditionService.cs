/*
 * Reads and writes home-edition content in two ways. Editorial blocks are loaded and saved
 * directly in PostgreSQL through Dapper, and editorial content is saved the same way. Other data
 * goes through an HTTP API whose base URL is resolved from configuration under "api-home-edition":
 * editorial blocks and content can also be fetched there, and home edition lists, items and
 * create/update calls always go through it. Every HTTP method first gets a bearer token through
 * GetToken and throws HttpRequestException when the token is blank. It then calls
 * IHttpClientService and maps the status code to a result, an empty list, null or an exception.
 * Each database write opens its own connection and does its work in one transaction: it writes the
 * parent row, rewrites the child post rows, then commits.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using Npgsql;
using Dapper;
using Microsoft.Extensions.Configuration;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Helpers;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Content
{
    /// <summary>
    /// Holds no per-call state; the only fields are set once in the constructor and only read
    /// afterwards, so one instance can serve many calls.
    /// </summary>
    public class HomeEditionService : IHomeEditionService
    {
        /// <summary>
        /// Resolved once in the constructor; every HTTP URL in this class is this value plus a path
        /// such as "/basic" or "/home/{storeId}".
        /// </summary>
        private readonly string _apiUrlBase;
        /// <summary>
        /// Kept because each database method reads the connection string from it on every call, and
        /// GetToken passes it on to get a token.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<HomeEditionService> _logger;

        /// <summary>
        /// Returns every row whose idloja equals idLoja, sorted by nome; with no match the result
        /// is an empty list. Column aliases match the view's property names so Dapper can map each
        /// row by name.
        /// </summary>
        public async Task<List<EditorialContentBlockView>> GetBlocksByStoreIdAsync(long idLoja)
        {
            // A new connection is opened for each call and disposed when the method returns, so
            // nothing is shared between calls.
            using var connection = new NpgsqlConnection(_configuration["Program:PostgresqlConnection"]); 
            await connection.OpenAsync();
            const string sql = @"
                    SELECT
                        idbloco AS IdBloco,
                        idloja AS IdLoja,
                        nome AS Nome,
                        cor AS Cor,
                        script AS Script,
                        layout AS Layout,
                        mostrarnomehome AS MostrarNomeHome
                    FROM dbo.blococonteudoeditorial
                    WHERE idloja = @IdLoja
                    ORDER BY nome;";

            // Dapper binds @IdLoja from the anonymous object, so the id is sent as a parameter and
            // not spliced into the SQL text.
            var rows = await connection.QueryAsync<EditorialContentBlockView>(sql, new { IdLoja = idLoja }); 
            return rows?.ToList() ?? new List<EditorialContentBlockView>();
        }

        /// <summary>
        /// Unlike GetBlocksByStoreIdAsync this reads one block from the HTTP API rather than the
        /// database. A non-success status is logged and gives null instead of an exception, which
        /// differs from GetContentEditorialAsync.
        /// </summary>
        public async Task<EditorialContentBlockView?> GetBlockEditorialAsync(
            long storeId,
            long blockId,
            bool overwriteCache = false,
            bool enableApiResponse = true)
        {
            // The timer is disposed at method exit, so the measured time covers the token fetch as
            // well as the request.
            using var timer = _logger.MeasureTime("Get Block Editorial");

            // Every HTTP method starts this way: a blank or null token stops the call with
            // HttpRequestException before any request is sent.
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }

            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };

            // A bool interpolates as "True" or "False"; for storeId 5, blockId 9 and the default
            // flag the URL ends with "/block-editorial/5/9?overwriteCache=False".
            var url = $"{_apiUrlBase}/block-editorial/{storeId}/{blockId}?overwriteCache={overwriteCache}";

            // enableApiResponse is not sent to the server here; it only decides whether the JSON
            // is read as an ApiResponse wrapper with a Body or as the bare view.
            if (enableApiResponse)
            {
                var (response, responseBody, _) =
                    await _httpClientService.GetRequest<ApiResponse<EditorialContentBlockView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Block Editorial", response);
                    return null;
                }

                // A null parsed body gives null to the caller, the same as a failed status.
                return responseBody?.Body;
            }
            else
            {
                var (response, editorialContentBlockView, _) =
                    await _httpClientService.GetRequest<EditorialContentBlockView, object>(url, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Block Editorial", response);
                    return null;
                }

                return  editorialContentBlockView;
            }
        }

        /// <summary>
        /// An IdBloco of 0 marks a new block to insert; any other value updates that row and clears
        /// its post links. In both cases the posts in block.Post are then inserted, and everything
        /// is committed together, so an exception before the commit leaves the disposed transaction
        /// uncommitted.
        /// </summary>
        public async Task<EditorialContentBlockView> SaveBlockEditorialAsync(EditorialContentBlockView block, string timeZoneId = "UTC")
        {
            using var connection = new NpgsqlConnection(_configuration["Program:PostgresqlConnection"]);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction();

            if (block.IdBloco == 0)
            {
                // The new id comes from UniqueNumberGenerator and is written into the SQL text.
                // RETURNING sends it back so block.IdBloco holds the stored value.
                var sql = $@"
                        INSERT INTO dbo.blococonteudoeditorial (idbloco, idloja, nome, cor, script, layout, mostrarnomehome)
                        VALUES ({UniqueNumberGenerator.GenerateUniqueSequentialLong()}, @IdLoja, @Nome, @Cor, @Script, @Layout, @MostrarNomeHome)
                        RETURNING idbloco;";
                // block itself is the parameter object; Dapper fills @IdLoja, @Nome and the other
                // parameters from its properties of the same names.
                block.IdBloco = await connection.ExecuteScalarAsync<long>(sql, block, transaction);
            }
            else
            {
                var sql = @"
                        UPDATE dbo.blococonteudoeditorial SET
                            idloja = @IdLoja,
                            nome = @Nome,
                            cor = @Cor,
                            script = @Script,
                            layout = @Layout,
                            mostrarnomehome = @MostrarNomeHome
                        WHERE idbloco = @IdBloco;";
                await connection.ExecuteAsync(sql, block, transaction);

                // Removing all existing links first means the post list sent in block replaces the
                // stored one. A block sent with no posts ends up with no links.
                var sqlDelete = @"
                        DELETE FROM dbo.blococonteudoeditorialpost WHERE idbloco = @IdBloco;";
                await connection.ExecuteAsync(sqlDelete, new { IdBloco = block.IdBloco }, transaction);
            }

            // A null or empty Post list skips the inserts; on the update path the delete above has
            // still run.
            if (block.Post != null && block.Post.Any())
            {
                var insertBlocoConteudoPost = @"
                        INSERT INTO dbo.blococonteudoeditorialpost (idbloco, idpost, ordem)
                        VALUES (@IdBloco, @IdPost, @Ordem);";

                foreach (var mapaPost in block.Post)
                {
                    // One INSERT is sent for each post, inside the same transaction, keeping the
                    // Ordem value the caller supplied.
                    await connection.ExecuteAsync(insertBlocoConteudoPost, new { IdBloco = block.IdBloco, IdPost = mapaPost.IdPost, Ordem = mapaPost.Ordem }, transaction);
                }
            }

            // Only after this commit are the block row and its links visible to other connections.
            await transaction.CommitAsync();
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return block;
        }

        /// <summary>
        /// Same request flow as GetBlockEditorialAsync, but a non-success status throws
        /// HttpRequestException rather than returning null.
        /// </summary>
        public async Task<HomeEditionEditorialContentView> GetContentEditorialAsync(
            long idLoja, long idEditoria,
            bool overwriteCache = false, bool enableApiResponse = true)
        {
            using var timer = _logger.MeasureTime("Get Content Editorial");

            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }

            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };

            // For idLoja 3 and idEditoria 12 with the default flag, the URL ends with
            // "/content-editorial/3/12?overwriteCache=False".
            var url = $"{_apiUrlBase}/content-editorial/{idLoja}/{idEditoria}?overwriteCache={overwriteCache}";

            if (enableApiResponse)
            {
                var (response, responseBody, _) =
                    await _httpClientService.GetRequest<ApiResponse<HomeEditionEditorialContentView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Content Editorial", response);
                    throw new HttpRequestException("Error retrieving Content Editorial");
                }

                return responseBody?.Body;
            }
            else
            {
                var (response, homeEditionEditorialContentView, _) =
                    await _httpClientService.GetRequest<HomeEditionEditorialContentView, object>(url, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Content Editorial", response);
                    throw new HttpRequestException("Error retrieving Content Editorial");
                }

                return  homeEditionEditorialContentView;
            }
        }

        /// <summary>
        /// Issues only an UPDATE, so it has no insert path. If no row matches IdEditoria, zero rows
        /// change, yet the post links for that id are still deleted and rewritten.
        /// </summary>
        public async Task<HomeEditionEditorialContentView> SaveContentEditorialAsync(HomeEditionEditorialContentView editoria, string timeZoneId = "UTC")
        {
            using var connection = new NpgsqlConnection(_configuration["Program:PostgresqlConnection"]);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction();

            // The timestamp is set in UTC on the object itself, so the returned editoria carries
            // the same value that was written.
            editoria.UpdateTimestamp = DateTime.UtcNow;
            var sql = @"
                        UPDATE dbo.editoria SET
                            idloja = @IdLoja,
                            scripthome = @ScriptHome,
                            layouthome = @LayoutHome,
                            mostrarnomehome = @MostrarNomeHome,
                            updatetimestamp = @UpdateTimestamp
                        WHERE ideditoria = @IdEditoria;";
            // Here the parameters come from an explicit anonymous object, so only these six values
            // are bound.
            await connection.ExecuteAsync(sql, new
            {
                IdEditoria = editoria.IdEditoria,
                IdLoja = editoria.IdLoja,
                ScriptHome = editoria.ScriptHome,
                LayoutHome = editoria.LayoutHome,
                MostrarNomeHome = editoria.MostrarNomeHome,
                UpdateTimestamp = editoria.UpdateTimestamp
            }, transaction);

            // The delete runs on every call, even when Post is null, so saving with a null Post
            // leaves the editoria with no linked posts.
            var sqlDelete = @"DELETE FROM dbo.editoriapostedicaoconteudo WHERE ideditoria = @IdEditoria;";
            await connection.ExecuteAsync(sqlDelete, new { IdEditoria = editoria.IdEditoria }, transaction);

            if (editoria.Post != null && editoria.Post.Any())
            {
                var insertEditorialPost = @"
                        INSERT INTO dbo.editoriapostedicaoconteudo (ideditoria, idpost, ordem)
                        VALUES (@IdEditoria, @IdPost, @Ordem);";

                foreach (var editorialPost in editoria.Post)
                {
                    // Each post is inserted with its own Ordem, one round trip per post, inside
                    // the open transaction.
                    await connection.ExecuteAsync(insertEditorialPost, new { IdEditoria = editoria.IdEditoria, IdPost = editorialPost.IdPost, Ordem = editorialPost.Ordem }, transaction);
                }
            }

            await transaction.CommitAsync();
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return editoria;
        }

        /// <summary>
        /// The base URL is worked out here, once, from configuration; it is not read again later.
        /// </summary>
        public HomeEditionService(IConfiguration configuration, IHttpClientService httpClientService, ILogService<HomeEditionService> logger)
        {
            _configuration = configuration;
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(configuration, "api-home-edition");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        /// <summary>
        /// Called at the start of every HTTP method; callers only check whether the returned value
        /// is blank.
        /// </summary>
        private async Task<string> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }

        /// <summary>
        /// Status mapping: 400 to 499 logs and returns an empty list, 500 to 599 logs and throws,
        /// and anything else falls through to the body or to an empty list.
        /// </summary>
        public async Task<List<EdicaoHomeView>> GetAllAsync(bool overwriteCache = false)
        {
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
            // enableApiResponse=true is sent so the reply comes in the ApiResponse form that the
            // GetRequest type argument below expects.
            var queryParams = new Dictionary<string, string>
            {
                { "overwriteCache", overwriteCache.ToString() },
                { "enableApiResponse", "true" }
            };

            // BuildUrl adds the query dictionary to "/basic"; both parameter values are text, with
            // the bool written as "True" or "False".
            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/basic", queryParams);
            var (response, responseBody, responseErrors) =
                await _httpClientService.GetRequest<ApiResponse<List<EdicaoHomeView>>, object>(url, headers).ConfigureAwait(false);
            // Client-error statuses are treated as "nothing found" rather than as failures.
            if (response.StatusCode >= System.Net.HttpStatusCode.BadRequest && response.StatusCode < System.Net.HttpStatusCode.InternalServerError)
            {
                _logger.LogError("Any item found", new { responseStatus = response, responseErrors = responseErrors });
                return new List<EdicaoHomeView>();
            }
            // The cast to int is needed to compare against 600, because HttpStatusCode has no
            // named member for that value.
            if (response.StatusCode >= System.Net.HttpStatusCode.InternalServerError 
                && (int)response.StatusCode < 600)
            {
                _logger.LogError("GetAllAsync: Error retrieving items", response);
                throw new HttpRequestException("GetAllAsync: Error retrieving items");
            }
            // A null wrapper or a null Body gives an empty list, so callers never get null from
            // this method.
            return responseBody?.Body ?? new List<EdicaoHomeView>();
        }

        /// <summary>
        /// localId defaults to 1 and is added as an extra path segment; null, 0 or a negative value
        /// drops the segment. For storeId 7, localId 1 and active true the path is "/home/7/1" with
        /// active=True added to the query.
        /// </summary>
        public async Task<List<EdicaoHomeView>> GetListByStoreIdAsync(long storeId, int? localId = 1, bool? active = default!, bool overwrite = false)
        {
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
            var queryParams = new Dictionary<string, string>
            {
                { "overwriteCache", overwrite.ToString() },
                { "enableApiResponse", "true" }
            };
            // The active filter is sent only when the caller gives a value; null means no filter
            // is sent.
            if (active.HasValue)
            {
                queryParams.Add("active", active.ToString()!);
            }
            var separatePath = "";
            if (localId.HasValue && localId > 0)
            {
                separatePath = $"/{localId}";
            }

            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/home/{storeId}{separatePath}", queryParams);
            var (response, responseBody, responseErrors) =
                await _httpClientService.GetRequest<ApiResponse<List<EdicaoHomeView>>, object>(url, headers).ConfigureAwait(false);
            // Same mapping as GetAllAsync: a 4xx status returns an empty list and a 5xx status
            // throws.
            if (response.StatusCode >= System.Net.HttpStatusCode.BadRequest && response.StatusCode < System.Net.HttpStatusCode.InternalServerError)
            {
                _logger.LogError("Any item found", new { responseStatus = response, responseErrors = responseErrors });
                return new List<EdicaoHomeView>();
            }
            if (response.StatusCode >= System.Net.HttpStatusCode.InternalServerError 
                && (int)response.StatusCode < 600)
            {
                _logger.LogError("GetListByStoreIdAsync: Error retrieving items", response);
                throw new HttpRequestException("GetListByStoreIdAsync: Error retrieving items");
            }
            return responseBody?.Body ?? new List<EdicaoHomeView>();
        }

        /// <summary>
        /// Uses the same 4xx mapping to an empty list, but a 5xx status gives null rather than an
        /// exception, so callers must handle null, an empty list and a filled one.
        /// </summary>
        public async Task<List<EdicaoHomeView>?> GetByIdAsync(long storeId, int? localId, string? partial = default, bool overwriteCache = false)
        {
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
            var queryParams = new Dictionary<string, string>
            {
                { "overwriteCache", overwriteCache.ToString() },
                { "enableApiResponse", "true" }
            };
            // partial is sent only when it holds non-whitespace text; otherwise the query carries
            // just the two fixed parameters.
            if (!string.IsNullOrWhiteSpace(partial))
            {
                // BuildUrl escapes the partial text.
                queryParams.Add("partial", partial);
            }

            // For storeId 4 and localId 2 the path is "/basic/4/2"; with localId null or 0 it is
            // "/basic/4".
            var separatePath = "";
            if (localId.HasValue && localId > 0)
            {
                separatePath = $"/{localId}";
            }
            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/basic/{storeId}{separatePath}", queryParams);
            var (response, responseBody, responseErrors) =
                await _httpClientService.GetRequest<ApiResponse<List<EdicaoHomeView>>, object>(url, headers).ConfigureAwait(false);
            if (response.StatusCode >= System.Net.HttpStatusCode.BadRequest && response.StatusCode < System.Net.HttpStatusCode.InternalServerError)
            {
                _logger.LogError("Any item found", new { responseStatus = response, responseErrors = responseErrors });
                return new List<EdicaoHomeView>();
            }
            if (response.StatusCode >= System.Net.HttpStatusCode.InternalServerError
                && (int)response.StatusCode < 600)
            {
                _logger.LogError("GetByIdAsync: Error retrieving Home Edition by ID", response);
                return null;
            }
            // A null wrapper or a null Body gives null here, unlike GetAllAsync, which falls back
            // to an empty list.
            return responseBody?.Body;
        }

        /// <summary>
        /// Calls the same "/home/{storeId}" path that GetListByStoreIdAsync uses when localId is
        /// null or 0, but reads the body as a single HomeItensMvcView. Any non-success status
        /// throws.
        /// </summary>
        public async Task<HomeItensMvcView> GetHomeItemsAsync(long storeId, bool overwriteCache = false)
        {
            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
            var queryParams = new Dictionary<string, string>
            {
                { "overwriteCache", overwriteCache.ToString() },
                { "enableApiResponse", "true" }
            };
            var url = RequestHelper.BuildUrl($"{_apiUrlBase}/home/{storeId}", queryParams);
            var (response, responseBody, responseErrors) =
                await _httpClientService.GetRequest<ApiResponse<HomeItensMvcView>, object>(url, headers).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("GetHomeItemsAsync: Error retrieving Home Edition by ID", new { responseStatus=response, responseErrors=responseErrors });
                throw new HttpRequestException("GetHomeItemsAsync: Error retrieving Home Edition by ID");
            }
            return responseBody?.Body;
        }

        /// <summary>
        /// POSTs the request object to "/basic" and returns the edition the server sends back; any
        /// non-success status is logged with its error body and then thrown.
        /// </summary>
        public async Task<EdicaoHomeView?> CreateAsync(EdicaoHomeView request)
        {
            using var timer = _logger.MeasureTime("Create Home Edition");

            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }

            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
            // The query string is written by hand here rather than through BuildUrl, because it
            // holds only one fixed parameter.
            var url = $"{_apiUrlBase}/basic?enableApiResponse=true";
            var (response, responseBody, responseErrors) =
                await _httpClientService.PostRequest<EdicaoHomeView, ApiResponse<EdicaoHomeView>, object>(url, request, headers).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error creating Home Edition", new { responseStatus = response, responseErrors = responseErrors });
                throw new HttpRequestException("Error creating Home Edition");
            }
            return responseBody?.Body;
        }

        /// <summary>
        /// PUTs to the same "/basic" URL as CreateAsync; only the HTTP method tells the two apart.
        /// Errors are read as ApiResponseErrors, but only the response is logged.
        /// </summary>
        public async Task<EdicaoHomeView?> UpdateAsync(EdicaoHomeView request)
        {
            using var timer = _logger.MeasureTime("Update Home Edition");

            var token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }

            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }
            };
            var url = $"{_apiUrlBase}/basic?enableApiResponse=true";
            // PutRequest serializes request as the body and reads the reply as an ApiResponse
            // wrapping the updated edition.
            var (response, responseBody, responseErrors) =
                await _httpClientService.PutRequest<EdicaoHomeView, ApiResponse<EdicaoHomeView>, ApiResponseErrors>(url, request, headers).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error updating Home Edition", response);
                throw new HttpRequestException("Error updating Home Edition");
            }
            return responseBody?.Body;
        }
    }
}
