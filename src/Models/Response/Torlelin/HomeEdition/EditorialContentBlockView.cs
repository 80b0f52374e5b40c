namespace obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;

/// <summary>
/// An editorial content block of a store's home (dbo.blococonteudoeditorial) and its ordered posts.
/// </summary>
public class EditorialContentBlockView
{
    public long IdBloco { get; set; }
    public long IdLoja { get; set; }
    public string Nome { get; set; }
    public string Cor { get; set; }
    public string Script { get; set; }
    public string Layout { get; set; }
    public bool MostrarNomeHome { get; set; }
    public List<ContentPostView> Post { get; set; }
}

/// <summary>
/// A post placed in a block or section, with its position.
/// </summary>
public class ContentPostView
{
    public long IdPost { get; set; }
    public int Ordem { get; set; }
}
