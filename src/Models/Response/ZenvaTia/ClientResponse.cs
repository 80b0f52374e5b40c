using obrono.lib.helpers.Models.Request.ZenvaTia;

namespace obrono.lib.helpers.Models.Response.ZenvaTia;

/// <summary>
/// A row of zenvatia.client.
/// </summary>
public class ClientResponse : ClientRequest
{
}
