/*
 * Declares store-scoped customer read, create and paged query, all returning UserView rather than
 * a customer-specific type.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface ICustomerService
{
    Task<UserView> GetCustomerByIdAsync(long storeId, long userId);
    Task<UserView> CreateCustomerAsync(long storeId, UserRequest request);

    /// <summary>
    /// Sorting defaults to datacadastro, whereas IUserService.GetPaginatedCustomers has otherwise
    /// identical parameters but defaults to updatetimestamp.
    /// </summary>
    Task<PagedResult<UserView>> GetPaginatedCustomers(
        long storeId,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "datacadastro",
        string orderByDirection = "DESC",
        int pagesPerSet = 5,
        string timeZoneId = "UTC");
}
