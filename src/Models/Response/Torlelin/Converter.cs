/*
 * Shared Json.NET settings for the FromJson helpers: $id, $ref and $type are not read as metadata,
 * and date-like strings are not parsed into dates while reading.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class Converter
{
    public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
    };
}
