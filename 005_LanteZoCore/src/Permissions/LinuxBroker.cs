using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

/// <summary>
/// The identity the permissions broker binds an object by: the unique mount id, the inode, the
/// device numbers and the file-type bits of the mode.
/// </summary>
internal readonly record struct LinuxBrokerIdentity(ulong Mount, ulong Inode, uint DeviceMajor, uint DeviceMinor, ushort Kind);

/// <summary>Every statx fact a broker change must find unchanged before and after it runs.</summary>
internal readonly record struct LinuxBrokerStamp(
    LinuxBrokerIdentity Identity,
    ushort Mode,
    uint Uid,
    uint Gid,
    uint LinkCount,
    ulong Size,
    ulong Attributes,
    ulong AttributeMask,
    long ChangeSeconds,
    uint ChangeNanoseconds,
    long ModificationSeconds,
    uint ModificationNanoseconds);

/// <summary>
/// A held object handed to the permissions broker: the reviewed path, its identity and a duplicate
/// of the held descriptor, which this target owns and closes on Dispose.
/// </summary>
internal sealed class LinuxBrokerTarget(string path, LinuxBrokerIdentity identity, SafeFileHandle pin) : IDisposable
{
    public string Path { get; } = path;
    public LinuxBrokerIdentity Identity { get; } = identity;
    public SafeFileHandle Pin { get; } = pin;
    public void Dispose() => Pin.Dispose();
}

/// <summary>
/// The ordinary user's authority for a group change, read from the thread's procfs status:
/// effective user and group, supplementary groups as listed there, and the effective capability
/// mask.
/// </summary>
internal sealed record LinuxGroupAuthority(string UserId, string GroupId, string Groups, ulong Capabilities)
{
    /// <summary>Whether the user is the group's member through the primary or a supplementary group.</summary>
    /// <summary>
    /// Whether a chmod keeps set-group-ID on an object of that group: the kernel clears it unless
    /// the user is the group's member or holds CAP_FSETID (bit 4).
    /// </summary>
    internal bool CanKeepSetGroupId(uint group) => Includes(group) || (Capabilities & (1UL << 4)) != 0;

    internal bool Includes(uint group)
    {
        var text = group.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return GroupId == text || Groups.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(text);
    }
}
