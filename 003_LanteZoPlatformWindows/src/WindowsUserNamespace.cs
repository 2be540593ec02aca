using System.Security.AccessControl;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Accepts a folder as the invoker's own only when it is owned by the invoker, LocalSystem or
/// Administrators and no one else is allowed to change it. Entries that are not qualified ACEs
/// are not guessed at.
/// </summary>
internal static class WindowsUserNamespace
{
    /// <summary>
    /// An allowed entry holding any of these bits for anyone but the invoker, LocalSystem or
    /// Administrators makes the folder foreign.
    /// </summary>
    private const uint ChangeRights =
        (uint)(FileSystemRights.Delete | FileSystemRights.WriteData | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership) |
        0x40000000u | 0x10000000u;

    internal const string LocalSystem = "S-1-5-18";
    internal const string Administrators = "S-1-5-32-544";

    internal enum Problem { None, NotUserNamespace, UnqualifiedEntry, ForeignWriter }

    /// <summary>
    /// A null owner is never trusted. SIDs are compared as exact strings.
    /// </summary>
    internal static bool IsTrustedOwner(string? owner, string invoker)
        => owner != null && (owner == invoker || owner == LocalSystem || owner == Administrators);

    internal static Problem Check(RawSecurityDescriptor security, string invoker)
    {
        ArgumentNullException.ThrowIfNull(security);
        // The owner can always rewrite the ACL, so it must be trusted itself. A null DACL grants
        // everyone access and is rejected, as is an empty one.
        if (!IsTrustedOwner(security.Owner?.Value, invoker) || security.DiscretionaryAcl is not { Count: > 0 } acl)
            return Problem.NotUserNamespace;
        foreach (var ace in acl)
        {
            // Custom or compound entries are reported, not interpreted.
            if (ace is not QualifiedAce qualified)
                return Problem.UnqualifiedEntry;
            // Deny entries only remove rights, and inherit-only entries do not apply to the folder
            // itself. Neither can add a writer.
            if (qualified.AceQualifier != AceQualifier.AccessAllowed ||
                (qualified.AceFlags & AceFlags.InheritOnly) != 0) continue;
            var sid = qualified.SecurityIdentifier.Value;
            if (sid != invoker && sid != LocalSystem && sid != Administrators &&
                (qualified.AccessMask & ChangeRights) != 0)
                return Problem.ForeignWriter;
        }
        return Problem.None;
    }
}
