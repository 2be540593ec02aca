/*
 * Bundles a permission snapshot with its verification; the flags default to false, and the detail
 * and attested revision default to null.
 */
namespace LanteZo.Core.Permissions;

internal sealed record PermissionReadBack(
    PermissionSnapshot Snapshot, PermissionVerification Verification,
    bool FolderChanged = false, string? Detail = null, bool Reconnected = false,
    PermissionRevision? AttestedRevision = null);
