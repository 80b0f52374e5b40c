/*
 * Holds a location's numeric id, its location string and a tipoCob string.
 */
namespace obrono.lib.helpers.Models.Response.ApiPix;

public class Loc
{
    public int id { get; set; }

    public string location { get; set; }

    public string tipoCob { get; set; }
}
