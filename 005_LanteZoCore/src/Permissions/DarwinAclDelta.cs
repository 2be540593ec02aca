/*
 * Groups Darwin ACL edits as permission deltas that always target the Access section.
 */
using System.Collections.Immutable;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LanteZo.Core.Permissions;

public abstract record DarwinAclDelta : PermissionDelta
{
    protected DarwinAclDelta() : base(PermissionSections.Access) { }
}
