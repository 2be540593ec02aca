using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// An unnamed Linux scratch file (O_TMPFILE) in a given folder: it has no path, nothing can
/// replace its name, and the kernel removes it when its descriptor closes.
/// </summary>
public static partial class LinuxAnonymousScratch
{
    /// <summary>__O_TMPFILE; the flag also needs O_DIRECTORY.</summary>
    private const int TemporaryFile = 0x400000;
    private const int ReadWrite = 0x2;

    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags, uint mode);

    /// <summary>Opens a new unnamed read-write file, private to the user (0600), in the folder.</summary>
    public static SafeFileHandle Open(string directory)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Unnamed scratch files need Linux.");
        var fd = Open(directory, TemporaryFile | LinuxOpenFlags.Current.Directory | ReadWrite | LinuxOpenFlags.CloseOnExec, 0x180);
        if (fd < 0)
            throw new IOException($"An unnamed scratch file could not be created (errno {Marshal.GetLastPInvokeError()}).");
        var handle = new SafeFileHandle(fd, true);
        if (UnixFiles.Stat(handle) is not { IsRegular: true, LinkCount: 0 })
        {
            handle.Dispose();
            throw new IOException("The scratch file is not an unnamed ordinary file.");
        }
        return handle;
    }
}
