/*
 * Chooses cache lifetimes in seconds. A positive requested value is kept; otherwise the first
 * colon-delimited feature segment found in the key picks one of the constants, with 60 seconds as
 * the fallback.
 */
namespace obrono.lib.helpers.Services.Repositories.General.Cache;

public static class CacheTtlCatalog
{
    public const double DefaultSeconds = 60;
    public const double HomeSeconds = 120;
    public const double PostSeconds = 300;
    public const double PageSeconds = 300;
    public const double ProductSeconds = 180;
    public const double BrandSeconds = 300;
    public const double EditorialSeconds = 300;
    public const double SitemapSeconds = 1800;
    /// <summary>
    /// 31,536,000 seconds is 365 days.
    /// </summary>
    public const double StoreSeconds = 31_536_000;
    public const double MissingStoreSeconds = 300;

    public static double ResolveExpirationInSeconds(string key, double requestedExpirationInSeconds)
    {
        if (requestedExpirationInSeconds > 0)
        {
            return requestedExpirationInSeconds;
        }

        var normalizedKey = (key ?? string.Empty).ToLowerInvariant();

        // The checks run in order, so a key holding both :home: and :store: gets 120 seconds. A
        // segment must have a colon on each side, so a feature that ends the key without a
        // trailing colon does not match.
        if (normalizedKey.Contains(":home:")) return HomeSeconds;
        if (normalizedKey.Contains(":post:")) return PostSeconds;
        if (normalizedKey.Contains(":page:") || normalizedKey.Contains(":pagina:")) return PageSeconds;
        if (normalizedKey.Contains(":product:") || normalizedKey.Contains(":produto:")) return ProductSeconds;
        if (normalizedKey.Contains(":brand:") || normalizedKey.Contains(":marca:")) return BrandSeconds;
        if (normalizedKey.Contains(":editorial:") || normalizedKey.Contains(":editoria:")) return EditorialSeconds;
        if (normalizedKey.Contains(":sitemap:")) return SitemapSeconds;
        if (normalizedKey.Contains(":store:")) return StoreSeconds;

        return DefaultSeconds;
    }
}
