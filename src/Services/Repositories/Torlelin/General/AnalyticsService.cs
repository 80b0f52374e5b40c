/*
 * Reads per-store access statistics from the analytics.vlogacesso view in PostgreSQL through
 * Dapper, each method running one aggregate query over a recent time window. Every method takes a
 * store id and a window length in hours, keeps only rows of that store whose data timestamp is no
 * older than NOW() minus the window, and returns either dynamic rows or a single scalar. Each call
 * builds its own connection from the configured connection string and disposes it when the query
 * ends, so calls share no connection or other state and may run in any order.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using obrono.lib.helpers.General;
using Npgsql;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.General;

public class AnalyticsService : Interfaces.Torlelin.General.IAnalyticsService
{
    /// <summary>
    /// Set once in the constructor and reused to build every connection.
    /// </summary>
    private readonly string _connectionString;

    public AnalyticsService(IConfiguration configuration)
    {
        // When the key is absent the indexer returns null and ToString throws, so the service
        // cannot be built without this setting.
        _connectionString = configuration["Program:PostgresqlConnection"].ToString();
    }

    /// <summary>
    /// Returns a new, unopened connection on every read; callers wrap it in using, and Dapper opens
    /// a closed connection for the query and closes it again afterwards.
    /// </summary>
    private System.Data.IDbConnection Connection =>
        new NpgsqlConnection(_connectionString);

    public async Task<IEnumerable<dynamic>> GetAccessesByDayAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Buckets accesses by calendar day of data; with hours = 48 the first bucket is a partial
        // day, and days without any access produce no row rather than a zero. The window is
        // written into the interval literal from the int argument, so the query reads storeId as
        // its only bound parameter.
        var sql = $@"SELECT DATE_TRUNC('day', data) AS day, COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY day
                        ORDER BY day;";

        // ConfigureAwait(false) lets the continuation run without the caller's synchronization
        // context.
        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAverageResponseTimeByDayAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Same daily buckets as GetAccessesByDayAsync, averaging the recorded elapsed milliseconds
        // instead of counting.
        var sql = $@"SELECT DATE_TRUNC('day', data) AS day, AVG(elapsedtimeinmiliseconds) AS avg_response_time
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY day
                        ORDER BY day;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAccessesByHourAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // EXTRACT(HOUR) yields 0 to 23 regardless of date, so a window longer than a day folds
        // days together: with hours = 48, accesses at 14:00 on both days land in the single bucket
        // 14.
        var sql = $@"SELECT EXTRACT(HOUR FROM data) AS hour, COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY hour
                        ORDER BY hour;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAccessesByStoreAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Because the WHERE clause fixes idloja to one store, this grouping returns at most one
        // row, holding that store's total.
        var sql = $@"SELECT idloja AS store_id, COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY store_id
                        ORDER BY total_accesses DESC;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAccessesByAreaControllerActionAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Counts accesses per area, controller and action triple, most visited first; action is
        // written as a quoted identifier.
        var sql = $@"SELECT area, controller, ""action"", COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY area, controller, ""action""
                        ORDER BY total_accesses DESC;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetHttpErrorsAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Status codes of 400 and above cover both client and server errors; each distinct code
        // gets its own row, most frequent first.
        var sql = $@"SELECT httpstatuscode, COUNT(idacesso) AS total_errors
                        FROM analytics.vlogacesso
                        WHERE httpstatuscode >= 400 AND idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY httpstatuscode
                        ORDER BY total_errors DESC;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAccessesByBrowserAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        var sql = $@"SELECT browser, COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY browser
                        ORDER BY total_accesses DESC;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetMobileVsDesktopAccessesAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Without ORDER BY the order of the mobile groups is left to the database.
        var sql = $@"SELECT mobile, COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY mobile;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetContentTypeDistributionAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        var sql = $@"SELECT contenttype, COUNT(idacesso) AS total_accesses
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY contenttype;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<int> GetTotalAccessesAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        var sql = $@"SELECT COUNT(idacesso) AS total_accesses 
                        FROM analytics.vlogacesso 
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR';";

        // COUNT over no matching rows yields 0, so a value is always returned; Dapper converts the
        // database count to int.
        return await connection.ExecuteScalarAsync<int>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<int> GetTotalHttpErrorsAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        var sql = $@"SELECT COUNT(idacesso) AS total_errors 
                        FROM analytics.vlogacesso 
                        WHERE httpstatuscode >= 400 AND idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR';";

        return await connection.ExecuteScalarAsync<int>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<double> GetAverageResponseTimeAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        var sql = $@"SELECT AVG(elapsedtimeinmiliseconds) AS avg_response_time 
                        FROM analytics.vlogacesso 
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR';";

        // AVG over no matching rows is NULL, which Dapper returns as the default 0 for double.
        return await connection.ExecuteScalarAsync<double>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<int> GetTotalLoggedAccessesAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // Only accesses whose usuariologado column holds a value are counted.
        var sql = $@"SELECT COUNT(idacesso) AS total_logged_accesses 
                        FROM analytics.vlogacesso 
                        WHERE usuariologado IS NOT NULL AND idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR';";

        return await connection.ExecuteScalarAsync<int>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAccessesByIPAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // One row per distinct iphost value, busiest first; the list has no limit.
        var sql = $@"SELECT iphost, COUNT(idacesso) AS total_accesses 
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY iphost
                        ORDER BY total_accesses DESC;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetAccessesByEnvironmentAsync(long storeId, int hours)
    {
        using System.Data.IDbConnection connection = Connection;
        // PostgreSQL accepts grouping by the output alias environment, which groups on ambiente.
        var sql = $@"SELECT ambiente AS environment, COUNT(idacesso) AS total_accesses 
                        FROM analytics.vlogacesso
                        WHERE idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                        GROUP BY environment;";

        return await connection.QueryAsync<dynamic>(sql, new { storeId, hours }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetPostsMostViewed(long storeId, int hours = 6, int top = 5)
    {
        using System.Data.IDbConnection connection = Connection;
        // The inner query counts accesses per post in the window, skipping idpost 0; the inner
        // join then keeps only ids that have a row in dbo.post and attaches its title. The id
        // comes back as text with a leading slash, so post 42 is returned as '/42'. With the
        // defaults the window is 6 hours and the five highest counts are returned.
        var sql = $@"
                            select p.titulo as title, ('/' || CAST(c.idpost AS TEXT)) AS idpost, c.total_views from dbo.post p
                            inner join 
                            (select va.idpost, COUNT(idacesso) AS total_views
                            FROM analytics.vlogacesso va
                            where idpost != 0 and idloja = @storeId AND data >= NOW() - INTERVAL '{hours} HOUR'
                            GROUP BY va.idpost) c on c.idpost = p.idpost
                            order by c.total_views desc limit @top;";

        // hours is already part of the SQL text, so only storeId and top are bound.
        return await connection.QueryAsync<dynamic>(sql, new { storeId, top }).ConfigureAwait(false);
    }

    public async Task<IEnumerable<dynamic>> GetUrlMostViewed(long storeId, int hours = 6, int top = 10, string term = null)
    {
        using System.Data.IDbConnection connection = Connection;
        // Each URL is normalized before grouping: the query string after the first '?' is dropped,
        // trailing slashes are removed, and the text is lowercased and trimmed, so
        // '/Blog/Post/?page=2' and '/blog/post' count as one URL. A null term disables the
        // substring filter; otherwise ILIKE matches it case-insensitively anywhere in the URL.
        // Here the window is built from the bound hours value cast to an interval, and style,
        // analytics, error, robots.txt and sitemap requests are left out of the ranking.
        var sql = @"
                    SELECT normalized_url AS Url, COUNT(*) AS Count
                    FROM (
                        SELECT trim(LOWER(rtrim(split_part(url, '?', 1), '/'))) AS normalized_url
                        FROM analytics.vlogacesso 
                        WHERE 
                            idloja = @storeId
                            AND (@term IS NULL OR url ILIKE '%' || @term || '%')
                            AND data >= NOW() - (@hours || ' hour')::interval
                            AND (
                                url NOT ILIKE '%/Estilo' 
                                AND url NOT ILIKE '%/Servicos/Analytics%' 
                                AND url NOT ILIKE '%/Erro%' 
                                AND url NOT ILIKE '%/robots.txt'
                                AND url NOT ILIKE '%sitemap%'
                            )
                    ) sub
                    GROUP BY normalized_url
                    ORDER BY COUNT(*) DESC
                    LIMIT @top;";

        // At most top rows are returned, highest count first; with the defaults that is ten URLs
        // from the last six hours.
        return await connection.QueryAsync<dynamic>(sql, new {
            storeId,
            top,
            term,
            hours
        });
    }

}
