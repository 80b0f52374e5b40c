/*
 * Declares asynchronous operations for quoting, checking requirements for, creating and funding
 * transfers, managing saved external accounts, and reading profiles, balances, deposit details and
 * transfers. A quote id and a target account id feed both TransferRequirements and CreateTransfer,
 * while an integer transfer id feeds FundTransfer, GetDepositDetails and GetPayoutInformation. The
 * aliases fix which of two namespaces supplies each model type.
 */
using obrono.lib.helpers.Models.Request.Wise;
using obrono.lib.helpers.Models.Response.Wise;
using WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise;
using Account = obrono.lib.helpers.Models.Response.Wise.Account;
using Accounts = obrono.lib.helpers.Models.Response.Wise.Accounts;
using BalanceAccount = WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.BalanceAccount;
using BankDetail = obrono.lib.helpers.Models.Response.Wise.BankDetail;
using Entry = WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.Entry;
using MultiCurrencyAccount = WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.MultiCurrencyAccount;
using Originator = obrono.lib.helpers.Models.Response.Wise.Originator;
using Quote = obrono.lib.helpers.Models.Response.Wise.Quote;
using Root = obrono.lib.helpers.Models.Response.Wise.Root;
using Transfer = obrono.lib.helpers.Models.Response.Wise.Transfer;
using TransferDetails = obrono.lib.helpers.Models.Request.Wise.TransferDetails;
using TransferRequirements = WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.TransferRequirements;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia
{
    public interface IWiseService
    {
        /// <summary>
        /// Defaults describe a BRL source paid in by PIX and paid out to BALANCE; both amounts are
        /// optional in the signature.
        /// </summary>
        Task<Root> CreateQuote(int profileId, string targetCurrency, int? targetAccountId = null, decimal? targetAmount = null,
            decimal? sourceAmount = null, string sourceCurrency = "BRL", string preferredPayIn = "PIX", string preferredPayOut = "BALANCE");
        Task<List<TransferRequirements>> TransferRequirements(int targetAccountId, string quoteId, string txId, Guid customerTransactionId,
            TransferDetails transferDetails);
        /// <summary>
        /// Takes the same inputs as TransferRequirements, plus an optional originator.
        /// </summary>
        Task<Transfer> CreateTransfer(int targetAccountId, string quoteId,  string txId, Guid customerTransactionId, TransferDetails transferDetails,
            Originator? originator = null);
        Task<Accounts> GetExternalSavedAccounts();
        Task<Account> CreateExternalSavedAccount(int profileId, string merchantAccountId, string iban, string name,
            string currency = "EUR");
        Task<List<BalanceAccount>> ListBalances(int profileId);
        Task<List<Entry>> GetProfiles();
        Task<BankDetail?> GetDepositDetails(int profileId, int transferId);
        Task<List<MultiCurrencyAccount?>> GetMultiCurrencyAccount(int profileId);        
        /// <summary>
        /// Qualified by namespace because the TransferDetails alias names the request model;
        /// transferId is long here but int elsewhere.
        /// </summary>
        Task<Models.Response.Wise.TransferDetails> GetTransferDetails(int profileId, long transferId);
        Task<string> GetPayoutInformation(int transferId);        
        /// <summary>
        /// Defaults read the first 100 entries with both currencies set to BRL; dates are passed as
        /// strings.
        /// </summary>
        Task<List<Transfer>> GetTransfers(int offset = 0, int limit = 100, string? startDate = null, string? endDate = null, 
            string? sourceCurrency = "BRL", string? targetCurrency = "BRL");
        Task<Quote> GetQuote(string quoteId);
        Task<bool> FundTransfer(int profileId, int transferId);        
    }
}
