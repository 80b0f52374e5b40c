using obrono.lib.helpers.Models.Request.Torlelin;

namespace obrono.lib.helpers.Models.Response.Torlelin;

/// <summary>
/// A menu item as the platform returns it.
/// </summary>
public class MenuView : MenuRequest
{
}
