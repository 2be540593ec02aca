/*
 * Holds one timestamped Darwin access snapshot for an identity: real and effective IDs, groups,
 * restriction switches, file flags and the individual check results.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Permissions;

internal sealed record DarwinAccessReport(
    PermissionIdentity Identity,
    DateTimeOffset CheckedAt,
    uint RealUid,
    uint RealGid,
    uint EffectiveUid,
    uint EffectiveGid,
    ImmutableArray<uint> Groups,
    bool ReadOnly,
    bool NoExecute,
    bool NoSetId,
    bool HonorsOwnership,
    uint FileFlags,
    ImmutableArray<PermissionAccessCheck> Checks);
