/*
 * Runs Docker Desktop install or uninstall in an elevated helper process and reports back over a
 * freshly named pipe. Each public method creates the pipe server, starts the helper with the pipe
 * name, and races the helper's connection against its exit. It then reads one protocol message per
 * line until the helper closes the pipe. Log messages are forwarded to the local log. Other
 * messages carry progress, the outcome or an error, which decide the result once the helper's exit
 * code is known. UacProcessLauncher supplies that exit code by starting the helper through a UAC
 * prompt and waiting for it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Runs the installer in a separate elevated process and talks to it over a named pipe.
/// </summary>
public sealed class ElevatedHelperClient : IElevatedInstaller
{
    /// <summary>
    /// Exit code a .NET process reports when it ends on an unhandled exception; it lets a crash be
    /// told apart from an ordinary failure code.
    /// </summary>
    private const int ClrUnhandledExceptionExitCode = unchecked((int)0xE0434352);

    private readonly IElevatedProcessLauncher _launcher;
    private readonly ILog _log;

    public ElevatedHelperClient(IElevatedProcessLauncher launcher, ILog? log = null)
    {
        _launcher = launcher;
        _log = log ?? NullLog.Instance;
    }

    /// <summary>
    /// Maps the helper's level text onto the local log; any level other than WARN or ERROR,
    /// including none, is logged as info.
    /// </summary>
    private void Forward(ElevatedProtocol.Message m)
    {
        var prefixed = "[elevated helper] " + m.LogText;
        switch (m.LogLevel)
        {
            case "WARN": _log.Warn(prefixed); break;
            case "ERROR": _log.Error(prefixed); break;
            default: _log.Info(prefixed); break;
        }
    }

    /// <summary>
    /// The outcome comes only from the pipe. An error message from the helper takes precedence over
    /// any outcome, and a run with neither fails with the exit code.
    /// </summary>
    public async Task<DockerInstallOutcome> InstallDockerAsync(IProgress<SetupProgress>? progress,
        CancellationToken ct)
    {
        // A new GUID per call keeps concurrent or leftover pipes from colliding.
        var pipe = "PellaDexSetup-" + Guid.NewGuid().ToString("N");
        await using var server = ElevatedPipe.CreateServer(pipe);

        // Passing CancellationToken.None means the launch task keeps waiting for the helper's exit
        // even after ct is cancelled, so the exit code can still be awaited below.
        var launch = _launcher.LaunchAsync("--install-docker --pipe " + pipe, CancellationToken.None);
        var connect = server.WaitForConnectionAsync(ct);
        // If the helper exits first, it may still have connected just before exiting, so the
        // connection gets three more seconds before this counts as an early exit.
        if (await Task.WhenAny(connect, launch).ConfigureAwait(false) == launch)
        {
            // The process ended before ever connecting: Cancel or an error.
            var early = await launch.ConfigureAwait(false);
            // If ct is cancelled during the delay, WhenAny returns the cancelled delay rather than
            // connect, which also ends in this exception.
            if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(3), ct)).ConfigureAwait(false) != connect)
            {
                throw new SetupException($"The installation helper ended before it started working (exit code {early}).");
            }
        }
        await connect.ConfigureAwait(false);

        DockerInstallOutcome? outcome = null;
        string? error = null;
        using var reader = new StreamReader(server);
        // ReadLineAsync returns null once the helper closes its end of the pipe, which ends the
        // loop.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Lines that do not decode are skipped rather than failing the run.
            var m = ElevatedProtocol.Decode(line);
            if (m is null) continue;
            if (m.Type == "log")
            {
                Forward(m);
                continue;
            }
            // One message may carry any mix of progress, outcome and error; a later outcome or
            // error replaces an earlier one.
            if (m.Progress is not null) progress?.Report(m.Progress);
            if (m.Outcome is not null) outcome = m.Outcome;
            if (m.Error is not null) error = m.Error;
        }

        // The helper has closed the pipe by now, so this only collects its exit code for the
        // messages below.
        var exitCode = await launch.ConfigureAwait(false);
        if (error is not null) throw new SetupException(error);
        if (outcome is null) throw new SetupException(
            $"Docker Desktop installation did not finish (helper exit code {exitCode}). Details: %LOCALAPPDATA%\\Docker\\install-log*.txt");
        return outcome.Value;
    }

    /// <summary>
    /// Same connect-and-read sequence as the install, but success needs an uninstall-result
    /// message.
    /// </summary>
    public async Task UninstallDockerDesktopAsync(CancellationToken ct)
    {
        var pipe = "PellaDexSetup-" + Guid.NewGuid().ToString("N");
        await using var server = ElevatedPipe.CreateServer(pipe);

        var launch = _launcher.LaunchAsync("--uninstall-docker --pipe " + pipe, CancellationToken.None);
        var connect = server.WaitForConnectionAsync(ct);
        if (await Task.WhenAny(connect, launch).ConfigureAwait(false) == launch)
        {
            var early = await launch.ConfigureAwait(false);
            if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(3), ct)).ConfigureAwait(false) != connect)
            {
                throw new SetupException(DescribeUninstallHelperFailure(early, completed: false));
            }
        }
        await connect.ConfigureAwait(false);

        string? error = null;
        var completed = false;
        using var reader = new StreamReader(server);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            var m = ElevatedProtocol.Decode(line);
            // The null-conditional checks let undecodable lines fall through every branch without
            // effect.
            if (m?.Type == "log")
            {
                Forward(m);
                continue;
            }
            if (m?.Type == "uninstall-result") completed = true;
            if (m?.Error is not null) error = m.Error;
        }

        var exitCode = await launch.ConfigureAwait(false);
        if (error is not null) throw new SetupException(error);
        // The two conditions together throw unless the result message arrived and the exit code is
        // 0 or the crash code; a completed uninstall whose helper then crashes is therefore
        // accepted.
        if (!completed || exitCode != ClrUnhandledExceptionExitCode)
        {
            if (!completed || exitCode != 0) throw new SetupException(DescribeUninstallHelperFailure(exitCode, completed));
        }
    }

    /// <summary>
    /// Picks the text by exit code and completion; only the crash code gets its own messages, and
    /// the crash text differs by whether the result message arrived.
    /// </summary>
    private static string DescribeUninstallHelperFailure(int exitCode, bool completed)
    {
        if (exitCode == ClrUnhandledExceptionExitCode && !completed)
        {
            return "The elevated helper crashed unexpectedly before Docker Desktop could be uninstalled. " +
                   "If install.log has no [elevated helper] lines, reinstall PellaDex setup so " +
                   "PellaDex.Setup.Elevated.exe and its companion files sit beside PellaDex.Setup.exe. " +
                   "Also check Windows Event Viewer (Windows Logs → Application) for errors from PellaDex.Setup.Elevated.exe.";
        }
        if (exitCode == ClrUnhandledExceptionExitCode)
        {
            return "Docker Desktop uninstallation finished but the elevated helper exited with an error during shutdown. " +
                   "Check install.log for [elevated helper] lines.";
        }
        return $"Docker Desktop uninstallation did not finish (helper exit code {exitCode}).";
    }
}

/// <summary>Starts the bundled helper EXE as administrator and waits for it to finish.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UacProcessLauncher : IElevatedProcessLauncher
{
    private readonly string _helperPath;

    public UacProcessLauncher(string helperPath)
    {
        _helperPath = helperPath;
    }

    public async Task<int> LaunchAsync(string arguments, CancellationToken ct)
    {
        // The helper bundle is checked before Process.Start, so this check runs before any UAC
        // prompt appears.
        ElevatedHelperBundle.EnsureComplete(_helperPath);

        Process? process;
        try
        {
            // The runas verb only works with UseShellExecute set to true, which is also why
            // Process.Start may return null below.
            process = Process.Start(new ProcessStartInfo(_helperPath, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // declined UAC
        {
            throw new SetupException("Administrator permission was not given. Docker Desktop cannot be installed without it.");
        }
        if (process is null) throw new SetupException("Could not start the installation helper.");

        // Disposing releases the process handle; cancelling ct stops only the wait and does not
        // end the helper.
        using (process)
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return process.ExitCode;
        }
    }
}
