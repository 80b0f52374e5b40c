namespace obrono.lib.helpers.Logging;

/// <summary>
/// The trace identifier of the current async flow, for code that runs outside an Activity. Null
/// until a caller sets it.
/// </summary>
public static class ExecutionContext
{
    private static readonly AsyncLocal<string?> _traceIdentifier = new();

    public static string? TraceIdentifier
    {
        get => _traceIdentifier.Value;
        set => _traceIdentifier.Value = value;
    }
}
