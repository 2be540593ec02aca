/*
 * Declares a draft that pairs a scope with an ordered list of changes, plus the concrete deltas,
 * each fixed to one section: ACL edits under Access, timestamps under Times, flag bits under
 * Flags.
 */
using System.Collections.Immutable;
using System.Security.AccessControl;

namespace LanteZo.Core.Permissions;

public sealed record PermissionDraft(
    PermissionScope Scope,
    ImmutableArray<PermissionDelta> Changes);

/// <summary>
/// Gets the Access section from the DarwinAclDelta constructor, so these records pass no section of
/// their own.
/// </summary>
public sealed record AddDarwinAce(int Index, DarwinAce Entry) : DarwinAclDelta();

public sealed record ChangeDarwinAce(int Index, DarwinAce Expected, DarwinAce? Replacement) : DarwinAclDelta();

public sealed record RemoveDarwinAcl() : DarwinAclDelta();

public sealed record ChangePosixAcl(
    bool IsDefault,
    ImmutableArray<PosixAclEntry> Entries)
    : PermissionDelta(PermissionSections.Access);

public sealed record ChangePermissionTimes(DateTimeOffset? Modified, DateTimeOffset? Created)
    : PermissionDelta(PermissionSections.Times);

public sealed record ChangePermissionFlags(ulong Bits, ulong TouchedBits)
    : PermissionDelta(PermissionSections.Flags);
