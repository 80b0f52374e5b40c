/*
 * Drives the ManagerApp host over HTTP to check the API envelope, request and response logging,
 * the cache bypass switch, claim accessors, the manager gate, and the handling of exceptions and
 * bad tokens. Each test opens its own client, with a JWT when login matters, and checks both the
 * response and entries captured in app.Logs. The class fixture shares that log between tests, so
 * log checks use Contains and the exact message instead of counting entries.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using obrono.lib.helpers.Tests.Support;

namespace obrono.lib.helpers.Tests;

/// <summary>J4 (API base and its envelope), J5 (manager gate) and J7 (filters and auth handling).</summary>
public class ControllerTests(ManagerApp app) : IClassFixture<ManagerApp>
{
    /// <summary>
    /// The body is read as raw JSON so tests can check envelope fields (version, status, body,
    /// errors) by name.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
        => await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Api_controller_answers_in_the_envelope_and_logs_request_and_response()
    {
        using var client = app.Client();

        var ok = await client.GetAsync("/api/envelope/ok");
        var body = await Json(ok);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(ManagerApp.AppVersion, body.GetProperty("version").GetString());
        Assert.Equal(200, body.GetProperty("status").GetInt32());
        Assert.Equal("first", body.GetProperty("body").GetProperty("name").GetString());

        // Request and response are separate entries, told apart by the EventCategory scope value.
        // The response message adds the status code.
        Assert.Contains(app.Logs.Entries, e => e.Scope.GetValueOrDefault("EventCategory") == "request" && e.Message == "GET /api/envelope/ok");
        Assert.Contains(app.Logs.Entries, e => e.Scope.GetValueOrDefault("EventCategory") == "response" && e.Message == "GET /api/envelope/ok 200");

        // Outside the envelope a status-only result is logged with its own status.
        Assert.Equal(HttpStatusCode.Gone, (await client.GetAsync("/api/envelope/gone?enableApiResponse=false")).StatusCode);
        // A 410 outside the envelope is still logged, at Warning level.
        Assert.Contains(app.Logs.Entries, e => e.Message == "GET /api/envelope/gone 410" && e.Level == LogLevel.Warning);
    }

    [Fact]
    public async Task Request_log_carries_the_headers_query_and_form_fields_but_not_the_password()
    {
        using var client = app.Client();
        // One JSON post carries a custom header and a query value, and one form post follows. Both
        // log under the same message, so the checks look across all matching entries.
        using var json = new HttpRequestMessage(HttpMethod.Post, "/api/envelope/ok?ref=7") { Content = JsonContent.Create(new { item = 1 }) };
        json.Headers.Add("X-Shop-Note", "gift wrap");
        await client.SendAsync(json);
        await client.PostAsync("/api/envelope/ok", new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = "ana", ["password"] = "hunter2", ["remember"] = "on" }));

        var logged = app.Logs.Entries.Where(e => e.Scope.GetValueOrDefault("EventCategory") == "request" && e.Message == "POST /api/envelope/ok")
            .Select(e => e.Scope["AdditionalData"]!).ToList();
        Assert.Contains(logged, d => d.Contains("\"X-Shop-Note\":\"gift wrap\"") && d.Contains("\"query\":{\"ref\":\"7\"}"));
        Assert.Contains(logged, d => d.Contains("\"form\":{\"user\":\"ana\",\"remember\":\"on\"}"));
        // The password field is dropped from the logged form, while the other fields keep their
        // order.
        Assert.All(logged, d => Assert.DoesNotContain("password", d));
    }

    [Fact]
    public async Task Envelope_carries_errors_any_status_and_can_be_turned_off_per_request()
    {
        using var client = app.Client();

        var bad = await client.GetAsync("/api/envelope/bad");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("wrong input", (await Json(bad)).GetProperty("errors")[0].GetProperty("description").GetString());

        var teapot = await client.GetAsync("/api/envelope/teapot");
        var teapotBody = await Json(teapot);
        // The non-standard status 418 is kept both as the HTTP status and in the envelope.
        Assert.Equal(418, (int)teapot.StatusCode);
        Assert.Equal(418, teapotBody.GetProperty("status").GetInt32());
        Assert.Equal("short and stout", teapotBody.GetProperty("errors")[0].GetProperty("description").GetString());

        // With enableApiResponse=false the payload comes back unwrapped, with no body property.
        var plain = await Json(await client.GetAsync("/api/envelope/ok?enableApiResponse=false"));
        Assert.Equal("first", plain.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Cache_bypass_reads_overwriteCache_before_cache()
    {
        using var client = app.Client();
        async Task<bool> Bypass(string query) => (await Json(await client.GetAsync("/api/envelope/bypass" + query))).GetProperty("body").GetProperty("bypass").GetBoolean();

        Assert.False(await Bypass(""));
        // "yes" counts as true and "off" as false for cache. When overwriteCache is present it
        // decides on its own, so false wins over cache=true.
        Assert.True(await Bypass("?cache=yes"));
        Assert.False(await Bypass("?cache=off"));
        Assert.False(await Bypass("?overwriteCache=false&cache=true"));
    }

    [Fact]
    public async Task Claim_accessors_tell_account_from_client()
    {
        var token = ManagerApp.Token(ManagerApp.SigningKey, new Claim("client-id", "client-1"), new Claim("account-id", "account-9"));
        using var client = app.Client(token);

        var body = (await Json(await client.GetAsync("/api/envelope/claims"))).GetProperty("body");
        Assert.Equal("account-9", body.GetProperty("account").GetString());
        Assert.Equal("client-1", body.GetProperty("client").GetString());
        // With no zone claim or session value the zone is "UTC".
        Assert.Equal("UTC", body.GetProperty("timezone").GetString());
    }

    [Fact]
    public async Task Manager_gate_refuses_without_login_then_without_store_and_honours_its_attributes()
    {
        using var anonymous = app.Client();
        var forbidden = await anonymous.GetAsync("/api/gate/store");
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        // Without login the gate answers 403 with "Not authenticated" in the envelope.
        Assert.Equal("Not authenticated", (await Json(forbidden)).GetProperty("errors")[0].GetProperty("description").GetString());
        // [AllowAnonymous] skips only the login check: the store check still applies.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.GetAsync("/api/gate/open")).StatusCode);

        using var signedIn = app.Client(ManagerApp.Token(ManagerApp.SigningKey, new Claim("account-id", "a1")));
        var missing = await signedIn.GetAsync("/api/gate/store");
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal("Missing session parameters", (await Json(missing)).GetProperty("errors")[0].GetProperty("description").GetString());

        // Posting store 42 to the session lets the next read on the same client see it. So the
        // session has to carry over between that client's requests.
        Assert.Equal(HttpStatusCode.OK, (await signedIn.PostAsync("/api/gate/session/42", null)).StatusCode);
        var store = await Json(await signedIn.GetAsync("/api/gate/store"));
        Assert.Equal(42, store.GetProperty("body").GetProperty("storeId").GetInt64());
    }

    [Fact]
    public async Task Unhandled_exceptions_answer_500_without_or_with_the_detail()
    {
        using var client = app.Client();

        var global = await client.GetAsync("/api/envelope/boom");
        var globalBody = await global.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.InternalServerError, global.StatusCode);
        Assert.Contains("An internal error occurred.", globalBody);
        // The client gets only a generic message, while the log entry keeps the exception with its
        // detail.
        Assert.DoesNotContain("secret detail", globalBody);
        Assert.Contains(app.Logs.Entries, e => e.Scope.GetValueOrDefault("EventCategory") == "UnhandledException" && e.Exception?.Message == "secret detail");

        var detailed = await client.GetAsync("/api/envelope/boom-detail");
        Assert.Equal(HttpStatusCode.InternalServerError, detailed.StatusCode);
        // The boom-detail route's message does reach the client, inside the envelope's errors.
        Assert.Equal("shown detail", (await Json(detailed)).GetProperty("errors")[0].GetProperty("description").GetString());
    }

    [Fact]
    public async Task A_token_signed_by_another_key_gets_the_401_body_and_is_logged()
    {
        // A token signed with a random 32-byte key cannot match ManagerApp.SigningKey, so
        // validation fails.
        var forged = ManagerApp.Token(new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32)), new Claim("account-id", "intruder"));
        using var client = app.Client(forged);

        var refused = await client.GetAsync("/api/envelope/secured");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        var body = await Json(refused);
        Assert.Equal(401, body.GetProperty("status").GetInt32());
        Assert.Equal("Access denied", body.GetProperty("errors")[0].GetProperty("description").GetString());
        // A refused token leaves two entries: Unauthenticated for the failed validation and
        // Unauthorized at Warning level.
        Assert.Contains(app.Logs.Entries, e => e.Scope.GetValueOrDefault("EventCategory") == "Unauthenticated");
        Assert.Contains(app.Logs.Entries, e => e.Scope.GetValueOrDefault("EventCategory") == "Unauthorized" && e.Level == LogLevel.Warning);

        using var valid = app.Client(ManagerApp.Token(ManagerApp.SigningKey, new Claim("account-id", "a2")));
        // The same route answers 200 with a properly signed token, so the 401 came from the
        // signature alone.
        Assert.Equal(HttpStatusCode.OK, (await valid.GetAsync("/api/envelope/secured")).StatusCode);
    }
}
