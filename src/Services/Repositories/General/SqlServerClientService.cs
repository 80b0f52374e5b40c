/*
 * Runs SQL through Dapper on a new SqlConnection for each call. It uses the given connection
 * string, or the Program:SqlServerConnection setting when none is given. The connection is closed
 * and disposed when the call ends.
 */
using obrono.lib.helpers.Services.Interfaces.General;
using Dapper;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace obrono.lib.helpers.Services.Repositories.General;

public class SqlServerClientService : ISqlServerClientService
{
    private readonly IConfiguration _configuration;

    public SqlServerClientService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task<IEnumerable<TEntity>> ExecuteQueryList<TEntity>(string sql, object sqlParams, string? sqlServerConnection = null)
    {
        using IDbConnection db = new SqlConnection(sqlServerConnection ?? _configuration["Program:SqlServerConnection"]);

        try
        {
            // Dapper opens the closed connection for this call. Results are buffered by default,
            // so they stay readable after the connection is closed.
            return await db.QueryAsync<TEntity>(sql ?? "", sqlParams).ConfigureAwait(false);
        }
        finally
        {
            db?.Close();
        }
    }

    public async Task<TEntity?> ExecuteQuery<TEntity>(string sql, object sqlParams, string? sqlServerConnection = null)
    {
        var result = await ExecuteQueryList<TEntity>(sql, sqlParams, sqlServerConnection).ConfigureAwait(false);

        if(result == null)
            return default;

        // Only the first row is returned. An empty result gives default.
        return result.FirstOrDefault();
    }

    public async Task<long> ExecuteScalar(string sql, object sqlParams, string? sqlServerConnection = null)
    {
        using IDbConnection db = new SqlConnection(sqlServerConnection ?? _configuration["Program:SqlServerConnection"]);

        try
        {
            // An empty result comes back as null and becomes -1. Any other value is converted with
            // Convert.ToInt64.
            return Convert.ToInt64(await db.ExecuteScalarAsync(sql ?? "", sqlParams).ConfigureAwait(false) ?? -1);
        }
        finally
        {
            db?.Close();
        }
    }

    public async Task<int> Execute(string sql, object sqlParams, string? sqlServerConnection = null)
    {
        using IDbConnection db = new SqlConnection(sqlServerConnection ?? _configuration["Program:SqlServerConnection"]);

        try
        {
            // Returns Dapper's count of affected rows.
            return await db.ExecuteAsync(sql ?? "", sqlParams).ConfigureAwait(false);
        }
        finally
        {
            db?.Close();
        }
    }
}
