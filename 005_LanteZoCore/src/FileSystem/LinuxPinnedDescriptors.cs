/*
 * Opens the /proc/self/fd directory after checking its filesystem type with fstatfs, and reopens
 * entries of that directory read-only. LinuxHeldContentSource uses this to turn a path-only
 * descriptor into a readable one. A failure comes back as a null handle with a nonzero error code,
 * while cancellation between steps still throws.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

internal static partial class LinuxPinnedDescriptors
{
    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(SafeFileHandle directory, string name, int flags);

    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FStatFs(SafeFileHandle directory, byte* buffer);

    internal static unsafe (SafeFileHandle? Directory, int Error)
        OpenDirectory(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // O_PATH
        var raw = Open("/proc/self/fd", 0x00200000 | LinuxOpenFlags.CloseOnExec);
        if (raw < 0)
        {
            var openError = Marshal.GetLastPInvokeError();
            // A cancellation requested during the failed open takes precedence over returning the
            // error code.
            ct.ThrowIfCancellationRequested();
            return (null, openError);
        }

        var directory = new SafeFileHandle(raw, true);
        int error;
        try
        {
            ct.ThrowIfCancellationRequested();
            byte* buffer = stackalloc byte[256];
            var status = FStatFs(directory, buffer);
            // The first native-sized word of the filled buffer must equal 0x9fa0, and any other
            // value gives error 95; a failed call returns its own error instead.
            error = status != 0 ? Marshal.GetLastPInvokeError()
                : *(nint*)buffer == 0x9fa0 ? 0 : 95;
            ct.ThrowIfCancellationRequested();
            if (error == 0) return (directory, 0);
        }
        catch
        {
            // If cancellation throws after the handle exists, the handle is disposed before
            // rethrowing so the descriptor does not leak.
            directory.Dispose();
            throw;
        }
        directory.Dispose();
        return (null, error);
    }

    internal static (SafeFileHandle? File, int Error) ReopenReadOnly(
        SafeFileHandle directory, string entry, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Read-only, non-blocking, without acquiring a controlling terminal.
        var raw = OpenAt(directory, entry, 0x00000800 | 0x00000100 |
            LinuxOpenFlags.CloseOnExec);
        if (raw < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            ct.ThrowIfCancellationRequested();
            return (null, error);
        }

        // The caller owns the returned handle.
        return (new SafeFileHandle(raw, true), 0);
    }
}
