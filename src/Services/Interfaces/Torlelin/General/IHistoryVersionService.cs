/*
 * Declares reading and saving versions of an item identified by store id, item type string and
 * item id.
 */
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.General;

public interface IHistoryVersionService
{
    Task<List<HistoryVersionView>> GetAsync(long storeId, string itemType, long itemId);
    /// <summary>
    /// The item is typed as object, and the call returns a long.
    /// </summary>
    Task<long> SaveAsync(long storeId, long userId, string itemType, long itemId, object item);
}
