/*
 * Splits the argument array into a case-insensitive key/value map once, in the constructor; the
 * indexer only looks keys up afterwards.
 */
namespace obrono.lib.helpers.General
{
    /// <summary>
    /// Reads "--key=value", "--key value" and "key=value" arguments. Keys ignore
    /// case; a key that is missing reads as null.
    /// </summary>
    public class CommandLineArgs
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        public CommandLineArgs(string[] args)
        {
            args ??= Array.Empty<string>();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i] ?? string.Empty;
                var dashed = arg.StartsWith("-");
                var text = arg.TrimStart('-');
                var equals = text.IndexOf('=');
                // Requiring equals > 0 keeps a text that starts with '=' from being split. A word
                // with no dash and no '=' is skipped, and a repeated key keeps its last value.
                if (equals > 0)
                {
                    // The split is at the first '=', so "--a=b=c" gives a = "b=c".
                    _values[text[..equals]] = text[(equals + 1)..];
                }
                else if (dashed && text.Length > 0 && i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    // This consumes the next argument as the value. A dashed key with nothing
                    // after it, or followed by another dashed word such as "-5", is not stored.
                    _values[text] = args[++i];
                }
            }
        }

        public string? this[string key] => _values.TryGetValue(key, out var value) ? value : null;
    }
}
