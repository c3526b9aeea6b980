namespace PellaDex.Setup.Telemetry;

/// <summary>Minimal telemetry client: track events, flush them, and report its status.</summary>
public interface ITelemetryClient
{
    /// <summary>Record one event with its properties.</summary>
    void Track(
        string eventName,
        IReadOnlyDictionary<string, object>? properties = null
    );

    /// <summary>Flush any buffered events, waiting at most <paramref name="timeout" />.</summary>
    Task FlushAsync(
        TimeSpan timeout
    );

    /// <summary>
    /// Status is read on demand rather than pushed, so callers poll it when needed.
    /// </summary>
    TelemetryStatus GetStatus();

    /// <summary>Attach the per-run context the events should carry.</summary>
    void SetRunContext(
        TelemetryRunContext context
    );
}
