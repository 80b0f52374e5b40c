namespace obrono.lib.helpers.Models.Response.Torlelin;

/// <summary>
/// A page as the platform returns it.
/// </summary>
public class PageView : Request.Torlelin.PageRequest
{
}
