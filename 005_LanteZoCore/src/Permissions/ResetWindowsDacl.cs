/*
 * Holds inherited ACL bytes in an immutable array as an Access-section change.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Permissions;

internal sealed record ResetWindowsDacl(ImmutableArray<byte> InheritedAcl) : PermissionDelta(PermissionSections.Access);
