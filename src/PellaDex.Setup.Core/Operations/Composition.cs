/*
 * Builds the Windows service graph for setup and converts the local time zone id to an IANA id.
 * Create takes these steps in order. It checks the data directory when elevated, then opens a file
 * log inside that directory. It shares one process runner, clock and shell across the Docker
 * components, then creates a config store. The telemetry client reads the telemetry switch from
 * that store on each send. The diagnostics, the Docker installer and the caller-built elevated
 * installer all feed one SetupService, which Create returns wrapped in the telemetry decorator.
 */
using System.Runtime.Versioning;
using PellaDex.Setup.Diagnostics;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Telemetry;

namespace PellaDex.Setup.Operations;

public static class TimezoneHelper
{
    // Windows timezone ids convert to IANA. "" means "unknown".
    public static string DetectIana()
    {
        // An id that contains a slash, such as "Europe/Berlin", or the id "UTC" is already
        // IANA-style and is returned unchanged. A Windows id such as "W. Europe Standard Time"
        // goes through TimeZoneInfo.TryConvertWindowsIdToIanaId instead.
        var id = TimeZoneInfo.Local.Id;
        if (id.Contains('/') || id == "UTC")
        {
            return id;
        }

        return TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && iana is not null ? iana : "";
    }
}

// Builds the fully-wired service graph behind ISetupWorkflow.
[SupportedOSPlatform("windows")]
public static class Composition
{
    // The Docker Desktop installer with production wiring: download plus Authenticode verification.
    public static DockerDesktopInstaller CreateDockerInstaller(ILog log) => new(
        new WindowsSystemInfo(),
        new HttpDownloader(),
        new WindowsAuthenticodeVerifier(),
        new ProcessRunner(),
        new SystemClock(),
        log);

    /// <summary>
    /// The log and the telemetry client come back through out parameters so the caller can use
    /// them. elevatedFactory receives the same system info, installer and log that the rest of the
    /// graph uses.
    /// </summary>
    public static ISetupWorkflow Create(
        Func<ISystemInfo, DockerDesktopInstaller, ILog, IElevatedInstaller> elevatedFactory,
        string selfExePath, string version, out ILog log, out ITelemetryClient telemetry)
    {
        ISystemInfo sys = new WindowsSystemInfo();
        // The directory is checked before the log file on the next line is created inside it.
        if (sys.IsElevated) DataDirectoryGuard.ThrowIfUntrusted(sys.DataDirectory);
        var logPath = Path.Combine(sys.DataDirectory, "install.log");
        log = new FileLog(logPath);
        IProcessRunner runner = new ProcessRunner();
        IClock clock = new SystemClock();
        IShell shell = new ShellLauncher();
        var docker = new DockerClient(runner, sys);
        var dockerGuard = new DockerTargetGuard(docker, sys, runner, clock, log);
        var engine = new DockerEngineStarter(docker, sys, shell, clock, log);
        var containers = new ContainerManager(docker, sys, new HttpProbe(), clock, log);
        var config = new ConfigStore(sys.DataDirectory);
        telemetry = new HttpTelemetryClient(new HttpTelemetryDependencies(sys, clock, log, version,
            // Re-read the saved choice at send time.
            () => config.LoadOrDefault().EnableTelemetry), null);
        if (telemetry is HttpTelemetryClient httpTelemetry)
            // Start-of-run status line.
            httpTelemetry.LogStartupStatus();
        var diag = new DiagnosticsService(docker, sys, runner, engine, config, logPath, version, telemetry);
        // This installer is wired like CreateDockerInstaller but reuses this graph's runner and
        // clock. Only elevatedFactory receives it.
        var dockerInstaller = new DockerDesktopInstaller(
            sys, new HttpDownloader(), new WindowsAuthenticodeVerifier(), runner, clock, log);
        var inner = new SetupService(sys, docker, new PrerequisiteChecker(sys), dockerGuard, engine, containers, new RepositoryService(docker, log), new SshService(docker), diag, config, elevatedFactory(sys, dockerInstaller, log), new RunOnceResumeRegistration(), shell, log, selfExePath);
        return new TelemetrySetupWorkflow(inner, telemetry, sys, clock, config);
    }
}
