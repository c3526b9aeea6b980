using System.Text.Json;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Docker;

/// <summary>One row of <c>docker images</c>.</summary>
public sealed record ImageRef(string Repository, string Tag, string Id)
{
    public string RemovalTarget => Tag == "<none>" ? Id : $"{Repository}:{Tag}";
}

/// <summary>Typed wrapper around <c>docker.exe</c>.</summary>
public sealed class DockerClient
{
    public const string ContainerName = "pelladex";
    public const string PreviousContainerName = "pelladex-previous";
    public const string ImageName = "pelladex/pelladex";
    public const string VolumeName = "pelladex";

    private readonly IProcessRunner _run;
    private readonly ISystemInfo _sys;

    public DockerClient(IProcessRunner run, ISystemInfo sys)
    {
        _run = run;
        _sys = sys;
    }

    public string? ExePath { get; private set; }
    public bool IsInstalled => ExePath is not null;

    /// <summary>Finds docker.exe on disk (PATH alone is unreliable: PATH edits need a new shell).</summary>
    public string? Locate()
    {
        // The Docker Desktop install folder is checked first. PATH is only a fallback, and the
        // first match wins.
        foreach (var root in _sys.ProgramFilesRoots)
        {
            var candidate = Path.Combine(root, "Docker", "Docker", "resources", "bin", "docker.exe");
            if (File.Exists(candidate)) return ExePath = candidate;
        }

        // A missing PATH counts as empty. Quotes around an entry are removed. An entry that makes
        // the path calls throw ArgumentException is skipped.
        foreach (var dir in (_sys.GetEnv("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim('"'), "docker.exe");
                if (File.Exists(candidate)) return ExePath = candidate;
            }
            catch (ArgumentException) { }
        }

        // Clears any earlier result so IsInstalled reflects this probe.
        ExePath = null;
        return null;
    }

    /// <summary>
    /// Path of DockerCli.exe, the helper shipped with Docker Desktop, or null when it is not found.
    /// </summary>
    public string? FindDockerCliPath()
    {
        foreach (var root in _sys.ProgramFilesRoots)
        {
            var candidate = Path.Combine(root, "Docker", "Docker", "DockerCli.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public async Task<ProcessResult> RunDockerCliAsync(IReadOnlyList<string> arguments, CancellationToken ct)
    {
        var path = FindDockerCliPath();
        // Like RunAsync, this reports a missing tool as exit code -1 instead of throwing.
        if (path is null) return new ProcessResult(-1, "DockerCli.exe was not found");
        return await _run.RunAsync(path, arguments, null, ct).ConfigureAwait(false);
    }

    public Task<ProcessResult> RunAsync(CancellationToken ct, params string[] args) => RunAsync(args, null, ct);

    public async Task<ProcessResult> RunAsync(IReadOnlyList<string> args, ProcessOptions? options, CancellationToken ct)
    {
        // The -1 makes Success false, so callers handle a missing docker.exe like a failed
        // command.
        if (ExePath is null) return new ProcessResult(-1, "docker.exe was not found");
        return await _run.RunAsync(ExePath, args, options, ct).ConfigureAwait(false);
    }

    /// <summary>Runs <c>docker info</c>.</summary>
    /// <returns>Success plus captured output (stdout with stderr merged in).</returns>
    public async Task<(bool Ok, string Output)> InfoAsync(CancellationToken ct)
    {
        var r = await RunAsync(ct, "info").ConfigureAwait(false);
        return (r.Success, r.Output);
    }

    /// <summary>Container state: "running", "exited", or empty when the container does not exist or the query fails.</summary>
    public async Task<string> ContainerStateAsync(string name, CancellationToken ct)
    {
        // Docker treats the name filter as a regular expression. The ^ and $ anchors stop
        // "pelladex" from also matching "pelladex-previous".
        var r = await RunAsync(ct, "ps", "-a", "--filter", $"name=^{name}$", "--format", "{{.State}}").ConfigureAwait(false);
        return r.Success ? r.Trimmed : "";
    }

    /// <summary>Every container name known to this Docker CLI. Running state does not matter:
    /// uninstall has to find a stopped or Previous container too (see SetupService.GetUninstallAvailabilityAsync). A failed
    /// <c>ps</c> throws instead of returning an empty list: the only caller needs to tell "no
    /// container" apart from "could not look", or it reports the environment as clean.</summary>
    public async Task<IReadOnlyList<string>> ContainerNamesAsync(CancellationToken ct)
    {
        var r = await RunAsync(ct, "ps", "-a", "--format", "{{.Names}}").ConfigureAwait(false);
        if (!r.Success) throw new SetupException($"Could not check Docker containers before uninstalling:{Environment.NewLine}{r.Output}");
        // Splitting on '\n' with TrimEntries also drops the '\r' of Windows line ends.
        return r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Host TCP port published for PellaDex's container port 3003, or null when it has none.</summary>
    public async Task<int?> ContainerHostPortAsync(string name, CancellationToken ct)
    {
        // Fails for a container that does not exist, which yields null.
        var r = await RunAsync(ct, "inspect", "--format", "{{json .NetworkSettings.Ports}}", name).ConfigureAwait(false);
        if (!r.Success) return null;
        try
        {
            using var doc = JsonDocument.Parse(r.Output);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("3003/tcp", out var bindings)
                || bindings.ValueKind != JsonValueKind.Array) return null;
            foreach (var b in bindings.EnumerateArray())
            {
                if (b.ValueKind == JsonValueKind.Object
                    && b.TryGetProperty("HostPort", out var hp)
                    && hp.ValueKind == JsonValueKind.String
                    && int.TryParse(hp.GetString(), out var port) && port is >= 1 and <= 65535)
                    return port;
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>Local images of the PellaDex repository.</summary>
    public async Task<IReadOnlyList<ImageRef>> ImagesAsync(CancellationToken ct)
    {
        // Each line is "repository|tag|id". Lines without exactly three parts are dropped. A
        // failed query looks the same as having no images.
        var r = await RunAsync(ct, "images", "--format", "{{.Repository}}|{{.Tag}}|{{.ID}}", ImageName).ConfigureAwait(false);
        if (!r.Success) return Array.Empty<ImageRef>();
        return r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('|'))
            .Where(p => p.Length == 3)
            .Select(p => new ImageRef(p[0], p[1], p[2]))
            .ToList();
    }

    /// <summary>True when <paramref name="name"/> is among the known volumes; avoids failing on existence probes.</summary>
    public async Task<bool> VolumeExistsAsync(string name, CancellationToken ct)
    {
        // Names are compared as whole lines, so "pelladex" does not match "pelladex-data". A
        // failed listing reads as "does not exist".
        var r = await RunAsync(ct, "volume", "ls", "-q").ConfigureAwait(false);
        return r.Success && r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(name);
    }

    /// <summary>Raw mountpoint of the volume as Docker reports it (a <c>/var/lib/docker/...</c> path inside the VM).</summary>
    public async Task<string> VolumeMountpointAsync(string name, CancellationToken ct)
    {
        var r = await RunAsync(ct, "volume", "inspect", name, "--format", "{{.Mountpoint}}").ConfigureAwait(false);
        return r.Success ? r.Trimmed : "";
    }

    public Task<ProcessResult> PullAsync(string imageRef, Action<string>? onLine, CancellationToken ct)
        => RunAsync(new[] { "pull", imageRef }, new ProcessOptions { OnLine = onLine }, ct);

    /// <summary>
    /// Stdout and stderr are merged, so the container's stderr lines appear too. A missing
    /// container returns Docker's error text instead of throwing.
    /// </summary>
    public async Task<string> LogsTailAsync(string container, int lines, CancellationToken ct)
        => (await RunAsync(ct, "logs", "--tail", lines.ToString(), container).ConfigureAwait(false)).Output;

    /// <summary>
    /// Unlike ActiveContextAsync, a failed call returns the error text, not "".
    /// </summary>
    public async Task<string> OsTypeAsync(CancellationToken ct)
        => (await RunAsync(ct, "info", "--format", "{{.OSType}}").ConfigureAwait(false)).Trimmed;

    /// <summary>Name of the current Docker CLI context (empty when unknown).</summary>
    public async Task<string> ActiveContextAsync(CancellationToken ct)
    {
        var r = await RunAsync(ct, "context", "show").ConfigureAwait(false);
        return r.Success ? r.Trimmed : "";
    }

    /// <summary>Host endpoint of a context (unix or npipe socket, or a remote ssh/tcp host).
    /// Empty when the context does not exist or cannot be read.</summary>
    public async Task<string> ContextEndpointAsync(string context, CancellationToken ct)
    {
        var r = await RunAsync(ct, "context", "inspect", context).ConfigureAwait(false);
        if (!r.Success) return "";
        try
        {
            using var doc = JsonDocument.Parse(r.Output);
            // `context inspect` emits a one-element array of the context document.
            return doc.RootElement[0].GetProperty("Endpoints").GetProperty("docker").GetProperty("Host").GetString() ?? "";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException) { return ""; }
    }
}
