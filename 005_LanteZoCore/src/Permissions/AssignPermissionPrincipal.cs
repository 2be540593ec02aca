using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

/// <summary>
/// The section is the owner or the group, after the principal this assigns.
/// </summary>
public sealed record AssignPermissionPrincipal(bool IsOwner, Principal Principal)
    : PermissionDelta(IsOwner ? PermissionSections.Owner : PermissionSections.Group);
