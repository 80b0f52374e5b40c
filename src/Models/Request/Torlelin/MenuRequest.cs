/*
 * Describes a store menu entry: an optional parent, title, URL, new-tab flag, optional start and
 * expiry dates, image, order and active flag. Imagem allows at most 20 characters under
 * validation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class MenuRequest
{
    [Key]
    public long IdMenu { get; set; }

    public long IdLoja { get; set; }

    public long? IdMenuPai { get; set; }

    [StringLength(200)]
    public string Titulo { get; set; }

    [StringLength(1200)]
    public string Url { get; set; }

    public bool TargetBlank { get; set; }

    public DateTime? DataVeiculacao { get; set; }

    public DateTime? DataExpiracao { get; set; }

    [StringLength(20)]
    public string Imagem { get; set; }

    public int Ordem { get; set; }

    public bool MenuAtivo { get; set; }
}
