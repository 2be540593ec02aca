/*
 * Records adding one Windows ACE as a change to the Access section.
 */
namespace LanteZo.Core.Permissions;

public sealed record AddWindowsAce(WindowsAce Entry) : PermissionDelta(PermissionSections.Access);
