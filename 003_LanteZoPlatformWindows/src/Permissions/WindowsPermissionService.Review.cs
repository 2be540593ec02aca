using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>Writes beyond an ordinary access-rule edit that a review may qualify; none by default.</summary>
[Flags]
internal enum WindowsQualifiedWrites
{
    None = 0,
}

/// <summary>Whether an inspected object may be reviewed for a change on the ordinary or the authorized route.</summary>
internal sealed partial class WindowsPermissionService
{
    private const ushort DaclProtectedControl = 0x1000;

    /// <summary>The sections an ordinary access-rule edit is verified against.</summary>
    private const PermissionSections EditSections =
        PermissionSections.Owner | PermissionSections.Group | PermissionSections.Access | PermissionSections.Inheritance;

    /// <summary>
    /// The first reason an ordinary edit of this object's access rules cannot be reviewed, in this
    /// order, or null when it can: an elevated window, a binding problem, an object that is not a
    /// bound file or folder on a writable local NTFS volume, unread owner, access rules or control,
    /// and sections whose revision cannot be read.
    /// </summary>
    internal static string? EditRefusal(PermissionSnapshot snapshot, WindowsQualifiedWrites qualified)
    {
        if (ReviewedPermissionOperation.ProcessRefusal() is { } process)
            return process;
        if (snapshot.BindingProblem is { } binding)
            return binding;
        if (snapshot is not { Model: PermissionModel.Windows, Subject.Authority.Kind: PermissionAuthorityKind.Local,
                Binding: { ReadOnly: false, FileSystem: "NTFS", Identity.Kind: PermissionObjectKind.RegularFile or PermissionObjectKind.Directory } })
            return "Changing access rules requires a bound file or folder on a writable local NTFS volume.";
        if (!snapshot.Owner.Value.HasValue)
            return "LanteZo could not read the original object's owner.";
        if (snapshot.Access is not { Status: PermissionReadStatus.Present, Value.Acl: WindowsDacl { Form: WindowsDaclForm.Entries } })
            return "LanteZo could not read the original object's access rules.";
        if (snapshot.Inheritance is not { Status: PermissionReadStatus.Present, Value: not null })
            return "LanteZo could not read the original object's inheritance control.";
        return PermissionRevision.Read(snapshot, EditSections) is null
            ? "The security sections needed to verify the change are unavailable."
            : null;
    }

    /// <summary>
    /// A folder-only grant needs an ordinary edit to be possible on a directory whose DACL is not
    /// protected from inheritance and holds only plain allow and deny entries.
    /// </summary>
    internal bool CanReviewFolderOnly(PermissionSnapshot snapshot) =>
        EditRefusal(snapshot, WindowsQualifiedWrites.None) is null
        && snapshot.Binding?.Identity.Kind == PermissionObjectKind.Directory
        && snapshot.Inheritance.Value is { } control && (control.Flags & DaclProtectedControl) == 0
        && snapshot.Access.Value?.Acl is WindowsDacl dacl
        && dacl.Entries.All(entry => entry.Kind is WindowsAceKind.Allow or WindowsAceKind.Deny && entry.Principal is not null && entry.Mask is not null);

    /// <summary>
    /// An inspection can be bound to an authorized change only when it read a Windows object on a
    /// local NTFS volume and bound it with its link count.
    /// </summary>
    private static bool CanBindAuthorizedInspection(PermissionSnapshot snapshot) =>
        snapshot is { Model: PermissionModel.Windows, Subject.Authority.Kind: PermissionAuthorityKind.Local,
            Binding: { FileSystem: "NTFS", LinkCount: not null } }
        && snapshot.BindingProblem is null;
}
