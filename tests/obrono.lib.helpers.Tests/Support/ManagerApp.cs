/*
 * Hosts a small ASP.NET Core app with the library's logging, exception filter, JWT events, session
 * and 401 middleware, for tests that go through real HTTP requests. InitializeAsync builds and
 * starts the host on a port the OS picks, then publishes the address in BaseUrl; Client and tests
 * need it, so they can only be used after startup. Token makes JWTs that pass validation only when
 * signed with SigningKey, so a test passes another key to get a rejected token. Every log entry
 * goes to Logs.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using obrono.lib.helpers.Helpers.Events;
using obrono.lib.helpers.Helpers.Filters;
using obrono.lib.helpers.Helpers.Middleware;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>
/// A small ASP.NET Core host wired the way a service wires the library: structured logging, the
/// global exception filter, JWT bearer with CustomJwtBearerEvents, session, the 401 logging
/// middleware, the controllers and Razor pages of this test assembly. Runs on a free 127.0.0.1 port.
/// </summary>
public sealed class ManagerApp : IAsyncLifetime
{
    public const string AppVersion = "9.9.9";
    /// <summary>
    /// A new random key in each process; 32 bytes is the 256 bits that HMAC-SHA256 signing needs.
    /// </summary>
    public static readonly SymmetricSecurityKey SigningKey = new(RandomNumberGenerator.GetBytes(32));

    private WebApplication? _app;

    public CapturedLogs Logs { get; } = new();

    public string BaseUrl { get; private set; } = "";

    /// <summary>A client with its own cookies (so its own session) that does not follow redirects.</summary>
    public HttpClient Client(string? bearer = null)
    {
        // Each client has its own cookie container, so two clients never share a session, and
        // redirects are returned as they are so tests can assert on them.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new() }) { BaseAddress = new Uri(BaseUrl) };
        if (bearer != null)
            client.DefaultRequestHeaders.Authorization = new("Bearer", bearer);
        return client;
    }

    /// <summary>A JWT signed with the given key, for the issuer and audience this host accepts.</summary>
    public static string Token(SecurityKey key, params Claim[] claims)
        => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = "tests",
            Audience = "tests",
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
        });

    public async Task InitializeAsync()
    {
        // Naming the test assembly as the application makes its controllers and Razor pages part
        // of the app, and the content root is the test output folder.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(ManagerApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        // Port 0 lets the OS choose a free port; the real address is read back after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Pins Program:AppVersion to AppVersion, so tests can compare against that constant, and
        // turns off the console exporter.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Program:AppVersion"] = AppVersion,
            ["OpenTelemetry:EnableConsoleExporter"] = "false",
            ["OpenTelemetry:GrpcOtlpEndpoint"] = "http://127.0.0.1:4317"
        });
        // Clearing the default providers leaves Logs as the only sink.
        builder.Logging.ClearProviders().AddProvider(Logs);

        builder.Services.AddStructuredLoggingAndTracing(builder.Configuration);
        builder.Services.AddHttpClient().AddTransient<IHttpClientService, HttpClientServiceV2>();
        builder.Services.AddControllers(options => options.Filters.Add<GlobalExceptionFilter>());
        builder.Services.AddRazorPages();
        builder.Services.AddDistributedMemoryCache().AddSession();
        // EventsType below is resolved from the container for each request, so the events class
        // must be registered.
        builder.Services.AddScoped<CustomJwtBearerEvents>();
        builder.Services
            .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                // Claims keep the names they have in the token instead of being mapped to long
                // claim-type URIs.
                options.MapInboundClaims = false;
                options.EventsType = typeof(CustomJwtBearerEvents);
                // Issuer, audience and signing key must match Token; expiry is checked as well,
                // and Token sets it 5 minutes ahead.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    IssuerSigningKey = SigningKey,
                    ValidIssuer = "tests",
                    ValidAudience = "tests"
                };
            });
        builder.Services.AddAuthorization();

        _app = builder.Build();
        // The 401 logging middleware comes first so it wraps everything after it; session comes
        // before authentication, and authentication comes before authorization.
        _app.UseMiddleware<UnauthorizedLoggingMiddleware>();
        _app.UseSession();
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapControllers();
        _app.MapRazorPages();
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}
