/*
 * Contract for PostgreSQL access. Callers pass raw SQL and a parameter object; CreateAsync returns
 * a long, and UpdateAsync and DeleteAsync return success flags.
 */
using System.Linq.Expressions;

namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IPostgresqlClientService
{
    Task<IEnumerable<T>> GetAllAsync<T>(string sqlQuery, object sqlParams = null);
    Task<T> GetByIdAsync<T>(string sqlQuery, object sqlParams);
    Task<long> CreateAsync(string sqlQuery, object sqlParams);
    Task<bool> UpdateAsync(string sqlQuery, object sqlParams);
    Task<bool> DeleteAsync(string sqlQuery, object sqlParams);
    /// <summary>
    /// Takes expressions instead of raw SQL: fieldSelector picks the columns and whereClause
    /// filters the rows. By default, results are ordered by createdtimestamp, descending.
    /// </summary>
    Task<IEnumerable<T>> GetSelectedFieldsAsync<T>(
        Expression<Func<T, object>> fieldSelector
        , string tableName
        , Expression<Func<T, bool>>? whereClause = null
        , object? sqlParams = null
        , string? orderByField = "createdtimestamp"
        , string? orderByDirection = "DESC");
}
