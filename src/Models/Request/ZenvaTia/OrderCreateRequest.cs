/*
 * Requests an order for an account; Currency defaults to EUR and the expiry to 300 seconds.
 */
namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class OrderCreateRequest
{
    public string AccountId { get; set; }

    public decimal Amount { get; set; }

    public string Currency { get; set; } = "EUR";

    public int ExpirationInSeconds { get; set; } = 300;
}
