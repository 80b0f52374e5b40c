/*
 * Drives the Manager Razor page through ManagerApp's HTTP client, using bearer tokens signed with
 * ManagerApp.SigningKey. It checks the sign-in and store-choice redirects, the rendered page, the
 * error redirect and the storefront calls that StoreFrontStandIn records. A signed-in client must
 * post to /api/gate/session/{n} to pick a store before the page renders. Entries in app.Logs
 * confirm that the handler ran or failed.
 */
using System.Net;
using System.Security.Claims;
using obrono.lib.helpers.Tests.Support;
using StandIns;

namespace obrono.lib.helpers.Tests;

/// <summary>J6: the Razor Pages manager base; J39: its storefront cache invalidation.</summary>
public class PageModelTests(ManagerApp app, StandInServer standIns) : IClassFixture<ManagerApp>, IClassFixture<StandInServer>
{
    [Fact]
    public async Task J39_the_storefront_drops_the_features_it_knows_and_reloads_everything_otherwise()
    {
        var domain = new Uri(standIns.HttpsBaseUrl).Authority;
        using var client = app.Client(ManagerApp.Token(ManagerApp.SigningKey, new Claim("account-id", "a9")));
        // Picks store 9 under the StandInServer authority taken above. The Host of every recorded
        // storefront call is compared with that authority.
        await client.PostAsync("/api/gate/session/9?domain=" + domain, null);
        var storeFront = standIns.Part<StoreFrontStandIn>();

        (await client.GetAsync("/Manager?invalidate=%20Menu&invalidate=menu&invalidate=home&invalidate=")).EnsureSuccessStatusCode();
        // The request sends ' Menu', 'menu', 'home' and an empty value, yet exactly one invalidate
        // call carrying menu,home is expected. Values are therefore trimmed, lowercased,
        // de-duplicated in first-seen order, and blanks are dropped.
        var invalidated = Assert.Single(storeFront.Calls);
        Assert.Equal((domain, "invalidate", "menu,home"), (invalidated.Host, invalidated.Action, string.Join(",", invalidated.Features)));

        (await client.GetAsync("/Manager?invalidate=prices")).EnsureSuccessStatusCode();
        // An unknown feature turns the request into a reload of the whole storefront. The page
        // still succeeds, and the non-success reply from the storefront only shows up in the log.
        Assert.Equal((domain, "reload"), (storeFront.Calls.Last().Host, storeFront.Calls.Last().Action));
        Assert.Contains(app.Logs.Entries, e => e.Message.Contains("returned non-success"));
    }

    [Fact]
    public async Task Manager_page_sends_to_sign_in_then_to_store_choice_then_renders()
    {
        using var anonymous = app.Client();
        var signIn = await anonymous.GetAsync("/Manager?tab=a%26b");
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        // The return URL is the path and query escaped once more, so the already escaped %26 in
        // the query becomes %2526.
        Assert.Equal("/SignIn?returnUrl=%2FManager%3Ftab%3Da%2526b", signIn.Headers.Location!.OriginalString);

        using var client = app.Client(ManagerApp.Token(ManagerApp.SigningKey, new Claim("client-id", "c1"), new Claim("account-id", "a7")));
        var choose = await client.GetAsync("/Manager");
        Assert.Equal(HttpStatusCode.Redirect, choose.StatusCode);
        Assert.Equal("/Context/Choose?returnUrl=%2FManager", choose.Headers.Location!.OriginalString);

        await client.PostAsync("/api/gate/session/7", null);
        var page = await client.GetStringAsync("/Manager");
        Assert.Contains("store=store7.test;account=a7;version=" + ManagerApp.AppVersion, page);
        Assert.Contains(app.Logs.Entries, e => e.Message == "Begin Page Handler");
    }

    [Fact]
    public async Task A_failing_handler_is_logged_and_sent_to_the_error_page()
    {
        using var client = app.Client(ManagerApp.Token(ManagerApp.SigningKey, new Claim("account-id", "a8")));
        await client.PostAsync("/api/gate/session/8", null);

        var failed = await client.GetAsync("/Manager?fail=true");
        Assert.Equal(HttpStatusCode.Redirect, failed.StatusCode);
        Assert.Equal("/Error", failed.Headers.Location!.OriginalString);
        Assert.Contains(app.Logs.Entries, e => e.Exception?.Message == "page failed");
    }
}
