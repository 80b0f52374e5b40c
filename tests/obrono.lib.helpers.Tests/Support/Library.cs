using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>Settings and services wired the way a caller wires the library.</summary>
public static class Library
{
    public static IConfiguration Configuration(params (string Key, string? Value)[] values)
        => new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, v.Value))).Build();

    /// <summary>Structured logging (also into logs, when given), IHttpClientFactory and HttpClientServiceV2.</summary>
    public static ServiceProvider Services(IConfiguration configuration, CapturedLogs? logs = null)
    {
        var services = new ServiceCollection().AddSingleton(configuration).AddHttpClient();
        services.AddStructuredLoggingAndTracing(configuration);
        if (logs != null)
            services.AddLogging(logging => logging.AddProvider(logs));
        services.AddTransient<IHttpClientService, HttpClientServiceV2>();
        return services.BuildServiceProvider();
    }
}
