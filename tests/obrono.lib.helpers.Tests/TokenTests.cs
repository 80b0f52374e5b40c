/*
 * Checks that GetKoToken logs in with the configured master token, caches the token and logs in
 * again only when overwriteCache is set, and that UrlBaseApiHelper builds API base URLs from
 * configuration. Both tests use the shared server from the platform collection, and xUnit shares a
 * collection fixture across the classes in that collection. Platform points every API URL at that
 * server, and only the master token varies.
 */
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Tests.Support;
using StandIns;

namespace obrono.lib.helpers.Tests;

/// <summary>J8: the service login token and the API base URLs.</summary>
[Collection(PlatformCollection.Name)]
public class TokenTests(StandInServer standIns)
{
    /// <summary>
    /// UseInternalServiceUrl is false, so GetKoToken resolves its API through the template, with
    /// {api} under the test server's base URL.
    /// </summary>
    private IConfiguration Platform(string masterToken) => Library.Configuration(
        ("Program:UseInternalServiceUrl", "false"),
        ("Program:ApiUrlTemplate", standIns.BaseUrl + "/{api}"),
        ("Security:MasterToken", masterToken));

    [Fact]
    public async Task Token_is_refused_for_a_wrong_master_token_then_fetched_cached_even_for_a_wrong_one_and_refreshed()
    {
        var right = Platform(StandInServer.MasterToken);
        var wrong = Platform("not-the-master-token");
        var http = Library.Services(right).GetRequiredService<IHttpClientService>();
        var security = standIns.Part<SecurityStandIn>();

        // Logins is read first so the later counts stay relative to it, because other tests on the
        // shared server may already have logged in.
        var logins = security.Logins;

        // overwriteCache skips any cached token and forces a login, which the wrong master token
        // turns into null.
        Assert.Null(await GetKoToken.GetAsync(wrong, http, overwriteCache: true));

        var first = await GetKoToken.GetAsync(right, http, overwriteCache: true);
        Assert.True(security.IsAuthorized("Bearer " + first));
        Assert.Equal(first, await GetKoToken.GetAsync(right, http));
        // The cached token comes back even for the wrong master token, so the cache does not
        // depend on the configuration passed in. Only one login happened for these calls.
        Assert.Equal(first, await GetKoToken.GetAsync(wrong, http));
        Assert.Equal(logins + 1, security.Logins);

        // A forced refresh logs in again and returns a different token, which makes two logins in
        // all.
        var refreshed = await GetKoToken.GetAsync(right, http, overwriteCache: true);
        Assert.NotEqual(first, refreshed);
        Assert.Equal(logins + 2, security.Logins);
    }

    [Fact]
    public void Base_url_is_the_cluster_service_inside_kubernetes_and_the_template_elsewhere()
    {
        Assert.Equal("http://api-post-dev-service.apis.svc.cluster.local", UrlBaseApiHelper.GetBaseApiUrl(Library.Configuration(
            ("Program:ShortEnvironmentName", "dev"), ("Program:NamespaceApis", "apis"), ("KUBERNETES_SERVICE_HOST", "10.0.0.1")), "api-post"));

        Assert.Equal("http://api-post-prod.apis.example.test", UrlBaseApiHelper.GetBaseApiUrl(Library.Configuration(
            ("Program:UseInternalServiceUrl", "false"), ("Program:ShortEnvironmentName", "prod"),
            ("Program:NamespaceApis", "apis"), ("Program:MainDomainApis", "example.test"), ("KUBERNETES_SERVICE_HOST", "10.0.0.1")), "api-post"));
    }
}
