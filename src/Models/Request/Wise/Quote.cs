/*
 * Requests a quote between two currencies. sourceAmount and targetAmount are nullable, so either
 * can be left unset; payment metadata and target account are optional.
 */
namespace obrono.lib.helpers.Models.Request.Wise;
public class Quote
{
    public string sourceCurrency { get; set; }

    public string targetCurrency { get; set; }

    public decimal? sourceAmount { get; set; }

    public decimal? targetAmount { get; set; }

    public PaymentMetadata paymentMetadata { get; set; }

    public string preferredPayIn { get; set; }

    public string payOut { get; set; }

    public int? targetAccount { get; set; }
}
