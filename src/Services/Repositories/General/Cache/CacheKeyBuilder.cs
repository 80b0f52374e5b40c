/*
 * Builds lowercase, colon-separated cache keys of the form version:environment[:namespace]:key.
 * BuildKey returns keys that already start with v1:, v2: or v3: only lowercased; otherwise it maps
 * the environment to prod, dev or local and trims each segment before joining.
 */
namespace obrono.lib.helpers.Services.Repositories.General.Cache;

public static class CacheKeyBuilder
{
    private const string DefaultVersion = "v1";

    public static string BuildKey(string key, string environmentKey, string? namespaceKey = null)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Key cannot be null or empty.", nameof(key));
        }

        // Prefixed keys are not sanitized again, so passing BuildKey its own output returns the
        // same key.
        if (LooksLikeVersionedKey(key))
        {
            return key.ToLowerInvariant();
        }

        var normalizedEnvironment = NormalizeEnvironment(environmentKey);
        if (string.IsNullOrWhiteSpace(namespaceKey))
        {
            return $"{DefaultVersion}:{normalizedEnvironment}:{SanitizeSegment(key)}".ToLowerInvariant();
        }

        // Example: key " Orders: ", environment "Production", namespace "Sales" gives
        // "v1:prod:sales:orders".
        return $"{DefaultVersion}:{normalizedEnvironment}:{SanitizeSegment(namespaceKey)}:{SanitizeSegment(key)}".ToLowerInvariant();
    }

    public static bool LooksLikeVersionedKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return key.StartsWith("v1:", StringComparison.OrdinalIgnoreCase) ||
               key.StartsWith("v2:", StringComparison.OrdinalIgnoreCase) ||
               key.StartsWith("v3:", StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeEnvironment(string? environment)
    {
        if (string.IsNullOrWhiteSpace(environment))
        {
            return "dev";
        }

        var normalized = environment.Trim().ToLowerInvariant();
        // Unknown values such as "staging" fall back to "dev" and share its keys.
        return normalized switch
        {
            "prod" or "production" => "prod",
            "dev" or "development" => "dev",
            "local" => "local",
            _ => "dev"
        };
    }

    private static string SanitizeSegment(string? segment)
    {
        // Only outer colons are removed; "a:b" stays "a:b".
        return (segment ?? string.Empty).Trim().Trim(':');
    }
}
