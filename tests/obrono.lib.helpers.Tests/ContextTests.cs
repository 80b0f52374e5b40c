/*
 * Tests helpers built on the HTTP context and the signed-in user: the store and time zone kept in
 * session, claim readers and store permissions, IANA and Windows zone mapping, URL building and
 * request reading. The contexts come from MemorySession or a bare DefaultHttpContext, so no server
 * runs.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Primitives;
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Tests.Support;

namespace obrono.lib.helpers.Tests;

/// <summary>J9: request, claims, session-store and time-zone helpers.</summary>
public class ContextTests
{
    /// <summary>
    /// The non-empty authentication type "test" makes the identity count as authenticated.
    /// </summary>
    private static ClaimsPrincipal User(params (string Type, string Value)[] claims)
        => new(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "test"));

    [Fact]
    public void Session_keeps_the_store_and_the_time_zone()
    {
        var context = MemorySession.Context();
        // An empty session gives store id 0 and the zone "UTC".
        Assert.Equal(0, context.GetStoreId());
        Assert.Equal("UTC", context.GetTimezoneId());

        context.SetSessionStore(new StoreView { IdLoja = 12, Dominio = "shop.test" });
        Assert.Equal(12, context.GetStoreId());
        Assert.Equal("shop.test", context.GetSessionStore()!.Dominio);

        Assert.Equal("Asia/Tokyo", context.SetTimezoneId("Asia/Tokyo"));
        Assert.Equal(TimeSpan.FromHours(9), context.GetTimezoneInfo().BaseUtcOffset);
        // Resolving an unknown zone id falls back to UTC instead of throwing.
        context.SetTimezoneId("Nowhere/Else");
        Assert.Equal(TimeZoneInfo.Utc, context.GetTimezoneInfo());

        context.ClearSessionStore();
        Assert.Null(context.GetSessionStore());
    }

    [Fact]
    public void Claims_give_account_client_roles_and_store_permissions()
    {
        var user = User(("client-id", "c1"), ("account-id", "a1"), (ClaimTypes.Role, "editor"), ("user-type", "Editor"), ("store-id-12", "3,7"));
        Assert.Equal("a1", user.GetAccountId());
        Assert.Equal("c1", user.GetClientId());
        Assert.Equal(["editor"], user.GetUserRoles());
        Assert.True(user.CheckClaimValueExists("client-id", "c1"));
        Assert.Equal("3,7", user.GetUserClaims()["store-id-12"]);
        // When a Name claim is present it wins over account-id.
        Assert.Equal("named", User((ClaimTypes.Name, "named"), ("account-id", "a1")).GetAccountId());

        var context = MemorySession.Context();
        // Permission claims are named "store-id-" plus the store id. With no store in session
        // there is nothing to match.
        Assert.False(user.ValidatePermission(context, [7]));
        context.SetSessionStore(new StoreView { IdLoja = 12 });
        // Store 12 holds "3,7". A check passes when any requested permission is listed: [1, 7]
        // matches on 7, [4] matches nothing, and the "Master" user type passes regardless.
        Assert.True(user.ValidatePermission(context, [1, 7]));
        Assert.False(user.ValidatePermission(context, [4]));
        Assert.True(User(("user-type", "Master")).ValidatePermission(context, [4]));
    }

    [Fact]
    public void Time_zones_convert_between_iana_and_windows_and_fall_back_to_utc()
    {
        var context = new DefaultHttpContext();
        // ConvertIanaToWindows returns a map, read here with the key ".br".
        Assert.Equal("E. South America Standard Time", context.ConvertIanaToWindows()[".br"]);
        Assert.Equal("Asia/Tokyo", context.ConvertWindowsToIana("Tokyo Standard Time"));

        Assert.Equal(TimeZoneInfo.Utc, TimeZoneHelper.Resolve<ContextTests>("Not/A_Zone", null!));
        var tokyo = TimeZoneHelper.Resolve<ContextTests>("Asia/Tokyo", null!);
        Assert.Equal(new DateTime(2026, 1, 1, 9, 0, 0), TimeZoneHelper.FromUtc(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Unspecified), tokyo));
    }

    [Fact]
    public async Task Request_helper_builds_urls_and_reads_every_part_of_a_request()
    {
        // The blank value for "b" is dropped. In the next line, values are percent-encoded,
        // including the &, = and # characters.
        Assert.Equal("/list?a=1&c=3", RequestHelper.BuildUrl("/list", new() { ["a"] = "1", ["b"] = " ", ["c"] = "3" }));
        Assert.Equal("/find?q=tea%20%26%20cake&tag=a%3Db%23c", RequestHelper.BuildUrl("/find", new() { ["q"] = "tea & cake", ["tag"] = "a=b#c" }));

        var context = new DefaultHttpContext();
        context.Request.Path = "/items";
        context.Request.QueryString = new QueryString("?ReturnUrl=%2Fx&page=2");
        // ReturnUrl is left out of the current URL, while other query parameters stay.
        Assert.Equal("/items?page=2", RequestHelper.CurrentUrl(context));

        context.Request.Headers["X-Test"] = "yes";
        context.Request.Form = new FormCollection(new Dictionary<string, StringValues> { ["field"] = "value" });
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("raw body"));
        var details = await RequestHelper.GetRequestDetails(context);
        Assert.Equal("yes", details.Headers["X-Test"]);
        Assert.Equal("2", details.QueryParameters["page"]);
        Assert.Equal("value", details.FormData["field"]);
        Assert.Equal("raw body", details.Body);
    }
}
