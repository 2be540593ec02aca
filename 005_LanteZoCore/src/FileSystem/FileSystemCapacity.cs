using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>The free space of the volume holding a held folder, tagged with that volume's serial.</summary>
public sealed record FileSystemCapacitySnapshot(ulong VolumeSerial, long TotalBytes, long AvailableBytes)
{
    /// <summary>The bytes an unprivileged writer can still use.</summary>
    public long Available => AvailableBytes;
}

/// <summary>
/// Total, free and available bytes of one volume as a panel shows them; VolumeIdentity is equal
/// for two paths on the same volume.
/// </summary>
public sealed record FileSystemVolumeSpace(long TotalBytes, long FreeBytes, long AvailableBytes, string VolumeIdentity);

/// <summary>
/// The space of the volume under a held Unix folder. MayShareCapacity is set where volumes share
/// one pool (an APFS container), so the free space is not this volume's alone.
/// </summary>
public readonly record struct HeldVolumeSpace(UInt128 Total, UInt128 Used, UInt128 Free, UInt128 Available, bool MayShareCapacity);

/// <summary>Free-space queries by path or through a held folder.</summary>
public static unsafe partial class FileSystemCapacity
{
    [LibraryImport("libc", EntryPoint = "statfs", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int StatFs(string path, byte* buffer);
    [LibraryImport("libc", EntryPoint = "statfs$INODE64", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int StatFs64(string path, byte* buffer);
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static partial int FStatFs(int fd, byte* buffer);
    [LibraryImport("libc", EntryPoint = "fstatfs$INODE64", SetLastError = true)]
    private static partial int FStatFs64(int fd, byte* buffer);
    [LibraryImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetDiskFreeSpace(string directory, out ulong available, out ulong total, out ulong free);
    [LibraryImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true)]
    private static partial uint GetFinalPathName(SafeFileHandle file, char* path, uint length, uint flags);

    /// <summary>The space of the volume holding path, or null when it cannot be read.</summary>
    public static FileSystemCapacitySnapshot? Query(string path)
        => Read(path) is { } space ? new FileSystemCapacitySnapshot(0, Clamp(space.Total),
            Clamp(space.Available)) : null;

    /// <summary>The space of the volume holding path, or null when it cannot be read.</summary>
    public static FileSystemVolumeSpace? QuerySpace(string path)
        => Read(path) is { } space ? new FileSystemVolumeSpace(Clamp(space.Total),
            Clamp(space.Free), Clamp(space.Available), PathUtil.GetDeviceKey(path)) : null;

    /// <summary>
    /// The space of the volume under a held folder. On Unix the folder must still be on the
    /// volume whose serial the caller reviewed; otherwise, or when the space cannot be read, this
    /// throws.
    /// </summary>
    public static FileSystemCapacitySnapshot QueryHeldDirectory(SafeFileHandle directory, ulong volumeSerial)
    {
        HeldVolumeSpace? space;
        if (OperatingSystem.IsWindows())
        {
            space = Read(FinalPath(directory) ?? throw new IOException("The held folder's volume could not be named."));
        }
        else
        {
            if (UnixFiles.Stat(directory) is not { } stat || stat.Device != volumeSerial)
                throw new IOException("The held folder is not on the reviewed volume.");
            space = QueryHeldUnixVolume(checked((int)directory.DangerousGetHandle()), false);
        }
        if (space is not { } value) throw new IOException("The free space of the held folder's volume could not be read.");
        return new FileSystemCapacitySnapshot(volumeSerial, Clamp(value.Total),
            Clamp(value.Available));
    }

    /// <summary>fstatfs of a held Unix descriptor; null when the call fails.</summary>
    public static HeldVolumeSpace? QueryHeldUnixVolume(int fd, bool apfs)
    {
        byte* buffer = stackalloc byte[4096];
        new Span<byte>(buffer, 4096).Clear();
        var status = OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture != Architecture.Arm64
            ? FStatFs64(fd, buffer) : FStatFs(fd, buffer);
        return status == 0 ? Decode(buffer, apfs) : null;
    }

    private static long Clamp(UInt128 bytes) => bytes > long.MaxValue ? long.MaxValue : (long)bytes;

    private static HeldVolumeSpace? Read(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
                return GetDiskFreeSpace(directory, out var available, out var total, out var free)
                    ? new HeldVolumeSpace(total, total - free, free, available, false) : null;
            }
            byte* buffer = stackalloc byte[4096];
            new Span<byte>(buffer, 4096).Clear();
            var status = OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture != Architecture.Arm64
                ? StatFs64(path, buffer) : StatFs(path, buffer);
            return status == 0 ? Decode(buffer, OperatingSystem.IsMacOS() && MacFileSystem(buffer) == "apfs") : null;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or IOException or ArgumentException)
        {
            return null;
        }
    }

    // Linux struct statfs: f_bsize at 8, f_blocks 16, f_bfree 24, f_bavail 32, f_frsize 72 (the
    // unit of the block counts). macOS struct statfs: f_bsize (32-bit) at 0, f_blocks 8, f_bfree
    // 16, f_bavail 24.
    private static HeldVolumeSpace Decode(byte* buffer, bool apfs)
    {
        UInt128 unit, blocks, free, available;
        if (OperatingSystem.IsMacOS())
        {
            unit = *(uint*)buffer;
            blocks = *(ulong*)(buffer + 8);
            free = *(ulong*)(buffer + 16);
            available = *(ulong*)(buffer + 24);
        }
        else
        {
            var fragment = *(ulong*)(buffer + 72);
            unit = fragment != 0 ? fragment : *(ulong*)(buffer + 8);
            blocks = *(ulong*)(buffer + 16);
            free = *(ulong*)(buffer + 24);
            available = *(ulong*)(buffer + 32);
        }
        var total = blocks * unit;
        var freeBytes = free * unit;
        return new HeldVolumeSpace(total, total - freeBytes, freeBytes, available * unit, apfs);
    }

    // f_fstypename: 16 bytes at 72 of the macOS struct statfs.
    private static string MacFileSystem(byte* buffer)
    {
        var name = new ReadOnlySpan<byte>(buffer + 72, 16);
        var end = name.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? name : name[..end]);
    }

    private static string? FinalPath(SafeFileHandle file)
    {
        var path = stackalloc char[32768];
        var length = GetFinalPathName(file, path, 32768, 0);
        if (length == 0 || length >= 32768) return null;
        var text = new string(path, 0, (int)length);
        return text.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + text[8..]
            : text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..] : text;
    }
}
