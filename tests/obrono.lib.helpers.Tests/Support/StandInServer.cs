using Microsoft.AspNetCore.Builder;
using StandIns;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>The stand-ins program, started in-process on a free 127.0.0.1 port.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    public const string MasterToken = "tests-master-token";
    public const string CloudFlareToken = "tests-cloudflare-token";
    public const long FailingStoreId = 500;
    public const string ImportKey = "tests-import-key";
    public const string WiseToken = "tests-wise-token";
    public const int WiseProfileId = 7001;
    public const string EfiClientId = "tests-efi-client", EfiSecret = "tests-efi-secret", EfiPixKey = "pix@zenvatia.test";

    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    /// <summary>The HTTPS address, served with the certificate .ci/run makes and the machine trusts (see README).</summary>
    public string HttpsBaseUrl => _app!.Urls.FirstOrDefault(u => u.StartsWith("https://"))
        ?? throw new InvalidOperationException("OBRONO_TEST_TLS_CERT and OBRONO_TEST_TLS_KEY are not set: make the certificate as the README says.");

    public T Part<T>() where T : notnull => _app!.Services.GetRequiredService<T>();

    /// <summary>
    /// GetKoToken and the platform services pointed at this stand-in (or at apiBase), the caches of
    /// AddMemoryServices on the test Redis, then what wire adds.
    /// </summary>
    public ServiceProvider Platform(string masterToken, Func<IServiceCollection, IServiceCollection> wire, string? apiBase = null)
    {
        var configuration = Library.Configuration(
            ("Program:UseInternalServiceUrl", "false"),
            ("Program:ApiUrlTemplate", (apiBase ?? BaseUrl) + "/{api}"),
            ("Security:MasterToken", masterToken),
            ("Program:RedisUri", Library.Redis),
            ("Program:PostgresqlConnection", Library.Postgres));
        return Library.Services(configuration, wire: services => wire(services.AddMemoryServices(configuration)));
    }

    /// <summary>Drops the token GetKoToken keeps for the whole process, so the next call logs in again.</summary>
    public static void ForgetToken()
        => typeof(obrono.lib.helpers.Helpers.General.GetKoToken).GetField("_cachedToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

    public async Task InitializeAsync()
    {
        string? certificate = Environment.GetEnvironmentVariable("OBRONO_TEST_TLS_CERT"), key = Environment.GetEnvironmentVariable("OBRONO_TEST_TLS_KEY");
        string[] https = certificate is null || key is null ? [] : [$"--Kestrel:Certificates:Default:Path={certificate}", $"--Kestrel:Certificates:Default:KeyPath={key}"];
        _app = StandInHost.Create([https.Length > 0 ? "--urls=http://127.0.0.1:0;https://127.0.0.1:0" : "--urls=http://127.0.0.1:0", .. https,
            $"--Security:MasterToken={MasterToken}", $"--CloudFlare:Token={CloudFlareToken}", "--CloudFlare:Zones=example.test",
            $"--Platform:FailingStoreId={FailingStoreId}", $"--Platform:ImportKey={ImportKey}", "--Platform:Permissions=Content,Store,Users",
            "--StoreFront:Features=menu,home", $"--Wise:Token={WiseToken}", $"--Wise:ProfileId={WiseProfileId}", "--Wise:Rates=BRL-EUR=0.16",
            "--Wise:FeePercent=1", "--Wise:IofPercent=1.1", "--Wise:Balances=BRL=1000,EUR=50", $"--Efi:ClientId={EfiClientId}", $"--Efi:Secret={EfiSecret}",
            $"--Efi:PixKey={EfiPixKey}", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First(u => u.StartsWith("http://"));
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}

/// <summary>
/// The tests that log in to the platform share one stand-in and run one at a time, because
/// GetKoToken keeps its token for the whole process.
/// </summary>
[CollectionDefinition(Name)]
public class PlatformCollection : ICollectionFixture<StandInServer>
{
    public const string Name = "platform";
}
