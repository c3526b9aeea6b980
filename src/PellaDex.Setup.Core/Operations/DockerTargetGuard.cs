using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

// The install owns the local engine. A DOCKER_HOST or an active context that
// points elsewhere would put PellaDex on another machine instead, so both are
// refused up front.
public sealed class DockerTargetGuard
{
	private readonly DockerClient _docker;
	private readonly ISystemInfo _sys;
	private readonly IProcessRunner _run;
	private readonly IClock _clock;
	private readonly ILog _log;

	public DockerTargetGuard(DockerClient docker, ISystemInfo sys, IProcessRunner run, IClock clock, ILog log)
	{
		_docker = docker;
		_sys = sys;
		_run = run;
		_clock = clock;
		_log = log;
	}

	/// <summary>
	/// Only named pipes and Unix sockets count as local, compared without regard to case. tcp, ssh
	/// and any other scheme count as remote.
	/// </summary>
	private static bool IsLocalEndpoint(string endpoint)
	{
		return endpoint.StartsWith("npipe:", StringComparison.OrdinalIgnoreCase) ||
			   endpoint.StartsWith("unix:", StringComparison.OrdinalIgnoreCase);
	}

	public async Task AssertLocalDockerEngineAsync(CancellationToken ct)
	{
		var host = _sys.GetEnv("DOCKER_HOST");
		// An unset or empty DOCKER_HOST falls through to the context check.
		if (!string.IsNullOrEmpty(host) && !IsLocalEndpoint(host))
			throw new SetupException("The DOCKER_HOST environment variable points to a remote Docker host (" + host + "). " +
								   "PellaDex would be installed there instead of on this computer. Remove DOCKER_HOST and try again.");

		var context = await _docker.ActiveContextAsync(ct).ConfigureAwait(false);
		// An empty context name or "default" is taken as local without asking for its endpoint. An
		// empty endpoint is also let through.
		if (context.Length > 0 && context != "default")
		{
			var endpoint = await _docker.ContextEndpointAsync(context, ct).ConfigureAwait(false);
			if (endpoint.Length > 0 && !IsLocalEndpoint(endpoint))
				throw new SetupException($"The active Docker context '{context}' points to a remote host ({endpoint}). " +
									   "Run 'docker context use default' (or desktop-linux) and try again.");
		}
	}

	// The PellaDex stack needs Linux containers. Docker Desktop can be left in
	// Windows-containers mode, so check the engine's OS and switch to Linux
	// containers when needed.
	public async Task AssertLocalLinuxEngineAsync(CancellationToken ct)
	{
		// The remote check runs first, so the mode switch never acts on another machine's engine.
		await AssertLocalDockerEngineAsync(ct).ConfigureAwait(false);

		var os = await _docker.OsTypeAsync(ct).ConfigureAwait(false);
		// Only "windows" triggers the switch. Any other reply, including empty, passes.
		if (os == "windows")
		{
			_log.Warn("Docker Desktop is in Windows-containers mode. Switching to Linux containers...");
			foreach (var root in _sys.ProgramFilesRoots)
			{
				var cli = Path.Combine(root, "Docker", "Docker", "DockerCli.exe");
				if (!File.Exists(cli)) continue;
				// Only the first root that holds DockerCli.exe is tried. The break stops the other
				// roots from being used.
				await _run.RunAsync(cli, new[] { "-SwitchLinuxEngine" }, null, ct).ConfigureAwait(false);
				// Give the engine a moment to flip modes before checking again.
				for (var i = 0; i < 30; i++)
				{
					// Up to 30 checks 2 s apart, about a minute, before giving up.
					await _clock.DelayAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
					var now = await _docker.OsTypeAsync(ct).ConfigureAwait(false);
					if (now == "linux") return;
				}
				break;
			}
			// Reached when no root has DockerCli.exe or the engine never reports linux.
			throw new SetupException("Docker Desktop is set to Windows containers. Right-click the Docker icon in the system tray, " +
								   "choose \"Switch to Linux containers\", then try again.");
		}
	}
}
