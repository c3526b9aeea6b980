/*
 * Answers questions about the local Windows computer by reading the OS, registry, CPU, network and
 * drives each time a member is read, with nothing cached. Registry reads go through the 64-bit
 * view and give null, or an empty string for MachineGuid, when a key or value is missing.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace PellaDex.Setup.Infrastructure;

/// <summary>Facts about this Windows computer; every member reads them when asked.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemInfo : ISystemInfo
{
    private const int PF_VIRT_FIRMWARE_ENABLED = 21;

    private static readonly string[] VpnWords =
        { "VPN", "WireGuard", "OpenVPN", "Cisco AnyConnect", "GlobalProtect", "FortiClient", "TAP-Windows" };

    public int OsBuild => Environment.OSVersion.Version.Build;

    /// <summary>
    /// Any other InstallationType value, or none, counts as a client Windows.
    /// </summary>
    public bool IsServer => ReadLocalMachine(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType")
        is "Server" or "Server Core";

    public bool IsArm64 => RuntimeInformation.OSArchitecture == Architecture.Arm64;

    public bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public bool IsSystemAccount
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }

    public bool? VirtualizationEnabled
    {
        get
        {
            // Windows hides the firmware switch once a hypervisor runs (Hyper-V, WSL 2, virtualization-based
            // security), so a present hypervisor (CPUID leaf 1, ECX bit 31) counts as virtualization turned on.
            if (X86Base.IsSupported && (X86Base.CpuId(1, 0).Ecx & (1 << 31)) != 0) return true;
            // Without a visible hypervisor, asks kernel32 whether firmware virtualization is on;
            // null means the answer could not be obtained.
            try { return IsProcessorFeaturePresent(PF_VIRT_FIRMWARE_ENABLED); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        }
    }

    /// <summary>
    /// The GC's available memory can be lowered by a container or job limit below the installed
    /// RAM. Dividing by 2^30 gives GiB, so 17179869184 bytes reads as 16.0.
    /// </summary>
    public double TotalRamGb => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0;

    public string UserName => Environment.UserName;

    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PellaDex");

    /// <summary>
    /// ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process. Empty entries
    /// are dropped and duplicates removed case-insensitively, so a 64-bit process gets two roots
    /// when the x86 folder differs.
    /// </summary>
    public IReadOnlyList<string> ProgramFilesRoots => new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }
        .Where(p => p.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    public double FreeDiskGb()
    {
        // Free space is measured on the drive that holds the system folder, falling back to C:\
        // when no root can be read.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        return new DriveInfo(systemDrive).AvailableFreeSpace / 1073741824.0;
    }

    public bool IsPortInUse(int port)
        => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);

    /// <summary>
    /// An adapter counts when it is up and is either a point-to-point or tunnel type or has one of
    /// VpnWords in its description; the adapter names are returned.
    /// </summary>
    public IReadOnlyList<string> ActiveVpnAdapters() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up
            && (n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                || VpnWords.Any(w => n.Description.Contains(w, StringComparison.OrdinalIgnoreCase))))
        .Select(n => n.Name)
        .ToList();

    public string? GetEnv(string name) => Environment.GetEnvironmentVariable(name);

    public string MachineGuid => ReadLocalMachine(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") ?? "";

    private static string? ReadLocalMachine(string key, string name)
    {
        // The 64-bit view, so a 32-bit process reads the same values as Windows itself.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var sub = root.OpenSubKey(key);
        return sub?.GetValue(name) as string;
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsProcessorFeaturePresent(int processorFeature);
}
