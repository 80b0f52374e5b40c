/*
 * Runs the CloudFlare DNS service over HTTP against the StandInServer fixture, with a fresh
 * service built from configuration for each test. One test walks the full path: verify the token,
 * find the single zone, then create, update, list and delete a DNS record. The steps depend on
 * their order, because the record id returned by the create feeds the update, the listings and
 * both deletes. The other test checks what each call returns when the token is refused.
 */
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;
using obrono.lib.helpers.Tests.Support;
using RecordRequest = obrono.lib.helpers.Models.Request.CloudFlare.Dns;

namespace obrono.lib.helpers.Tests;

/// <summary>J13: CloudFlare DNS through ICloudFlareService, against the CloudFlare stand-in.</summary>
public class CloudFlareTests(StandInServer standIns) : IClassFixture<StandInServer>
{
    /// <summary>
    /// A new provider is built on every call so each test can pick its token. The URL base is the
    /// fixture's address plus the v4 path, and Config options are registered with an empty
    /// configure step.
    /// </summary>
    private ICloudFlareService Service(string token)
        => Library.Services(Library.Configuration(
                ("Program:CloudFlareToken", token),
                ("Program:CloudFlareUrlBase", standIns.BaseUrl + "/cloudflare/client/v4")),
            wire: services => services.Configure<Config>(_ => { }).AddTransient<ICloudFlareService, CloudFlareService>())
            .GetRequiredService<ICloudFlareService>();

    [Fact]
    public async Task Verifies_the_token_lists_zones_and_creates_updates_lists_and_deletes_records()
    {
        var cloudFlare = Service(StandInServer.CloudFlareToken);

        Assert.True((await cloudFlare.VerifyToken()).Success);
        var zone = Assert.Single(await cloudFlare.Zones());
        Assert.Equal("example.test", zone.name);

        // A null record id makes DnsSave create a record. The new id is read from the JSON result
        // and reused by every later step.
        var created = await cloudFlare.DnsSave(zone.id, null, new RecordRequest { Type = "A", Name = "www.example.test", Content = "10.0.0.1", Ttl = 300 });
        Assert.True(created.Success);
        var recordId = created.Result.Value<string>("id");

        // Passing the id turns the same call into an update. Proxied changes here so that the
        // listing below can show the update was applied.
        var updated = await cloudFlare.DnsSave(zone.id, recordId, new RecordRequest { Type = "A", Name = "www.example.test", Content = "10.0.0.2", Ttl = 300, Proxied = true });
        Assert.True(updated.Success);

        var record = Assert.Single(await cloudFlare.GetDnsByZoneId(zone.id));
        // The tuple compares the id, new content, proxied flag and zone name in one assertion.
        Assert.Equal((recordId, "10.0.0.2", true, "example.test"), (record.Id, record.Content, record.Proxied, record.Zone_name));
        Assert.Single(await cloudFlare.GetAllDns());

        Assert.True(await cloudFlare.DnsDelete(zone.id, recordId));
        Assert.Empty(await cloudFlare.GetDnsByZoneId(zone.id));
        // Deleting an id that is already gone is expected to give false rather than throw.
        Assert.False(await cloudFlare.DnsDelete(zone.id, recordId));
    }

    [Fact]
    public async Task A_refused_token_gives_the_error_envelope_null_lists_and_false()
    {
        var cloudFlare = Service("wrong-token");

        var verify = await cloudFlare.VerifyToken();
        Assert.False(verify.Success);
        // A refusal still returns the envelope, with CloudFlare's error list in it.
        Assert.Equal("Authentication error", verify.Errors[0].Message);
        // A refusal shows up differently per call: list calls give null rather than an empty list,
        // DnsSave gives an unsuccessful envelope and DnsDelete gives false.
        Assert.Null(await cloudFlare.Zones());
        Assert.Null(await cloudFlare.GetDnsByZoneId("any"));
        Assert.Null(await cloudFlare.GetAllDns());
        Assert.False((await cloudFlare.DnsSave("any", null, new RecordRequest { Type = "A", Name = "x", Content = "10.0.0.3" })).Success);
        Assert.False(await cloudFlare.DnsDelete("any", "any"));
    }
}
