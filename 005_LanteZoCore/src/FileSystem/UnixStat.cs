/*
 * Holds one file's stat-style metadata as an immutable value and derives a FileIdentity from its
 * device and inode.
 */
namespace LanteZo.Core.FileSystem;

public readonly record struct UnixStat(
    ulong Device,
    ulong Inode,
    bool IsLink,
    bool IsDirectory,
    long Size,
    long ChangeSeconds,
    long ChangeNanoseconds,
    bool HasChangeTime,
    bool IsRegular)
{
    /// <summary>
    /// Formats the inode as 16 uppercase hex digits and appends 16 zeros, so inode 255 gives
    /// 00000000000000FF followed by sixteen zeros.
    /// </summary>
    public FileIdentity Identity =>
        new(Device, Inode.ToString("X16") + new string('0', 16));
    public uint Owner { get; init; }
    public uint Mode { get; init; }
    public uint FileType { get; init; }
    public uint Group { get; init; }
    public uint LinkCount { get; init; }
}
