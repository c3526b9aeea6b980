/*
 * Builds a plain-text diagnostics report and saves it as a timestamped file, returning its path.
 * CollectAsync adds titled sections to one StringBuilder in a fixed order. Each section is awaited
 * before the next, and each is gathered through the local Section helper. The wsl -l -v output and
 * the container log tail are kept in locals on the way. Together with the caller's recent tool
 * output, they are fed to KnownIssueHints.Analyze, and its matches become a section of their own.
 * After writing, only the ten newest diagnostics files are kept.
 */
using System.Text;
using System.Text.RegularExpressions;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.Telemetry;

namespace PellaDex.Setup.Diagnostics;

public sealed class DiagnosticsService
{
    private readonly DockerClient _docker;
    private readonly ISystemInfo _sys;
    private readonly IProcessRunner _run;
    private readonly DockerEngineStarter _starter;
    private readonly ConfigStore _config;
    private readonly string _logPath;
    private readonly string _version;
    private readonly ITelemetryClient _telemetry;

    public DiagnosticsService(DockerClient docker, ISystemInfo sys, IProcessRunner run, DockerEngineStarter starter,
        ConfigStore config, string logPath, string version, ITelemetryClient telemetry)
    {
        _docker = docker;
        _sys = sys;
        _run = run;
        _starter = starter;
        _config = config;
        _logPath = logPath;
        _version = version;
        _telemetry = telemetry;
    }

    /// <summary>
    /// recentToolOutput is only scanned for known issues and is never copied into the report. A
    /// cancellation on ct escapes before the file is written.
    /// </summary>
    public async Task<string> CollectAsync(string recentToolOutput, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine("PellaDex setup diagnostics. Review before sending: it contains your Windows user name, system details and PellaDex logs.");
        sb.AppendLine("Passwords entered in setup are never written to this file.");
        var ts = _telemetry.GetStatus();
        sb.AppendLine(ts.Enabled
            ? $"Telemetry: enabled (sent: {ts.SentCount}, unreachable: {ts.UnreachableCount})"
            : $"Telemetry: disabled ({ts.DisabledReason})");

        // Any exception other than cancellation becomes "(could not collect: message)" under the
        // heading, so one failed probe still leaves the rest of the report. Cancellation passes
        // through and ends the whole collection.
        async Task Section(string title, Func<Task<string>> body)
        {
            string content;
            try { content = await body().ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { content = "(could not collect: " + ex.Message + ")"; }
            sb.AppendLine().AppendLine($"===== {title} =====").AppendLine(content);
        }

        // The output is used whatever the exit code. NUL characters are stripped for every tool,
        // which turns wsl.exe's UTF-16 output into readable text.
        async Task<string> RunTool(string file, params string[] args)
            => (await _run.RunAsync(file, args, null, ct).ConfigureAwait(false)).Output.Replace("\0", "");

        await Section("Setup", () => Task.FromResult("version " + _version));
        await Section("System", () => Task.FromResult($"Windows build {_sys.OsBuild}, server={_sys.IsServer}, arm64={_sys.IsArm64}, RAM {_sys.TotalRamGb:N1} GB, free disk {_sys.FreeDiskGb():N1} GB, user {_sys.UserName}, elevated={_sys.IsElevated}"));
        await Section("Virtualization", () => Task.FromResult("enabled in firmware: " + (_sys.VirtualizationEnabled?.ToString() ?? "unknown")));
        await Section("WSL status", () => RunTool("wsl.exe", "--status"));
        // This stays empty if the wsl call throws, so the default-distro check later finds nothing
        // to match.
        string? wslList = "";
        await Section("WSL distributions", async () =>
        {
            // The assignment inside the lambda keeps the cleaned list for the hint analysis after
            // all sections are written.
            return wslList = await RunTool("wsl.exe", "-l", "-v");
        });
        // Joining an empty adapter list gives "", which DefaultIfEmpty turns into "none".
        await Section("Active VPN-like adapters", () => Task.FromResult(string.Join(", ", _sys.ActiveVpnAdapters()).DefaultIfEmpty("none")));
        await Section("WinHTTP proxy", () => RunTool("netsh.exe", "winhttp", "show", "proxy"));
        await Section("Docker environment", () => Task.FromResult($"DOCKER_HOST={_sys.GetEnv("DOCKER_HOST")}; DOCKER_CONTEXT={_sys.GetEnv("DOCKER_CONTEXT")}"));
        await Section("docker-users group", () => RunTool("net.exe", "localgroup", "docker-users"));
        // The raw file text is shown, not the parsed settings, so a malformed config.json is still
        // visible as written.
        await Section("Settings (config.json; passwords are never stored there)", () => Task.FromResult(File.Exists(_config.FilePath) ? File.ReadAllText(_config.FilePath) : "(no config.json)"));
        await Section("Port check", () =>
        {
            // The port comes from the saved settings, or from the defaults when there are none.
            var port = _config.LoadOrDefault().Port;
            return Task.FromResult(_sys.IsPortInUse(port) ? $"Port {port} is in use" : $"Port {port} is free");
        });
        // Locate refreshes ExePath, which both the next section and the IsInstalled check below
        // depend on. It runs outside Section, so an exception here is not turned into a
        // placeholder.
        _docker.Locate();
        await Section("Docker locations", () => Task.FromResult($"docker.exe: {_docker.ExePath ?? "not found"}{Environment.NewLine}Docker Desktop.exe: {_starter.FindDockerDesktopExe() ?? "not found"}"));
        await Section("Docker installer logs (last 40 lines each)", () =>
        {
            var lines = new List<string>();
            // Two folders are searched: Docker under the per-user local app data, and
            // DockerDesktop under the all-users program data. A missing folder is skipped.
            foreach (var d in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Docker"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DockerDesktop") })
            {
                if (!Directory.Exists(d)) continue;
                foreach (var f in Directory.EnumerateFiles(d, "install-log*.txt"))
                {
                    lines.Add("--- " + f);
                    lines.AddRange(File.ReadLines(f).TakeLast(40));
                }
            }
            return Task.FromResult(lines.Count == 0 ? "(none found)" : string.Join(Environment.NewLine, lines));
        });

        // This stays empty when docker.exe is missing or the logs call throws, so hints then come
        // only from recentToolOutput.
        string logs = "";
        if (_docker.IsInstalled)
        {
            await Section("docker version", async () => (await _docker.RunAsync(ct, "version").ConfigureAwait(false)).Output);
            await Section("docker info", async () => (await _docker.RunAsync(ct, "info").ConfigureAwait(false)).Output);
            await Section("docker ps -a", async () => (await _docker.RunAsync(ct, "ps", "-a").ConfigureAwait(false)).Output);
            // The assignment captures the log tail for the hint analysis as well as for the
            // section.
            await Section("PellaDex container log (last 100 lines)", async () => logs = await _docker.LogsTailAsync("pelladex", 100, ct).ConfigureAwait(false));
        }
        else
        {
            await Section("Docker", () => Task.FromResult("docker.exe not found"));
        }

        // The newline between the two texts keeps single-line patterns from matching across the
        // join.
        var hints = KnownIssueHints.Analyze(logs + Environment.NewLine + recentToolOutput, wslList);
        // The section is left out entirely when no hint matches.
        if (hints.Count > 0)
            await Section("Known issues detected", () => Task.FromResult(string.Join(Environment.NewLine + Environment.NewLine, hints)));

        await Section("install.log (last 80 lines)", () => Task.FromResult(File.Exists(_logPath) ? string.Join(Environment.NewLine, File.ReadLines(_logPath).TakeLast(80)) : "(no log)"));

        Directory.CreateDirectory(_sys.DataDirectory);
        // The name uses local time to the second, so two runs within the same second produce the
        // same file name.
        var file = Path.Combine(_sys.DataDirectory, $"diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(file, sb.ToString(), Encoding.UTF8, ct).ConfigureAwait(false);

        try
        {
            // The file just written counts among the ten kept. With 12 files, the two with the
            // oldest write times are deleted.
            foreach (var old in new DirectoryInfo(_sys.DataDirectory).GetFiles("diagnostics-*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Skip(10))
                old.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return file;
    }
}

internal static class StringExtensions
{
    public static string DefaultIfEmpty(this string s, string fallback) => s.Length == 0 ? fallback : s;
}

/// <summary>
/// Known one-off failures and the fix. wsl.exe prints UTF-16 with NUL bytes (they are stripped
/// before scanning); the default distro is recognized by the '*' marker of <c>wsl -l -v</c>.
/// </summary>
public static class KnownIssueHints
{
    /// <summary>
    /// Each pattern is checked independently and case-sensitively, so several hints can be
    /// returned, always in this order. Null text is treated as empty, and a null wslList skips the
    /// default-distro check.
    /// </summary>
    public static IReadOnlyList<string> Analyze(string text, string? wslList = null)
    {
        var found = new List<string>();
        text ??= "";
        if (Regex.IsMatch(text, "terminal prompts disabled"))
            found.Add("Git could not clone a private repository over https:// because no credentials were given (\"terminal prompts disabled\", exit code 128). Use the SSH address (git@github.com:ORG/REPO.git) with the SSH key from setup, or use a personal access token.");
        if (Regex.IsMatch(text, "Host key verification failed"))
            found.Add("\"Host key verification failed\": the Git provider is not in PellaDex's known hosts. Run Reconfigure, choose the SSH key option and select that provider.");
        if (Regex.IsMatch(text, "Permission denied \\(publickey\\)"))
            found.Add("\"Permission denied (publickey)\": the Git provider does not accept PellaDex's SSH key. Add the public key to the account (or as a deploy key on the repository). If the organization uses SAML SSO on GitHub, also choose Configure SSO, then Authorize, next to the key.");
        // ".*" does not cross a newline, so the chmod message and the path must be on one line.
        if (Regex.IsMatch(text, "chmod: cannot access .*\\.ssh/config"))
            found.Add("Harmless start-up warning: there is no SSH config file. Setting up the SSH key through Reconfigure creates one.");
        if (Regex.IsMatch(text, "toomanyrequests"))
            found.Add("Docker Hub's download limit was reached (\"toomanyrequests\"). Wait a few hours, or sign in to Docker Desktop with a free Docker account, then try again.");
        if (Regex.IsMatch(text, "x509: certificate signed by unknown authority"))
            found.Add("A certificate error usually means a company proxy or firewall re-signs HTTPS traffic. Ask IT to add their root certificate to Docker Desktop (Settings, Resources, Proxies) or to allow hub.docker.com directly.");
        if (Regex.IsMatch(text, "no space left on device"))
            found.Add("The disk Docker uses is full. Free some space (or move Docker's disk image in Docker Desktop, Settings, Resources, Advanced) and try again.");
        // (?m) makes ^ match at every line start, so a row such as "  * docker-desktop   Running
        // 2" counts wherever it appears in the list.
        if (wslList is not null && Regex.IsMatch(wslList, @"(?m)^\s*\*\s+docker-desktop"))
            found.Add("Your default WSL distribution is \"docker-desktop\". Typing 'wsl' opens Docker's internal VM, where the docker command is not supported. PellaDex Setup does not need it: use PowerShell for docker commands, or open a Linux shell with 'wsl -d Ubuntu' after installing it with 'wsl --install -d Ubuntu'.");

        return found;
    }
}
