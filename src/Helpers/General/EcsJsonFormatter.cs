/*
 * Turns each Serilog event into one line of JSON with ECS-style fields: @timestamp, message,
 * log.level and, when an exception is attached, error.message. After those it writes every event
 * property under its own name. Format writes the fixed fields and then hands each property value
 * to WriteJsonPropertyValue, which recurses through structures, sequences and dictionaries. Plain
 * values go to WriteScalar. Any value type neither method recognises is serialized with Newtonsoft
 * and written raw.
 */
using System;
using System.IO;

using Newtonsoft.Json;

using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace obrono.lib.helpers.Helpers.General;

public class EcsJsonFormatter : ITextFormatter
{
    /// <summary>
    /// Renders the message with string values as they are ("l"), where RenderMessage() would quote
    /// them.
    /// </summary>
    private static readonly MessageTemplateTextFormatter MessageFormatter = new("{Message:l}");

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // Formatting.None keeps each event on one line. The writer leaves the output open, for the
        // sink's next event.
        using var writer = new JsonTextWriter(output) { Formatting = Formatting.None, CloseOutput = false };
        writer.WriteStartObject();

        // @timestamp
        writer.WritePropertyName("@timestamp");
        // The "o" format gives an ISO 8601 round-trip string in UTC, ending in "Z".
        writer.WriteValue(logEvent.Timestamp.UtcDateTime.ToString("o"));

        // message
        writer.WritePropertyName("message");
        using var message = new StringWriter();
        MessageFormatter.Format(logEvent, message);
        writer.WriteValue(message.ToString());

        // log.level
        writer.WritePropertyName("log.level");
        // The enum name lowercased, e.g. LogEventLevel.Warning becomes "warning".
        writer.WriteValue(logEvent.Level.ToString().ToLower());

        // error info (if present)
        if (logEvent.Exception != null)
        {
            // Only the exception's message is written; its type and stack trace are not.
            writer.WritePropertyName("error");
            writer.WriteStartObject();
            writer.WritePropertyName("message");
            writer.WriteValue(logEvent.Exception.Message);


            writer.WriteEndObject();
        }
        
        // Properties come after the fixed fields, in the order the event holds them.
        foreach (var kvp in logEvent.Properties)
        {
            writer.WritePropertyName(kvp.Key);
      
            WriteJsonPropertyValue(kvp.Value, writer);
        }

        writer.WriteEndObject();
        writer.Flush();
        // One event per line.
        output.WriteLine();
    }

    /// <summary>
    /// Maps Serilog's value tree onto JSON. Structures and dictionaries become objects, sequences
    /// become arrays, and each child goes back through this method, so nesting depth is unbounded.
    /// </summary>
    private void WriteJsonPropertyValue(LogEventPropertyValue value, JsonTextWriter output)
    {
        switch (value)
        {
            case ScalarValue scalar:
                WriteScalar(scalar.Value, output);
                break;
            case StructureValue structure:
                output.WriteStartObject();

                foreach (var prop in structure.Properties)
                {
                    output.WritePropertyName(prop.Name);
                    WriteJsonPropertyValue(prop.Value, output);
                }

                output.WriteEndObject();
                break;
            case SequenceValue sequence:
                output.WriteStartArray();

                foreach (var element in sequence.Elements)
                {
                    WriteJsonPropertyValue(element, output);
                }

                output.WriteEndArray();
                break;
            case DictionaryValue dictionary:
                output.WriteStartObject();

                foreach (var kvp in dictionary.Elements)
                {
                    // Dictionary keys become property names through ToString of the key's scalar
                    // value, e.g. the integer key 5 becomes "5".
                    output.WritePropertyName(kvp.Key.Value?.ToString());
                    WriteJsonPropertyValue(kvp.Value, output);
                }

                output.WriteEndObject();
                break;
            default:
                // Value kinds outside the four above fall back to Newtonsoft serialization of the
                // Serilog value object itself.
                var jsonString = JsonConvert.SerializeObject(value);
                output.WriteRawValue(jsonString);
                break;
        }
    }

    /// <summary>
    /// Numbers, booleans and strings keep their native JSON types. Any other scalar, such as a Guid
    /// or an enum, goes through Newtonsoft and is written raw.
    /// </summary>
    private void WriteScalar(object? value, JsonTextWriter output)
    {
        switch (value)
        {
            case null:
                output.WriteNull();
                break;
            case string s:
                output.WriteValue(s);
                break;
            case bool b:
                output.WriteValue(b);
                break;
            case int i:
                output.WriteValue(i);
                break;
            case long l:
                output.WriteValue(l);
                break;
            case double d:
                output.WriteValue(d);
                break;
            case float f:
                output.WriteValue(f);
                break;
            case decimal dec:
                output.WriteValue(dec);
                break;
            case DateTime dt:
                // ToUniversalTime treats an Unspecified kind as local time before converting it.
                output.WriteValue(dt.ToUniversalTime().ToString("o"));
                break;
            default:
                output.WriteRawValue(JsonConvert.SerializeObject(value));
                break;
        }
    }
}
