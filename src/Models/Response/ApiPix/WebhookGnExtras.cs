/*
 * Holds an IdEnvio string and an optional WebhookErro for a Pix notification.
 */
namespace obrono.lib.helpers.Models.Response.ApiPix;

public class WebhookGnExtras
{
    public string IdEnvio { get; set; }
    public WebhookErro Erro { get; set; }
}
