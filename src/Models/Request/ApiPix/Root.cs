using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Request.ApiPix;

/// <summary>
/// An immediate PIX charge as it is posted to /v2/cob: expiry, receiving key, the lines shown to
/// the payer and the amount.
/// </summary>
public class Root
{
    public Calendario calendario { get; set; }

    public string chave { get; set; }

    public List<InfoAdicional> infoAdicionais { get; set; }

    public Valor valor { get; set; }
}

/// <summary>
/// Seconds from creation until the charge expires.
/// </summary>
public class Calendario
{
    public int expiracao { get; set; }
}

/// <summary>
/// The amount as text with two decimals and a dot, e.g. "12.30".
/// </summary>
public class Valor
{
    public string original { get; set; }
}

/// <summary>
/// One name/value line shown to the payer.
/// </summary>
public class InfoAdicional
{
    public string nome { get; set; }

    public string valor { get; set; }
}
