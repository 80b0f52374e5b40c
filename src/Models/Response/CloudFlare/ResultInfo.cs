/*
 * Holds CloudFlare pagination data: the current page, page size, total pages and item counts.
 */
namespace obrono.lib.helpers.Models.Response.CloudFlare;
public class ResultInfo
{
    public int page { get; set; }
    public int per_page { get; set; }
    public int total_pages { get; set; }
    public int count { get; set; }
    public int total_count { get; set; }
}
