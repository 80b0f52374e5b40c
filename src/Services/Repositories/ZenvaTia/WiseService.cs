/*
 * Wraps a remote money-transfer REST API whose base URL, bearer token and default profile id come
 * from the injected Config. Every method follows the same pattern: it builds an endpoint URL, adds
 * an Authorization header carrying _config.WiseToken, sends one GET or POST through
 * IHttpClientService, and returns the deserialized body on a success status or null otherwise. The
 * methods share no mutable state, only the read-only config and injected clients, so they can be
 * called in any order and concurrently. The expected sequence is create a quote, create a transfer
 * that references the quote id, fund it from a balance, then read its details.
 * TransferRequirements, CreateTransfer, FundTransfer and CreateExternalSavedAccount catch and log
 * exceptions; every other method lets them reach the caller.
 */
using Dapper;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Request.Wise;
using obrono.lib.helpers.Models.Response.Wise;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.ZenvaTia;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise;

namespace obrono.lib.helpers.Services.Repositories.ZenvaTia
{
    /// <summary>
    /// Each call is wrapped in MeasureTime from LogBaseService, whose label is passed as a string;
    /// several methods reuse the same label, so timings for different endpoints can share a name.
    /// </summary>
    public class WiseService : LogBaseService<WiseService>, IWiseService
    {
        /// <summary>
        /// Read once from IOptions in the constructor, so configuration changes made after
        /// construction are not seen by this instance.
        /// </summary>
        private readonly Config _config;
        private readonly IHttpClientService _httpClientService;
        private readonly IPostgresqlClientService _postgresqlClientService;
        private readonly ILogService<WiseService> _logger;

        public WiseService(IOptions<Config> config, IPostgresqlClientService postgresqlClientService, IHttpClientService httpClientService, ILogService<WiseService> logger) : base(logger)
        {
            _config = config.Value;
            _postgresqlClientService = postgresqlClientService;
            _httpClientService = httpClientService;
            _logger = logger;
        }

        /// <summary>
        /// Exactly one of sourceAmount and targetAmount must be set; the provider computes the
        /// other side. For example sourceAmount = 1000 with targetCurrency "EUR" asks how much EUR
        /// 1000 BRL buys, using PIX pay-in and BALANCE pay-out by default.
        /// </summary>
        public async Task<Root?> CreateQuote(int profileId, string targetCurrency, int? targetAccountId = null, decimal? targetAmount = null, decimal? sourceAmount = null, string sourceCurrency = "BRL", string preferredPayIn = "PIX", string preferredPayOut = "BALANCE")
        {
            using (MeasureTime("Create quote"))
            {
                // Both checks throw ApplicationException before any HTTP call, so an invalid
                // amount combination never reaches the API.
                if (!sourceAmount.HasValue && !targetAmount.HasValue)
                {
                    throw new ApplicationException("Target amount or source amount needs to be filled");
                }

                if (sourceAmount.HasValue && targetAmount.HasValue)
                {
                    throw new ApplicationException("Target amount and source amount can't be filled same time. Choose one.");
                }

                // The quote is created under the profileId argument, not the configured profile;
                // GetQuote later reads quotes under _config.WiseProfileId, so the two must match
                // for a created quote to be readable.
                string url = $"{_config.WiseUrlBase}/v3/profiles/{profileId}/quotes";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };

                // paymentMetadata.id is a fresh GUID on every call, so two quotes built from
                // identical arguments still carry different metadata ids.
                var body = new obrono.lib.helpers.Models.Request.Wise.Quote
                {
                    targetAmount = targetAmount,
                    targetCurrency = targetCurrency,
                    targetAccount = targetAccountId,
                    sourceAmount = sourceAmount,
                    sourceCurrency = sourceCurrency,
                    preferredPayIn = preferredPayIn,
                    payOut = preferredPayOut,
                    paymentMetadata = new PaymentMetadata
                    {
                        id = Guid.NewGuid().ToString(),
                        transferNature = "BUY_OR_SELL_OTHER_SERVICE"
                    }
                };

                // PostRequest returns a tuple of the raw HttpResponseMessage, the body typed as
                // the second generic argument and the error body typed as the third; only the
                // first two are used here.
                var result = await _httpClientService.PostRequest<obrono.lib.helpers.Models.Request.Wise.Quote, obrono.lib.helpers.Models.Response.Wise.Root, object>(url, body, headers).ConfigureAwait(false);

                // On a non-success status the error body is dropped and null is returned, so
                // callers cannot tell a rejected quote from any other failure.
                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Posts the same targetAccount, quoteUuid, customerTransactionId and details fields that
        /// CreateTransfer's default path sends, to the requirements endpoint, returning the list of
        /// requirement entries or null.
        /// </summary>
        public async Task<List<TransferRequirements?>> TransferRequirements(int targetAccountId, string quoteId, string txId, Guid customerTransactionId, obrono.lib.helpers.Models.Request.Wise.TransferDetails transferDetails)
        {
            using (MeasureTime("Create transfer"))
            {
                string url = _config.WiseUrlBase + "/v1/transfer-requirements";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                // The anonymous object is serialized by its property names, so renaming a property
                // here changes the JSON field name sent to the API.
                var body = new
                {
                    targetAccount = targetAccountId,
                    quoteUuid = quoteId,
                    customerTransactionId = customerTransactionId,
                    details = transferDetails
                };
                // Any exception from the HTTP call or deserialization is logged and turned into
                // null, the same result as a non-success status.
                try
                {
                    var result = await _httpClientService.PostRequest<dynamic, List<TransferRequirements>, object>(url, body, headers).ConfigureAwait(false);

                    if (result.Result.IsSuccessStatusCode)
                    {
                        return result.Ok;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Chooses between two endpoints: without an originator it posts to v1/transfers with the
        /// caller's transferDetails; with an originator it posts to the third-party-transfers
        /// endpoint of the configured profile.
        /// </summary>
        public async Task<Transfer?> CreateTransfer(int targetAccountId, string quoteId, string txId, Guid customerTransactionId, obrono.lib.helpers.Models.Request.Wise.TransferDetails transferDetails, Originator originator = null)
        {
            using (MeasureTime("Create transfer"))
            {
                string url = _config.WiseUrlBase + "/v1/transfers";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                // Declared dynamic so it can be replaced below by an anonymous object of a
                // different shape without a type error.
                dynamic body = new
                {
                    targetAccount = targetAccountId,
                    quoteUuid = quoteId,
                    customerTransactionId = customerTransactionId,
                    details = transferDetails
                };

                if (originator is not null)
                {
                    // On this path the profile always comes from configuration, and details is
                    // rebuilt to hold only reference = txId, so the transferDetails argument is
                    // not sent.
                    url = $"{_config.WiseUrlBase}/v2/profiles/{_config.WiseProfileId}/third-party-transfers";
                    body = new
                    {
                        targetAccount = targetAccountId,
                        quoteUuid = quoteId,
                        customerTransactionId = customerTransactionId,
                        details = new
                        {
                            @reference = txId,
                        },
                        originator = originator
                    };
                }

                // Exceptions are logged and mapped to null; the typed ErrorResponse in the
                // returned tuple is not read.
                try
                {
                    (HttpResponseMessage Result, Transfer Ok, ErrorResponse Errors) result = await _httpClientService.PostRequest<dynamic, Transfer, ErrorResponse>(url, body, headers).ConfigureAwait(false);

                    // Only a success status yields the Transfer; any error response returns null.
                    if (result.Result.IsSuccessStatusCode)
                    {
                        return result.Ok;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Pays an existing transfer from the profile's balance and returns true only when the API
        /// answers with success and a JSON status of exactly "COMPLETED".
        /// </summary>
        public async Task<bool> FundTransfer(int profileId, int transferId)
        {
            using (MeasureTime("fund transfer"))
            {
                string url = $"{_config.WiseUrlBase}/v3/profiles/{profileId}/transfers/{transferId}/payments";
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"Authorization", "Bearer " + _config.WiseToken},
                    {"Content-Type", "application/json" },

                };


                // type = "BALANCE" tells the payments endpoint to fund the transfer from the
                // account balance rather than another pay-in method.
                dynamic body = new
                {
                    type = "BALANCE"
                };

                // Starts false so every path that does not reach a COMPLETED status, including
                // exceptions, returns false.
                bool isCompleted = false;

                try
                {
                    (HttpResponseMessage Result, string Ok, string Errors) result = await _httpClientService.PostRequest<dynamic, string, string>(url, body, headers).ConfigureAwait(false);

                    var errorMessage = string.Empty;
                    if (result.Result.IsSuccessStatusCode)
                    {

                        // The success body is taken as a raw string and parsed here; a response of
                        // {"status":"PROCESSING"} yields false even though the request succeeded,
                        // and a non-JSON body throws and is caught below.
                        JObject json = JObject.Parse(result.Ok);
                        var status = json["status"]?.ToString();
                        isCompleted = status == "COMPLETED";
                    }
                    else
                    {
                        // The error body is also parsed as JSON to extract its "error" field for
                        // logging; if it is not JSON, the parse throws and the catch block returns
                        // false.
                        var json = JObject.Parse(result.Errors);
                        errorMessage = json["error"]?.ToString();
                        _logger.LogError("Response error from fund transfer", errorMessage);
                        isCompleted = false;
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures and transport errors both end here and return false, so false
                    // does not distinguish "not yet completed" from "call failed".
                    _logger.LogError(ex, ex.Message);
                    isCompleted = false;
                }

                return isCompleted;


            }
        }

        /// <summary>
        /// Returns the payment information as a JSON string rather than a typed object: the body is
        /// read as dynamic and reserialized with Newtonsoft.
        /// </summary>
        public async Task<string?> GetPayoutInformation(int transferId)
        {
            using (MeasureTime("Get transfer details"))
            {
                string url = $"{_config.WiseUrlBase}/v1/transfers/{transferId}/payment";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<dynamic, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    // Reserializing keeps whatever fields the API returned, so callers receive the
                    // payload's structure without a model class.
                    return JsonConvert.SerializeObject(result.Ok);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Lists transfers for the configured profile, filtered by creation date range and currency
        /// pair, one page of up to limit entries starting at offset.
        /// </summary>
        public async Task<List<Transfer?>> GetTransfers(int offset = 0, int limit = 100, string? startDate = null, string? endDate = null, string sourceCurrency = "BRL", string targetCurrency = "BRL")
        {
            using (MeasureTime("Get transfer details"))
            {
                // A missing start date defaults to the previous UTC day; if today in UTC is day D,
                // the window becomes D-1 through D, both as yyyy-MM-dd.
                if (string.IsNullOrWhiteSpace(startDate))
                {
                    startDate = DateTime.UtcNow
                        .AddDays(-1)
                        .ToString("yyyy-MM-dd");
                }

                // Uses UtcNow again rather than the value from the start-date step, so both
                // defaults are based on UTC calendar days.
                if (string.IsNullOrWhiteSpace(endDate))
                {
                    endDate = DateTime.UtcNow
                        .ToString("yyyy-MM-dd");
                }

                // Paging is left to the caller: to read more than limit transfers, call again with
                // offset increased by limit until fewer than limit come back.
                string url = $"{_config.WiseUrlBase}/v1/transfers?profile={_config.WiseProfileId}&offset={offset}&limit={limit}&createdDateStart={startDate}&createdDateEnd={endDate}&sourceCurrency={sourceCurrency}&targetCurrency={targetCurrency}";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<List<Transfer>, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads a quote by id under _config.WiseProfileId, not under a caller-supplied profile.
        /// </summary>
        public async Task<obrono.lib.helpers.Models.Response.Wise.Quote?> GetQuote(string quoteId)
        {
            using (MeasureTime("Get transfer details"))
            {
                string url = $"{_config.WiseUrlBase}/v3/profiles/{_config.WiseProfileId}/quotes/{quoteId}";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<obrono.lib.helpers.Models.Response.Wise.Quote, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Takes transferId as long, while FundTransfer, GetPayoutInformation and GetDepositDetails
        /// take int, so ids above int.MaxValue can only be read here.
        /// </summary>
        public async Task<obrono.lib.helpers.Models.Response.Wise.TransferDetails?> GetTransferDetails(int profileId, long transferId)
        {
            using (MeasureTime("Get transfer details"))
            {
                string url = $"{_config.WiseUrlBase}/v3/profiles/{profileId}/transfers/{transferId}";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<obrono.lib.helpers.Models.Response.Wise.TransferDetails, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Fetches the bank-transfer deposit details for a transfer under the given profile, or
        /// null on a non-success status.
        /// </summary>
        public async Task<BankDetail?> GetDepositDetails(int profileId, int transferId)
        {
            using (MeasureTime("Get bank details"))
            {
                string url = $"{_config.WiseUrlBase}/v1/profiles/{profileId}/transfers/{transferId}/deposit-details/bank-transfer";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<obrono.lib.helpers.Models.Response.Wise.BankDetail, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Selects accounts with a profileId query parameter rather than a path segment.
        /// </summary>
        public async Task<List<MultiCurrencyAccount?>> GetMultiCurrencyAccount(int profileId)
        {
            using (MeasureTime("Get bank details"))
            {
                string url = $"{_config.WiseUrlBase}/v1/borderless-accounts?profileId={profileId}";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<List<MultiCurrencyAccount>, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns every profile visible to the configured token; the URL carries no profile
        /// filter.
        /// </summary>
        public async Task<List<WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.Entry?>> GetProfiles()
        {
            using (MeasureTime("Get bank details"))
            {
                string url = _config.WiseUrlBase + "/v1/profiles";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<List<WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.Entry>, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads saved recipient accounts from the v2 endpoint without a profile or paging
        /// parameter, returning the Accounts wrapper as the API sends it.
        /// </summary>
        public async Task<Accounts?> GetExternalSavedAccounts()
        {
            using (MeasureTime("Get external accounts"))
            {
                string url = _config.WiseUrlBase + "/v2/accounts";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<Models.Response.Wise.Accounts, object>(url, headers).ConfigureAwait(false);

                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }

        //create external payment method
        public async Task<obrono.lib.helpers.Models.Response.Wise.Account?> CreateExternalSavedAccount(int profileId, string merchantAccountId, string iban, string name, string currency = "EUR")
        {
            // Creates an IBAN recipient account under profileId and returns it, or null on a
            // non-success status or exception.
            using (MeasureTime(nameof(this.CreateExternalSavedAccount)))
            {
                string url = _config.WiseUrlBase + "/v1/accounts";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                {"Authorization", "Bearer " + _config.WiseToken},
            };

                // legalType is fixed to PRIVATE and ownedByCustomer to false, so every account
                // created here is a private individual's account not owned by the profile holder;
                // merchantAccountId is sent under mergeWise.account.
                var body = new
                {
                    currency = currency,
                    type = "iban",
                    profile = profileId,
                    ownedByCustomer = false,
                    accountHolderName = name,
                    details = new
                    {
                        legalType = "PRIVATE",
                        iban = iban
                    },
                    mergeWise = new
                    {
                        account = merchantAccountId,
                    },
                };
                // As in the other POST methods with a catch block, exceptions are logged and
                // mapped to null.
                try
                {
                    var result = await _httpClientService.PostRequest<dynamic, obrono.lib.helpers.Models.Response.Wise.Account, object>(url, body, headers).ConfigureAwait(false);

                    if (result.Result.IsSuccessStatusCode)
                    {
                        return result.Ok;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// The types=STANDARD query limits the result to standard balances for the profile.
        /// </summary>
        public async Task<List<BalanceAccount>> ListBalances(int profileId)
        {
            using (MeasureTime("Get external accounts"))
            {
                string url = $"{_config.WiseUrlBase}/v4/profiles/{profileId}/balances?types=STANDARD";
                Dictionary<string, string> headers = new Dictionary<string, string> {
                    {"Authorization", "Bearer " + _config.WiseToken},
                };


                var result = await _httpClientService.GetRequest<List<BalanceAccount>, object>(url, headers).ConfigureAwait(false);

                // A non-success status returns null rather than an empty list, so callers must
                // check for null before iterating.
                if (result.Result.IsSuccessStatusCode)
                {
                    return result.Ok;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
