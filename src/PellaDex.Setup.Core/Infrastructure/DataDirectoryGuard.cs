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

    /// <summary>
    /// Broad groups whose inherited rules are ignored below.
    /// </summary>
    private static readonly SecurityIdentifier[] OtherUsers =
    {
        new(WellKnownSidType.BuiltinUsersSid, null),
        new(WellKnownSidType.AuthenticatedUserSid, null),
        new(WellKnownSidType.WorldSid, null),
    };

    /// <summary>Throws when <paramref name="dir"/> exists and users other than administrators may write into it:
    /// its owner is not Administrators, SYSTEM or the account running setup, or any rule, set on the folder or
    /// inherited, lets another user account write. For Users, Authenticated Users and Everyone only rules set on
    /// the folder itself count: every folder under %ProgramData% inherits a Users rule that lets users create
    /// files and folders, so the inherited rules of a stock folder would always refuse.</summary>
    public static void ThrowIfUntrusted(string dir)
    {
        var folder = new DirectoryInfo(dir);
        // A folder that does not exist yet has no owner or rules to check.
        if (!folder.Exists) return;
        var security = folder.GetAccessControl();
        var self = WindowsIdentity.GetCurrent().User;
        bool Trusted(IdentityReference? id) => id is SecurityIdentifier sid && (sid == self
            || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid));
        var refusal = $"The folder {dir} can be changed by other users of this computer, so setup will not run as administrator with it. "
            + "Remove the write access of Users and Everyone from that folder, or delete the folder, then run setup again.";
        // Checked before the rules, because an owner can rewrite the ACL whatever the rules say.
        if (!Trusted(security.GetOwner(typeof(SecurityIdentifier)))) throw new SetupException(refusal);
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            // Deny rules are not counted. Outside the three broad groups, only account SIDs are
            // checked, so other group SIDs never refuse. The cast holds because the rules were
            // requested as SecurityIdentifier.
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & WriteRights) != 0
                && (OtherUsers.Contains(rule.IdentityReference)
                    ? !rule.IsInherited
                    : ((SecurityIdentifier)rule.IdentityReference).IsAccountSid() && !Trusted(rule.IdentityReference)))
            {
                throw new SetupException(refusal);
            }
        }
    }
}
