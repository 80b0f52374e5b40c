namespace obrono.lib.helpers.Models.Response.ZenvaTia;

/// <summary>
/// What a caller polls for an order: its status and, once paid, the end-to-end id.
/// </summary>
public class OrderPoolingResponse
{
    public string TxId { get; set; }
    public string Status { get; set; }
    public string E2eId { get; set; }
    public string AccountId { get; set; }
}
