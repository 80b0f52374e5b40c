using obrono.lib.helpers.Models.Response.ZenvaTia;
using System.Net;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.ZenvaTia;

public interface IZenvaTiaService
{
    /// <summary>
    /// Returns a tuple of the order, an error message and the HTTP status. Both currencies default to
    /// EUR, and the expiry defaults to 300 seconds.
    /// </summary>
    Task<(OrderResponse? quoteResponse, string? errorMessage, HttpStatusCode httpStatusCode)> WiseEfiCreate(
        string merchantId,
        decimal targetAmount,
        string targetCurrencyCode = "EUR",
        int expirationInSeconds = 300,
        string sourceCurrencyCode = "EUR"
    );
}
