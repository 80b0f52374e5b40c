using Microsoft.AspNetCore.Mvc;
using obrono.lib.helpers.Controllers;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;

// A short service using the library: structured logging and tracing, one API controller that
// answers through the envelope, and the service login token taken from the platform (here the
// stand-ins, see appsettings.json).
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddStructuredLoggingAndTracing(builder.Configuration);
builder.Services.AddHttpClient();
builder.Services.AddTransient<IHttpClientService, HttpClientServiceV2>();
builder.Services.AddControllers();

var app = builder.Build();
app.MapControllers();
app.Run();

[Route("hello")]
public class HelloController(IConfiguration configuration, ILogService<HelloController> logger, IHttpClientService httpClient)
    : KoApiController<HelloController>(configuration, logger)
{
    [HttpGet]
    public async Task<IActionResult> Get(string name = "world")
    {
        var token = await GetKoToken.GetAsync(configuration, httpClient, OverwriteCache());
        if (token is null)
            return StatusCode(502, "The platform refused the service login");

        return Ok(new { greeting = $"Hello, {name}", platformLogin = "ok" });
    }
}
