namespace obrono.lib.helpers.Models.Request.Torlelin;
/// <summary>
/// Carries no length rules, unlike the SEO fields of PageRequest.
/// </summary>
public class PageSeoRequest
{
    public string Title { get; set; }

    public string UrlSeo { get; set; }
}
