namespace obrono.lib.helpers.Models.Response.Wise;

/// <summary>
/// The bank account to pay a transfer in to: the bank details the balances carry.
/// </summary>
public class BankDetail : WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise.BankDetails
{
}
