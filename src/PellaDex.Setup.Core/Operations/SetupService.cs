/*
 * Coordinates setup over the Docker, container, repository, SSH, diagnostics and settings helpers
 * it is given. InstallAsync validates the settings, checks the computer, and makes sure Docker
 * Desktop is installed and its local Linux engine runs. It then optionally wipes the old install,
 * replaces and health-checks the container, saves the settings, copies repositories and prepares
 * the SSH key. A progress wrapper remembers the last reported step, so a failure is marked on it
 * before being rethrown. Most public methods call _docker.Locate() before using the Docker client.
 */
using PellaDex.Setup.Diagnostics;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>The setup engine behind <see cref="ISetupWorkflow"/>: install, start, stop, repositories, SSH and uninstall.</summary>
public sealed class SetupService : ISetupWorkflow
{
    /// <summary>How long the Docker engine may take to answer after Docker Desktop is started.</summary>
    private static readonly TimeSpan EngineStartLimit = TimeSpan.FromMinutes(5);

    private readonly ISystemInfo _sys;
    private readonly DockerClient _docker;
    private readonly PrerequisiteChecker _checker;
    private readonly DockerTargetGuard _guard;
    private readonly DockerEngineStarter _engine;
    private readonly ContainerManager _containers;
    private readonly RepositoryService _repos;
    private readonly SshService _ssh;
    private readonly DiagnosticsService _diag;
    private readonly ConfigStore _config;
    private readonly IElevatedInstaller _elevated;
    private readonly IResumeRegistration _resume;
    private readonly IShell _shell;
    private readonly ILog _log;
    private readonly string _selfExePath;

    /// <summary>
    /// All collaborators are passed in; selfExePath is the program registered to resume setup after
    /// a restart.
    /// </summary>
    public SetupService(ISystemInfo sys, DockerClient docker, PrerequisiteChecker checker, DockerTargetGuard guard,
        DockerEngineStarter engine, ContainerManager containers, RepositoryService repos, SshService ssh,
        DiagnosticsService diag, ConfigStore config, IElevatedInstaller elevated, IResumeRegistration resume,
        IShell shell, ILog log, string selfExePath)
    {
        _sys = sys;
        _docker = docker;
        _checker = checker;
        _guard = guard;
        _engine = engine;
        _containers = containers;
        _repos = repos;
        _ssh = ssh;
        _diag = diag;
        _config = config;
        _elevated = elevated;
        _resume = resume;
        _shell = shell;
        _log = log;
        _selfExePath = selfExePath;
    }

    public IReadOnlyList<CheckResult> CheckSystem() => _checker.Run();
    public bool IsDockerInstalled() => _docker.Locate() is not null;
    public SetupConfig LoadConfig() => _config.LoadOrDefault();
    public bool HasSavedConfig => File.Exists(_config.FilePath);
    public string DetectTimezone() => TimezoneHelper.DetectIana();
    public bool IsPortInUse(int port) => _sys.IsPortInUse(port);
    /// <summary>
    /// Reads the saved settings each time, so the URL opened is the last saved one, or the default
    /// when none is saved.
    /// </summary>
    public void OpenPellaDex() => _shell.Start(_config.LoadOrDefault().OpenUrl);

    public async Task<ExistingInstall?> DetectExistingAsync(CancellationToken ct = default)
    {
        _docker.Locate();
        return await _containers.DetectAsync(ct).ConfigureAwait(false);
    }

    public async Task<SetupResult> InstallAsync(SetupRequest request, IProgress<SetupProgress> progress,
        Func<string, Task<bool>>? confirmReplace, bool isResume, CancellationToken ct)
    {
        var config = request.Config;
        // Invalid settings throw before any step runs, so nothing is reported as started and
        // nothing is changed.
        ConfigValidator.ThrowIfInvalid(config);

        // The last step that reported is the one a failure belongs to (ContainerManager reports two steps itself).
        SetupStep? current = null;
        // Each report also records its step in current before being forwarded; progress may be
        // null, and then only the step is recorded.
        var tracked = new InlineProgress<SetupProgress>(p =>
        {
            current = p.Step;
            progress?.Report(p);
        });
        try
        {
            CheckComputer(tracked);
            await EnsureDockerAsync(request, tracked, ct).ConfigureAwait(false);

            // The removal is reported under the DownloadPellaDex step, so a failure here is shown
            // against that step.
            if (request.Kind == InstallKind.Clean)
            {
                Report(tracked, SetupStep.DownloadPellaDex, StepState.Running, "Removing the existing PellaDex installation");
                await _containers.RemoveEverythingAsync(ct).ConfigureAwait(false);
            }
            await _containers.ReplaceAsync(config, tracked, ct).ConfigureAwait(false);
            await _containers.WaitHealthyAsync(config, tracked, ContainerManager.DefaultHealthTimeout, ct).ConfigureAwait(false);
            // Settings are saved here only after the container reports healthy; the one earlier
            // save happens when a restart is needed for Docker Desktop.
            _config.Save(config);

            IReadOnlyList<CopiedRepo> copied = [];
            // Repositories are copied once, at creation; a reconfigure leaves PellaDex's clones alone.
            if (request.Kind == InstallKind.Reconfigure)
                Report(tracked, SetupStep.CopyRepositories, StepState.Skipped, "Repositories are not copied again when reconfiguring.");
            else if (config.LocalReposToCopy.Count > 0)
                copied = await _repos.CopyAsync(config.LocalReposToCopy, confirmReplace, tracked, ct).ConfigureAwait(false);
            else
                Report(tracked, SetupStep.CopyRepositories, StepState.Skipped, "No repositories were chosen.");
            // Per-repository warnings are both logged and returned; only repositories with Ok set
            // count as copied.
            var warnings = copied.Where(r => r.Warning is not null).Select(r => r.Warning!).ToList();
            foreach (var w in warnings) _log.Warn(w);

            string? publicKey = null;
            if (config.SetupSshKey)
            {
                Report(tracked, SetupStep.SshKey, StepState.Running, $"Setting up PellaDex's SSH key for {config.SshHost}");
                publicKey = await _ssh.EnsureKeyAsync(config.SshHost, ct).ConfigureAwait(false);
                Report(tracked, SetupStep.SshKey, StepState.Done, "The SSH key is ready.");
            }
            else
            {
                Report(tracked, SetupStep.SshKey, StepState.Skipped, "No SSH key was requested.");
            }

            // A successful run removes any pending resume entry, so setup does not start again at
            // the next sign-in.
            _resume.Clear();
            // The host path of the clones volume is looked up only when at least one repository
            // was copied.
            var copiedNames = copied.Where(r => r.Ok).Select(r => r.Name).ToList();
            return new SetupResult
            {
                OpenUrl = config.OpenUrl,
                SshPublicKey = publicKey,
                CopiedRepositories = copiedNames,
                LocalClonesHostPath = copiedNames.Count > 0 ? await TryGetLocalClonesHostPathAsync(ct).ConfigureAwait(false) : null,
                Warnings = warnings,
            };
        }
        catch (Exception ex)
        {
            // Only a failure after at least one report is logged and marked Failed on that step;
            // the exception is always rethrown unchanged.
            if (current is { } step)
            {
                _log.Error($"{SetupProgress.Title(step)} failed: {ex.Message}");
                progress?.Report(new SetupProgress(step, StepState.Failed, ex.Message));
            }
            throw;
        }
    }

    private void CheckComputer(IProgress<SetupProgress> progress)
    {
        Report(progress, SetupStep.CheckComputer, StepState.Running, "Checking your computer");
        // Any blocker stops setup with an Unsupported failure listing every blocker on its own
        // line; warnings only mark the step Warning, joined with spaces.
        var checks = _checker.Run();
        var blockers = checks.Where(c => c.Severity == CheckSeverity.Blocker).Select(c => c.Message).ToList();
        if (blockers.Count > 0)
            throw new SetupException(SetupErrorKind.Unsupported, string.Join(Environment.NewLine, blockers), null);
        var warnings = checks.Where(c => c.Severity == CheckSeverity.Warning).Select(c => c.Message).ToList();
        Report(progress, SetupStep.CheckComputer, warnings.Count > 0 ? StepState.Warning : StepState.Done,
            warnings.Count > 0 ? string.Join(" ", warnings) : "Your computer meets the requirements.");
    }

    private async Task EnsureDockerAsync(SetupRequest request, IProgress<SetupProgress> progress, CancellationToken ct)
    {
        Report(progress, SetupStep.Docker, StepState.Running, "Looking for Docker Desktop");
        // Docker Desktop is installed through the elevated installer only when docker.exe cannot
        // be located.
        if (_docker.Locate() is null)
        {
            var outcome = await _elevated.InstallDockerAsync(progress, ct).ConfigureAwait(false);
            if (outcome == DockerInstallOutcome.RebootRequired)
            {
                // The settings are saved before the restart so they are on disk when setup starts
                // again.
                _config.Save(request.Config);
                // A silent run exits with 3010 instead; its caller restarts and runs it again with --resume.
                if (!request.IsSilent) _resume.Register(_selfExePath, "--resume");
                throw new SetupException(SetupErrorKind.RestartRequired,
                    "Windows must restart to finish installing Docker Desktop. Setup goes on after you sign in again.", null);
            }
            // Located again because the installer can finish without docker.exe being found; that
            // case asks the user to restart Windows.
            if (_docker.Locate() is null)
                throw new SetupException("Docker Desktop was installed, but docker.exe was not found. Restart Windows, then run setup again.");
        }
        await StartEngineAsync(progress, ct).ConfigureAwait(false);
        Report(progress, SetupStep.Docker, StepState.Done, "Docker is running.");
    }

    /// <summary>Starts the Docker engine and makes sure it is this computer's Linux engine.</summary>
    private async Task StartEngineAsync(IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        // Only PermissionDenied and TimedOut become failures here; any other result goes on to the
        // engine check.
        switch (await _engine.StartAsync(progress, EngineStartLimit, ct).ConfigureAwait(false))
        {
            case EngineStartResult.PermissionDenied:
                throw new SetupException(SetupErrorKind.DockerPermission,
                    "Your account may not use Docker yet. Sign out of Windows and sign in again so your membership of the docker-users group applies, then run setup again.", null);
            case EngineStartResult.TimedOut:
                throw new SetupException(
                    $"The Docker engine did not start within {EngineStartLimit.TotalMinutes:0} minutes. Open Docker Desktop, answer any question it shows, wait until the engine runs, then try again.");
        }
        // After the engine answers, the guard checks it is this computer's Linux engine before any
        // container command runs.
        await _guard.AssertLocalLinuxEngineAsync(ct).ConfigureAwait(false);
    }

    public async Task StartPellaDexAsync(IProgress<SetupProgress> progress, CancellationToken ct)
    {
        if (_docker.Locate() is null)
            throw new SetupException("Docker is not installed. Run setup again to install it.");
        await StartEngineAsync(progress, ct).ConfigureAwait(false);
        // Starts the existing container, then waits for health using the saved settings rather
        // than new ones.
        await _containers.StartExistingAsync(ct).ConfigureAwait(false);
        await _containers.WaitHealthyAsync(_config.LoadOrDefault(), progress, ContainerManager.DefaultHealthTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only locates docker.exe before stopping; unlike starting, it neither starts nor checks the
    /// engine.
    /// </summary>
    public Task StopPellaDexAsync(CancellationToken ct)
    {
        _docker.Locate();
        return _containers.StopAsync(ct);
    }

    /// <summary>
    /// Adds repositories outside an install; confirmReplace is required here, while InstallAsync
    /// passes on a possibly null one.
    /// </summary>
    public Task<IReadOnlyList<CopiedRepo>> AddRepositoriesAsync(IReadOnlyList<string> paths,
        Func<string, Task<bool>> confirmReplace, IProgress<SetupProgress> progress, CancellationToken ct)
    {
        _docker.Locate();
        return _repos.CopyAsync(paths, confirmReplace, progress, ct);
    }

    public Task<SshTestResult> TestSshAsync(string host, CancellationToken ct)
    {
        _docker.Locate();
        return _ssh.TestAsync(host, ct);
    }

    /// <summary>
    /// A null tool output is passed on as an empty string.
    /// </summary>
    public Task<string> CollectDiagnosticsAsync(string? recentToolOutput, CancellationToken ct) =>
        _diag.CollectAsync(recentToolOutput ?? "", ct);

    /// <summary>
    /// Returns null off Windows. Otherwise it asks Docker for the volume's mountpoint and lets
    /// DockerVolumeHostPath map it to a Windows path, which may also be null.
    /// </summary>
    public async Task<string?> TryGetLocalClonesHostPathAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return null;
        _docker.Locate();
        var mountpoint = await _docker.VolumeMountpointAsync(DockerClient.VolumeName, ct).ConfigureAwait(false);
        return DockerVolumeHostPath.TryResolveLocalClonesWindowsPath(mountpoint);
    }

    /// <summary>One line for the dashboard; App compares the two "not installed" texts literally.</summary>
    public async Task<string> GetStatusAsync(CancellationToken ct)
    {
        // Checks go from the most basic outward: docker.exe found, engine answering, container
        // present, container running; an empty state means no container.
        if (_docker.Locate() is null) return "Docker is not installed";
        if (!(await _docker.InfoAsync(ct).ConfigureAwait(false)).Ok) return "Docker is not running";
        var state = await _docker.ContainerStateAsync(DockerClient.ContainerName, ct).ConfigureAwait(false);
        if (state.Length == 0) return "PellaDex is not installed";
        return state == "running" ? $"PellaDex is running at {_config.LoadOrDefault().OpenUrl}" : "PellaDex is stopped";
    }

    public async Task<UninstallAvailability> GetUninstallAvailabilityAsync(CancellationToken ct = default)
    {
        // Looks for anything to remove: the data folder, the two known containers, any images from
        // ImagesAsync and the clones volume; Docker is asked only when the engine answers.
        var installed = _docker.Locate() is not null;
        var engineUp = installed && (await _docker.InfoAsync(ct).ConfigureAwait(false)).Ok;
        var anything = Directory.Exists(_sys.DataDirectory);
        var others = 0;
        if (engineUp)
        {
            var names = await _docker.ContainerNamesAsync(ct).ConfigureAwait(false);
            // others counts containers that match neither known name. Example: names [current,
            // previous, db] give others 1, and since 3 > 1, anything becomes true.
            others = names.Count(n => n is not (DockerClient.ContainerName or DockerClient.PreviousContainerName));
            anything = anything || names.Count > others
                || (await _docker.ImagesAsync(ct).ConfigureAwait(false)).Count > 0
                || await _docker.VolumeExistsAsync(DockerClient.VolumeName, ct).ConfigureAwait(false);
        }
        // Docker Desktop counts as removable only when its installer is found under a Program
        // Files root.
        var canRemoveDocker = DockerDesktopInstaller.FindInstallerPath(_sys.ProgramFilesRoots) is not null;

        var docker = installed ? "Docker is not running" : "Docker is not installed";
        // Four cases by engine state and findings. The last covers a running engine with something
        // found, and adds the note on other containers only when Docker Desktop can be removed and
        // others is above zero.
        var message = (engineUp, anything) switch
        {
            (false, true) => $"{docker}, so only PellaDex's settings and logs in {_sys.DataDirectory} can be removed.",
            (false, false) => $"{docker}, and no PellaDex settings were found on this computer.",
            (true, false) => "PellaDex was not found on this computer.",
            _ => "PellaDex's container, images and data can be removed." + (canRemoveDocker && others > 0
                ? $" Removing Docker Desktop also removes the {others} other Docker container(s) on this computer."
                : ""),
        };
        return new UninstallAvailability(anything, canRemoveDocker, others, message, engineUp);
    }

    public async Task UninstallAsync(UninstallSelection selection, IProgress<UninstallProgress>? progress = null, CancellationToken ct = default)
    {
        _docker.Locate();
        // Steps run in order: containers, then data, then Docker Desktop; the first failing step
        // throws, so later steps do not run.
        if (selection.RemovePellaDex)
            await UninstallStepAsync(UninstallStep.PellaDexContainers, "Removing the PellaDex container and images", progress,
                async () =>
                {
                    // A failed look throws: with Docker not running, "no container" must not read as "removed".
                    if (_docker.IsInstalled) await _docker.ContainerNamesAsync(ct).ConfigureAwait(false);
                    await _containers.UninstallAsync(true, false, ct).ConfigureAwait(false);
                }).ConfigureAwait(false);
        if (selection.RemoveData)
            await UninstallStepAsync(UninstallStep.PellaDexData, "Removing PellaDex's data, settings and logs", progress, async () =>
            {
                // The Docker side of the data is removed only when the engine answers; the files
                // in the data folder are deleted either way.
                if (_docker.IsInstalled && (await _docker.InfoAsync(ct).ConfigureAwait(false)).Ok)
                    await _containers.UninstallAsync(false, true, ct).ConfigureAwait(false);
                DeleteDataFiles();
                _resume.Clear();
            }).ConfigureAwait(false);
        if (selection.RemoveDockerDesktop)
            await UninstallStepAsync(UninstallStep.DockerDesktop, "Uninstalling Docker Desktop", progress, async () =>
            {
                // Docker Desktop is asked to quit before its uninstaller runs.
                await _engine.QuitAsync(ct).ConfigureAwait(false);
                await _elevated.UninstallDockerDesktopAsync(ct).ConfigureAwait(false);
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports Running, then Done or Failed; a failure is logged and rethrown, and Done is reported
    /// only when the work finished.
    /// </summary>
    private async Task UninstallStepAsync(UninstallStep step, string message, IProgress<UninstallProgress>? progress, Func<Task> work)
    {
        progress?.Report(new UninstallProgress(step, StepState.Running, message));
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error($"{UninstallProgress.Title(step)} failed: {ex.Message}");
            progress?.Report(new UninstallProgress(step, StepState.Failed, ex.Message));
            throw;
        }
        progress?.Report(new UninstallProgress(step, StepState.Done, "Removed."));
    }

    // config.json, the logs and the diagnostics files; a file in use (the open install.log) stays.
    private void DeleteDataFiles()
    {
        // Only files directly in the data folder are deleted, not subfolders or the folder itself;
        // a file that cannot be deleted is skipped.
        if (!Directory.Exists(_sys.DataDirectory)) return;
        foreach (var file in Directory.EnumerateFiles(_sys.DataDirectory))
        {
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Does nothing when progress is null, so steps such as StartEngineAsync can run without a
    /// listener.
    /// </summary>
    private static void Report(IProgress<SetupProgress>? progress, SetupStep step, StepState state, string message) =>
        progress?.Report(new SetupProgress(step, state, message));
}
