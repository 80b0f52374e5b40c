/*
 * Page SEO request plus the store id and the original page id.
 */
namespace obrono.lib.helpers.Models.Response.Torlelin
{
    public class PageSeoView : Request.Torlelin.PageSeoRequest
    {
        public long StoreId { get; set; }
        public long PageIdOriginal { get; set; }
    }
}
