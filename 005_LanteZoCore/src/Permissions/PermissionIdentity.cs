using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

/// <summary>Identity anchors for the subject at load time.</summary>
/// <param name="Object">Filesystem identity observed during the last load.</param>
/// <param name="MountInstance">Opaque identity of the mount the object was loaded from.</param>
/// <param name="Kind">Object kind observed at the same moment.</param>
/// <param name="Authority">Ownership authority active during the load.</param>
public sealed record PermissionIdentity(
    FileIdentity Object,
    string MountInstance,
    PermissionObjectKind Kind,
    PermissionAuthority Authority);
