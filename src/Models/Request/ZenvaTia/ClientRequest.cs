/*
 * Carries a client's id, name and status along with its creation and update timestamps.
 */
using System;

namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class ClientRequest
{
    public string ClientId { get; set; }

    public string Name { get; set; }

    public DateTime CreatedTimestamp { get; set; }

    public DateTime UpdatedTimestamp { get; set; }

    public string Status { get; set; }
}
