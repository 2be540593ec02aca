/*
 * Pairs an expected ACE with its replacement and an Occurrence count, under Access.
 */
namespace LanteZo.Core.Permissions;

public sealed record ChangeWindowsAce(int Occurrence, WindowsAce Expected, WindowsAce Replacement) : PermissionDelta(PermissionSections.Access);
