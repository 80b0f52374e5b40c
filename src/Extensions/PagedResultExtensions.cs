/*
 * Rewraps a typed page as a page of object, copying the paging fields unchanged so pages of
 * different item types share one shape.
 */
using System.Linq;
using obrono.lib.helpers.Models.Response;

namespace obrono.lib.helpers.Extensions;

public static class PagedResultExtensions
{
  public static PagedResult<object> ToPagedResultOfObject<T>(this PagedResult<T> source)
  {
    return new PagedResult<object>
    {
      Items = source.Items.Cast<object>().ToList(),
      CurrentPage = source.CurrentPage,
      PageSize = source.PageSize,
      TotalItems = source.TotalItems,
      PagesPerSet = source.PagesPerSet
    };
  }
}
