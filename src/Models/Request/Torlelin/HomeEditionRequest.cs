/*
 * Describes a home-page placement with a partial, location, name, order, optional expiry, active
 * flag, status and optional editorial, content or block ids.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class HomeEditionRequest
{
    /// <summary>
    /// [Key] sits on IdLoja, so key-aware tools take the store id as this record's identifier.
    /// </summary>
    [Key]
    public long IdLoja { get; set; }

    public string Partial { get; set; }

    public int IdLocal { get; set; }

    public string Nome { get; set; }

    public int Ordem { get; set; }

    public DateTime? DataExpiracao { get; set; }

    public bool Ativo { get; set; }

    public long? IdEditoria { get; set; }

    public long? IdConteudo { get; set; }

    public long? IdBloco { get; set; }

    public DateTime CreateTimestamp { get; set; }

    public DateTime UpdateTimestamp { get; set; }

    public string Status { get; set; }
}
