namespace PellaDex.Setup.Telemetry;

/// <summary>Whether telemetry is on, and how its posts went.</summary>
public sealed record TelemetryStatus(bool Enabled, int SentCount, int UnreachableCount, string? DisabledReason);

/// <summary>Facts about the current run that every event carries.</summary>
public sealed class TelemetryRunContext
{
    /// <summary>
    /// A client that has not had SetRunContext called yet sends these empty values.
    /// </summary>
    public string RunMode { get; init; } = "";
    public string SetupType { get; init; } = "";
    public bool IsSilent { get; init; }
    public bool HasExternalConfig { get; init; }
}
