using obrono.lib.helpers.Models.Request.Torlelin;

namespace obrono.lib.helpers.Models.Response;

/// <summary>
/// A content block as the platform returns it.
/// </summary>
public class ContentView : ContentRequest
{
}
