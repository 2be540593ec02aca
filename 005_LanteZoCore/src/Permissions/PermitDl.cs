/*
 * Declares immutable permission records: FTP and SFTP observations, value wrappers for ACLs, flag
 * bits, volume policy and times, and an abstract base for section-scoped deltas.
 */
using System;
using System.Collections.Immutable;

namespace LanteZo.Core.Permissions;

public sealed record FtpPermissionObservation(
    string Protocol,
    string Source,
    DateTimeOffset ObservedAt,
    string? TransferRights,
    string? Unique,
    string? OwnerName,
    string? GroupName);

/// <summary>
/// Only the time, object type and change refusal are required; the other fields default to null
/// when callers leave them out.
/// </summary>
public sealed record SftpPermissionObservation(
    DateTimeOffset ObservedAt,
    string ObjectType,
    string ChangeRefusal,
    string? UserName = null,
    string? GroupName = null,
    string? Connection = null,
    string? ModeChangeRefusal = null);

internal readonly record struct PermissionFileCapabilities(ImmutableArray<byte> Bytes);

public readonly record struct PermissionAclValue(PermissionAcl Acl);

/// <summary>
/// When it is omitted, WritableBits is zero.
/// </summary>
public readonly record struct PermissionFlagsValue(ulong Bits, ulong KnownBits, ulong WritableBits = 0);

public readonly record struct PermissionVolumePolicy(bool HonorsOwnership);

public readonly record struct PermissionTimesValue(DateTimeOffset? Modified, DateTimeOffset? Created);

public abstract record PermissionDelta(PermissionSections Section);
