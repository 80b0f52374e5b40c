/*
 * Describes one target a menu item can link to: a string id, a display name, an SEO URL, the store
 * and the kind of target.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class OptionsForMenuUrlView
{
    public string Id { get; set; }

    public string Nome { get; set; }

    public string UrlSeo { get; set; }

    public long IdLoja { get; set; }

    /// <summary>
    /// URL customizada, Editoria, Post
    /// </summary>
    public string Tipo { get; set; }
}
