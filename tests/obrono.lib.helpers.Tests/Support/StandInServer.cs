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

    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public T Part<T>() where T : notnull => _app!.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        _app = StandInHost.Create(["--urls=http://127.0.0.1:0", $"--Security:MasterToken={MasterToken}",
            $"--CloudFlare:Token={CloudFlareToken}", "--CloudFlare:Zones=example.test",
            $"--Platform:FailingStoreId={FailingStoreId}", $"--Platform:ImportKey={ImportKey}", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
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
