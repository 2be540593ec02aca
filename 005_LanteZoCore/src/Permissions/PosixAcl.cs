using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

/// <summary>
/// POSIX ACL entry tag.
/// </summary>
public enum PosixAclTag : byte
{
    /// <summary>
    /// Each tag is its own power of two, from 1 to 32, so the tags found in a list can be gathered
    /// into one byte.
    /// </summary>
    UserObj = 1,
    User = 2,
    GroupObj = 4,
    Group = 8,
    Mask = 16,
    Other = 32,
    Owner = UserObj,
    OwningUser = UserObj,
    NamedUser = User,
    OwningGroup = GroupObj,
    NamedGroup = Group,
}

/// <summary>One entry of a POSIX ACL.</summary>
public readonly record struct PosixAclEntry(
    PosixAclTag Tag,
    byte Rights,
    Principal? Principal = null);

/// <summary>
/// POSIX ACL of a file: its decoded entries and the raw bytes they were read from.
/// </summary>
public sealed record PosixAcl(
    ImmutableArray<PosixAclEntry> Entries,
    ImmutableArray<byte> Bytes) : PermissionAcl;
