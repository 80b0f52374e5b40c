/*
 * Contract for SQL Server access with raw SQL and parameters. Each method can target another
 * connection string and returns a list, one entity, a long scalar or an int.
 */
namespace obrono.lib.helpers.Services.Interfaces.General;

public interface ISqlServerClientService
{
    Task<IEnumerable<TEntity>> ExecuteQueryList<TEntity>(string sql, object? sqlParams, string? sqlServerConnection = null);
    Task<TEntity> ExecuteQuery<TEntity>(string sql, object? sqlParams, string? sqlServerConnection = null);
    Task<long> ExecuteScalar(string sql, object? sqlParams, string? sqlServerConnection = null);
    Task<int> Execute(string sql, object? sqlParams, string? sqlServerConnection = null);
}
