using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace obrono.lib.helpers.Models.Log;

/// <summary>
/// One EcsJsonFormatter line read back for the log API batch. The ECS keys keep their names, and
/// every other property of the event is kept as it was written.
/// </summary>
public class CustomLog
{
    [JsonProperty("@timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("log.level")]
    public string LogLevel { get; set; }

    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
    public JObject? Error { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
}
