namespace LanteZo.Core.Permissions;

/// <summary>
/// One planned native call of a permission change: the change it applies, the snapshot expected
/// after it, and the call that applies it.
/// </summary>
internal sealed record PermissionChangeStage(PermissionDelta Change, PermissionSnapshot Expected, string NativeCall);
