using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

/// <summary>The libc calls and syscalls the Linux permission routes make on held descriptors.</summary>
internal sealed partial class LinuxPermissionService
{
    /// <summary>PROC_SUPER_MAGIC, the f_type fstatfs reports for procfs.</summary>
    private const long ProcFileSystem = 0x9fa0;
    /// <summary>UTIME_OMIT: the timestamp slot is left unchanged.</summary>
    private const long UtimeOmit = (1L << 30) - 2;

    [LibraryImport("libc", EntryPoint = "statx", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int Statx(SafeFileHandle directory, string name, int flags, uint mask, byte* buffer);

    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string name, int flags);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(SafeFileHandle parent, string name, int flags);

    /// <summary>syscall(__NR_openat2, dirfd, path, struct open_how*, size).</summary>
    [LibraryImport("libc", EntryPoint = "syscall", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int OpenAt2(nint number, SafeFileHandle directory, string name, OpenHow* how, nuint size);

    /// <summary>getxattr on a path relative to the worker's descriptor directory, following its link.</summary>
    [LibraryImport("libc", EntryPoint = "getxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial nint GetXattr(string path, string name, byte* value, nuint size);

    [LibraryImport("libc", EntryPoint = "setxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int SetXattr(string path, string name, byte* value, nuint size, int flags);

    [LibraryImport("libc", EntryPoint = "removexattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int RemoveXattr(string path, string name);

    [LibraryImport("libc", EntryPoint = "utimensat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int UtimensAt(SafeFileHandle directory, string name, TimeSpec* times, int flags);

    /// <summary>syscall(__NR_fchmodat2, dirfd, path, mode, flags); AT_EMPTY_PATH acts on the descriptor.</summary>
    [LibraryImport("libc", EntryPoint = "syscall", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial long FchmodAt2(nint number, SafeFileHandle directory, string name, nuint mode, nint flags);

    [LibraryImport("libc", EntryPoint = "fchownat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int FchownAt(SafeFileHandle directory, string name, uint owner, uint group, int flags);

    /// <summary>syscall(__NR_faccessat2, dirfd, path, mode, flags).</summary>
    [LibraryImport("libc", EntryPoint = "syscall", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial long Faccessat2(nint number, SafeFileHandle directory, string name, nint mode, nint flags);

    /// <summary>
    /// Opens /proc as a path-only folder and proves by fstatfs that it is procfs, so nothing else
    /// mounted there can answer for this process. pid is this process's id in invariant text.
    /// </summary>
    private static unsafe SafeFileHandle OpenOwnProc(out string pid, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var descriptor = Open("/proc", DirectoryPinFlags);
        if (descriptor < 0)
            throw new ReadFailure(PermissionReadStatus.Unsupported, "The process file system is unavailable.", Marshal.GetLastPInvokeError());
        var proc = new SafeFileHandle(descriptor, true);
        try
        {
            byte* buffer = stackalloc byte[256];
            new Span<byte>(buffer, 256).Clear();
            if (FStatFs(proc, buffer) != 0)
                throw new ReadFailure(PermissionReadStatus.Unsupported, "The process file system could not be identified.", Marshal.GetLastPInvokeError());
            if (*(long*)buffer != ProcFileSystem)
                throw new ReadFailure(PermissionReadStatus.Unsupported, "/proc is not the process file system.");
            ct.ThrowIfCancellationRequested();
            pid = GetPid().ToString(CultureInfo.InvariantCulture);
            return proc;
        }
        catch
        {
            proc.Dispose();
            throw;
        }
    }
}
