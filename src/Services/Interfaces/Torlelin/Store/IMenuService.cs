/*
 * Declares store-scoped menu reads and writes. The menu reads take an overwriteCache flag
 * defaulting to false, and the tree is read separately from the flat list.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface IMenuService
{
    Task<List<MenuView>> GetAllMenusAsync(long storeId, bool overwriteCache = false);
    Task<MenuView> GetMenuByIdAsync(long storeId, long menuId, bool overwriteCache = false);
    Task<MenuView> CreateMenuAsync(long storeId, MenuRequest menuRequest);
    /// <summary>
    /// Has no separate menu id parameter, unlike GetMenuByIdAsync.
    /// </summary>
    Task<MenuView> UpdateMenuAsync(long storeId, MenuRequest menuRequest);
    Task<List<MenuView>> GetMenuTreeAsync(long storeId, bool overwriteCache = false);

    /// <summary>
    /// keyword has no default, and the result is an IEnumerable rather than a List.
    /// </summary>
    Task<IEnumerable<OptionsForMenuUrlView>> GetOptionsForMenuUrlAsync(long storeId, string keyword);
}
