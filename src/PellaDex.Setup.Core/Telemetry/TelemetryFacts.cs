using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Telemetry;

/// <summary>Coarse buckets for the computer facts an event carries, so no exact value leaves the computer.</summary>
public static class TelemetryFacts
{
    /// <summary>
    /// Each lower bound belongs to the higher bucket: exactly 1 day gives "1-7d". Negative ages
    /// give "&lt;1d".
    /// </summary>
    public static string AgeBucket(TimeSpan age) => age.TotalDays switch
    {
        < 1 => "<1d",
        < 7 => "1-7d",
        < 30 => "7-30d",
        < 90 => "30-90d",
        _ => ">90d",
    };

    /// <summary>
    /// Exactly 16 GB gives "16-32".
    /// </summary>
    public static string RamBucket(double gb) => gb switch
    {
        < 8 => "<8",
        < 16 => "8-16",
        < 32 => "16-32",
        _ => "32+",
    };

    /// <summary>
    /// Exactly 50 GB gives "50-100".
    /// </summary>
    public static string DiskBucket(double gb) => gb switch
    {
        < 15 => "<15",
        < 50 => "15-50",
        < 100 => "50-100",
        _ => "100+",
    };

    public static string Virtualization(bool? enabled) => enabled switch
    {
        true => "enabled",
        false => "disabled",
        null => "unknown",
    };

    /// <summary>The ids of the checks with this severity, comma-joined; "" when there are none.</summary>
    public static string JoinIds(IEnumerable<CheckResult> checks, CheckSeverity severity) =>
        string.Join(",", checks.Where(c => c.Severity == severity).Select(c => c.Id));
}

/// <summary>Where a setup run failed and what kind of failure it was.</summary>
public sealed record TelemetryFailure(string FailedPhase, string FailureCategory);

/// <summary>Sorts a failure into a short phase name and a category, without sending the message itself.</summary>
public static class TelemetryFailureClassifier
{
    // The same markers KnownIssueHints explains to the user, in its order.
    private static readonly (string Marker, string Category)[] MessageCategories =
    {
        ("toomanyrequests", "docker-hub-rate-limit"),
        ("x509: certificate signed by unknown authority", "certificate"),
        ("no space left on device", "disk-full"),
        ("terminal prompts disabled", "git-credentials"),
        ("Host key verification failed", "host-key"),
        ("Permission denied (publickey)", "ssh-key-rejected"),
    };

    /// <summary>
    /// With no step, the failure is put in the "config" phase. A null message is treated as empty,
    /// which yields "other" unless the kind decides.
    /// </summary>
    public static TelemetryFailure Classify(SetupStep? step, SetupErrorKind? kind, string? message) =>
        new(step is { } s ? PhaseName(s) : "config", Category(kind, message ?? ""));

    /// <summary>The short kebab-case name of a step, also used for its timing key.</summary>
    internal static string PhaseName(SetupStep step) => step switch
    {
        SetupStep.CheckComputer => "check-computer",
        SetupStep.Docker => "docker",
        SetupStep.DownloadPellaDex => "download",
        SetupStep.StartPellaDex => "start",
        SetupStep.CopyRepositories => "copy-repositories",
        SetupStep.SshKey => "ssh-key",
        _ => step.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// A known kind decides before the message is looked at. Markers are checked only for other or
    /// null kinds.
    /// </summary>
    private static string Category(SetupErrorKind? kind, string message) => kind switch
    {
        SetupErrorKind.Cancelled => "cancelled",
        SetupErrorKind.RestartRequired => "restart-required",
        SetupErrorKind.DockerPermission => "docker-permission",
        SetupErrorKind.Unsupported => "unsupported",
        SetupErrorKind.InvalidSettings => "config-validation-failed",
        _ => MessageCategories.Where(m => message.Contains(m.Marker, StringComparison.Ordinal))
            .Select(m => m.Category).FirstOrDefault("other"),
    };
}

/// <summary>
/// Passes progress on unchanged and times each step with the clock: from its first report to the
/// first report of the next step, or to <see cref="Stop"/>.
/// </summary>
public sealed class TelemetryPhaseWatch : IProgress<SetupProgress>
{
    private readonly IClock _clock;
    private readonly IProgress<SetupProgress>? _inner;
    private readonly Dictionary<string, long> _ms = new();
    private SetupStep? _running;
    private DateTime _runningSince;

    public TelemetryPhaseWatch(IClock clock, IProgress<SetupProgress>? inner)
    {
        _clock = clock;
        _inner = inner;
    }

    /// <summary>The step of the latest report; null before any.</summary>
    public SetupStep? LastStep { get; private set; }

    /// <summary>Milliseconds per step, keyed like "check-computer-ms".</summary>
    public IReadOnlyDictionary<string, long> Milliseconds
    {
        // A copy is returned so callers get a snapshot that later reports cannot change.
        get { lock (_ms) return new Dictionary<string, long>(_ms); }
    }

    public void Report(SetupProgress value)
    {
        lock (_ms)
        {
            LastStep = value.Step;
            // Only a change of step restarts the clock. Repeated reports of the same step keep its
            // original start.
            if (_running != value.Step)
            {
                var now = _clock.UtcNow;
                EndRunning(now);
                _running = value.Step;
                _runningSince = now;
            }
        }

        // Forwarded outside the lock, so a slow inner handler does not hold up Stop or
        // Milliseconds.
        _inner?.Report(value);
    }

    /// <summary>Ends the timing of the step that is running.</summary>
    public void Stop()
    {
        lock (_ms) EndRunning(_clock.UtcNow);
    }

    // A step that comes back later adds to its earlier time.
    private void EndRunning(DateTime now)
    {
        if (_running is not { } step) return;
        var key = TelemetryFailureClassifier.PhaseName(step) + "-ms";
        // Example: docker runs 2000 ms, another step follows, then docker returns for 500 ms,
        // giving docker-ms = 2500. Fractions of a millisecond are dropped.
        _ms[key] = _ms.GetValueOrDefault(key) + (long)(now - _runningSince).TotalMilliseconds;
        // Cleared so a second Stop adds nothing. A report after Stop starts a new timing.
        _running = null;
    }
}
