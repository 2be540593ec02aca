using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

// =============================================================================
// Windows security descriptor control flags
// =============================================================================

/// <summary>Control flags and revision of a Windows security descriptor carrying a DACL.</summary>
public readonly record struct WindowsAclControl(
    ushort Flags,
    byte DescriptorRevision)
{
    /// <summary>True if inheritance from the parent is blocked.</summary>
    public bool IsProtected => (Flags & 0x1000) != 0;

    /// <summary>True if the ACL was auto-inherited.</summary>
    public bool IsAutoInherited => (Flags & 0x0400) != 0;
}

// =============================================================================
// SACL section model
// =============================================================================

/// <summary>
/// One audit ACE of a Windows SACL (System Access Control List), with its decoded
/// type, flags, access mask and principal, and the raw ACE bytes.
/// </summary>
internal sealed record WindowsAuditAce(
    byte Type,
    byte Flags,
    uint? Mask,
    Principal? Principal,
    ImmutableArray<byte> Bytes)
{
    /// <summary>True if this ACE audits successful access.</summary>
    internal bool AuditsSuccess => Type is 2 && (Flags & 0x40) != 0;

    /// <summary>True if this ACE audits failed access.</summary>
    internal bool AuditsFailure => Type is 2 && (Flags & 0x80) != 0;
}

/// <summary>Control flags and revision of a Windows security descriptor carrying a SACL.</summary>
internal readonly record struct WindowsSaclControl(
    ushort Flags,
    byte DescriptorRevision,
    byte? ResourceManagerControl)
{
    /// <summary>
    /// The SACL's protected bit is 0x2000, one bit above the DACL's 0x1000. Testing 0x1000 here
    /// would report the DACL's state, not the SACL's.
    /// </summary>
    internal bool IsProtected => (Flags & 0x2000) != 0;

    /// <summary>
    /// Likewise 0x0800 rather than the DACL's 0x0400. One descriptor carries both bits, and they
    /// are set independently.
    /// </summary>
    internal bool IsAutoInherited => (Flags & 0x0800) != 0;
}
