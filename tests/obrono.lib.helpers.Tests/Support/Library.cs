using Npgsql;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>Settings and services wired the way a caller wires the library.</summary>
public static class Library
{
    public static IConfiguration Configuration(params (string Key, string? Value)[] values)
        => new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, v.Value))).Build();

    /// <summary>Structured logging (also into logs, when given), IHttpClientFactory and HttpClientServiceV2, then what wire adds.</summary>
    public static ServiceProvider Services(IConfiguration configuration, CapturedLogs? logs = null, Action<IServiceCollection>? wire = null)
    {
        var services = new ServiceCollection().AddSingleton(configuration).AddHttpClient();
        services.AddStructuredLoggingAndTracing(configuration);
        if (logs != null)
            services.AddLogging(logging => logging.AddProvider(logs));
        services.AddTransient<IHttpClientService, HttpClientServiceV2>();
        wire?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>The PostgreSQL connection string that .ci/run hands on (see README).</summary>
    public static string Postgres => Environment.GetEnvironmentVariable("OBRONO_TEST_POSTGRES")
        ?? throw new InvalidOperationException("OBRONO_TEST_POSTGRES is not set: start PostgreSQL as the README says.");

    /// <summary>The Redis host:port that .ci/run hands on (see README).</summary>
    public static string Redis => Environment.GetEnvironmentVariable("OBRONO_TEST_REDIS")
        ?? throw new InvalidOperationException("OBRONO_TEST_REDIS is not set: start Redis as the README says.");

    /// <summary>Creates, if missing, the tables of one schema file that ships beside the library (src/Sql).</summary>
    public static async Task LoadSchema(string file)
        => await PostgresScalar(await System.IO.File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Sql", file)));

    /// <summary>Runs one statement on the test PostgreSQL and gives its first value, to set up or check what the library wrote.</summary>
    public static async Task<object?> PostgresScalar(string sql)
    {
        await using var db = NpgsqlDataSource.Create(Postgres);
        return await db.CreateCommand(sql).ExecuteScalarAsync();
    }
}
