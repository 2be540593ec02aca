using System.Collections.Immutable;

namespace LanteZo.Recovery.Unix;

/// <summary>
/// A change the broker may apply to one Linux object's permissions, ownership, access control lists or
/// protection flags.
/// </summary>
internal abstract record LinuxBrokerChange
{
    /// <summary>Set these permission bits.</summary>
    internal sealed record Mode(ushort Bits) : LinuxBrokerChange;

    /// <summary>Set an owner and a group; either absent is left as it was.</summary>
    internal sealed record Ownership(uint? Uid, uint? Gid) : LinuxBrokerChange;

    /// <summary>Replace one access control list with these raw bytes.</summary>
    internal sealed record Acl(bool Default, ImmutableArray<byte> Bytes) : LinuxBrokerChange;

    /// <summary>Set and clear these protection flags.</summary>
    internal sealed record Protection(uint Set, uint Clear) : LinuxBrokerChange;
}

/// <summary>
/// The outcome of reading one Linux object's attribute through the broker: a read status, the error
/// code, and the bytes read.
/// </summary>
internal sealed record LinuxBrokerAttribute(LinuxBrokerReadStatus Status, int Error, ImmutableArray<byte> Bytes);

/// <summary>
/// One Linux object's inode attribute flags as read through the broker. <see cref="Known"/> names
/// which flags could be read, and <see cref="Bits"/> the object's current flags.
/// </summary>
internal sealed record LinuxBrokerFlags(
    LinuxBrokerReadStatus Status, int Error, uint Known, uint Bits);
