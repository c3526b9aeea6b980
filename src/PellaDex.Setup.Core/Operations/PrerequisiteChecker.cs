/*
 * Checks whether this computer can run the setup, using values read through ISystemInfo. The
 * checks produce an ordered list of results. Blockers cover running as SYSTEM and a Windows build
 * below the minimum. Warnings cover Windows Server, low disk space, low memory, virtualization
 * being off and an active VPN. When no check applies, the list holds a single Ok entry, so the
 * list is never empty. HasBlocker lets callers decide whether to stop.
 */
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Prerequisite checks. Any BLOCKER stops the flow; WARNINGs are shown but
/// the user may proceed.
/// </summary>
public sealed class PrerequisiteChecker
{
    /// <summary>
    /// Build 19045 passes this check; 18363 adds a blocker.
    /// </summary>
    public const int MinimumBuild = 19041;           // Windows 10 2004
    public const double MinimumFreeDiskGb = 15;
    public const double RecommendedRamGb = 8;

    private readonly ISystemInfo _sys;

    public PrerequisiteChecker(ISystemInfo sys)
    {
        _sys = sys;
    }

    public IReadOnlyList<CheckResult> Run()
    {
        var results = new List<CheckResult>();

        if (_sys.IsSystemAccount)
            results.Add(new CheckResult("account", CheckSeverity.Blocker,
                "Setup cannot run as the SYSTEM account because Docker Desktop needs a signed-in user. Run it as the user who will use PellaDex.", false));

        if (_sys.OsBuild < MinimumBuild)
            results.Add(new CheckResult("windows", CheckSeverity.Blocker,
                $"Windows 10 version 2004 (build {MinimumBuild}) or newer is required. You have build {_sys.OsBuild}. Please run Windows Update.", false));

        if (_sys.IsServer)
            results.Add(new CheckResult("server", CheckSeverity.Warning,
                "Windows Server detected. Docker Desktop is not supported on Windows Server; setup can only use a Docker engine that is already installed.", false));

        var freeGb = _sys.FreeDiskGb();
        if (freeGb < MinimumFreeDiskGb)
            results.Add(new CheckResult("disk", CheckSeverity.Warning,
                $"Only {freeGb:N1} GB free on the system drive. At least {MinimumFreeDiskGb:N0} GB is recommended.", true));

        var ram = _sys.TotalRamGb;
        // A RAM value of 0 or below is taken as unknown and skips the warning; 6 GB warns, 8 GB
        // does not.
        if (ram > 0 && ram < RecommendedRamGb)
            results.Add(new CheckResult("ram", CheckSeverity.Warning,
                $"This computer has {_sys.TotalRamGb:N1} GB of memory. Docker gets about half of it; PellaDex recommends at least 4 GB for itself.", true));

        // Compared with false explicitly, so only a reported false adds the warning.
        if (_sys.VirtualizationEnabled == false)
            results.Add(new CheckResult("virtualization", CheckSeverity.Warning,
                "Virtualization is turned off. Docker Desktop needs it: turn on virtualization (Intel VT-x or AMD-V) in your computer's firmware (BIOS/UEFI) settings, then run setup again.", true));

        // Only the first adapter is named in the message, however many are active.
        var vpns = _sys.ActiveVpnAdapters();
        if (vpns.Count > 0)
            results.Add(new CheckResult("vpn", CheckSeverity.Warning,
                "A VPN looks active (" + vpns[0] + "). VPNs can break Docker networking; if setup fails, disconnect it and try again.", true));

        // The Ok entry is added only when no blocker or warning was found.
        if (results.Count == 0)
            results.Add(new CheckResult("ok", CheckSeverity.Ok, "Your computer meets the requirements.", false));

        return results;
    }

    public static bool HasBlocker(IEnumerable<CheckResult> results) =>
        results.Any(c => c.Severity == CheckSeverity.Blocker);
}
