namespace PellaDex.Setup.Models;

/// <summary>Why the setup failed, so the caller can decide what to do about it.</summary>
public enum SetupErrorKind
{
    /// <summary>
    /// General is the fallback when no more specific kind fits.
    /// </summary>
    General,
    /// <summary>
    /// The given settings were invalid.
    /// </summary>
    InvalidSettings,
    /// <summary>The computer needs a restart before setup can go on.</summary>
    RestartRequired,
    /// <summary>The account may not use Docker yet.</summary>
    DockerPermission,
    /// <summary>Operating system isn't supported.</summary>
    Unsupported,
    /// <summary>The user cancelled.</summary>
    Cancelled
}
