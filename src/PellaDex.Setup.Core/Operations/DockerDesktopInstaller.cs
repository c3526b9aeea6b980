/*
 * Installs Docker Desktop by downloading the installer for the machine's architecture to a
 * uniquely named temporary file, checking that its Authenticode signer is the expected publisher,
 * and running it silently while reporting the elapsed time. If the download or the signature check
 * fails, it tries winget instead. Uninstalling first finds the installer of an existing
 * installation, under the Program Files roots or the per-user folder, and runs it with "uninstall
 * --quiet". Both installing and uninstalling require an elevated process, and installing is
 * refused on Windows Server.
 */
using System.Text.RegularExpressions;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Downloads and silently installs Docker Desktop (for Windows Home, Pro and Enterprise), and uninstalls it,
/// only at the user's explicit request.
/// </summary>
public sealed class DockerDesktopInstaller
{
    /// <summary>The publisher of the official Docker Desktop installer.</summary>
    public const string InstallerSubject = "Docker Inc";

    private readonly ISystemInfo _sys;
    private readonly IDownloader _downloader;
    private readonly IAuthenticodeVerifier _verifier;
    private readonly IProcessRunner _run;
    private readonly IClock _clock;
    private readonly ILog _log;

    public DockerDesktopInstaller(
        ISystemInfo sys,
        IDownloader downloader,
        IAuthenticodeVerifier verifier,
        IProcessRunner run,
        IClock clock,
        ILog log)
    {
        _sys = sys;
        _downloader = downloader;
        _verifier = verifier;
        _run = run;
        _clock = clock;
        _log = log;
    }

    /// <summary>Where the installer is downloaded from (official Docker source).</summary>
    public string DownloadUrl => "https://desktop.docker.com/win/main/"
        + (_sys.IsArm64 ? "arm64" : "amd64") + "/Docker%20Desktop%20Installer.exe";

    /// <summary>Path of the installer of a Docker Desktop that is already installed, for uninstalling it.</summary>
    public string? FindInstallerPath() => FindInstallerPath(_sys.ProgramFilesRoots);

    /// <summary>The testable core of <see cref="FindInstallerPath()"/>.</summary>
    public static string? FindInstallerPath(IReadOnlyList<string> programFilesRoots)
    {
        // Roots are probed in the order given, so if two roots both contain Docker\Docker\Docker
        // Desktop Installer.exe, the path under the first listed root is returned.
        foreach (var root in programFilesRoots)
        {
            var candidate = Path.Combine(root, "Docker", "Docker", "Docker Desktop Installer.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        // The per-user location is checked only after every root has failed, and it comes from the
        // real LocalApplicationData folder rather than from the supplied list.
        var perUser = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "DockerDesktop",
            "Docker Desktop Installer.exe");
        return File.Exists(perUser) ? perUser : null;
    }

    /// <summary>Uninstalls Docker Desktop. Only ever called when the user has asked for it explicitly.</summary>
    public async Task UninstallAsync(CancellationToken ct)
    {
        // Elevation is checked before the installer search, so a non-admin run fails with the
        // rights message even when Docker Desktop is absent.
        if (!_sys.IsElevated)
        {
            throw new SetupException("Uninstalling Docker Desktop needs administrator rights.");
        }
        var installer = FindInstallerPath();
        if (installer is null)
        {
            throw new SetupException("Could not find the Docker Desktop uninstaller. Remove Docker Desktop from Windows Settings.");
        }
        _log.Info("Running Docker Desktop uninstaller (" + installer + ").");
        // The uninstaller gets up to 30 minutes and is launched through the shell, and a
        // non-success result becomes an exception carrying its exit code and output.
        var result = await _run.RunAsync(
            installer, new[] { "uninstall", "--quiet" },
            new ProcessOptions { Timeout = TimeSpan.FromMinutes(30), ShellExecute = true }, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new SetupException($"Docker Desktop could not be uninstalled (exit code {result.ExitCode}):{Environment.NewLine}{result.Output}");
        }
    }

    /// <summary>
    /// Returns null when the downloaded installer is acceptable, otherwise an explanation of why not.
    /// Checked by the subject rather than a specific thumbprint, because certificate renewals
    /// change the thumbprint while the signer stays the same.
    /// </summary>
    public static string? CheckSignature(SignatureResult r)
    {
        // An invalid signature is reported before any signer check; Trim removes the trailing
        // space when Problem is empty.
        if (!r.IsValid)
        {
            return ("The downloaded Docker installer has no valid digital signature. " + r.Problem).Trim();
        }
        // The CN must be a whole component: it starts the subject or follows a comma, may be
        // quoted with the same quote closing it (\1), and ends at a comma or the string's end. For
        // example, "CN=Docker Inc, O=Docker Inc" matches, but "CN=Docker Inc Ltd" does not,
        // because a space follows the name. A null subject counts as a mismatch.
        if (r.SignerSubject is null
            || !Regex.IsMatch(r.SignerSubject, "(?:^|,\\s*)CN=(\"?)" + Regex.Escape(InstallerSubject) + "\\1(?:,|$)"))
        {
            return $"The downloaded installer is signed by '{r.SignerSubject}', not by {InstallerSubject}.";
        }
        return null;
    }

    public async Task<DockerInstallOutcome> InstallAsync(IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        // The Server check runs before the elevation check, so Server machines always get the
        // Unsupported error kind, elevated or not.
        if (_sys.IsServer)
        {
            throw new SetupException(
                SetupErrorKind.Unsupported,
                "Docker Desktop is not supported on Windows Server. Install a Docker engine yourself, then run setup again.",
                null);
        }
        if (!_sys.IsElevated)
        {
            throw new SetupException("Installing Docker Desktop needs administrator rights.");
        }

        // The "N" format gives 32 hex digits without hyphens, so concurrent runs or leftover files
        // never share a name.
        var installer = Path.Combine(Path.GetTempPath(), $"DockerDesktopInstaller-{Guid.NewGuid():N}.exe");
        try
        {
            string? badSignature = null;
            try
            {
                // Byte counts are divided by 1048576 with integer division, so 157286400 bytes
                // shows as 150 MB. When the total is unknown, only the amount downloaded so far is
                // shown.
                var dp = new InlineProgress<DownloadProgress>(p =>
                {
                    progress?.Report(new SetupProgress(
                        SetupStep.Docker, StepState.Running,
                        p.BytesTotal is { } totalBytes
                            ? $"Downloading Docker Desktop: {p.BytesDone / 1048576:N0} of {totalBytes / 1048576:N0} MB"
                                + $" at {p.BytesPerSecond / 1_048_576.0:N1} MB/s"
                            : $"Downloading Docker Desktop: {p.BytesDone / 1048576:N0} MB",
                        p.Fraction));
                });

                _log.Info("Downloading " + DownloadUrl);
                await _downloader.DownloadAsync(DownloadUrl, installer, dp, ct).ConfigureAwait(false);

                // The signature is verified after the download and before anything runs. A bad
                // signature throws a SetupException, which the catch below also handles, so it
                // leads to the winget fallback too.
                var sig = _verifier.Verify(installer);
                badSignature = CheckSignature(sig);
                if (badSignature is not null)
                {
                    throw new SetupException(badSignature);
                }
                _log.Info("Docker installer signature verified (" + InstallerSubject + ").");
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException or SetupException)
            {
                // Organisations that proxy downloads can block the direct download; winget then goes through
                // Windows' own network stack.
                var why = ex.Message;
                _log.Warn("Downloading Docker Desktop directly failed: " + why);
                // The rejected or partial file is removed before winget runs; the finally block
                // deletes the same path again.
                TryDelete(installer);
                if (await TryWingetAsync(ct).ConfigureAwait(false))
                {
                    return DockerInstallOutcome.Installed;
                }
                // If winget also fails, the direct-download message is rethrown, with the original
                // exception as the inner one.
                throw new SetupException(SetupErrorKind.General, why, ex);
            }

            progress?.Report(new SetupProgress(SetupStep.Docker, StepState.Running, "Installing Docker Desktop (this takes a few minutes)"));
            var started = _clock.UtcNow;
            // The process task is started without awaiting it, so the loop below can report
            // progress while it runs.
            var run = _run.RunAsync(
                installer, new[] { "install", "--quiet", "--accept-license", "--backend=wsl-2" }, null, ct);
            while (!run.IsCompleted)
            {
                var elapsed = _clock.UtcNow - started;
                progress?.Report(new SetupProgress(
                    SetupStep.Docker, StepState.Running,
                    $"Installing Docker Desktop, {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00} elapsed"));
                // Waking on whichever finishes first, the process or a one-second delay, refreshes
                // the message about once a second. For example, 125 seconds shows as "2:05".
                await Task.WhenAny(run, _clock.DelayAsync(TimeSpan.FromSeconds(1), ct)).ConfigureAwait(false);
            }
            // Awaiting the finished task surfaces any exception thrown by the process runner.
            var result = await run.ConfigureAwait(false);
            _log.Info($"Docker Desktop installer exit code: {result.ExitCode}");

            // 3010 is Microsoft's standard code for "succeeded, the machine has to be restarted".
            return result.ExitCode switch
            {
                0 => DockerInstallOutcome.Installed,
                3010 => DockerInstallOutcome.RebootRequired,
                _ => throw new SetupException(
                    $"Docker Desktop installation failed (exit code {result.ExitCode}). Details: %LOCALAPPDATA%\\Docker\\install-log*.txt"),
            };
        }
        finally
        {
            // This also runs after the winget path returns, when the file has already been
            // deleted.
            TryDelete(installer);
        }
    }

    private async Task<bool> TryWingetAsync(CancellationToken ct)
    {
        _log.Info("Trying the Windows Package Manager (winget) instead.");
        var result = await _run.RunAsync(
            "winget.exe",
            new[] { "install", "-e", "--id", "Docker.DockerDesktop", "--silent", "--accept-package-agreements", "--accept-source-agreements" },
            null, ct).ConfigureAwait(false);
        // Only winget's success flag decides the outcome; no reboot-required result is reported on
        // this path.
        return result.Success;
    }

    private static void TryDelete(string path)
    {
        // Only IO and access errors are swallowed; any other exception propagates.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
