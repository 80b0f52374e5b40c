/*
 * Describes one Pix entry from a webhook, with its identifiers, key, type, status, value, time,
 * payer info and extras. Valor is kept as a string, and Horario is nullable.
 */
using System;

namespace obrono.lib.helpers.Models.Response.ApiPix;

public class WebhookPix
{
    public string EndToEndId { get; set; }
    public string Txid { get; set; }
    public string Chave { get; set; }
    public string Tipo { get; set; }
    public string Status { get; set; }
    public string Valor { get; set; }
    public Nullable<DateTime> Horario { get; set; }
    public string InfoPagador { get; set; }
    public WebhookGnExtras GnExtras { get; set; }
}
