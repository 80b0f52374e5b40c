using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace obrono.lib.helpers.Extensions;

public static class JsonExtensions
{
  /// <summary>
  /// Moves the specified JsonReader to the first content token, skipping comments.
  /// </summary>
  /// <param name="reader">The JsonReader object containing the JSON data.</param>
  /// <returns>The JsonReader object positioned on the content token.</returns>
  /// <exception cref="ArgumentNullException">Thrown when the reader parameter is null.</exception>
  public static JsonReader MoveToContentAndAssert(this JsonReader reader)
  {
    if (reader == null)
      throw new ArgumentNullException();

    // TokenType None means nothing has been read yet, so one read comes before the comment check.
    if (reader.TokenType == JsonToken.None)
      reader.ReadAndAssert();
    // Skips any number of comments. Reaching the end of the stream here throws.
    while (reader.TokenType == JsonToken.Comment)
      reader.ReadAndAssert();

    return reader;
  }

  /// <summary>
  /// Reads the next token from the JSON reader, failing at the end of the stream.
  /// </summary>
  /// <param name="reader">The JSON reader.</param>
  /// <returns>The JSON reader.</returns>
  public static JsonReader ReadAndAssert(this JsonReader reader)
  {
    if (reader == null)
      throw new ArgumentNullException();

    // Read returns false at end of input. Throwing here stops callers from acting on a stale
    // token.
    if (!reader.Read())
      throw new JsonReaderException("Unexpected end of JSON stream.");

    return reader;
  }
}
