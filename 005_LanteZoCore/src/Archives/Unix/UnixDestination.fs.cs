/*
 * Records which filesystem and mount a directory handle lives on and later checks a handle against
 * that record. On macOS it reads fstatfs output and accepts only "apfs" with a required flag
 * pattern. On Linux it combines fstatfs, the statx mount id and the matching /proc/self/mountinfo
 * line, and accepts only a writable "ext4" mount. Failed checks throw
 * UnixArchiveNative.Unavailable() in Observe and mostly return false in Matches.
 * UnixEditSaveCopyDestination exposes a UnixArchiveDirectory as an EditSaveCopyDestination,
 * checking cancellation before each delegated call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

using LanteZo.Core.Edit;

namespace LanteZo.Core.Archives.Unix;

internal sealed partial record UnixArchiveVolume(
    string FileSystem,
    ulong Flags,
    ulong? MountId)
{
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int StatFs(int fd, byte* bytes);

    /// <summary>
    /// Shares the fstatfs entry point with StatFs. Observe and Matches call it only on Arm64 macOS
    /// and use the INODE64 variant otherwise.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int MacStatFs(int fd, byte* bytes);

    [LibraryImport("libc", EntryPoint = "fstatfs$INODE64", SetLastError = true)]
    private static unsafe partial int MacStatFs64(int fd, byte* bytes);

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true)]
    internal static unsafe partial int Statx(
        int fd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int flags,
        uint mask,
        byte* bytes);

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true)]
    internal static unsafe partial int Open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int flags);

    internal static unsafe UnixArchiveVolume Observe(SafeFileHandle handle)
    {
        UnixArchiveNative.RequirePlatform();
        var added = false;
        try
        {
            // The reference count keeps the descriptor from being closed while its raw number is
            // used. Only a reference that was actually added is released in the finally block.
            handle.DangerousAddRef(ref added);
            var fd = UnixArchiveNative.Fd(handle);
            var statfs = stackalloc byte[4096];
            new Span<byte>(statfs, 4096).Clear();
            if (UnixArchiveNative.Mac)
            {
                var status = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                    ? MacStatFs(fd, statfs)
                    : MacStatFs64(fd, statfs);
                if (status != 0)
                    throw UnixArchiveNative.Unavailable();
                var type = Encoding.ASCII
                    .GetString(new ReadOnlySpan<byte>(statfs + 72, 16))
                    .TrimEnd('\0');
                // The mask 0x1001 with expected value 0x1000 requires bit 0x1000 set and bit 0x1
                // clear. For example, 0x1001 fails and 0x5000 passes.
                var flags = *(uint*)(statfs + 64);
                if (type != "apfs" || (flags & 0x1001u) != 0x1000u)
                    throw UnixArchiveNative.Unavailable();
                // A null MountId marks the record as macOS, so Matches only checks it through the
                // macOS branch.
                return new(type, flags, null);
            }
            // Requires the 64-bit word at offset 0 to equal the constant and the low bit of the
            // word at offset 80 to be clear.
            if (StatFs(fd, statfs) != 0 ||
                *(long*)statfs != 0xEF53L ||
                (*(long*)(statfs + 80) & 1L) != 0)
                throw UnixArchiveNative.Unavailable();
            var mountId = LinuxMountId(fd);
            var fileSystem =
                LinuxFileSystem(ReadMountInfo(), mountId);
            // The mount id is read again after parsing mountinfo, so a handle whose mount id
            // changed while the table was read is rejected.
            if (mountId != LinuxMountId(fd) || fileSystem != "ext4")
                throw UnixArchiveNative.Unavailable();
            return new(
                fileSystem,
                unchecked((ulong)*(long*)(statfs + 80)),
                mountId);
        }
        finally
        {
            if (added)
                handle.DangerousRelease();
        }
    }

    internal unsafe bool Matches(SafeFileHandle handle)
    {
        UnixArchiveNative.RequirePlatform();
        var added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            var fd = UnixArchiveNative.Fd(handle);
            var statfs = stackalloc byte[4096];
            new Span<byte>(statfs, 4096).Clear();
            if (UnixArchiveNative.Mac)
            {
                var status = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                    ? MacStatFs(fd, statfs)
                    : MacStatFs64(fd, statfs);
                if (status != 0)
                    return false;
                var type = Encoding.ASCII
                    .GetString(new ReadOnlySpan<byte>(statfs + 72, 16))
                    .TrimEnd('\0');
                return MountId == null &&
                       type == FileSystem &&
                       *(uint*)(statfs + 64) == Flags;
            }
            // A record without a MountId never matches here, and each value must equal the one
            // Observe stored. LinuxMountId can still throw instead of returning false.
            return MountId is { } id &&
                   StatFs(fd, statfs) == 0 &&
                   *(long*)statfs == 0xEF53L &&
                   *(long*)(statfs + 80) == unchecked((long)Flags) &&
                   LinuxMountId(fd) == id;
        }
        finally
        {
            if (added)
                handle.DangerousRelease();
        }
    }

    internal static string LinuxFileSystem(string mountInfo, ulong mountId)
    {
        // Mount id 0 is rejected, as is text over 1 MiB, the same cap ReadMountInfo enforces.
        if (mountId == 0 || mountInfo.Length > 1_048_576)
            throw UnixArchiveNative.Unavailable();
        string? result = null;
        var records = 0;
        foreach (var line in mountInfo.Split('\n'))
        {
            if (line.Length == 0)
                continue;
            if (++records > 16_384)
                throw UnixArchiveNative.Unavailable();
            var first = line.IndexOf(' ');
            // NumberStyles.None allows only digits in the first field, so signs, spaces or an
            // empty field throw instead of being skipped.
            if (first <= 0 || !ulong.TryParse(
                line.AsSpan(0, first),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var recordMount))
                throw UnixArchiveNative.Unavailable();
            if (recordMount != mountId)
                continue;
            var fields = line.Split(' ');
            var separator = Array.IndexOf(fields, "-");
            // A second line for the same mount, any empty field, a missing "-", or other than
            // three fields after "-" throws. The option list must contain "rw" and not "ro". For
            // "36 35 98:0 /a /b rw,noatime master:1 - ext3 /dev/root rw", the separator is 7, 7+3
            // equals the last index 10, and the result is "ext3".
            if (result != null || fields.Any(value => value.Length == 0) ||
                separator < 6 || separator + 3 != fields.Length - 1 ||
                fields[5].Split(',').Contains("ro", StringComparer.Ordinal) ||
                !fields[5].Split(',').Contains("rw", StringComparer.Ordinal))
                throw UnixArchiveNative.Unavailable();
            result = fields[separator + 1];
        }
        return result ?? throw UnixArchiveNative.Unavailable();
    }

    private static unsafe ulong LinuxMountId(int fd)
    {
        const int EmptyPath = 0x1000;
        const uint MountIdMask = 0x1000;
        var statx = stackalloc byte[256];
        new Span<byte>(statx, 256).Clear();
        // The empty path with EmptyPath makes statx describe the descriptor itself. The returned
        // mask word must include MountIdMask, and the id at offset 0x90 must be nonzero.
        if (Statx(fd, string.Empty, EmptyPath, MountIdMask, statx) != 0 ||
            (*(uint*)statx & MountIdMask) == 0 ||
            *(long*)(statx + 0x90) == 0)
            throw UnixArchiveNative.Unavailable();
        return unchecked((ulong)*(long*)(statx + 0x90));
    }

    private static unsafe string ReadMountInfo()
    {
        var fd = Open("/proc/self/mountinfo", UnixArchiveNative.SafeOpen);
        using var remembered = UnixArchiveNative.Handle(fd);
        var proc = stackalloc byte[256];
        // The opened file must sit on a filesystem whose statfs magic equals the expected
        // constant.
        if (StatFs(fd, proc) != 0 || *(long*)proc != 0x9FA0L)
            throw UnixArchiveNative.Unavailable();
        var bytes = new byte[64 * 1024];
        var read = 0;
        while (true)
        {
            var count = RandomAccess.Read(remembered, bytes.AsSpan(read), read);
            if (count == 0)
                break;
            read += count;
            // Each time the buffer fills it grows fourfold, capped at one byte past the limit:
            // 65536, then 262144, then 1048576, then 1048577. Filling that final byte stops the
            // loop, and the size check below throws.
            if (read == bytes.Length)
            {
                if (bytes.Length > 1_048_576)
                    break;
                Array.Resize(
                    ref bytes,
                    Math.Min(bytes.Length * 4, 1_048_577));
            }
        }
        if (read > 1_048_576)
            throw UnixArchiveNative.Unavailable();
        try
        {
            // Bytes that make the decoder throw are reported as Unavailable rather than as an
            // encoding error.
            return UnixArchiveNative.Utf8.GetString(bytes, 0, read);
        }
        catch (DecoderFallbackException)
        {
            throw UnixArchiveNative.Unavailable();
        }
    }
}

/// <summary>
/// Owns the UnixArchiveDirectory it wraps and disposes it together with itself.
/// </summary>
internal sealed class UnixEditSaveCopyDestination : EditSaveCopyDestination
{
    private readonly UnixArchiveDirectory directory;

    private UnixEditSaveCopyDestination(UnixArchiveDirectory directory)
    {
        this.directory = directory;
    }

    internal static EditSaveCopyDestination Open(
        string path,
        CancellationToken ct)
    {
        // Cancellation is checked before the directory is opened, so a cancelled call opens
        // nothing.
        ct.ThrowIfCancellationRequested();
        return new UnixEditSaveCopyDestination(UnixArchiveDirectory.Open(path));
    }

    internal override string Path => directory.DisplayPath;
    internal override string Identity => directory.Identity.ToString();
    internal override IArchiveDestinationSpace Space => directory;

    internal override ArchiveArtifactReservation Reserve(
        Guid nonce,
        ArchiveArtifactKind kind,
        long maximum,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The kind is converted by numeric value, so both enums must keep matching members.
        return directory.ReserveArtifact(nonce, (UnixArchiveArtifactKind)kind, maximum);
    }

    internal override IArchiveRetainedStage Create(
        ArchiveArtifactReservation reservation,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return directory.CreateArtifact(reservation);
    }

    internal override IArchiveRetainedArtifact OpenReadOrAbsent(
        string leaf,
        long maximum,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return directory.OpenSavedCopyOrAbsent(leaf, maximum);
    }

    internal override void Review(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Throws through the directory if its namespace no longer checks out. No value is
        // returned.
        directory.VerifyNamespace();
    }

    public override void Dispose() =>
        directory.Dispose();
}
