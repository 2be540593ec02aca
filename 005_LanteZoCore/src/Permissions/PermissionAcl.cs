using System.Collections.Immutable;
using LanteZo.Core.FileSystem;
namespace LanteZo.Core.Permissions;
/// <summary>Base of all observed access control list forms.</summary>
public abstract record PermissionAcl;
/// <summary>Exact observed bytes for macOS or unparsed securable state.</summary>
public sealed record OpaquePermissionAcl(ImmutableArray<byte> Bytes) : PermissionAcl;
/// <summary>
/// One parsed Windows DACL ACE.
/// </summary>
public sealed record WindowsAce(
    byte Type,
    byte Flags,
    WindowsAceKind Kind,
    uint? Mask,
    Principal? Principal,
    ImmutableArray<byte> Bytes);
/// <summary>Exact observed Windows DACL with decoded entries.</summary>
public sealed record WindowsDacl(
    WindowsDaclForm Form,
    byte? Revision,
    ImmutableArray<WindowsAce> Entries,
    ImmutableArray<byte> SecurityDescriptor) : PermissionAcl;
/// <summary>
/// Exact Windows SACL self-relative descriptor bytes.
/// </summary>
internal sealed record WindowsSacl(
    bool Present,
    byte? Revision,
    WindowsSaclControl Control,
    ImmutableArray<WindowsAuditAce> Entries,
    ImmutableArray<byte> Bytes,
    ImmutableArray<byte> SecurityDescriptor) : PermissionAcl;
