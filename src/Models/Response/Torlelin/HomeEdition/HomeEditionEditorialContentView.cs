/*
 * Describes one editorial on a store's home page: ids, color, layout, home and internal scripts,
 * whether its name is shown, the posts it lists, the editorial itself, and creation and update
 * times.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;

namespace obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;

public class HomeEditionEditorialContentView
{
    public long IdEditoria { get; set; }
    public long IdLoja { get; set; }
    public string Cor { get; set; }
    public string LayoutHome { get; set; }
    public string ScriptHome { get; set; }
    public string ScriptInterno { get; set; }
    public bool MostrarNomeHome { get; set; }
    public IEnumerable<ContentPostView> Post { get; set; }
    public EditorialView Editoria { get; set; }
    public DateTime CreateTimestamp { get; set; }
    public DateTime UpdateTimestamp { get; set; }
}
