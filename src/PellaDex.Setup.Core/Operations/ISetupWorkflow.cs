using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Telemetry;

namespace PellaDex.Setup.Operations;

/// <summary>The seam the UI depends on.</summary>
public interface ISetupWorkflow
{
    IReadOnlyList<CheckResult> CheckSystem();
    bool IsDockerInstalled();

    /// <summary>
    /// The result is nullable.
    /// </summary>
    Task<ExistingInstall?> DetectExistingAsync(
        CancellationToken ct = default
    );

    /// <summary>
    /// confirmReplace may be null. isResume marks a run continuing after a restart.
    /// </summary>
    Task<SetupResult> InstallAsync(
        SetupRequest request,
        IProgress<SetupProgress> progress,
        Func<string, Task<bool>>? confirmReplace,
        bool isResume,
        CancellationToken ct
    );

    Task<SshTestResult> TestSshAsync(
        string host,
        CancellationToken ct
    );

    Task StartPellaDexAsync(
        IProgress<SetupProgress> progress,
        CancellationToken ct
    );

    /// <summary>Stop PellaDex.</summary>
    Task StopPellaDexAsync(
        CancellationToken ct
    );

    /// <summary>
    /// Here confirmReplace is required, unlike in InstallAsync.
    /// </summary>
    Task<IReadOnlyList<CopiedRepo>> AddRepositoriesAsync(
        IReadOnlyList<string> paths,
        Func<string, Task<bool>> confirmReplace,
        IProgress<SetupProgress> progress,
        CancellationToken ct
    );

    Task<string?> TryGetLocalClonesHostPathAsync(
        CancellationToken ct
    );

    /// <summary>
    /// A null tool output is treated as empty.
    /// </summary>
    Task<string> CollectDiagnosticsAsync(
        string? recentToolOutput,
        CancellationToken ct
    );

    Task<string> GetStatusAsync(
        CancellationToken ct
    );

    /// <summary>What an uninstall would remove right now.</summary>
    Task<UninstallAvailability> GetUninstallAvailabilityAsync(
        CancellationToken ct = default
    );

    /// <summary>
    ///     Remove the parts of the installation the caller has selected, reporting progress through
    ///     <paramref name="progress" />.
    /// </summary>
    Task UninstallAsync(
        UninstallSelection selection,
        IProgress<UninstallProgress>? progress = null,
        CancellationToken ct = default
    );

    /// <summary>
    /// The implementation shown never returns null; it falls back to defaults.
    /// </summary>
    SetupConfig? LoadConfig();
    /// <summary>
    /// True only when a config file exists, which LoadConfig's defaults cannot show.
    /// </summary>
    bool HasSavedConfig { get; }
    string DetectTimezone();
    bool IsPortInUse(int port);

    /// <summary>Open PellaDex.</summary>
    void OpenPellaDex();
}

/// <summary>Tiny shell-launch seam: opens whatever the caller passes.</summary>
public interface IShell
{
    /// <summary>
    /// A null arguments value means none are passed.
    /// </summary>
    void Start(
        string fileName,
        string? arguments = null
    );
}
