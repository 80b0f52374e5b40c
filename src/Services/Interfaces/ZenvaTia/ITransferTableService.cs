/*
 * Declares async create, read, update and delete operations over TransferResponse records, keyed
 * by a client request id string.
 */
using obrono.lib.helpers.Models.Response.ZenvaTia;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia
{
    public interface ITransferTableService
    {
        Task<IEnumerable<TransferResponse>> GetAllAsync();
        /// <summary>
        /// Nullable return lets a lookup with no match yield null.
        /// </summary>
        Task<TransferResponse?> GetByIdAsync(string clientRequestId);
        Task<TransferResponse> CreateAsync(TransferResponse transfer);
        Task<bool> UpdateAsync(TransferResponse transfer);
        Task<bool> DeleteAsync(string clientRequestId);
    }
}
