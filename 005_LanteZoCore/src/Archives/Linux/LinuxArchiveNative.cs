/*
 * Wraps the libc calls that the Linux archive route uses to check the process identity, to open
 * directories and controls without following links, to confirm that control files sit on
 * cgroup-v2, and to read or write their bounded text. Controls are reached by opening a directory
 * with OpenDirectory and then naming single leaves under that descriptor through OpenAt, ReadAt
 * and WriteAt. ReadAt and WriteAt also re-check the filesystem type on the opened file itself.
 * Failures surface as ArchiveWriteException with the worker-unavailable reason, and text reads are
 * size-capped and decoded as strict UTF-8.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Linux;

// Native authorities owned by the qualified parent. Every productive write is
// performed through retained directory descriptors; names are validated as
// single components and never cause fallback resolution through a public path.
internal static partial class LinuxArchiveNative
{
    internal const int CloseOnExec = 0x00080000;
    internal const int NonBlock = 0x00000800;
    internal const ulong Cgroup2Magic = 0x63677270uL;

    [LibraryImport("libc", EntryPoint = "getuid", SetLastError = false)]
    internal static partial uint GetUid();
    [LibraryImport("libc", EntryPoint = "geteuid", SetLastError = false)]
    private static partial uint GetEuid();
    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int Open(string path, int flags);
    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int OpenAtNative(int parent, string path, int flags);
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FStatFs(int fd, byte* buffer);
    [LibraryImport("libc", EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int MkdirAt(int parent, string path, uint mode);
    [LibraryImport("libc", EntryPoint = "unlinkat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int UnlinkAt(int parent, string path, int flags);
    [LibraryImport("libc", EntryPoint = "syscall", SetLastError = true)]
    internal static partial long Syscall(long number, nint a, nint b, nint c, nint d, nint e, nint f);

    /// <summary>
    /// Both flag properties look up the running architecture's table on each access, since these
    /// open(2) bit values differ between architectures.
    /// </summary>
    internal static int NoFollow => OpenFlags(RuntimeInformation.ProcessArchitecture).NoFollow;
    internal static int DirectoryFlag => OpenFlags(RuntimeInformation.ProcessArchitecture).Directory;

    // Per-architecture Linux open(2) flag values.
    internal static (int Directory, int NoFollow) OpenFlags(Architecture architecture) =>
        LinuxOpenFlags.ForArchitecture(architecture);

    /// <summary>
    /// Returns the real user id only on Linux x64 or ARM64 with no capabilities and a single
    /// non-root identity: the real, effective, saved and filesystem ids on the Uid and Gid lines of
    /// /proc/self/status must all be equal and nonzero, and no supplementary group may be zero.
    /// </summary>
    internal static uint RequireOrdinaryIdentity()
    {
        if (!OperatingSystem.IsLinux() || (RuntimeInformation.ProcessArchitecture
            is not Architecture.X64 and not Architecture.Arm64))
        {
            throw new PlatformNotSupportedException(
                "This archive-worker route requires Linux x64 or ARM64.");
        }
        var status = ReadPath("/proc/self/status", 65536);
        if (!UnixWorkerIdentity.CapabilitiesClear(status))
        {
            throw Unavailable("The archive process has retained or unknown Linux capabilities.");
        }
        uint uid = 0;
        bool sawUid = false, sawGid = false, sawGroups = false;
        // Each of Uid, Gid and Groups must appear exactly once; a repeated line throws inside the
        // loop, and a missing one is caught after it.
        foreach (var line in status.Split('\n'))
        {
            if (line.StartsWith("Uid:", StringComparison.Ordinal)
                || line.StartsWith("Gid:", StringComparison.Ordinal))
            {
                bool user = line[0] == 'U';
                if (user ? sawUid : sawGid)
                {
                    throw Unavailable("The Linux process identity is ambiguous.");
                }
                var fields = line[4..].Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries);
                // Example: "Uid:\t1000\t1000\t1000\t1000" passes and yields 1000, while
                // "Uid:\t1000\t0\t1000\t1000" fails both the nonzero test and the all-equal test;
                // NumberStyles.None also rejects signs and padding.
                if (fields.Length != 4
                    || fields.Any(p => !uint.TryParse(p, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var value) || value == 0)
                    || fields.Any(p => p != fields[0]))
                {
                    throw Unavailable("New archive workers require an ordinary, unchanged Linux identity.");
                }
                if (user)
                {
                    uid = uint.Parse(fields[0], CultureInfo.InvariantCulture);
                    sawUid = true;
                }
                else
                {
                    sawGid = true;
                }
            }
            if (line.StartsWith("Groups:", StringComparison.Ordinal))
            {
                if (sawGroups)
                {
                    throw Unavailable("The Linux supplementary groups are ambiguous.");
                }
                // An empty Groups line has no fields and is accepted; any field that is zero or is
                // not a plain unsigned number throws.
                foreach (var field in line[7..].Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!uint.TryParse(
                            field,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out var gid)
                        || gid == 0)
                    {
                        throw Unavailable(
                            "New archive workers cannot retain root-group authority.");
                    }
                }
                sawGroups = true;
            }
        }
        // The parsed uid is cross-checked against getuid and geteuid, so the status text and the
        // live syscalls must agree.
        if (!sawUid || !sawGid || !sawGroups || GetUid() != uid || GetEuid() != uid)
        {
            throw Unavailable("The Linux archive process identity could not be verified.");
        }
        return uid;
    }

    internal static SafeFileHandle OpenDirectory(string path)
    {
        // NoFollow makes open fail if the final component is a symbolic link, and CloseOnExec
        // keeps the descriptor out of child processes.
        var raw = Open(path, DirectoryFlag | NoFollow | CloseOnExec | NonBlock);
        if (raw < 0)
        {
            throw Unavailable("The archive control directory could not be opened without following a link.");
        }
        var handle = new SafeFileHandle((nint)raw, true);
        try
        {
            // The stat rejects a null result or a non-directory even though the directory flag was
            // requested; the handle is disposed on any throw so the descriptor does not leak.
            var stat = UnixFiles.Stat(handle);
            if (stat is null || !stat.Value.IsDirectory)
            {
                throw Unavailable("The archive control object is not a directory.");
            }
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    internal static SafeFileHandle OpenAt(
        SafeFileHandle parent,
        string leaf,
        bool write = false,
        bool directory = false)
    {
        // Only a single path component is accepted: empty, ".", "..", any slash or any NUL throws,
        // so openat stays directly under the parent descriptor.
        if (string.IsNullOrEmpty(leaf) || leaf is "." or ".." || leaf.IndexOfAny(['/', '\0']) >= 0)
        {
            throw new ArgumentException("A single control name is required.");
        }
        bool referenced = false;
        try
        {
            // The added reference keeps the parent descriptor from being closed, and its number
            // reused, while the raw value is passed to openat; the checked cast throws if the
            // handle does not fit in an int.
            parent.DangerousAddRef(ref referenced);
            // The value 1 is open(2)'s write-only access mode; without it the control opens
            // read-only.
            var raw = OpenAtNative(
                checked((int)parent.DangerousGetHandle()),
                leaf,
                (write ? 1 : 0) | NoFollow | CloseOnExec | NonBlock | (directory ? DirectoryFlag : 0));
            if (raw < 0)
            {
                throw Unavailable("The required archive control could not be opened.");
            }
            return new SafeFileHandle((nint)raw, true);
        }
        finally
        {
            if (referenced)
            {
                parent.DangerousRelease();
            }
        }
    }

    internal static void RequireCgroupFileSystem(SafeFileHandle handle)
    {
        if (FileSystemMagic(handle) != Cgroup2Magic)
        {
            throw Unavailable("The archive memory controls are not on the native cgroup-v2 filesystem.");
        }
    }

    internal static unsafe ulong FileSystemMagic(SafeFileHandle handle)
    {
        bool referenced = false;
        try
        {
            handle.DangerousAddRef(ref referenced);
            // Generously over the kernel statfs layouts used here; only the
            // leading signed filesystem type is consumed.
            var storage = stackalloc byte[256];
            if (FStatFs(
                checked((int)handle.DangerousGetHandle()),
                storage) != 0)
            {
                throw Unavailable("The archive control filesystem could not be identified.");
            }
            // Reads the first eight bytes as the signed filesystem type and reinterprets them as
            // unsigned for comparison with Cgroup2Magic.
            return (ulong)Unsafe.ReadUnaligned<long>(storage);
        }
        finally
        {
            if (referenced)
            {
                handle.DangerousRelease();
            }
        }
    }

    internal static string ReadAt(
        SafeFileHandle directory,
        string leaf,
        int maximum = 4096)
    {
        // The cgroup-v2 check applies to the opened control file itself, not only its directory,
        // and runs before any bytes are read.
        using var handle = OpenAt(directory, leaf);
        RequireCgroupFileSystem(handle);
        return Read(handle, maximum);
    }

    internal static void WriteAt(SafeFileHandle directory, string leaf, string value)
    {
        // Example: "512\n" trims to "512" and passes; "512\n\n" fails because two characters were
        // trimmed; "", "\n" and "-1" fail the emptiness or digit checks.
        var stored = value.AsSpan().TrimEnd('\n');
        if (value.Length is < 1 or > 128 || stored.IsEmpty
            || value.Length - stored.Length > 1
            || stored.ContainsAnyExceptInRange('0', '9')) // Accept one write(1)-style trailing LF.
        {
            throw new ArgumentException("A bounded numeric kernel control is required.");
        }
        using var handle = OpenAt(directory, leaf, true);
        RequireCgroupFileSystem(handle);
        // The ASCII bytes, including at most one trailing LF, are written at offset 0 in a single
        // call.
        RandomAccess.Write(handle, Encoding.ASCII.GetBytes(value), 0);
    }

    /// <summary>
    /// Opens by ordinary path resolution, unlike the descriptor-relative helpers, and is used here
    /// for /proc/self/status with a 65536-byte cap.
    /// </summary>
    internal static string ReadPath(string path, int maximum)
    {
        using var handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            FileOptions.None);
        return Read(handle, maximum);
    }

    /// <summary>
    /// Reads into a buffer one byte larger than maximum so that overflow can be detected: with
    /// maximum 4096, a 4096-byte file reads fully, while a 4097-byte file fills the buffer and
    /// throws.
    /// </summary>
    private static string Read(SafeFileHandle file, int maximum)
    {
        if (maximum is < 1 or > 65536)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }
        var bytes = new byte[maximum + 1];
        var total = 0;
        while (total < bytes.Length)
        {
            // Reads are positional from offset total and stop at end of file or when the buffer is
            // full.
            var read = RandomAccess.Read(file, bytes.AsSpan(total), total);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        if (total > maximum)
        {
            throw Unavailable("The archive kernel-control response exceeds its limit.");
        }
        try
        {
            // Malformed bytes make ExactUtf8 throw, and that error is turned into the unavailable
            // error instead of yielding replacement characters.
            return ExactUtf8.GetString(bytes, 0, total);
        }
        catch (DecoderFallbackException)
        {
            throw Unavailable("The archive kernel-control response is not exact text.");
        }
    }

    /// <summary>
    /// Every native failure in this route is reported as a worker-unavailable archive write error.
    /// </summary>
    internal static ArchiveWriteException Unavailable(string message) =>
        new(ArchiveWriteReason.WorkerUnavailable, message);

    /// <summary>
    /// Emits no byte-order mark, and throws on invalid bytes instead of replacing them.
    /// </summary>
    internal static readonly UTF8Encoding ExactUtf8 = new(false, true);
}
