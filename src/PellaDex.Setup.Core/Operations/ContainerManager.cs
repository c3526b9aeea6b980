using PellaDex.Setup.Diagnostics;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Drives the Docker side of the installation: downloading the PellaDex image, replacing an existing
/// container, starting it, waiting until it responds and cleaning up afterwards.
///
/// Replacing an existing installation never removes the data volume; "remove everything" is a separate,
/// explicit operation that may remove it.
/// </summary>
public sealed class ContainerManager
{
    /// <summary>How long the health check may wait before assuming that something is wrong.</summary>
    public static readonly TimeSpan DefaultHealthTimeout = TimeSpan.FromMinutes(5);

    private readonly DockerClient _docker;
    private readonly ISystemInfo _sys;
    private readonly IHttpProbe _http;
    private readonly ILog _log;
    private readonly IClock _clock;

    public ContainerManager(
        DockerClient docker,
        ISystemInfo sys,
        IHttpProbe http,
        IClock clock,
        ILog log)
    {
        _docker = docker;
        _sys = sys;
        _http = http;
        _clock = clock;
        _log = log;
    }

    /// <summary>What is already installed on this machine (for reinstall and upgrade decisions).</summary>
    public async Task<ExistingInstall> DetectAsync(CancellationToken ct)
    {
        // No Docker means nothing can be found, which is not an error.
        if (!_docker.IsInstalled)
        {
            return ExistingInstall.None;
        }

        var info = await _docker.InfoAsync(ct).ConfigureAwait(false);
        // When the engine does not answer, the leftovers cannot be seen, so the result is reported
        // as nothing.
        if (!info.Ok)
        {
            return ExistingInstall.None;
        }

        var state = await _docker.ContainerStateAsync("pelladex", ct).ConfigureAwait(false);
        var volume = await _docker.VolumeExistsAsync("pelladex", ct).ConfigureAwait(false);
        var images = await _docker.ImagesAsync(ct).ConfigureAwait(false);
        // A port is asked for only when the container is running; otherwise RunningPort stays
        // null.
        var port = state.Equals("running", StringComparison.OrdinalIgnoreCase)
            ? await _docker.ContainerHostPortAsync("pelladex", ct).ConfigureAwait(false)
            : null;
        // Container is true for any state, stopped included. Image is true when ImagesAsync lists
        // at least one image.
        return new ExistingInstall(
            Container: state.Length > 0,
            Volume: volume,
            Image: images.Count > 0,
            RunningPort: port);
    }

    /// <summary>
    /// Downloads the chosen image and (re)starts the PellaDex container.
    /// If starting fails the previous container, if any, is put back.
    /// </summary>
    public async Task ReplaceAsync(SetupConfig c, IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        // For example, ImageTag "latest" gives "pelladex/pelladex:latest".
        var imageRef = "pelladex/pelladex:" + c.ImageTag;

        // 1. Download the image. The download is the long part, so its output lines drive the progress indicator.
        progress?.Report(new SetupProgress(SetupStep.DownloadPellaDex, StepState.Running, "Downloading " + imageRef));
        var tracker = new PullProgressTracker();
        // The callback runs once per output line, and each line sends its own progress report.
        var pull = await _docker.PullAsync(imageRef, line =>
        {
            tracker.Add(line);
            progress?.Report(new SetupProgress(
                SetupStep.DownloadPellaDex, StepState.Running, tracker.LastMessage, tracker.Fraction));
        }, ct).ConfigureAwait(false);
        if (!pull.Success)
        {
            // Hints are appended only when the pull output matched some.
            var issues = KnownIssueHints.Analyze(pull.Output, null);
            var message = "Could not download " + imageRef + ". Common causes: no internet access, a proxy or VPN in the"
                + " way, a company firewall that re-signs HTTPS traffic, or Docker Hub's download limit.";
            if (issues.Count > 0)
            {
                message += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, issues);
            }
            // The pull comes before the old container is touched, so a failed download leaves it
            // as it was.
            throw new SetupException(message);
        }
        progress?.Report(new SetupProgress(SetupStep.DownloadPellaDex, StepState.Done, "Download finished", 1));

        // 2. Replace the container. The old one, if any, is only removed once the new one is up; until then it
        //    is kept under a different name so that a failed start can be undone by renaming it back.
        progress?.Report(new SetupProgress(SetupStep.StartPellaDex, StepState.Running, "Starting PellaDex"));
        var existingState = await _docker.ContainerStateAsync("pelladex", ct).ConfigureAwait(false);
        // Any state counts, so a stopped container is also set aside and restored.
        var hadOld = existingState.Length > 0;
        if (hadOld)
        {
            _log.Info("Stopping the existing container (the data volume is kept).");
            // Clears a container left by an earlier failed run, so the rename below cannot
            // collide. Its result is ignored because usually nothing exists.
            await _docker.RunAsync(ct, "rm", "-f", "pelladex-previous").ConfigureAwait(false);
            // The result is ignored; a container that is already stopped is fine.
            await _docker.RunAsync(ct, "stop", "pelladex").ConfigureAwait(false);
            var rename = await _docker.RunAsync(ct, "rename", "pelladex", "pelladex-previous")
                .ConfigureAwait(false);
            // This throw comes before the try below, so RestorePreviousAsync does not run and the
            // container keeps the name "pelladex".
            if (!rename.Success)
            {
                throw new SetupException("Could not set the existing container aside:" + Environment.NewLine + rename.Output);
            }
        }

        string? envFile = null;
        try
        {
            // Checked after the old container is stopped, so reinstalling on the port it used does
            // not count as a conflict.
            if (_sys.IsPortInUse(c.Port))
            {
                throw new SetupException(
                    $"Port {c.Port} is already in use by another program. Close that program, or choose another port in Reconfigure.");
            }

            // The chosen host port maps to 3003 inside the container; the pelladex volume is
            // mounted at /pelladex.
            var args = new List<string>
            {
                "run", "-d",
                "-p", $"{c.Port}:3003",
                "--name", "pelladex",
                "-v", "pelladex:/pelladex",
            };
            if (c.AutoStart)
            {
                // Docker restarts it after a reboot unless the user stopped it.
                args.AddRange(new[] { "--restart", "unless-stopped" });
            }
            if (!string.IsNullOrEmpty(c.TrustStorePath))
            {
                // Mounted read-only.
                args.AddRange(new[] { "-v", c.TrustStorePath + ":/java-truststore.ks:ro" });
            }

            // The settings go in through a file rather than a "-e" argument per setting, so that they
            // never show up in a process' command line.
            envFile = Path.GetTempFileName();
            // UTF-8 without a byte-order mark, which would otherwise become part of the first
            // line.
            File.WriteAllLines(envFile, ContainerSettings.EnvLines(c), new System.Text.UTF8Encoding(false));
            // The image reference must come after every option.
            args.AddRange(new[] { "--env-file", envFile, imageRef });

            var start = await _docker.RunAsync(args, null, ct).ConfigureAwait(false);
            if (!start.Success)
            {
                throw new SetupException("Could not start the PellaDex container:" + Environment.NewLine + start.Output);
            }
        }
        catch
        {
            // Covers a busy port, a failed start and cancellation alike.
            if (hadOld)
            {
                // RestorePreviousAsync uses CancellationToken.None, so it still runs when ct is
                // the reason for failing.
                await RestorePreviousAsync().ConfigureAwait(false);
            }
            throw;
        }
        finally
        {
            // Null when the failure came before the temp file was created.
            if (envFile is not null)
            {
                // The file holds the settings, so it must not be left lying around.
                try { File.Delete(envFile); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }

        // Runs once "docker run" succeeds, before any health check; from here on the old container
        // cannot be restored.
        if (hadOld)
        {
            await _docker.RunAsync(ct, "rm", "-f", "pelladex-previous").ConfigureAwait(false);
        }
    }

    /// <summary>Puts the previous container back after a failed upgrade, and starts it again.</summary>
    private async Task RestorePreviousAsync()
    {
        _log.Warn("Restoring the previous PellaDex container.");
        // Frees the name "pelladex" for the rename; the result is ignored when no new container
        // was created.
        await _docker.RunAsync(CancellationToken.None, "rm", "-f", "pelladex").ConfigureAwait(false);
        await _docker.RunAsync(CancellationToken.None, "rename", "pelladex-previous", "pelladex")
            .ConfigureAwait(false);
        await _docker.RunAsync(CancellationToken.None, "start", "pelladex").ConfigureAwait(false);
    }

    /// <summary>Starts the existing container (keeping its settings), without touching the image or the data.</summary>
    public async Task StartExistingAsync(CancellationToken ct)
    {
        var state = await _docker.ContainerStateAsync("pelladex", ct).ConfigureAwait(false);
        // An exact lower-case match, unlike the case-insensitive test in DetectAsync.
        if (state == "running")
        {
            return;
        }
        var start = await _docker.RunAsync(ct, "start", "pelladex").ConfigureAwait(false);
        if (!start.Success)
        {
            throw new SetupException("Could not start the existing PellaDex container:" + Environment.NewLine + start.Output);
        }
    }

    /// <summary>Stops the container. The data volume is kept.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        // The result is ignored, so stopping a missing container raises nothing.
        await _docker.RunAsync(ct, "stop", "pelladex").ConfigureAwait(false);
    }

    /// <summary>Restarts the container (used after changing port or proxy/trust-store settings).</summary>
    public async Task RestartAsync(CancellationToken ct)
    {
        var restart = await _docker.RunAsync(ct, "restart", "pelladex").ConfigureAwait(false);
        if (!restart.Success)
        {
            throw new SetupException("Could not restart PellaDex:" + Environment.NewLine + restart.Output);
        }
    }

    /// <summary>
    /// Polls PellaDex's local health endpoint until it answers, the container stops unexpectedly, or the
    /// timeout passes.
    /// </summary>
    public async Task WaitHealthyAsync(
        SetupConfig c, IProgress<SetupProgress>? progress, TimeSpan timeout, CancellationToken ct)
    {
        var urls = new List<string> { c.BaseUrl + "/health" };
        if (!string.IsNullOrEmpty(c.PathPrefix))
        {
            urls.Add(c.BaseUrl + c.PathPrefix + "/health");
        }

        var start = _clock.UtcNow;
        // The container state is first checked at 5s, then at least 10s after each check, for
        // example at 5s, then 15s, then 25s.
        var nextAlive = TimeSpan.FromSeconds(5);
        while (_clock.UtcNow - start < timeout)
        {
            foreach (var url in urls)
            {
                if (await _http.IsHealthyAsync(url, ct).ConfigureAwait(false))
                {
                    progress?.Report(new SetupProgress(SetupStep.StartPellaDex, StepState.Done, "PellaDex is ready", 1));
                    return;
                }
            }

            var elapsed = _clock.UtcNow - start;
            if (elapsed >= nextAlive)
            {
                nextAlive = elapsed + TimeSpan.FromSeconds(10);
                var state = await _docker.ContainerStateAsync("pelladex", ct).ConfigureAwait(false);
                // Only "exited" and "dead" give up early; "created" or "restarting" keep waiting.
                if (state is "exited" or "dead")
                {
                    var logs = await _docker.LogsTailAsync("pelladex", 30, ct).ConfigureAwait(false);
                    throw new SetupException(
                        $"The PellaDex container stopped unexpectedly (state: {state}). Last log lines:{Environment.NewLine}{logs}");
                }
            }

            progress?.Report(new SetupProgress(
                SetupStep.StartPellaDex, StepState.Running,
                $"Starting PellaDex ({(int)elapsed.TotalSeconds}s of up to {(int)timeout.TotalSeconds}s)",
                Math.Min(0.95, elapsed / timeout)));
            // The timeout is measured on the clock, so slow probes and the 2s waits both count
            // toward it.
            await _clock.DelayAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }

        var lastLogs = await _docker.LogsTailAsync("pelladex", 30, ct).ConfigureAwait(false);
        // TotalMinutes is truncated: a 90s timeout reads "1 minutes".
        throw new SetupException(
            $"PellaDex did not respond on {c.BaseUrl} within {(int)timeout.TotalMinutes} minutes. Last log lines:"
            + $"{Environment.NewLine}{lastLogs}");
    }

    /// <summary>
    /// Removes the PellaDex container, its image(s) and its data volume. Used for a fresh reinstall, and for
    /// "Remove everything" and uninstall.
    /// </summary>
    public async Task RemoveEverythingAsync(CancellationToken ct)
    {
        _log.Warn("Removing the existing PellaDex installation (container, images, data).");

        // Tries every leftover name, so that a container set aside by a failed upgrade is removed as well.
        await _docker.RunAsync(ct, "rm", "-f", "pelladex-previous").ConfigureAwait(false);
        if ((await _docker.ContainerStateAsync("pelladex", ct).ConfigureAwait(false)).Length > 0)
        {
            await _docker.RunAsync(ct, "stop", "pelladex").ConfigureAwait(false);
            var remove = await _docker.RunAsync(ct, "rm", "-f", "pelladex").ConfigureAwait(false);
            if (!remove.Success)
            {
                throw new SetupException("Could not remove the PellaDex container:" + Environment.NewLine + remove.Output);
            }
        }

        var images = await _docker.ImagesAsync(ct).ConfigureAwait(false);
        foreach (var image in images)
        {
            // With several images, each one is tried even when an earlier one fails.
            var rmi = await _docker.RunAsync(ct, "rmi", image.RemovalTarget).ConfigureAwait(false);
            // Only a warning here, whereas UninstallAsync throws on the same failure.
            if (!rmi.Success)
            {
                // An image that another container still uses is not removed, which is as intended.
                _log.Warn("Could not remove image " + image.RemovalTarget + " (maybe another container uses it): " + rmi.Trimmed);
            }
        }

        // The volume goes last, after the containers that could still be using it.
        if (await _docker.VolumeExistsAsync("pelladex", ct).ConfigureAwait(false))
        {
            var rmv = await _docker.RunAsync(ct, "volume", "rm", "pelladex").ConfigureAwait(false);
            if (!rmv.Success)
            {
                throw new SetupException(
                    "Could not remove the data volume 'pelladex' (is another container using it?):"
                    + $"{Environment.NewLine}{rmv.Output}");
            }
        }
    }

    /// <summary>
    /// Removes the PellaDex container and/or its data volume; Docker Desktop's uninstall is handled
    /// separately. Used by the setup's uninstall.
    /// </summary>
    public async Task UninstallAsync(bool removePellaDex, bool removeData, CancellationToken ct)
    {
        if (removePellaDex)
        {
            // Includes a container set aside by a failed upgrade.
            foreach (var name in new[] { "pelladex", "pelladex-previous" })
            {
                // No stop first, because "rm -f" also removes a running container.
                if ((await _docker.ContainerStateAsync(name, ct).ConfigureAwait(false)).Length > 0)
                {
                    var remove = await _docker.RunAsync(ct, "rm", "-f", name).ConfigureAwait(false);
                    if (!remove.Success)
                    {
                        throw new SetupException($"Could not remove the PellaDex container '{name}':{Environment.NewLine}{remove.Output}");
                    }
                }
            }
            var images = await _docker.ImagesAsync(ct).ConfigureAwait(false);
            foreach (var image in images)
            {
                var rmi = await _docker.RunAsync(ct, "rmi", image.RemovalTarget).ConfigureAwait(false);
                if (!rmi.Success)
                {
                    throw new SetupException(
                        $"Could not remove the PellaDex image '{image.RemovalTarget}':{Environment.NewLine}{rmi.Output}");
                }
            }
        }
        // Independent of removePellaDex. Without it, a remaining container that uses the volume
        // makes "volume rm" fail.
        if (removeData && await _docker.VolumeExistsAsync("pelladex", ct).ConfigureAwait(false))
        {
            var rmv = await _docker.RunAsync(ct, "volume", "rm", "pelladex").ConfigureAwait(false);
            if (!rmv.Success)
            {
                throw new SetupException(
                    $"Could not remove the PellaDex data volume 'pelladex':{Environment.NewLine}{rmv.Output}");
            }
        }
    }
}
