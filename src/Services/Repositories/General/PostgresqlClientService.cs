/*
 * Runs SQL through Dapper on Npgsql connections taken from the injected data source. Each method
 * creates its own connection and disposes it when the call ends, so no connection or transaction
 * is shared between calls. Most methods run caller-written SQL with caller parameters.
 * GetSelectedFieldsAsync instead builds a SELECT from expression trees: the selector supplies the
 * column names, and ToSql turns the predicate into a WHERE clause whose values are passed as
 * parameters.
 */
using Dapper;
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.Extensions.Configuration;
using Npgsql;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace obrono.lib.helpers.Services.Repositories.General;

public class PostgresqlClientService : IPostgresqlClientService
{
    /// <summary>
    /// Matches one or more letters, digits, underscores, dots or double quotes, so names like
    /// schema.table or "Table" pass, while spaces, semicolons and empty strings do not.
    /// </summary>
    private static readonly Regex SafeIdentifier = new Regex(@"^[A-Za-z0-9_.""]+$");

    private readonly IConfiguration _configuration;
    private readonly NpgsqlDataSource _dataSource;
    public PostgresqlClientService(IConfiguration configuration, NpgsqlDataSource dataSource)
    {
        _configuration = configuration;
        _dataSource = dataSource;
    }

    /// <summary>
    /// The connection is returned closed; Dapper opens it for the query and closes it afterwards.
    /// </summary>
    private NpgsqlConnection CreateConnection()
    {
        return _dataSource.CreateConnection();
    }

    public async Task<IEnumerable<T>> GetAllAsync<T>(string sqlQuery, object sqlParams = null)
    {
        using var conn = CreateConnection();
        return await conn.QueryAsync<T>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    public async Task<T> GetByIdAsync<T>(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        // With no rows this returns default(T), which is null for reference types.
        return await conn.QueryFirstOrDefaultAsync<T>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    public async Task<long> CreateAsync(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        // Returns the first column of the first row as a long, so an INSERT needs something like
        // RETURNING id to produce a value.
        return await conn.ExecuteScalarAsync<long>(sqlQuery, sqlParams).ConfigureAwait(false);
    }

    public async Task<bool> UpdateAsync(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        int affectedRows = await conn.ExecuteAsync(sqlQuery, sqlParams).ConfigureAwait(false);
        // True only when at least one row changed; DeleteAsync uses the same rule.
        return affectedRows > 0;
    }

    public async Task<bool> DeleteAsync(string sqlQuery, object sqlParams)
    {
        using var conn = CreateConnection();
        int affectedRows = await conn.ExecuteAsync(sqlQuery, sqlParams).ConfigureAwait(false);
        return affectedRows > 0;
    }

    public async Task<IEnumerable<T>> GetSelectedFieldsAsync<T>(Expression<Func<T, object?>> fieldSelector, string tableName, Expression<Func<T, bool>>? whereClause = null, object? sqlParams = null, string orderByField = "createdtimestamp", string orderByDirection = "DESC")
    {
        using var conn = CreateConnection();

        // Build the SQL query with the provided selectFields and whereClause
        var selectFields = ExtractFieldNames(fieldSelector);
        // Table and order-by names are checked before any SQL is built, and an invalid one throws
        // ArgumentException without touching the database.
        var safeTableName = EnsureSafeIdentifier(tableName, nameof(tableName));
        var safeOrderByField = EnsureSafeIdentifier(orderByField, nameof(orderByField));
        // Only "ASC" in any letter case gives ascending order; every other value, including null,
        // gives DESC.
        var safeOrderByDirection = string.Equals(orderByDirection, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        // Column names come from property names of T in the selector and are inserted as written.
        StringBuilder sqlQueryBuilder = new StringBuilder($"SELECT {string.Join(", ", selectFields)} FROM {safeTableName}");
        // The where clause's values join the caller's parameters as @w0, @w1, ...
        var parameters = new DynamicParameters(sqlParams);
        if (whereClause != null)
        {

            string whereClauseExtracted = ExtractWhereClause(whereClause, parameters);
            sqlQueryBuilder.Append(" WHERE ").Append(whereClauseExtracted);
        }
        // ORDER BY is always appended, by default on createdtimestamp descending.
        sqlQueryBuilder.Append($" order by {safeOrderByField} {safeOrderByDirection} ");
        string sqlQuery = sqlQueryBuilder.ToString();
        return await conn.QueryAsync<T>(sqlQuery, parameters).ConfigureAwait(false);
    }

    private static string EnsureSafeIdentifier(string value, string paramName)
    {
        // Null is checked as an empty string, which fails the pattern, so null also throws.
        if (!SafeIdentifier.IsMatch(value ?? string.Empty))
            throw new ArgumentException("Invalid SQL identifier.", paramName);
        return value!;
    }

    /// <summary>
    /// For x =&gt; new { x.Id, x.Name } this returns ["Id", "Name"], and for x =&gt; x.Id it
    /// returns ["Id"]. Arguments that are neither a member nor a conversion of a member are skipped
    /// without an error.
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
        // Check for MemberExpression for a single property selection; a value type comes wrapped
        // in a conversion to object.
        else if ((fieldSelector.Body is UnaryExpression unary ? unary.Operand : fieldSelector.Body) is MemberExpression singleMember)
        {
            fieldNames.Add(singleMember.Member.Name);
        }

        return fieldNames;
    }

    /// <summary>
    /// Builds SQL from the expression tree: members of T become column names, every other value is
    /// evaluated and sent as a parameter, e.g. x =&gt; x.Id == id &amp;&amp; x.Age &gt; 3 gives
    /// "((Id = @w0) AND (Age &gt; @w1))". A comparison with null becomes IS NULL or IS NOT NULL.
    /// </summary>
    private string ExtractWhereClause<T>(Expression<Func<T, bool>> whereClause, DynamicParameters parameters)
    {
        // The lambda's single parameter marks which members are columns and which are values to
        // evaluate.
        return ToSql(whereClause.Body, whereClause.Parameters[0], parameters);
    }

    /// <summary>
    /// Checks run in order: NOT, a column wrapped in a conversion, a bare column, a mapped binary
    /// operator, and finally evaluation. A column is recognised only when the member sits directly
    /// on the row parameter, so x.Active on its own gives "Active" and !x.Active gives "(NOT
    /// Active)".
    /// </summary>
    private static string ToSql(Expression expression, ParameterExpression row, DynamicParameters parameters)
    {
        if (expression is UnaryExpression { NodeType: ExpressionType.Not } not)
        {
            return $"(NOT {ToSql(not.Operand, row, parameters)})";
        }
        // Comparisons on enum or nullable members arrive wrapped in a Convert node, for example
        // x.Status == Status.Open; unwrapping it keeps the column name.
        if (expression is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked, Operand: MemberExpression converted } && converted.Expression == row)
        {
            return converted.Member.Name;
        }
        if (expression is MemberExpression member && member.Expression == row)
        {
            return member.Member.Name;
        }
        if (expression is BinaryExpression binary && SqlOperators.TryGetValue(binary.NodeType, out var sqlOperator))
        {
            var left = ToSql(binary.Left, row, parameters);
            // A null constant is checked only on the right side: x.Name == null gives "(Name IS
            // NULL)" and x.Name != null gives "(Name IS NOT NULL)".
            if (binary.NodeType is ExpressionType.Equal or ExpressionType.NotEqual && binary.Right is ConstantExpression { Value: null })
            {
                return $"({left} IS {(binary.NodeType == ExpressionType.Equal ? "" : "NOT ")}NULL)";
            }
            return $"({left} {sqlOperator} {ToSql(binary.Right, row, parameters)})";
        }

        // A constant or anything computed from captured variables is evaluated here and sent as
        // a parameter, never spliced into the SQL text.
        var name = "w" + parameters.ParameterNames.Count();
        // The parameter name comes from the number of names already added, so values are numbered
        // left to right in traversal order: @w0, then @w1.
        parameters.Add(name, Expression.Lambda(expression).Compile().DynamicInvoke());
        return "@" + name;
    }

    /// <summary>
    /// Only the short-circuit &amp;&amp; and || are mapped; any other node type falls through to
    /// evaluation as a value.
    /// </summary>
    private static readonly Dictionary<ExpressionType, string> SqlOperators = new()
    {
        [ExpressionType.AndAlso] = "AND",
        [ExpressionType.OrElse] = "OR",
        [ExpressionType.Equal] = "=",
        [ExpressionType.NotEqual] = "<>",
        [ExpressionType.LessThan] = "<",
        [ExpressionType.LessThanOrEqual] = "<=",
        [ExpressionType.GreaterThan] = ">",
        [ExpressionType.GreaterThanOrEqual] = ">="
    };
}
