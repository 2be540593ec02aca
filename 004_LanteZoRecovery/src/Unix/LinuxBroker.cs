using System.Collections.Immutable;
using LanteZo.Core.Permissions;

namespace LanteZo.Recovery.Unix;

/// <summary>Which parts of an object the permissions broker reads (the low four bits of its request).</summary>
[Flags]
internal enum LinuxBrokerSections : uint
{
    /// <summary>Mode, owner, group, link count, size and times.</summary>
    Mode = 1,

    /// <summary>The access ACL and the file capabilities (extended attributes).</summary>
    ExtendedAttributes = 2,

    /// <summary>The inode flags (immutable, append-only and the rest); regular files and folders only.</summary>
    Flags = 4,

    /// <summary>The default ACL; folders only.</summary>
    Defaults = 8,
}

/// <summary>How the broker read one part of an object (its wire values 0 to 8).</summary>
internal enum LinuxBrokerReadStatus : uint
{
    Unrequested,
    Present,
    Absent,
    NotApplicable,
    Unsupported,
    /// <summary>Read, but in a form LanteZo does not decode; its bytes are kept.</summary>
    Opaque,
    Denied,
    Incomplete,
    Error,
}

/// <summary>What became of a broker write (wire values 0 to 3), or that its outcome is unknown here.</summary>
internal enum LinuxBrokerWriteState : uint
{
    /// <summary>The broker refused before calling any setter; nothing changed and nothing was read back.</summary>
    Unchanged,

    /// <summary>A folder's entries may have changed; the broker's read-back says how it stands.</summary>
    DirectoryMutationMayHaveOccurred,

    /// <summary>The change ran but not all of it was confirmed; the broker's read-back says how it stands.</summary>
    Incomplete,

    /// <summary>The setter ran and may have committed; only the reviewed stamp can tell.</summary>
    SetterMayHaveCommitted,

    /// <summary>The connection ended before the broker's answer came (never sent by the broker).</summary>
    Uncertain,
}

/// <summary>Mount attribute bits the broker reports (the kernel's MOUNT_ATTR_* values).</summary>
internal static class LinuxBrokerMount
{
    /// <summary>MOUNT_ATTR_RDONLY.</summary>
    public const ulong ReadOnly = 0x1;
}

/// <summary>Inode flag bits (FS_IOC_GETFLAGS) the authorized edit offers to set or clear.</summary>
internal static class LinuxPermissionBits
{
    /// <summary>FS_IMMUTABLE_FL.</summary>
    public const uint ImmutableObject = 0x10;

    /// <summary>FS_APPEND_FL.</summary>
    public const uint AppendOnly = 0x20;
}

/// <summary>
/// What the broker observed of one object: its identity and the sections read, the statx facts
/// (mode with file type, owner, group, links, size, attributes and their mask, mount attributes,
/// change and modification times), a 32-byte revision of all of it, the access and default ACLs,
/// the file capabilities and the inode flags.
/// </summary>
internal sealed record LinuxBrokerSnapshot(
    string Path,
    LinuxBrokerIdentity Identity,
    LinuxBrokerSections Sections,
    uint Mode,
    uint Uid,
    uint Gid,
    uint LinkCount,
    ulong Size,
    ulong Attributes,
    ulong AttributeMask,
    ulong MountAttributes,
    long ChangeSeconds,
    uint ChangeNanoseconds,
    long ModificationSeconds,
    uint ModificationNanoseconds,
    ImmutableArray<byte> Revision,
    LinuxBrokerAttribute Access,
    LinuxBrokerAttribute Defaults,
    LinuxBrokerAttribute Capabilities,
    LinuxBrokerFlags Flags);

/// <summary>The broker's answer to a write: its state, the setter's and the verification's errors (0 or a negative errno), what it read back, and LanteZo's own note.</summary>
internal sealed record LinuxBrokerOutcome(
    LinuxBrokerWriteState State,
    int SetterError,
    int VerificationError,
    LinuxBrokerSnapshot? Observed,
    string? Detail);
