/*
 * Carries no data, so its type alone marks this Access-section change.
 */
namespace LanteZo.Core.Permissions;

internal sealed record ConvertWindowsInheritance() : PermissionDelta(PermissionSections.Access);
