/*
 * Home edition request plus editorial, content and content block views, each marked nullable.
 */
namespace obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;

public class EdicaoHomeView : Request.Torlelin.HomeEditionRequest
{
    public EditorialView? Editoria { get; set; }
    public ContentView? Conteudo { get; set; }
    public EditorialContentBlockView? BlocoConteudoEditorial { get; set; }
}
