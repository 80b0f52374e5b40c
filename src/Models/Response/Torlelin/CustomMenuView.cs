/*
 * Menu view with nested arrays of child views; FromJson parses a JSON array of them with the
 * shared converter settings.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class CustomMenuView : MenuView
{
    public CustomMenuView[][] Children { get; set; }
    public static CustomMenuView[] FromJson(string json) => JsonConvert.DeserializeObject<CustomMenuView[]>(json, Converter.Settings);
}
