using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Recovery.Unix;

/// <summary>
/// A whole disk opened read-only and exclusively (O_EXCL on a block device): while it is held,
/// Linux lets nothing mount it, and a disk already in use is refused rather than read.
/// </summary>
public sealed partial class UnixDeviceSource : IBlockSource
{
    private const int ReadOnly = 0, Exclusive = 0x80, CloseOnExec = 0x80000, SeekEnd = 2, Busy = 16, Denied = 13, NotPermitted = 1;
    private readonly SafeFileHandle _handle;

    private UnixDeviceSource(string name, SafeFileHandle handle, long length)
    {
        Name = name;
        _handle = handle;
        Length = length;
    }

    public string Name { get; }
    public long Length { get; }

    /// <summary>Holds <paramref name="device"/> for reading; <paramref name="name"/> is how messages name it.</summary>
    public static IBlockSource Open(string device, string name, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fd = open(device, ReadOnly | Exclusive | CloseOnExec);
        if (fd < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            throw error switch
            {
                Busy => new DeviceHeldException(name + " is in use: a mounted partition or another program holds it, so it cannot be held exclusively."),
                Denied or NotPermitted => new UnauthorizedAccessException("This account may not read " + name + "."),
                _ => new IOException(name + " could not be opened: " + Marshal.GetPInvokeErrorMessage(error)),
            };
        }
        var handle = new SafeFileHandle(fd, true);
        var length = lseek(fd, 0, SeekEnd);
        if (length < 0)
        {
            handle.Dispose();
            throw new IOException(name + " did not give its size.");
        }
        return new UnixDeviceSource(name, handle, length);
    }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= Length) return 0;
        if (buffer.Length > Length - offset) buffer = buffer[..(int)(Length - offset)];
        return RandomAccess.Read(_handle, buffer, offset);
    }

    public void Dispose() => _handle.Dispose();

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int open(string path, int flags);

    [LibraryImport("libc", SetLastError = true)]
    private static partial long lseek(int fd, long offset, int whence);
}
