namespace obrono.lib.helpers.Models.Response.Torlelin.DTO.ElasticSearch;

/// <summary>
/// A page of a search answer: the items and the paging fields of PagedResult.
/// </summary>
public class PagingResponse<T> : PagedResult<T>
{
}
