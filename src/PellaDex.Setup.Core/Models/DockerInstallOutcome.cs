/*
 * The two results of a Docker install: installed, or a reboot is required.
 */
namespace PellaDex.Setup.Models;

public enum DockerInstallOutcome
{
    Installed,
    RebootRequired
}
