/*
 * Declares storage of PixOutResponse records keyed by a string clientRequestId. Add returns the
 * record, while update and delete return bool.
 */
using obrono.lib.helpers.Models.Response.ZenvaTia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia;

public interface IPixOutTableService
{
    Task<PixOutResponse> AddPixOutAsync(PixOutResponse pixOut);
    Task<PixOutResponse> GetPixOutByIdAsync(string clientRequestId);
    Task<IEnumerable<PixOutResponse>> GetAllPixOutsAsync();
    Task<bool> UpdatePixOutAsync(PixOutResponse pixOut);
    /// <summary>
    /// Unlike IOrderTableService.UpdateCallbackAsync, the key comes last here and there is no
    /// e2eId.
    /// </summary>
    Task<bool> UpdateCallbackAsync(string status, DateTime updateTimestamp, string errorDescription, string errorCode, string clientRequestId);
    Task<bool> DeletePixOutAsync(string clientRequestId);
}
