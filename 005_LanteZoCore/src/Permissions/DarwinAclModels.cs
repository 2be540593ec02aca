using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

/// <summary>Distinguishes Darwin allow vs deny ACE kinds.</summary>
public enum DarwinAceKind
{
    /// <summary>
    /// Allow is the zero value, so a default DarwinAce reads as an allow entry. The kind is held in
    /// its own field, apart from Flags.
    /// </summary>
    Allow,
    Deny,
    InheritedDeny,
    Unknown,
    Opaque = Unknown,
}

/// <summary>
/// One Darwin ACE: the principal, whether it allows or denies, and its flag and
/// rights bits.
/// </summary>
public readonly record struct DarwinAce(
    Principal Principal,
    DarwinAceKind Kind,
    uint Flags,
    uint Rights);

/// <summary>
/// Darwin / macOS ACL of a file: its flags, decoded entries and the raw security
/// bytes they were read from.
/// </summary>
public sealed record DarwinAcl(
    uint Flags,
    ImmutableArray<DarwinAce> Entries,
    ImmutableArray<byte> FileSecurity) : PermissionAcl;
