/*
 * Models a Pix transaction reply: send id, end-to-end id, decimal amount, status, and a nested
 * object holding the request timestamp.
 */
using System;

namespace obrono.lib.helpers.Models.Response.Efi;


public class Horario
{
    public DateTime Solicitacao { get; set; }
}

public class PixTransaction
{
    public string IdEnvio { get; set; }
    public string E2eId { get; set; }
    public decimal Valor { get; set; }
    public Horario Horario { get; set; }
    public string Status { get; set; }
}
