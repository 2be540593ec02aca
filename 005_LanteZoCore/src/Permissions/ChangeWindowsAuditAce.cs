/*
 * Pairs expected and replacement audit ACEs under Audit, where Occurrence may be null.
 */
namespace LanteZo.Core.Permissions;

internal sealed record ChangeWindowsAuditAce(int? Occurrence, WindowsAuditAce Expected, WindowsAuditAce Replacement) : PermissionDelta(PermissionSections.Audit);
