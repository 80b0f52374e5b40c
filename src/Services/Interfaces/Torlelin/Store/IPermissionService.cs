/*
 * Declares reading permissions for one user or for all, and updating a user's permissions from a
 * List<int> under store, user and company ids.
 */
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface IPermissionService
{
    Task<bool> UpdateUserPermissionsAsync(long storeId, long userId, long companyId, List<int> request);
    Task<IEnumerable<UserPermissionsView>> GetUserPermissionsAsync(long storeId, long userId);
    Task<IEnumerable<UserPermissionsView>> GetAllPermissionsAsync();
}
