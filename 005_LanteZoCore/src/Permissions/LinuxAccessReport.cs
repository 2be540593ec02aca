/*
 * Immutable record holding the result of one Linux access check: the identity checked and when,
 * the effective and file-system user and group ids, supplementary groups, effective capabilities,
 * read-only, no-execute and no-set-id flags, and the individual access checks.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed record LinuxAccessReport(
    PermissionIdentity Identity,
    DateTimeOffset CheckedAt,
    string EffectiveUid,
    string EffectiveGid,
    string FileSystemUid,
    string FileSystemGid,
    ImmutableArray<string> SupplementaryGroups,
    string EffectiveCapabilities,
    bool ReadOnly,
    bool NoExecute,
    bool NoSetId,
    ImmutableArray<PermissionAccessCheck> Checks);
