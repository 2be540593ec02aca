namespace LanteZo.Core.Permissions;

/// <summary>The sections a retained Linux source folder of an inherited-ACL reset is revisioned over.</summary>
internal static class PermissionObjectRevision
{
    /// <summary>Its ownership, mode, access ACL and the default ACL the descendants take.</summary>
    internal const PermissionSections DefaultSections = PermissionSections.Owner | PermissionSections.Group
        | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Defaults;
}
