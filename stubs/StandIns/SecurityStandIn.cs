using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace StandIns;

/// <summary>
/// Stands in for the platform's security API (api-security): the service login. The body is a
/// JSON string; when it equals the configured Security:MasterToken the answer is a new bearer
/// token with its lifetime in seconds, otherwise 401. With no master token configured every login
/// is refused.
/// </summary>
public class SecurityStandIn(IConfiguration configuration)
{
    private const int LifetimeSeconds = 600;
    private readonly ConcurrentDictionary<string, DateTime> _tokens = new();
    private int _logins;

    /// <summary>How many logins succeeded.</summary>
    public int Logins => _logins;

    /// <summary>Whether an Authorization header carries a token this stand-in handed out and that has not expired.</summary>
    public bool IsAuthorized(string? authorization)
        => authorization is not null
           && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
           && _tokens.TryGetValue(authorization["Bearer ".Length..].Trim(), out var expires)
           && DateTime.UtcNow < expires;

    public void Map(WebApplication app)
    {
        app.MapPost("/api-security/basic/authentication", async (HttpRequest request) =>
        {
            string? presented;
            try
            {
                presented = await JsonSerializer.DeserializeAsync<string>(request.Body);
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }

            var masterToken = configuration["Security:MasterToken"];
            if (string.IsNullOrEmpty(masterToken) || presented != masterToken)
                return Results.Unauthorized();

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens[token] = DateTime.UtcNow.AddSeconds(LifetimeSeconds);
            Interlocked.Increment(ref _logins);
            return Results.Json(new { token, expires_in = LifetimeSeconds });
        });
    }
}
