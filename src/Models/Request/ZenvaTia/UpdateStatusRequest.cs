/*
 * Pairs an account id with a status string; this class does not check the value.
 */
namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class UpdateStatusRequest
{
    public string AccountId { get; set; }

    public string Status { get; set; }
}
