/*
 * Editorial view with nested arrays of child views; FromJson parses a JSON array of them with the
 * shared converter settings.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class CustomEditorialView : EditorialView
{
    public CustomEditorialView[][] Children { get; set; }
    public static CustomEditorialView[] FromJson(string json) => JsonConvert.DeserializeObject<CustomEditorialView[]>(json, Converter.Settings);
}
