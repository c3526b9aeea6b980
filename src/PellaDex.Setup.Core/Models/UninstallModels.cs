namespace PellaDex.Setup.Models;

/// <summary>
///     The three things an uninstall can remove, in the order it removes them.
///     <list type="bullet">
///         <item><see cref="PellaDexContainers" /> — PellaDex's Docker containers and images.</item>
///         <item><see cref="PellaDexData" /> — PellaDex's Docker volumes.</item>
///         <item><see cref="DockerDesktop" /> — Docker Desktop itself.</item>
///     </list>
///     The caller decides which of these to act on — see <see cref="UninstallSelection" />.
/// </summary>
public enum UninstallStep
{
    PellaDexContainers,
    /// <summary>
    /// Removing volumes deletes the data kept in them.
    /// </summary>
    PellaDexData,
    /// <summary>
    /// Last, because removing containers, images and volumes goes through Docker itself.
    /// </summary>
    DockerDesktop
}
