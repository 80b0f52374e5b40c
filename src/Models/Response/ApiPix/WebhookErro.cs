/*
 * Holds an error's Codigo, Origem and Motivo as three plain strings.
 */
namespace obrono.lib.helpers.Models.Response.ApiPix;

public class WebhookErro
{
    public string Codigo { get; set; }
    public string Origem { get; set; }
    public string Motivo { get; set; }
}
