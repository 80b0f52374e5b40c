using obrono.lib.helpers.Models.Request.Torlelin;

namespace obrono.lib.helpers.Models.Response;

/// <summary>
/// A store as the platform returns it and as the session keeps it.
/// </summary>
public class StoreView : StoreRequest
{
}
