/*
 * Carries a transfer's reference, purpose and source of funds, plus the free-text
 * sourceOfFundsOther.
 */
namespace obrono.lib.helpers.Models.Request.Wise;
public class TransferDetails
{
    public string reference { get; set; }

    public string transferPurpose { get; set; }

    public string sourceOfFunds { get; set; }

    public string sourceOfFundsOther { get; set; }
}
