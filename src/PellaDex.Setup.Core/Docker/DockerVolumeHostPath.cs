using System.Runtime.Versioning;

namespace PellaDex.Setup.Docker;

/// <summary>
/// Where the PellaDex volume's data lives on the Windows side when Docker Desktop serves the
/// engine from WSL2. A volume mountpoint under /var/lib/docker maps onto a Windows path under
/// Docker Desktop's WSL data disk.
/// </summary>
public static class DockerVolumeHostPath
{
    private const string DockerLibPrefix = "/var/lib/docker";

    /// <summary>Candidate Windows equivalents of a Linux volume mountpoint, most preferred first.
    /// Purely string-based and OS independent, so it can be unit tested anywhere.</summary>
    public static IEnumerable<string> CandidateWindowsDataPaths(string linuxMountpoint)
    {
        // Null, blank or non-Docker mountpoints yield no candidates, so resolution returns null.
        if (string.IsNullOrWhiteSpace(linuxMountpoint) || !linuxMountpoint.StartsWith(DockerLibPrefix, StringComparison.Ordinal))
            yield break;

        // Keeps the leading slash as a backslash, so "/var/lib/docker/volumes/v/_data" becomes
        // "\volumes\v\_data" and is appended directly to each root.
        var suffix = linuxMountpoint[DockerLibPrefix.Length..].Replace('/', '\\');
        foreach (var root in DockerDesktopWslRoots)
            yield return root + suffix;
    }

    /// <summary>First candidate that exists, with "\local_clones\" appended. Null off-Windows or
    /// when Docker's data disk is not reachable on this machine.</summary>
    [SupportedOSPlatform("windows")]
    public static string? TryResolveLocalClonesWindowsPath(string linuxMountpoint)
    {
        // Off Windows this returns null before any directory is probed.
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var candidate in CandidateWindowsDataPaths(linuxMountpoint))
        {
            // Roots are probed in array order, so the first existing one wins. The result always
            // ends with exactly one separator.
            if (Directory.Exists(candidate))
                return Path.Combine(candidate, "local_clones").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        return null;
    }

    // Docker Desktop's WSL data roots: the docker-desktop distro's data disk first, then the
    // legacy docker-desktop-data distro. Both WSL share prefixes are probed.
    private static readonly string[] DockerDesktopWslRoots =
    {
        @"\\wsl$\docker-desktop\mnt\docker-desktop-disk\data\docker",
        @"\\wsl.localhost\docker-desktop\mnt\docker-desktop-disk\data\docker",
        @"\\wsl$\docker-desktop-data\data\docker",
        @"\\wsl.localhost\docker-desktop-data\data\docker",
    };
}
