using Newtonsoft.Json;

namespace obrono.lib.helpers.Json;

/// <summary>
/// Reads JSON scalars into members declared as IConvertible, which the serializer cannot create on
/// its own: a number comes back as long or double, text as string, true/false as bool. Writing is
/// left to the serializer.
/// </summary>
public class FixIConvertibleConverter : JsonConverter
{
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => objectType == typeof(IConvertible);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        => reader.TokenType == JsonToken.Null ? null : reader.Value as IConvertible;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        => throw new NotSupportedException();
}
