using System.Text.Json.Nodes;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>
/// A loopback HTTP server for the typed HTTP calls: it echoes what it received, or answers with
/// the error envelopes the platform APIs use, or their envelope without a body.
/// </summary>
public sealed class EchoServer : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        _app = builder.Build();

        _app.MapMethods("/echo", ["POST", "PUT", "GET", "DELETE"], async (HttpRequest request) => Results.Json(new
        {
            method = request.Method,
            body = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null,
            trace = request.Headers["X-Trace"].ToString(),
            tenant = request.Headers["X-Tenant"].ToString()
        }));
        _app.MapGet("/fail", () => Results.Json(new { version = "1", status = 422, errors = new[] { new { description = "nope" } } }, statusCode: 422));
        _app.MapPut("/soft-fail", () => Results.Json(new { version = "1", status = 409, errors = new[] { new { description = "taken" } } }));
        _app.MapPut("/provider-status", () => Results.Json(new { idEnvio = "e1", status = "EM_PROCESSAMENTO" }, statusCode: 201));
        // A platform that grants the service login and answers every other call with an envelope without a body.
        _app.MapPost("/bodiless/api-security/basic/authentication", () => Results.Json(new { token = "bodiless", expires_in = 600 }));
        _app.Map("/bodiless/{**path}", () => Results.Json(new { version = "1", status = 200 }));
        _app.MapPost("/form", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return Results.Json(new
            {
                fields = form.ToDictionary(f => f.Key, f => f.Value.ToString()),
                files = form.Files.Select(f => new { f.Name, f.FileName, f.Length, f.ContentType })
            });
        });

        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}
