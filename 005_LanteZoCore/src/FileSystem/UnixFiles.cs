using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Native stat, mount-id and path resolution for Linux (statx) and macOS (the 64-bit-inode stat
/// family). Every read answers null when the item cannot be read, so callers compare identities.
/// </summary>
public static unsafe partial class UnixFiles
{
    private const int AtFdCwd = -100;
    private const int LinuxNoFollow = 0x100, LinuxNoAutomount = 0x800, LinuxEmptyPath = 0x1000;
    private const int MacNoFollow = 0x20;
    /// <summary>STATX_BASIC_STATS plus STATX_BTIME; the mount id is asked for on its own.</summary>
    private const uint Basic = 0x07ff, Birth = 0x0800, MountId = 0x1000, ChangeTime = 0x0080;

    [LibraryImport("libc", EntryPoint = "statx", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Statx(int directory, string path, int flags, uint mask, byte* buffer);
    [LibraryImport("libc", EntryPoint = "fstatat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MacStatAt(int directory, string path, byte* buffer, int flags);
    [LibraryImport("libc", EntryPoint = "fstatat$INODE64", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MacStatAt64(int directory, string path, byte* buffer, int flags);
    [LibraryImport("libc", EntryPoint = "fstat", SetLastError = true)]
    private static partial int MacStat(int fd, byte* buffer);
    [LibraryImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static partial int MacStat64(int fd, byte* buffer);
    [LibraryImport("libc", EntryPoint = "realpath", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint NativeRealPath(string path, nint resolved);
    [LibraryImport("libc", EntryPoint = "free")]
    private static partial void Free(nint pointer);
    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags);

    /// <summary>Stats a path; with followLinks false a final symbolic link is described itself.</summary>
    public static UnixStat? Stat(string path, bool followLinks = true)
        => Read(AtFdCwd, path, followLinks ? 0 : NoFollow);

    /// <summary>Stats the object an open descriptor holds.</summary>
    public static UnixStat? Stat(SafeHandle handle) => StatHandle(handle);

    /// <summary>Stats an open descriptor; null when the descriptor is closed or cannot be read.</summary>
    public static UnixStat? StatHandle(SafeHandle handle)
    {
        if (handle.IsInvalid || handle.IsClosed) return null;
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            var fd = checked((int)handle.DangerousGetHandle());
            if (!OperatingSystem.IsMacOS()) return Read(fd, string.Empty, LinuxEmptyPath);
            byte* raw = stackalloc byte[256];
            new Span<byte>(raw, 256).Clear();
            var status = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? MacStat(fd, raw) : MacStat64(fd, raw);
            return status == 0 ? FromMac(raw) : null;
        }
        catch (ObjectDisposedException) { return null; }
        finally { if (added) handle.DangerousRelease(); }
    }

    /// <summary>Stats one name inside a held folder, never following a final link.</summary>
    public static UnixStat? StatChild(SafeHandle parent, string leaf)
        => WithDescriptor(parent, fd => Read(fd, leaf, NoFollow));

    /// <summary>The Linux mount id of a path (a final link is not followed); null off Linux.</summary>
    public static ulong? LinuxMountId(string path) => ReadMountId(AtFdCwd, path, LinuxNoFollow);

    /// <summary>The Linux mount id of the object an open descriptor holds; null off Linux.</summary>
    public static ulong? LinuxMountId(SafeHandle handle)
        => WithDescriptor(handle, fd => ReadMountId(fd, string.Empty, LinuxEmptyPath));

    /// <summary>The Linux mount id of one name inside a held folder; null off Linux.</summary>
    public static ulong? LinuxMountIdChild(SafeHandle parent, string leaf)
        => WithDescriptor(parent, fd => ReadMountId(fd, leaf, LinuxNoFollow));

    /// <summary>
    /// The birth time of an open file as 16 hex digits of seconds, a dot and 8 hex digits of
    /// nanoseconds; null where the file system keeps none.
    /// </summary>
    public static string? LinuxBirthStamp(SafeHandle handle)
    {
        if (!OperatingSystem.IsLinux()) return null;
        return WithDescriptor(handle, fd =>
        {
            byte* raw = stackalloc byte[256];
            new Span<byte>(raw, 256).Clear();
            if (Statx(fd, string.Empty, LinuxEmptyPath, Birth, raw) != 0 || (*(uint*)raw & Birth) == 0) return null;
            return $"{*(long*)(raw + 80):X16}.{*(uint*)(raw + 88):X8}";
        });
    }

    /// <summary>The canonical absolute path, every link resolved; null when it cannot be resolved.</summary>
    public static string? RealPath(string path) => RealPath(path, out _);

    /// <summary>The canonical absolute path, or null with the errno in error.</summary>
    public static string? RealPath(string path, out int error)
    {
        error = 0;
        var resolved = NativeRealPath(path, 0);
        if (resolved == 0)
        {
            error = Marshal.GetLastPInvokeError();
            return null;
        }
        try { return Marshal.PtrToStringUTF8(resolved); }
        finally { Free(resolved); }
    }

    /// <summary>The mounted drive holding the path; null when no mount can be named.</summary>
    public static DriveInfo? MountOf(string path)
        => MountPoints.Containing(path) is { } point ? new DriveInfo(point) : null;

    /// <summary>
    /// Opens a regular file read-only and close-on-exec. With followFinalSymlink false a final
    /// link is refused. Anything but a regular file is refused after the open.
    /// </summary>
    public static SafeFileHandle OpenRegularFileForRead(string path, bool followFinalSymlink = true)
    {
        var noFollow = OperatingSystem.IsMacOS() ? 0x100 : LinuxOpenFlags.Current.NoFollow;
        var closeOnExec = OperatingSystem.IsMacOS() ? 0x01000000 : LinuxOpenFlags.CloseOnExec;
        // O_NONBLOCK keeps a FIFO from blocking the open; it is refused right after.
        var nonBlock = OperatingSystem.IsMacOS() ? 0x4 : 0x800;
        var fd = Open(path, closeOnExec | nonBlock | (followFinalSymlink ? 0 : noFollow));
        if (fd < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            throw error is 2 or 20 ? new FileNotFoundException("The file is not available.", path)
                : error is 1 or 13 ? new UnauthorizedAccessException("The file could not be opened with this access.")
                : new IOException($"The file could not be opened (errno {error}).", error);
        }
        var handle = new SafeFileHandle(fd, true);
        if (StatHandle(handle) is not { IsRegular: true })
        {
            handle.Dispose();
            throw new IOException("The path does not name an ordinary file.");
        }
        return handle;
    }

    private static int NoFollow => OperatingSystem.IsMacOS() ? MacNoFollow : LinuxNoFollow;

    private static T? WithDescriptor<T>(SafeHandle handle, Func<int, T?> read)
    {
        if (handle.IsInvalid || handle.IsClosed) return default;
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            return read(checked((int)handle.DangerousGetHandle()));
        }
        catch (ObjectDisposedException) { return default; }
        finally { if (added) handle.DangerousRelease(); }
    }

    private static UnixStat? Read(int directory, string path, int flags)
    {
        byte* raw = stackalloc byte[256];
        new Span<byte>(raw, 256).Clear();
        if (OperatingSystem.IsMacOS())
        {
            var status = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? MacStatAt(directory, path, raw, flags) : MacStatAt64(directory, path, raw, flags);
            return status == 0 ? FromMac(raw) : null;
        }
        if (Statx(directory, path, flags | LinuxNoAutomount, Basic, raw) != 0) return null;
        var mask = *(uint*)raw;
        // Type, mode, inode and size are required; without them no identity can be claimed.
        if ((mask & 0x0203) != 0x0203 || (mask & 0x0100) == 0) return null;
        uint mode = *(ushort*)(raw + 28);
        return new UnixStat(
            ((ulong)*(uint*)(raw + 136) << 32) | *(uint*)(raw + 140),
            *(ulong*)(raw + 32),
            (mode & 0xF000) == UnixStatKind.Symlink,
            (mode & 0xF000) == UnixStatKind.Directory,
            *(long*)(raw + 40),
            *(long*)(raw + 96),
            *(uint*)(raw + 104),
            (mask & ChangeTime) != 0,
            (mode & 0xF000) == UnixStatKind.Regular)
        {
            Owner = *(uint*)(raw + 20),
            Group = *(uint*)(raw + 24),
            Mode = mode & 0xFFF,
            FileType = mode & 0xF000,
            LinkCount = *(uint*)(raw + 16),
        };
    }

    private static UnixStat FromMac(byte* raw)
    {
        uint mode = *(ushort*)(raw + 4);
        return new UnixStat(
            *(uint*)raw,
            *(ulong*)(raw + 8),
            (mode & 0xF000) == UnixStatKind.Symlink,
            (mode & 0xF000) == UnixStatKind.Directory,
            *(long*)(raw + 96),
            *(long*)(raw + 64),
            *(long*)(raw + 72),
            true,
            (mode & 0xF000) == UnixStatKind.Regular)
        {
            Owner = *(uint*)(raw + 16),
            Group = *(uint*)(raw + 20),
            Mode = mode & 0xFFF,
            FileType = mode & 0xF000,
            LinkCount = *(ushort*)(raw + 6),
        };
    }

    private static ulong? ReadMountId(int directory, string path, int flags)
    {
        if (!OperatingSystem.IsLinux()) return null;
        byte* raw = stackalloc byte[256];
        new Span<byte>(raw, 256).Clear();
        if (Statx(directory, path, flags | LinuxNoAutomount, MountId, raw) != 0 || (*(uint*)raw & MountId) == 0)
            return null;
        return *(ulong*)(raw + 144);
    }
}

/// <summary>The file-type bits of a Unix mode (S_IFMT values), compared with <see cref="UnixStat.FileType"/>.</summary>
public static class UnixStatKind
{
    public const uint Fifo = 0x1000;
    public const uint Character = 0x2000;
    public const uint Directory = 0x4000;
    public const uint Block = 0x6000;
    public const uint Regular = 0x8000;
    public const uint Symlink = 0xA000;
    public const uint Socket = 0xC000;
}
