using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Infrastructure;

/// <summary>Refuses to run elevated with a data folder that ordinary users can change.</summary>
[SupportedOSPlatform("windows")]
public static class DataDirectoryGuard
{
    // Only the bits that let a user write; Write, Modify and FullControl all include WriteData, and a
    // read-only rule (whose bits Modify also contains) must not count.
    private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    private static readonly SecurityIdentifier[] OtherUsers =
    {
        new(WellKnownSidType.BuiltinUsersSid, null),
        new(WellKnownSidType.AuthenticatedUserSid, null),
        new(WellKnownSidType.WorldSid, null),
    };

    /// <summary>Throws when <paramref name="dir"/> exists and users other than administrators may write into it.
    /// Only rules set on the folder itself count: every folder under %ProgramData% inherits a Users rule that
    /// lets users create files and folders, so the inherited rules of a stock folder would always refuse.</summary>
    public static void ThrowIfUntrusted(string dir)
    {
        var folder = new DirectoryInfo(dir);
        if (!folder.Exists) return;
        var rules = folder.GetAccessControl().GetAccessRules(true, false, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & WriteRights) != 0
                && OtherUsers.Contains(rule.IdentityReference))
            {
                throw new SetupException(
                    $"The folder {dir} can be changed by other users of this computer, so setup will not run as administrator with it. "
                    + "Remove the write access of Users and Everyone from that folder, or delete the folder, then run setup again.");
            }
        }
    }
}
