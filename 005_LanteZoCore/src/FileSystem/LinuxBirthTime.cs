/*
 * Reads a file's creation time through the Linux statx call and converts it to DateTime ticks. It
 * returns 0 when the call fails, when no birth time is reported, or when the value is out of
 * range. A path is resolved either against the current directory or against a directory descriptor
 * held by a Folder. OpenFolder creates that Folder, returns null on failure, and the caller must
 * dispose it.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteZo.Core.FileSystem;

internal static partial class LinuxBirthTime
{
    const int AtFdCwd = -100;
    const int Flags = 0x4900;
    const uint Birth = 0x0800;
    const int OpenPath = 0x00200000;

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static unsafe partial int Statx(int directory, byte* path, int flags, uint mask, byte* buffer);

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true)]
    private static unsafe partial int Open(byte* path, int flags);

    [LibraryImport("libc", EntryPoint = "close")]
    private static partial int Close(int fd);
    
    public sealed class Folder(int descriptor) : IDisposable
    {
        private int _descriptor = descriptor;
        internal int Descriptor => _descriptor;

        public void Dispose()
        {
            // Swapping in -1 makes the close happen at most once, even if Dispose runs twice or on
            // two threads; afterwards Descriptor reads -1.
            var descriptor = Interlocked.Exchange(ref _descriptor, -1);
            if (descriptor >= 0)
                Close(descriptor);
        }
    }

    // Zero means Linux does not expose a reliable creation time.
    public static long Ticks(string path) => Read(AtFdCwd, path.AsSpan());

    public static long Ticks(Folder folder, ReadOnlySpan<char> name) => Read(folder.Descriptor, name);

    // Return exactly the filesystem metadata.
    private static unsafe long Read(int directory, ReadOnlySpan<char> path)
    {
        var byteCount = Encoding.UTF8.GetByteCount(path);
        // Paths under 1024 bytes use stack space, and at most 1023 bytes leaves room for the
        // terminating zero; larger paths rent byteCount + 1 bytes.
        var rented = byteCount >= 1024 ? ArrayPool<byte>.Shared.Rent(byteCount + 1) : null;
        Span<byte> bytes = rented is null ? stackalloc byte[1024] : rented;
        try
        {
            var count = Encoding.UTF8.GetBytes(path, bytes);
            bytes[count] = 0;
            byte* result = stackalloc byte[256];
            fixed (byte* name = &bytes.GetPinnableReference())
            {
                // A failed call, or a returned leading mask word without the Birth bit, yields 0
                // rather than a guessed time.
                if (Statx(directory, name, Flags, Birth, result) != 0 ||
                    (*(uint*)result & Birth) == 0)
                    return 0;
            }

            return ToTicks(*(long*)(result + 80), *(uint*)(result + 88));
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }
    }

    internal static long ToTicks(long seconds, uint nanoseconds)
    {
        // The bounds keep the result inside DateTime: the lower one maps to tick 0, the upper one
        // to the last whole second before the maximum. Example: seconds 1 and nanoseconds 250 give
        // UnixEpoch.Ticks + 10,000,000 + 2.
        if (seconds is < -62_135_596_800L or
                > 253_402_300_799L ||
            nanoseconds >= 1_000_000_000u) return 0;
        return DateTime.UnixEpoch.Ticks +
               seconds * TimeSpan.TicksPerSecond + nanoseconds / 100;
    }

    public static Folder? OpenFolder(string path)
    {
        var descriptor = OpenText(
            path,
            OpenPath | LinuxOpenFlags.Current.Directory | LinuxOpenFlags.CloseOnExec);
        return descriptor < 0 ? null : new Folder(descriptor);
    }

    private static unsafe int OpenText(string path, int flags)
    {
        // The new array is zero-filled, so its extra last byte is the terminator Open needs.
        var bytes = new byte[Encoding.UTF8.GetByteCount(path) + 1];
        Encoding.UTF8.GetBytes(path.AsSpan(), bytes);
        fixed (byte* name = bytes) return Open(name, flags);
    }
    
}
