/*
 * Decorates another ISetupWorkflow so that operations emit telemetry events, while queries pass
 * straight through. Each wrapped operation records a start time from IClock, runs the inner call,
 * tracks an outcome event with the elapsed milliseconds, and rethrows any caught exception
 * unchanged. An install first sets the run context and sends a start event with pre-flight facts.
 * It then gives the inner workflow a TelemetryPhaseWatch in place of the caller's progress, and
 * that watch's last step and phase timings go into the outcome event. An uninstall reads the
 * installed age and the uninstall availability before the teardown removes them.
 */
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.Telemetry;

public sealed class TelemetrySetupWorkflow : ISetupWorkflow
{
    private readonly ISetupWorkflow _inner;
    private readonly ITelemetryClient _telemetry;
    private readonly ISystemInfo _sys;
    private readonly IClock _clock;
    private readonly ConfigStore _config; // its file's creation time gives the installed-age bucket

    public TelemetrySetupWorkflow(ISetupWorkflow inner, ITelemetryClient telemetry, ISystemInfo sys, IClock clock, ConfigStore config)
    {
        _inner = inner;
        _telemetry = telemetry;
        _sys = sys;
        _clock = clock;
        _config = config;
    }

    /// <summary>
    /// Read-only queries are forwarded with no event.
    /// </summary>
    public IReadOnlyList<CheckResult> CheckSystem() => _inner.CheckSystem();
    public bool IsDockerInstalled() => _inner.IsDockerInstalled();

    public Task<ExistingInstall> DetectExistingAsync(CancellationToken ct) => _inner.DetectExistingAsync(ct);
    public Task<SshTestResult> TestSshAsync(string host, CancellationToken ct) => _inner.TestSshAsync(host, ct);
    public Task<string?> TryGetLocalClonesHostPathAsync(CancellationToken ct) => _inner.TryGetLocalClonesHostPathAsync(ct);
    public Task<string> GetStatusAsync(CancellationToken ct) => _inner.GetStatusAsync(ct);
    public Task<UninstallAvailability> GetUninstallAvailabilityAsync(CancellationToken ct) => _inner.GetUninstallAvailabilityAsync(ct);
    public SetupConfig LoadConfig() => _inner.LoadConfig();
    public bool HasSavedConfig => _inner.HasSavedConfig;
    public string DetectTimezone() => _inner.DetectTimezone();
    public bool IsPortInUse(int port) => _inner.IsPortInUse(port);

    /// <summary>
    /// Start and stop return a dummy 0 so they fit the generic TrackDashboardAsync.
    /// </summary>
    public Task StartPellaDexAsync(IProgress<SetupProgress>? progress, CancellationToken ct) =>
        TrackDashboardAsync("start", async () =>
        {
            await _inner.StartPellaDexAsync(progress, ct).ConfigureAwait(false);
            return 0;
        });

    public Task StopPellaDexAsync(CancellationToken ct) =>
        TrackDashboardAsync("stop", async () =>
        {
            await _inner.StopPellaDexAsync(ct).ConfigureAwait(false);
            return 0;
        });

    public Task<string> CollectDiagnosticsAsync(string? recentToolOutput, CancellationToken ct) =>
        TrackDashboardAsync<string>("collect-diagnostics", () => _inner.CollectDiagnosticsAsync(recentToolOutput, ct));

    /// <summary>
    /// The work completes synchronously, and GetResult rethrows any exception from OpenPellaDex
    /// after the failed dashboard event is tracked.
    /// </summary>
    public void OpenPellaDex() =>
        TrackDashboardAsync("open-browser", () =>
        {
            _inner.OpenPellaDex();
            return Task.FromResult(0);
        }).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<CopiedRepo>> AddRepositoriesAsync(
        IReadOnlyList<string> paths, Func<string, Task<bool>>? confirmReplace,
        IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        var started = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        try
        {
            var results = await _inner.AddRepositoriesAsync(paths, confirmReplace, progress, ct).ConfigureAwait(false);
            // The outcome counts only results whose Ok is true. For example, 3 requested paths
            // with 2 copied give requested 3, copied 2 and succeeded true, even though one copy
            // did not succeed.
            _telemetry.Track("installer/repositories-added", new Dictionary<string, object>
            {
                // counts + outcome only: the chosen source paths stay local (repo paths are PII)
                ["requested-count"] = (long)paths.Count,
                ["copied-count"] = (long)results.Count(r => r.Ok),
                ["succeeded"] = true,
                ["duration-ms"] = ElapsedMs(started),
            });
            return results;
        }
        catch
        {
            // Any exception, cancellation included, records copied-count 0 and succeeded false,
            // then rethrows the original exception.
            _telemetry.Track("installer/repositories-added", new Dictionary<string, object>
            {
                ["requested-count"] = (long)paths.Count,
                ["copied-count"] = 0L,
                ["succeeded"] = false,
                ["duration-ms"] = ElapsedMs(started),
            });
            throw;
        }
    }

    public async Task UninstallAsync(UninstallSelection selection, IProgress<UninstallProgress>? progress, CancellationToken ct)
    {
        var ageBucket = InstalledAgeBucket(); // measure before the data dir is removed
        // Availability is read before the teardown changes it.
        var before = await _inner.GetUninstallAvailabilityAsync(ct).ConfigureAwait(false);
        var started = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        // The props are built from the pre-teardown facts, and only duration-ms is added after the
        // inner call.
        var baseProps = UninstallProps(selection, before, ageBucket);
        try
        {
            await _inner.UninstallAsync(selection, progress, ct).ConfigureAwait(false);
            baseProps["duration-ms"] = ElapsedMs(started);
            _telemetry.Track("installer/uninstalled", baseProps);
        }
        catch (Exception ex)
        {
            baseProps["duration-ms"] = ElapsedMs(started);
            // The classifier gets no step and the General kind, so only the exception message can
            // refine the failure category.
            var failure = TelemetryFailureClassifier.Classify(null, SetupErrorKind.General, ex.Message);
            baseProps["failure-category"] = failure.FailureCategory;
            _telemetry.Track("installer/uninstall-failed", baseProps);
            throw;
        }
    }

    // Dashboard actions (start/stop/open/diagnostics): action, outcome and duration only.
    private async Task<T> TrackDashboardAsync<T>(string action, Func<Task<T>> work)
    {
        // work() is invoked inside the try, so an exception thrown synchronously by the delegate
        // is also tracked as a failure.
        var started = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        try
        {
            var result = await work().ConfigureAwait(false);
            TrackDashboard(action, succeeded: true, ElapsedMs(started));
            return result;
        }
        catch
        {
            TrackDashboard(action, succeeded: false, ElapsedMs(started));
            throw;
        }
    }

    private void TrackDashboard(string action, bool succeeded, long durationMs) =>
        _telemetry.Track("installer/dashboard-action", new Dictionary<string, object>
        {
            ["action"] = action,
            ["succeeded"] = succeeded,
            ["duration-ms"] = durationMs,
        });

    // The uninstall selection plus the availability facts: one event per uninstall.
    private static Dictionary<string, object> UninstallProps(
        UninstallSelection selection, UninstallAvailability availability, string ageBucket) =>
        new Dictionary<string, object>
        {
            ["remove-pelladex"] = selection.RemovePellaDex,
            ["remove-data"] = selection.RemoveData,
            ["remove-docker-desktop"] = selection.RemoveDockerDesktop,
            ["can-remove-docker-desktop"] = availability.CanRemoveDockerDesktop,
            ["other-container-count"] = (long)availability.OtherContainerCount,
            ["docker-running"] = availability.CanRemoveContainers,
            ["installed-age-bucket"] = ageBucket,
        };

    // Config-file creation time is the install-date signal.
    private string InstalledAgeBucket()
    {
        var path = _config.FilePath;
        // With no config file the bucket is "unknown". Otherwise the age is now minus the file's
        // UTC creation time, bucketed by TelemetryFacts.AgeBucket.
        if (!File.Exists(path)) return "unknown";
        return TelemetryFacts.AgeBucket(_clock.UtcNow - File.GetCreationTimeUtc(path));
    }

    /// <summary>
    /// The cast truncates toward zero, so 1234.9 ms is reported as 1234.
    /// </summary>
    private long ElapsedMs(DateTime started) =>
        (long)(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc) - started).TotalMilliseconds;

    // Adds the captured phase timings as flat entries on the same event.
    private static void AddPhaseTimings(Dictionary<string, object> props, IReadOnlyDictionary<string, long> ms)
    {
        // A key that is already in props is overwritten by the timing value.
        foreach (var kv in ms) props[kv.Key] = kv.Value;
    }

    public async Task<SetupResult> InstallAsync(
        SetupRequest request, IProgress<SetupProgress>? progress,
        Func<string, Task<bool>>? confirmReplace, bool isResume, CancellationToken ct)
    {
        // Run context first, so even a failed install's event carries mode, setup type, external
        // config and silent-ness.
        _telemetry.SetRunContext(new TelemetryRunContext
        {
            RunMode = RunMode(request, isResume),
            SetupType = request.SetupType,
            HasExternalConfig = request.HasExternalConfig,
            IsSilent = request.IsSilent,
        });
        // Docker presence is read before the install so OutcomeProps can tell whether this run
        // installed it.
        var dockerPreinstalled = _inner.IsDockerInstalled();
        var checks = _inner.CheckSystem();
        var baseProps = InstallProps(request, dockerPreinstalled, checks);
        // OutcomeProps copies BaseProps rather than changing it, so the dictionary sent with this
        // start event is not modified later.
        _telemetry.Track("installer/install-started", baseProps);

        var session = new InstallTelemetrySession
        {
            BaseProps = baseProps,
            Timing = new TelemetryPhaseWatch(_clock, progress),
            Started = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc),
            DockerPreinstalled = dockerPreinstalled,
        };

        try
        {
            // The watch was built with the caller's progress and receives the inner workflow's
            // step reports. Its LastStep and Milliseconds feed every outcome event.
            var result = await _inner.InstallAsync(request, session.Timing, confirmReplace, isResume, ct).ConfigureAwait(false);
            // Stopping before the outcome props are built freezes the phase timings that are added
            // to the event.
            session.Timing.Stop();
            _telemetry.Track("installer/install-succeeded", OutcomeProps(session));
            return result;
        }
        catch (SetupException ex) when (ex.Kind == SetupErrorKind.RestartRequired)
        {
            session.Timing.Stop();
            TrackRestart(session, ex);
            throw;
        }
        catch (SetupException ex)
        {
            session.Timing.Stop();
            TrackInstallFailed(session, ex);
            throw;
        }
        catch (OperationCanceledException)
        {
            session.Timing.Stop();
            TrackInstallFailed(session, ex: null, kindOverride: SetupErrorKind.Cancelled);
            throw;
        }
    }

    // A required restart is its own outcome event, carrying the step and phase that were active.
    private void TrackRestart(InstallTelemetrySession session, SetupException ex)
    {
        var props = OutcomeProps(session);
        // Only the failed phase is taken from the classification. A restart event carries no error
        // kind or failure category.
        var failure = TelemetryFailureClassifier.Classify(session.Timing.LastStep, ex.Kind, ex.Message);
        props["failed-step"] = FailedStep(session.Timing.LastStep, ex.Kind);
        props["failed-phase"] = failure.FailedPhase;
        _telemetry.Track("installer/install-restart-required", props);
    }

    private void TrackInstallFailed(
        InstallTelemetrySession session, SetupException? ex, SetupErrorKind? kindOverride = null)
    {
        var props = OutcomeProps(session);
        // The override wins over the exception's kind. With neither, error-kind falls back to
        // General below, and failed-step ignores the kind.
        var kind = kindOverride ?? ex?.Kind;
        var failure = TelemetryFailureClassifier.Classify(session.Timing.LastStep, kind, ex?.Message);
        props["failed-step"] = FailedStep(session.Timing.LastStep, kind);
        props["failed-phase"] = failure.FailedPhase;
        props["error-kind"] = kind?.ToString() ?? SetupErrorKind.General.ToString();
        props["failure-category"] = failure.FailureCategory;
        _telemetry.Track("installer/install-failed", props);
    }

    // The pre-flight props plus the two end-state facts that need a post-run read - the
    // installer can flip Docker from preinstalled to installed within the same run - and
    // the run's wall-clock plus its captured phase timings.
    private Dictionary<string, object> OutcomeProps(InstallTelemetrySession session)
    {
        // docker-installed-by-setup is true only when Docker was absent before the run and present
        // now. A preinstalled Docker always gives false.
        var props = new Dictionary<string, object>(session.BaseProps)
        {
            ["docker-installed-by-setup"] = !session.DockerPreinstalled && _inner.IsDockerInstalled(),
            ["duration-ms"] = ElapsedMs(session.Started),
        };
        AddPhaseTimings(props, session.Timing.Milliseconds);
        return props;
    }

    // The install-time facts: which kind of install it is, the chosen settings,
    // the prerequisite verdict and the environment class.
    private Dictionary<string, object> InstallProps(
        SetupRequest request, bool dockerPreinstalled, IReadOnlyList<CheckResult> checks)
    {
        var cfg = request.Config;
        return new Dictionary<string, object>
        {
            ["install-kind"] = InstallKindKey(request.Kind),
            ["image-tag"] = cfg.ImageTag,
            ["db-engine"] = cfg.DbEngine == "h2" ? "embedded-h2" : "external",
            ["setup-ssh-key"] = cfg.SetupSshKey,
            ["repos-to-copy-count"] = (long)(cfg.LocalReposToCopy?.Count ?? 0),
            ["docker-preinstalled"] = dockerPreinstalled,
            ["vpn-active"] = _sys.ActiveVpnAdapters().Count > 0,
            ["ram-gb-bucket"] = TelemetryFacts.RamBucket(_sys.TotalRamGb),
            ["free-disk-gb-bucket"] = TelemetryFacts.DiskBucket(_sys.FreeDiskGb()),
            ["virtualization-enabled"] = TelemetryFacts.Virtualization(_sys.VirtualizationEnabled),
            ["prereq-warnings"] = TelemetryFacts.JoinIds(checks, CheckSeverity.Warning),
            ["prereq-blockers"] = TelemetryFacts.JoinIds(checks, CheckSeverity.Blocker),
        };
    }

    // The phase that was active at failure: the last notified step, or ConfigValidation for
    // an InvalidSettings failure before any step notice, else CheckComputer.
    private static string FailedStep(SetupStep? lastStep, SetupErrorKind? kind) =>
        lastStep?.ToString() ?? (kind == SetupErrorKind.InvalidSettings ? "ConfigValidation" : "CheckComputer");

    /// <summary>
    /// Any kind not listed, including the fresh-install value, maps to "fresh".
    /// </summary>
    private static string InstallKindKey(InstallKind kind) => kind switch
    {
        InstallKind.KeepData => "keep-data",
        InstallKind.Clean => "clean",
        InstallKind.Reconfigure => "reconfigure",
        _ => "fresh",
    };

    // Resume first, then silent, then the clean/reconfigure split, then the wizard default.
    private static string RunMode(SetupRequest request, bool isResume)
    {
        // The order decides ties. A resumed silent clean run reports "resume", and a silent clean
        // run reports "silent".
        if (isResume) return "resume";
        if (request.IsSilent) return "silent";
        return request.Kind switch
        {
            InstallKind.Clean => "clean-reinstall",
            InstallKind.Reconfigure => "reconfigure",
            _ => "wizard",
        };
    }

    // One install attempt's telemetry state, bundled so the telemetry decorator's install
    // pair (start/outcome) stays readable.
    private sealed class InstallTelemetrySession
    {
        /// <summary>
        /// All four values are required and init-only, so a session cannot be created with one
        /// missing or changed afterwards.
        /// </summary>
        public required Dictionary<string, object> BaseProps { get; init; }
        public required TelemetryPhaseWatch Timing { get; init; }
        public required DateTime Started { get; init; }
        public required bool DockerPreinstalled { get; init; }
    }
}
