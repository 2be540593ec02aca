/*
 * Immutable records that describe an interrupted permission review: the review itself, each call
 * it recorded, and a later observation of an object's current permission state. They carry data
 * only and have no methods.
 */
using LanteZo.Core.Permissions;

namespace LanteZo.Core.Jobs;

public sealed record InterruptedPermissionReview(
    IReadOnlyList<InterruptedPermissionCall> Calls,
    IReadOnlyDictionary<int, PermissionVerdict> ObjectVerdicts,
    bool Damaged)
{
    /// <summary>
    /// Defaults to PermissionScope.Objects when an initializer omits it, but being nullable it can
    /// still be set to null explicitly.
    /// </summary>
    public PermissionScope? Scope { get; init; } = PermissionScope.Objects;
    public bool ServerPath { get; init; }
    /// <summary>
    /// Internal, so only code in this assembly can set or read the tree summary and its template.
    /// </summary>
    internal PermissionTreeSummary? Tree { get; init; }
    internal string? TreeTemplate { get; init; }
}

/// <summary>
/// Expected is the only string that can't be null; Step and Target are plain ints with no range
/// check here.
/// </summary>
public sealed record InterruptedPermissionCall(
    int Step,
    int Target,
    string IdentityDigest,
    PermissionSections Section,
    PermissionVerdict? Outcome,
    string? Before,
    string Expected,
    string? Observed,
    int? NativeError);

/// <summary>
/// SameReviewedObject is nullable, so it can be true, false or unknown.
/// </summary>
public sealed record PermissionCurrentObservation(
    string Path,
    ushort? Mode,
    PermissionIdentity Identity,
    bool? SameReviewedObject,
    string? Problem)
{
    public PermissionReadStatus? AccessStatus { get; init; }
    /// <summary>
    /// The entry arrays default to Empty rather than a default ImmutableArray, so enumerating them
    /// works even when no initializer sets them.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<PosixAclEntry> AccessEntries { get; init; } =
        System.Collections.Immutable.ImmutableArray<PosixAclEntry>.Empty;
    public System.Collections.Immutable.ImmutableArray<DarwinAce> DarwinAccessEntries { get; init; } =
        System.Collections.Immutable.ImmutableArray<DarwinAce>.Empty;
    public PermissionReadStatus? DefaultStatus { get; init; }
    public System.Collections.Immutable.ImmutableArray<PosixAclEntry> DefaultEntries { get; init; } =
        System.Collections.Immutable.ImmutableArray<PosixAclEntry>.Empty;
    public WindowsDaclForm? WindowsAclForm { get; init; }
    public System.Collections.Immutable.ImmutableArray<WindowsAce> WindowsAccessEntries { get; init; } =
        System.Collections.Immutable.ImmutableArray<WindowsAce>.Empty;
    public string? OwnerId { get; init; }
    public string? SecurityRevisionRelation { get; init; }
}
