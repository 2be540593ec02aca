/*
 * Wraps a single inheritance action as an internal change to the Access section.
 */
namespace LanteZo.Core.Permissions;

internal sealed record ChangeWindowsInheritance(WindowsInheritanceAction Action) : PermissionDelta(PermissionSections.Access);
