using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.Wise;

/// <summary>
/// A quote as the provider answers its creation: the rate, both currencies and amounts, and one
/// payment option per pay-in method with its fee items (TRANSFERWISE, BRL_TAX).
/// </summary>
public class Root
{
    public string id { get; set; }
    public decimal rate { get; set; }
    public string sourceCurrency { get; set; }
    public string targetCurrency { get; set; }
    public decimal? sourceAmount { get; set; }
    public decimal? targetAmount { get; set; }
    public List<PaymentOption> paymentOptions { get; set; }
}

public class PaymentOption
{
    public string payIn { get; set; }
    public string payOut { get; set; }
    public decimal sourceAmount { get; set; }
    public decimal targetAmount { get; set; }
    public Price price { get; set; }
}

public class Price
{
    public List<PriceItem> items { get; set; }
}

public class PriceItem
{
    public string type { get; set; }
    public PriceValue value { get; set; }
}

public class PriceValue
{
    public decimal amount { get; set; }
    public string currency { get; set; }
}
