using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;

public class OptionItemView
{
    public long IdOpcaoItem { get; set; }

    public long IdOpcao { get; set; }

    /// <summary>
    /// Capped at 30 characters. The null! default means it reads as null until set.
    /// </summary>
    [StringLength(30)]
    public string Valor { get; set; } = null!;

    /// <summary>
    /// Nome do arquivo de imagem que representa a opção
    /// </summary>
    public string? Imagem { get; set; }

}
