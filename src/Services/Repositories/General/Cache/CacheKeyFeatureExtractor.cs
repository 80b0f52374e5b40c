/*
 * Maps a cache key to a short feature label, which the cache services attach as the "feature" tag
 * on their metric counters. A versioned key with at least four colon-separated segments takes the
 * label from a fixed position. Any other key falls back to substring matches, and then to its
 * first segment.
 */
namespace obrono.lib.helpers.Services.Repositories.General.Cache;

internal static class CacheKeyFeatureExtractor
{
    internal static string ExtractFeature(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return "unknown";
        }

        var normalizedKey = key.ToLowerInvariant();
        var segments = normalizedKey.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (segments.Length >= 4 && segments[0].StartsWith('v'))
        {
            // For v1:dev:42:product:x the third segment is numeric, so the result is product. For
            // v1:dev:home:x the result is home.
            if (segments.Length >= 5 && IsNumeric(segments[2]))
            {
                return segments[3];
            }

            if (segments.Length >= 4)
            {
                return segments[2];
            }
        }

        // The substring checks run in this order, so a key holding both sitemap and home gets
        // sitemap. Partial words also match, so posts counts as post.
        if (normalizedKey.Contains("sitemap"))
        {
            return "sitemap";
        }

        if (normalizedKey.Contains("home"))
        {
            return "home";
        }

        if (normalizedKey.Contains("post"))
        {
            return "post";
        }

        if (normalizedKey.Contains("product") || normalizedKey.Contains("produto"))
        {
            return "product";
        }

        if (normalizedKey.Contains("store") || normalizedKey.Contains("loja"))
        {
            return "store";
        }

        // A key made only of colons or blanks has no segments and gives unknown.
        return segments.FirstOrDefault() ?? "unknown";
    }

    private static bool IsNumeric(string value)
    {
        return long.TryParse(value, out _);
    }
}
