/*
 * Immutable record types carry permission data: file-system facts bound to an identity, a
 * server-side path and its state, an observed mount, and the result of a single access check.
 * Nullable members can be left unset.
 */
using System;

namespace LanteZo.Core.Permissions;

public sealed record PermissionBinding(
    PermissionIdentity Identity,
    string? FileSystem,
    string? MountRoot,
    uint? LinkCount,
    bool? ReadOnly)
{
    /// <summary>
    /// Init-only, so it can be set only in an initializer or a `with` copy; it is `None` when not
    /// given.
    /// </summary>
    internal DarwinBindingRoute DarwinRoute { get; init; } = DarwinBindingRoute.None;
    internal bool PosixAclDisabled { get; init; }
    internal bool RemovableMedia { get; init; }
}

internal sealed record PermissionServerPath(
    PermissionAuthority Authority,
    string Path,
    string Digest,
    string Device);

internal sealed record PermissionServerState(
    PermissionServerPath Target,
    uint Flags,
    uint NativeMode,
    ulong Size,
    long ModifiedUtcTicks);

internal sealed record PermissionMountObservation(
    PermissionMountPresentation Presentation,
    string? Source,
    string? Root,
    string? Protocol,
    string ClientPolicy,
    bool IsServerProjection,
    string? ChangeRefusal,
    string? ConnectionKey = null);

/// <summary>
/// Readonly record struct: a value type whose copies compare equal when all three members match.
/// </summary>
internal readonly record struct PermissionAccessCheck(
    string Right,
    PermissionReadStatus Status,
    int? NativeError);
