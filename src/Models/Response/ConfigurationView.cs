using obrono.lib.helpers.Models.Request.Torlelin;

namespace obrono.lib.helpers.Models.Response;

/// <summary>
/// A store's configuration as the platform returns it.
/// </summary>
public class ConfigurationView : ConfigurationRequest
{
}
