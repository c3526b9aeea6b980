/*
 * Exposes facts about the host (OS build, architecture, elevation, account, RAM, data and program
 * directories, machine ID), plus methods that query free disk space, port use, active VPN adapters
 * and environment variables.
 */
namespace PellaDex.Setup.Infrastructure;

public interface ISystemInfo
{
    int OsBuild { get; }
    bool IsServer { get; }
    bool IsArm64 { get; }
    bool IsElevated { get; }
    bool IsSystemAccount { get; }
    bool? VirtualizationEnabled { get; }
    double TotalRamGb { get; }
    string UserName { get; }
    string DataDirectory { get; }
    IReadOnlyList<string> ProgramFilesRoots { get; }

    double FreeDiskGb();
    bool IsPortInUse(int port);
    IReadOnlyList<string> ActiveVpnAdapters();
    string? GetEnv(string name);

    string MachineGuid { get; }
}
