namespace PellaDex.Setup.Models;

/// <summary>How the installation is being (re)performed.</summary>
public enum InstallKind
{
    Fresh,
    /// <summary>
    /// KeepData and Clean are opposites on whether existing data is kept.
    /// </summary>
    KeepData,
    Clean,
    Reconfigure
}
