/*
 * Records whether an action on a permission section and scope is available, and optionally why.
 */
namespace LanteZo.Core.Permissions;

public sealed record PermissionCapability(
    PermissionSections Section,
    PermissionAction Action,
    PermissionScope Scope,
    PermissionAvailability Availability,
    string? Reason = null);
