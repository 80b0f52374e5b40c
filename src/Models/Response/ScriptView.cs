using obrono.lib.helpers.Models.Request.Torlelin;

namespace obrono.lib.helpers.Models.Response;

/// <summary>
/// A store script as the platform returns it.
/// </summary>
public class ScriptView : ScriptRequest
{
}
