/*
 * Implements the same installer interface without elevation or a helper process: both methods pass
 * their arguments straight to DockerDesktopInstaller and return its task unchanged.
 */
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Runs Docker Desktop install/uninstall in-process.
/// </summary>
public sealed class InProcessElevatedInstaller : IElevatedInstaller
{
    private readonly DockerDesktopInstaller _installer;

    public InProcessElevatedInstaller(DockerDesktopInstaller installer)
    {
        _installer = installer;
    }

    public Task<DockerInstallOutcome> InstallDockerAsync(IProgress<SetupProgress>? progress, CancellationToken ct) =>
        _installer.InstallAsync(progress, ct);

    public Task UninstallDockerDesktopAsync(CancellationToken ct) => _installer.UninstallAsync(ct);
}
