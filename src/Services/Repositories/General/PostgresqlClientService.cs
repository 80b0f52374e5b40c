using Dapper;
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.Extensions.Configuration;
using Npgsql;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace obrono.lib.helpers.Services.Repositories.General;

/// <summary>
/// Thin Dapper wrapper; each call opens its own connection from the data source and disposes it
/// when the call ends.
/// </summary>
public class PostgresqlClientService : IPostgresqlClientService
{
    /// <summary>
    /// Allows only letters, digits, underscore, dot and double quote, so schema-qualified or quoted
    /// names pass but spaces and semicolons do not.
    /// </summary>
    private static readonly Regex SafeIdentifier = new Regex(@"^[A-Za-z0-9_.""]+$");

    private readonly IConfiguration _configuration;
    private readonly NpgsqlDataSource _dataSource;
    public PostgresqlClientService(IConfiguration configuration, NpgsqlDataSource dataSource)
    {
        _configuration = configuration;
        _dataSource = dataSource;
    }

    private NpgsqlConnection CreateConnection()
    {
        return _dataSource.CreateConnection();
    }

    public async Task<IEnumerable<T>> GetAllAsync<T>(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        return await conn.QueryAsync<T>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    public async Task<T> GetByIdAsync<T>(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        // Returns default(T), null for reference types, when no row matches.
        return await conn.QueryFirstOrDefaultAsync<T>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    /// <summary>
    /// The SQL must yield one value, e.g. through RETURNING id; only the first column of the first
    /// row is read.
    /// </summary>
    public async Task<long> CreateAsync(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        return await conn.ExecuteScalarAsync<long>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    /// <summary>
    /// True when at least one row changed; zero rows gives false rather than an exception.
    /// </summary>
    public async Task<bool> UpdateAsync(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        int affectedRows = await conn.ExecuteAsync(sqlQuery, sqlParams).ConfigureAwait(false);
        return affectedRows > 0;
    }

    public async Task<bool> DeleteAsync(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        int affectedRows = await conn.ExecuteAsync(sqlQuery, sqlParams).ConfigureAwait(false);
        return affectedRows > 0;
    }

    /// <summary>
    /// Table and order field are spliced into the SQL text, so both must pass SafeIdentifier. Any
    /// direction other than "ASC" (any case) becomes "DESC". Columns are the selector's member
    /// names as written.
    /// </summary>
    public async Task<IEnumerable<T>> GetSelectedFieldsAsync<T>(Expression<Func<T, object?>> fieldSelector, string tableName, Expression<Func<T, bool>>? whereClause = null, object? sqlParams = null, string orderByField = "createdtimestamp", string orderByDirection = "DESC")
    {
        using var conn = CreateConnection();

        // Build the SQL query with the provided selectFields and whereClause
        var selectFields = ExtractFieldNames(fieldSelector);
        var safeTableName = EnsureSafeIdentifier(tableName, nameof(tableName));
        var safeOrderByField = EnsureSafeIdentifier(orderByField, nameof(orderByField));
        var safeOrderByDirection = string.Equals(orderByDirection, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        StringBuilder sqlQueryBuilder = new StringBuilder($"SELECT {string.Join(", ", selectFields)} FROM {safeTableName}");
        if (whereClause != null)
        {

            string whereClauseExtracted = ExtractWhereClause(whereClause);
            sqlQueryBuilder.Append(" WHERE ").Append(whereClauseExtracted);
        }
        // An ORDER BY is always appended, so the table needs a createdtimestamp column unless
        // another field is passed.
        sqlQueryBuilder.Append($" order by {safeOrderByField} {safeOrderByDirection} ");
        string sqlQuery = sqlQueryBuilder.ToString();
        return await conn.QueryAsync<T>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    private static string EnsureSafeIdentifier(string value, string paramName)
    {
        if (!SafeIdentifier.IsMatch(value ?? string.Empty))
            throw new ArgumentException("Invalid SQL identifier.", paramName);
        return value!;
    }

    /// <summary>
    /// Accepts x =&gt; new { x.A, x.B } or x =&gt; x.A; any other body contributes no names.
    /// </summary>
    private IEnumerable<string> ExtractFieldNames<T>(Expression<Func<T, object?>> fieldSelector)
    {
        var fieldNames = new List<string>();

        // Check for NewExpression first
        if (fieldSelector.Body is NewExpression newExpression)
        {
            foreach (var argument in newExpression.Arguments)
            {
                if (argument is MemberExpression member)
                {
                    fieldNames.Add(member.Member.Name);
                }
                else if (argument is UnaryExpression { Operand: MemberExpression operand })
                {
                    fieldNames.Add(operand.Member.Name);
                }
            }
        }
        // Check for MemberExpression for a single property selection
        else if (fieldSelector.Body is MemberExpression singleMember)
        {
            fieldNames.Add(singleMember.Member.Name);
        }

        return fieldNames;
    }

    /// <summary>
    /// Builds SQL from the expression's ToString text, e.g. x =&gt; x.Id == 5 &amp;&amp; x.Age &gt;
    /// 3 gives "((Id == 5) AND (Age &gt; 3))".
    /// </summary>
    private string ExtractWhereClause<T>(Expression<Func<T, bool>> whereClause)
    {
        // Convert the expression tree to a string (e.g., "customer_id == 535626") and replace 'x.' with empty string
        string whereClauseString = whereClause.Body.ToString();

        // Replace any property expressions like "x.customer_id" to "customer_id" (handle "x." dynamically)
        var parameterName = whereClause.Parameters[0].Name; // Get the name of the parameter used in the lambda, e.g., "x"
        // Only properties of T are stripped; other names keep their parameter prefix.
        foreach (var property in typeof(T).GetProperties())
        {
            // Replace e.g., "x.customer_id" with "customer_id"
            whereClauseString = whereClauseString.Replace($"{parameterName}.{property.Name}", property.Name);
        }

        // Replace AndAlso with AND, and OrElse with OR for SQL compatibility
        whereClauseString = whereClauseString.Replace("AndAlso", "AND")
                                             .Replace("OrElse", "OR");

        return whereClauseString;
    }
}
