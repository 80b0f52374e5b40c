/*
 * Holds an id and a transferNature string, which a Quote carries as its paymentMetadata.
 */
namespace obrono.lib.helpers.Models.Request.Wise;
public class PaymentMetadata
{
    public string id { get; set; }

    public string transferNature { get; set; }
}
