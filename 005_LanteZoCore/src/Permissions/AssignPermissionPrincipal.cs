using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

/// <summary>
/// Unlike the other deltas, this passes no section to the base record.
/// </summary>
public sealed record AssignPermissionPrincipal(bool IsOwner, Principal Principal) : PermissionDelta;
