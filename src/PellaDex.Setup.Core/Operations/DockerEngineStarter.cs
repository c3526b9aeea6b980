/*
 * Locates the Docker Desktop executable, stops a running engine ahead of an uninstall, and starts
 * the engine and waits for it during install. QuitAsync and StartAsync both poll the engine
 * through DockerClient.InfoAsync and wait between probes with the injected IClock. QuitAsync
 * escalates from "docker desktop quit" to DockerCli.exe -Shutdown when its first wait expires.
 * StartAsync launches Docker Desktop through explorer.exe when FindDockerDesktopExe finds it, or
 * through the CLI otherwise, then reports progress until the engine answers, a permission denial
 * appears, or the limit passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

// Finds Docker Desktop and brings the engine to its running state.
public sealed class DockerEngineStarter
{
	private readonly DockerClient _docker;
	private readonly ISystemInfo _sys;
	private readonly IShell _shell;
	private readonly IClock _clock;
	private readonly ILog _log;

	// Matches the usual wording of a permission denial.
	private static readonly Regex Permission = new Regex("permission denied|access is denied|access denied", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	public DockerEngineStarter(DockerClient docker, ISystemInfo sys, IShell shell, IClock clock, ILog log)
	{
		_docker = docker;
		_sys = sys;
		_shell = shell;
		_clock = clock;
		_log = log;
	}

	/// <summary>
	/// Returns the first existing path, or null. The fixed relative paths are tried under every
	/// root before any directory search, so a known layout wins even if a deeper match exists under
	/// an earlier root.
	/// </summary>
	public string? FindDockerDesktopExe()
	{
		// The direct paths cover the installers Docker has shipped over the years.
		foreach (var root in _sys.ProgramFilesRoots)
		{
			foreach (var rel in new[] { @"Docker\Docker\Docker Desktop.exe", @"Docker\Docker Desktop.exe", @"Docker Desktop\Docker Desktop.exe" })
			{
				// The relative paths are written with backslashes and converted to the platform
				// separator, so the same table also works where the separator is '/'.
				var candidate = Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));
				if (File.Exists(candidate)) return candidate;
			}
		}
		// Then search a level or two, in case the layout differs.
		foreach (var root in _sys.ProgramFilesRoots)
		{
			var dir = Path.Combine(root, "Docker");
			if (!Directory.Exists(dir)) continue;
			try
			{
				// Depth is capped at 3 and inaccessible folders are skipped. IO and access errors
				// are swallowed, so an unreadable root only moves the search on to the next root.
				var hit = Directory.EnumerateFiles(dir, "Docker Desktop.exe", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true })
					.FirstOrDefault();
				if (hit is not null) return hit;
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
		return null;
	}

	// Asks Docker Desktop to shut its engine down before we get rid of it.
	public async Task QuitAsync(CancellationToken ct)
	{
		// Locate must run before IsInstalled is read. When Docker is not installed there is
		// nothing to stop, and the method returns quietly.
		_docker.Locate();
		if (!_docker.IsInstalled) return;

		_log.Info("Stopping Docker Desktop before uninstall.");
		var quit = await _docker.RunAsync(ct, "desktop", "quit").ConfigureAwait(false);
		// A failed quit is only logged. The polling below still decides whether to escalate.
		if (!quit.Success) _log.Warn($"docker desktop quit failed (exit code {quit.ExitCode}): {quit.Trimmed}");

		// Quitting is asynchronous; give it a minute of polling.
		if (!await WaitForEngineStopAsync(TimeSpan.FromMinutes(1), ct).ConfigureAwait(false))
		{
			_log.Info("Trying DockerCli.exe -Shutdown.");
			var shutdown = await _docker.RunDockerCliAsync(new[] { "-Shutdown" }, ct).ConfigureAwait(false);
			if (!shutdown.Success) _log.Warn($"DockerCli -Shutdown failed (exit code {shutdown.ExitCode}): {shutdown.Trimmed}");

			// The total wait can reach about three minutes, one minute plus two. If the engine
			// still answers, the method only warns and returns normally, so the caller goes on
			// with the uninstall.
			if (!await WaitForEngineStopAsync(TimeSpan.FromMinutes(2), ct).ConfigureAwait(false))
				_log.Warn("Docker Desktop is still running. Quit Docker from the tray icon (Quit Docker Desktop), then try uninstall again. Continuing with uninstall anyway.");
		}
	}

	/// <summary>
	/// Polls every two seconds. Returns true as soon as InfoAsync reports the engine not running,
	/// or false once the deadline passes. A one-minute limit gives at most about 30 probes, and
	/// fewer when each InfoAsync call is slow.
	/// </summary>
	private async Task<bool> WaitForEngineStopAsync(TimeSpan limit, CancellationToken ct)
	{
		var deadline = _clock.UtcNow + limit;
		while (_clock.UtcNow < deadline)
		{
			var (running, _) = await _docker.InfoAsync(ct).ConfigureAwait(false);
			if (!running) return true;
			await _clock.DelayAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
		}
		return false;
	}

	// Starts Docker Desktop and waits for the engine.
	public async Task<EngineStartResult> StartAsync(IProgress<SetupProgress>? progress, TimeSpan limit, CancellationToken ct)
	{
		// An engine that already answers yields Started at once, without launching anything.
		var (running, _) = await _docker.InfoAsync(ct).ConfigureAwait(false);
		if (running) return EngineStartResult.Started;

		var exe = FindDockerDesktopExe();
		if (exe is not null)
		{
			_log.Info("Starting Docker Desktop (" + exe + ").");
			// The exe path is quoted so that the spaces in "Docker Desktop.exe" stay a single
			// argument to explorer.exe.
			_shell.Start("explorer.exe", "\"" + exe + "\"");
		}
		else
		{
			// Fall back to asking the CLI.
			_log.Warn("Docker Desktop was not found in the usual places; asking the Docker CLI to start it.");
			_docker.RunAsync(new[] { "desktop", "start" }, null, ct);
		}

		var start = _clock.UtcNow;
		while (_clock.UtcNow - start < limit)
		{
			var (isRunning, text) = await _docker.InfoAsync(ct).ConfigureAwait(false);
			if (isRunning) return EngineStartResult.Started;

			// This is tested only after the running check, on the text returned by InfoAsync. A
			// denial ends the wait early instead of letting it run to the limit.
			if (Permission.IsMatch(text)) return EngineStartResult.PermissionDenied;

			var elapsed = _clock.UtcNow - start;
			// After a minute, point the user at any Docker Desktop prompt.
			var hint = elapsed.TotalSeconds > 60
				? "If a Docker Desktop window is asking something, answer it there."
				: "The first start can take a few minutes.";
			// For example, a limit of 10 minutes and 2m05s elapsed gives "2:05 elapsed", the later
			// hint, and a fraction of about 0.21. The fraction is capped at 0.95, so the bar never
			// shows complete while still waiting.
			progress?.Report(new SetupProgress(SetupStep.Docker, StepState.Running,
				$"Waiting for the Docker engine, {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00} elapsed. {hint}",
				Math.Min(0.95, elapsed / limit)));

			await _clock.DelayAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
		}
		return EngineStartResult.TimedOut;
	}
}
