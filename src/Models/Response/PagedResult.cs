namespace obrono.lib.helpers.Models.Response;

/// <summary>
/// One page of a list: its items and the paging fields the views need to draw the pager.
/// </summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
    public int TotalItems { get; set; }
    public int PagesPerSet { get; set; }
}
