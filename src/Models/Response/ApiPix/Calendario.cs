/*
 * Extends Request.ApiPix.Calendario with a criacao DateTime that is present in responses.
 */
using System;

namespace obrono.lib.helpers.Models.Response.ApiPix;

public class Calendario: Request.ApiPix.Calendario
{
    public DateTime criacao { get; set; }
}
