namespace obrono.lib.helpers.Models.Response.Wise;

/// <summary>
/// A transfer as the provider answers its creation and lists it.
/// </summary>
public class Transfer
{
    public int id { get; set; }
    public int targetAccount { get; set; }
    public string quoteUuid { get; set; }
    public string customerTransactionId { get; set; }
    public string status { get; set; }
    public string sourceCurrency { get; set; }
    public decimal sourceValue { get; set; }
    public string targetCurrency { get; set; }
    public decimal targetValue { get; set; }
}

/// <summary>
/// A transfer read back by its id, with the details it was made with.
/// </summary>
public class TransferDetails : Transfer
{
    public Request.Wise.TransferDetails details { get; set; }
}

/// <summary>
/// Who a third-party transfer is made for.
/// </summary>
public class Originator
{
    public string legalEntityType { get; set; }
    public string reference { get; set; }
    public OriginatorName name { get; set; }
}

public class OriginatorName
{
    public string fullName { get; set; }
}
