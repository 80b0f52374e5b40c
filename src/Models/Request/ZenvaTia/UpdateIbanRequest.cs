/*
 * Pairs an account id with an IBAN, both held as plain strings.
 */
namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class UpdateIbanRequest
{
    public string AccountId { get; set; }

    public string Iban { get; set; }
}
