/*
 * Models a Pix charge reply: the payer's key and info, plus the Pix copy-and-paste code.
 */
namespace obrono.lib.helpers.Models.Response.Efi;


public class Pagador
{
    public string Chave { get; set; }
    public string InfoPagador { get; set; }
}

public class PixPayment
{
    public Pagador Pagador { get; set; }
    public string PixCopiaECola { get; set; }
}
