/*
 * Declares order storage keyed by a string txId, with variants that also require an account id.
 * Create and update take the OrderResponse model itself, and status reads return
 * OrderPoolingResponse.
 */
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia;

public interface IOrderTableService
{
    Task<IEnumerable<OrderResponse>> GetAllAsync();
    Task<IEnumerable<OrderResponse>> GetAllByAccountId(string accountId);
    Task<OrderResponse> GetByIdAsync(string txId);
    Task<OrderResponse> GetByAccountIdAndTxIdAsync(string accountId, string txId);
    Task<OrderResponse> CreateAsync(OrderResponse order);
    Task<bool> UpdateAsync(OrderResponse order);
    /// <summary>
    /// Takes the status, a DateTime, the error fields and e2eId for one txId in a single call;
    /// every argument except the DateTime is a string.
    /// </summary>
    Task<bool> UpdateCallbackAsync(string txId, string status, DateTime updateTimestamp, string errorDescription, string errorCode, string e2eId);
    Task<bool> DeleteAsync(string txId);
    Task<OrderPoolingResponse> GetStatusByTxId(string txId);
    Task<OrderPoolingResponse> GetStatusByAccountIdAndTxIdAsync(string accountId, string txId);
    /// <summary>
    /// The parameter is spelled orderbyDirection here, so a named argument written as
    /// orderByDirection, as in the other services, won't compile against it.
    /// </summary>
    Task<PagedResult<OrderResponse>> GetPaginatedByAccountId(string accountId, int pageNumber = 1, int pageSize = 10, string orderByField = "CreateTimestamp", string orderbyDirection = "DESC", int pagesPerSet = 5);
}
