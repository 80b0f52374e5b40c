/*
 * Models a payment error reply: type, title, numeric status, detail and a list of violations, each
 * pairing a reason with the property it concerns.
 */
using System;
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.Efi;


public class Violacao
{
    public string Razao { get; set; }
    public string Propriedade { get; set; }
}

public class PaymentError
{
    public string Type { get; set; }
    public string Title { get; set; }
    public int Status { get; set; }
    public string Detail { get; set; }
    public List<Violacao> Violacoes { get; set; }
}
