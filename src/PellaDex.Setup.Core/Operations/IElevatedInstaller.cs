using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>Elevated Docker Desktop install and uninstall.</summary>
public interface IElevatedInstaller
{
    /// <summary>Install Docker Desktop elevated, reporting progress as the installer runs.</summary>
    Task<DockerInstallOutcome> InstallDockerAsync(
        IProgress<SetupProgress> progress,
        CancellationToken ct
    );

    /// <summary>Uninstall Docker Desktop elevated.</summary>
    Task UninstallDockerDesktopAsync(
        CancellationToken ct
    );
}
