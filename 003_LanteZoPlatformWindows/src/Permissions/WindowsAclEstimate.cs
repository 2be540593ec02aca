/*
 * Immutable record of one access estimate for a user SID, holding the granted mask or native
 * error, the per-check results, and mandatory-integrity settings that default to medium integrity
 * with no-write-up policy.
 */
using System;
using System.Collections.Immutable;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed record WindowsAclEstimate(
    DateTimeOffset CheckedAt,
    string UserSid,
    int EnabledGroups,
    bool Restricted,
    uint? GrantedMask,
    int? NativeError,
    string Reason,
    ImmutableArray<PermissionAccessCheck> Checks)
{
    internal const uint MediumIntegrity = 0x2000;
    /// <summary>
    /// Policy values are distinct bits, so they can be OR-combined in ObjectPolicy.
    /// </summary>
    internal const uint NoWriteUp = 1;
    internal const uint NoReadUp = 2;
    internal const uint NoExecuteUp = 4;

    internal uint ObjectIntegrity { get; init; } = MediumIntegrity;

    internal uint ObjectPolicy { get; init; } = NoWriteUp;

    internal uint ProcessIntegrity { get; init; } = MediumIntegrity;

    internal ImmutableArray<string> MandatoryRefusals { get; init; } = ImmutableArray<string>.Empty;
}
