using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

/// <summary>
/// conteúdo mais visitado nas últimas 24 horas
/// </summary>
public class ConfigCountViews
{
    /// <summary>
    /// limit defaults to 0 unless the caller sets it. The other two default to newest-first over
    /// the last 24 hours.
    /// </summary>
    public int limit { get; set; }

    public string orderDirection { get; set; } = "DESC";

    public int hoursAgo { get; set; } = 24; // Horario Menos X Horas
}
