/*
 * Copies a file on Linux or macOS so that ranges the source has not allocated stay unwritten in
 * the destination. TryCopy walks the source's data extents with lseek in data and hole mode,
 * copies each data run through the caller's buffer, and reports the end offset reached through
 * advance. On macOS, MacHoles also punches the skipped gaps out of the destination, rounded inward
 * to the filesystem's minimum hole size. A false return happens before any write and tells the
 * caller to copy another way.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

internal static partial class UnixSparseCopy
{
    /// <summary>
    /// errno values checked after a failed lseek; macOS and Linux number the not-supported error
    /// differently, so both are listed.
    /// </summary>
    private const int NoSuchExtent = 6;
    private const int InvalidArgument = 22;
    private const int NotSupportedMac = 45;
    private const int NotSupportedLinux = 95;

    private const long MinimumLength = 1L << 20;

    internal static bool TryCopy(FileStream source, FileStream destination, long length, byte[] buffer, Action<long> advance, CancellationToken ct)
    {
        // && binds tighter than ||, so this reads as (neither Linux nor macOS) or (shorter than 1
        // MiB).
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS() || length < MinimumLength)
        {
            return false;
        }

        if (source.Length != length)
        {
            throw new IOException("The source file changed size before its copy began.");
        }

        // The two systems swap the whence numbers for seeking to data and to a hole.
        int seekData = OperatingSystem.IsMacOS() ? 4 : 3, seekHole = OperatingSystem.IsMacOS() ? 3 : 4;

        bool sourceReferenced = false, destinationReferenced = false;
        try
        {
            // The reference keeps the raw descriptor valid while lseek uses it; finally releases
            // only references that were actually taken.
            source.SafeFileHandle.DangerousAddRef(ref sourceReferenced);
            int fd = checked((int)source.SafeFileHandle.DangerousGetHandle());
            long data = LSeek(fd, 0, seekData);

            if (data < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                // The filesystem cannot report extents, so the caller falls back to a plain copy.
                if (error is InvalidArgument or NotSupportedMac or NotSupportedLinux) return false;
                if (error != NoSuchExtent) throw Failure(error);

                // No data from offset 0 means the whole file is a hole, so sizing the destination
                // is the entire copy.
                ct.ThrowIfCancellationRequested();
                destination.SetLength(length);
                advance(length);
                return true;
            }

            long hole = LSeek(fd, data, seekHole);

            if (hole < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                return error is InvalidArgument or NotSupportedMac or NotSupportedLinux ? false : throw Failure(error);
            }

            MacHoles? holes = null;

            if (OperatingSystem.IsMacOS())
            {
                destination.SafeFileHandle.DangerousAddRef(ref destinationReferenced);
                holes = MacHoles.For(destination.SafeFileHandle);
            }

            long written = 0, punched = 0;

            do
            {
                ct.ThrowIfCancellationRequested();
                // Each new extent must start at or after the copied end and stay within the
                // expected length; anything else means the source changed.
                if (data < written || data >= length || hole <= data || hole > length) throw new IOException("The source file's reported data extents changed during its copy.");
                // A skipped gap still counts as progress.
                if (data > written) advance(written = data);

                source.Position = data;
                destination.Position = data;

                while (written < hole)
                {
                    ct.ThrowIfCancellationRequested();
                    int wanted = (int)Math.Min(buffer.Length, hole - written), got = source.Read(buffer, 0, wanted);
                    if (got <= 0) throw new IOException("The source file ended during its copy.");
                    destination.Write(buffer, 0, got);
                    written += got;
                    // The gap before this extent is punched once, after its first chunk is
                    // written, because punched then moves to written.
                    if (punched < data) holes?.Punch(punched, data);
                    advance(written);
                    punched = written;
                }

                punched = written;
                if (written == length) break;
                // Find the next data run from the end of the last one.
                data = LSeek(fd, written, seekData);

                if (data < 0)
                {
                    int error = Marshal.GetLastPInvokeError();
                    if (error != NoSuchExtent) throw Failure(error);
                    // No further data means the rest is a hole; SetLength below creates it.
                    advance(written = length);
                    break;
                }

                hole = LSeek(fd, data, seekHole);
            } while (hole >= 0);

            // Reached only when the hole seek inside the loop failed.
            if (hole < 0) throw Failure(Marshal.GetLastPInvokeError());

            if (source.Length != length) throw new IOException("The source file changed size during its copy.");
            destination.SetLength(length);
            // Punches the trailing gap after the destination reaches its full length.
            holes?.Punch(punched, length);

            return true;
        }
        finally
        {
            if (sourceReferenced) source.SafeFileHandle.DangerousRelease();
            if (destinationReferenced) destination.SafeFileHandle.DangerousRelease();
        }
    }

    private static IOException Failure(int error) => new($"The source file's allocated ranges could not be read (errno {error}).");

    [LibraryImport("libc", EntryPoint = "lseek", SetLastError = true)]
    private static partial long LSeek(int fd, long offset, int whence);

    [LibraryImport("libc", EntryPoint = "fpathconf", SetLastError = true)]
    private static partial long FPathConf(int fd, int name);

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(int fd, int command, nint argument);

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int FcntlArm64(int fd, int command, nint x2, nint x3, nint x4, nint x5, nint x6, nint x7, nint argument);

    private sealed class MacHoles(int fd, long block)
    {
        private const int PunchHoleCommand = 99; // F_PUNCHHOLE
        private const int MinimumHoleSizeName = 27; // _PC_MIN_HOLE_SIZE

        private readonly int fd = fd;
        private readonly long block = block;
        private bool _refused;

        internal static MacHoles? For(SafeFileHandle destination)
        {
            int fd = checked((int)destination.DangerousGetHandle());
            long block = FPathConf(fd, MinimumHoleSizeName);

            // A non-positive answer turns punching off; a size of 1 is treated as 4096.
            return block > 0 ? new(fd, block > 1 ? block : 4096) : null;
        }

        internal void Punch(long start, long end)
        {
            if (_refused) return;

            // Rounds inward to whole blocks: with block 4096, start 5000 and end 20000 give 8192
            // and 16384, so 8192 bytes are punched.
            long first = (start + block - 1) / block * block, last = end / block * block;

            if (last <= first) return;
            // After one refusal, later calls do nothing.
            if (!PunchHole(fd, first, last - first)) _refused = true;
        }

        private static unsafe bool PunchHole(int fd, long offset, long length)
        {
            // The first slot is zero; the next two carry offset and length.
            long* argument = stackalloc long[3];
            argument[0] = 0;
            argument[1] = offset;
            argument[2] = length;

            // On Apple Arm64, variadic arguments go on the stack, so six placeholder register
            // arguments push the pointer past the registers.
            return (RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? FcntlArm64(fd, PunchHoleCommand, 0, 0, 0, 0, 0, 0, (nint)argument)
                : Fcntl(fd, PunchHoleCommand, (nint)argument)) == 0;
        }
    }
}
