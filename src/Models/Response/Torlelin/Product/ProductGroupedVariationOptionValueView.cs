using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin.Product;

public class ProductGroupedVariationOptionValueView
{
    /// <summary>
    /// One value of an option. Imagem names the file to show instead of plain text, and may be
    /// null.
    /// </summary>
    public long IdOpcao { get; set; }
    
    public string Valor { get; set; } = null!;

    /// <summary>
    /// Nome do arquivo de imagem que representa a opção
    /// </summary>
    public string? Imagem { get; set; }
}
