/*
 * Declares store-scoped user operations. Users and customers share the UserView type, and both
 * paged queries have identical parameters and defaults.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface IUserService
{
    Task<UserView> GetUserByIdAsync(long storeId, long userId);
    Task<UserView> CreateUserAsync(long storeId, UserRequest request);
    /// <summary>
    /// userId is passed separately from the UserRequest body.
    /// </summary>
    Task<UserView> UpdateUserAsync(long storeId, long userId, UserRequest request);
    /// <summary>
    /// Two overloads: this one takes only the new password, the next also takes the old one, and
    /// both return bool.
    /// </summary>
    Task<bool> UpdateUserPasswordAsync(long storeId, long userId, string newPassword);
    Task<bool> UpdateUserPasswordAsync(long storeId, long userId, string oldPassword, string newPassword);
    Task<bool> DeleteUserAsync(long storeId, long userId);

    Task<PagedResult<UserView>> GetPaginatedUsers(
        long storeId,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updatetimestamp",
        string orderByDirection = "DESC",
        int pagesPerSet = 5,
        string timeZoneId = "UTC");

    /// <summary>
    /// Same parameters and defaults as GetPaginatedUsers, so swapping one call for the other
    /// compiles without argument changes.
    /// </summary>
    Task<PagedResult<UserView>> GetPaginatedCustomers(
        long storeId,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updatetimestamp",
        string orderByDirection = "DESC",
        int pagesPerSet = 5,
        string timeZoneId = "UTC");
}
