/*
 * Holds a list of WebhookPix entries; Pix is null when the input omits it.
 */
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.ApiPix;

public class CallWebhook
{
    public List<WebhookPix> Pix { get; set; }
}
