/*
 * Declares account operations keyed by string ids. Lookups accept an optional status string, list
 * queries sort by createdtimestamp descending by default, and the updates and delete report a
 * bool.
 */
using obrono.lib.helpers.Models.Request.ZenvaTia;
using obrono.lib.helpers.Models.Response.ZenvaTia;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia;

public interface IAccountTableService
{
    Task<IEnumerable<AccountResponse>> GetAccountsByClientIdAsync(string clientId, string status = null, string orderByField = "createdtimestamp", string orderByDirection = "DESC");
    Task<AccountResponse> GetAccountByIdAsync(string accountId, string status = null);
    Task<IEnumerable<AccountResponse>> GetAccountsByKeyAsync(string keyword, string status = null, string orderByField = "createdtimestamp", string orderByDirection = "DESC");
    /// <summary>
    /// Takes three identifying values at once and returns a single bool, so the caller cannot tell
    /// which of them matched.
    /// </summary>
    Task<bool> CheckAccountExists(string username, string email, string taxId);
    Task<AccountResponse> CreateAccountAsync(AccountRequest account);
    Task<bool> UpdateAccountAsync(AccountRequest account);
    Task<bool> UpdateAccountPasswordAsync(UpdatePasswordRequest updatePassword);
    Task<bool> DeleteAccountAsync(string accountId);
    Task<bool> UpdateAccountStatusAsync(UpdateStatusRequest updateStatus);
    /// <summary>
    /// Takes a TokenRequest and returns an AccountResponse rather than a token string.
    /// </summary>
    Task<AccountResponse> Authenticate(TokenRequest requestData);
}
