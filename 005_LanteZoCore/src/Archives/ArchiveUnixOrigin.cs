/*
 * Reads and creates the one origin extended attribute, the quarantine attribute on macOS or the
 * origin URL attribute on Linux, through an already open descriptor. Read takes file status, reads
 * the attribute twice and takes status again. When the platform, file type, size or errors leave
 * the answer uncertain, it returns an Unavailable snapshot with a reason instead of throwing.
 * CopyToNewWorkingFile uses Read both to decide whether a write is needed and to verify it
 * afterwards. Both hold a reference on the handle while they use its raw descriptor.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives;

/// <summary>Native descriptor origin capture and placement. Unsupported Unix descriptors are explicit.</summary>
internal static partial class ArchiveUnixOrigin
{
    /// <summary>Copies exact origin bytes to a newly owned working descriptor, or proves it has no origin.</summary>
    internal static void CopyToNewWorkingFile(SafeFileHandle handle, ArchiveOriginSnapshot origin, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var expected = OperatingSystem.IsMacOS() ? ArchiveOriginFormat.MacQuarantine : ArchiveOriginFormat.LinuxOriginUrl;
        // A snapshot taken on the other platform, or one whose origin state is unknown, cannot be
        // reproduced, so it fails the copy instead of being dropped silently.
        if (origin.Format != expected || origin.State == ArchiveOriginState.Unavailable)
            throw new IOException("The archive origin cannot be preserved on the private edit copy.");
        if (origin.State == ArchiveOriginState.Absent) return;
        var current = Read(handle, ct);
        // If the file already carries identical origin bytes, the call succeeds without writing,
        // so repeating it after success does nothing.
        if (current.Digest == origin.Digest) return;
        if (current.State != ArchiveOriginState.Absent)
            throw new IOException("The new working file already has different or unreadable origin data.");

        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            // The file status is checked while the reference is held, so the write lands on a
            // regular file and not on a directory or device.
            if (LanteZo.Core.FileSystem.UnixFiles.Stat(handle) is not { IsRegular: true })
                throw new IOException("An owned regular edit file is required.");
            int fd = checked((int)handle.DangerousGetHandle());
            var value = origin.Bytes.ToArray();
            // The create-only flag makes the set fail rather than overwrite a value that appeared
            // after the Read above.
            int result = OperatingSystem.IsMacOS()
                ? MacSet(fd, "com.apple.quarantine", value, value.Length, 0, 0x0002) // XATTR_CREATE
                : LinuxSet(fd, "user.xdg.origin.url", value, value.Length, 1);      // XATTR_CREATE
            if (result != 0)
                throw new IOException("The private edit origin could not be created without replacement.", Marshal.GetLastPInvokeError());
            // Readback ignores cancellation, so a write that has already happened is always
            // verified before the method can exit.
            var check = Read(handle, CancellationToken.None);
            if (check.Digest != origin.Digest) throw new IOException("The private edit origin did not survive exact readback.");
            ct.ThrowIfCancellationRequested();
        }
        finally { if (held) handle.DangerousRelease(); }
    }

    /// <summary>Reads the restrictive origin from the exact opened descriptor, not by re-resolving a path.</summary>
    internal static ArchiveOriginSnapshot Read(SafeFileHandle handle, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handle);
        bool mac = OperatingSystem.IsMacOS();
        if (!mac && !OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("A native Unix origin attribute is required.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var format = mac ? ArchiveOriginFormat.MacQuarantine : ArchiveOriginFormat.LinuxOriginUrl;
        string name = mac ? "com.apple.quarantine" : "user.xdg.origin.url";
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            if (handle.IsInvalid) throw new ArgumentException("A live held Unix file is required.", nameof(handle));
            int fd = checked((int)handle.DangerousGetHandle());
            var before = LanteZo.Core.FileSystem.UnixFiles.Stat(handle);
            // Only regular files and directories are read. Other file types return Unsupported
            // without any native attribute call.
            if (before is not ({ IsRegular: true } or { IsDirectory: true }))
            {
                return ArchiveOriginSnapshot.Unavailable(format, ArchiveOriginFailure.Unsupported);
            }
            var first = ReadAttribute(format, name, fd, cancellationToken);
            if (first.State == ArchiveOriginState.Unavailable) return first;
            cancellationToken.ThrowIfCancellationRequested();
            var second = ReadAttribute(format, name, fd, cancellationToken);
            if (second.State == ArchiveOriginState.Unavailable) return second;
            cancellationToken.ThrowIfCancellationRequested();
            var after = LanteZo.Core.FileSystem.UnixFiles.Stat(handle);
            // The status snapshots and the two reads must all agree. Any mismatch means the file
            // or the attribute changed mid-read, and the result is Changed rather than a guess.
            return before != after || first.Digest != second.Digest
                ? ArchiveOriginSnapshot.Unavailable(format, ArchiveOriginFailure.Changed)
                : second;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return ArchiveOriginSnapshot.Unavailable(format, ArchiveOriginFailure.Unsupported);
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    private static ArchiveOriginSnapshot ReadAttribute(ArchiveOriginFormat format, string name, int fd, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        nint size = ReadSize(format, name, fd, null, 0);
        if (size < 0) return Fail(Marshal.GetLastPInvokeError(), false, format);
        // A value over 64 KiB is reported as TooLarge before any buffer is allocated.
        if (size > 65536)
            return ArchiveOriginSnapshot.Unavailable(format, ArchiveOriginFailure.TooLarge);
        // The one-byte minimum gives the read a real array for an empty value. The result then
        // holds zero bytes.
        var bytes = new byte[Math.Max(1, (int)size)];
        nint read = ReadSize(format, name, fd, bytes, bytes.Length);
        if (read < 0) return Fail(Marshal.GetLastPInvokeError(), true, format);
        if (read != size) return ArchiveOriginSnapshot.Unavailable(format, ArchiveOriginFailure.Changed);
        return ArchiveOriginSnapshot.Present(format, bytes.AsSpan(0, (int)read));
    }

    private static nint ReadSize(ArchiveOriginFormat format, string name, int fd, byte[]? bytes, nint size)
        => format == ArchiveOriginFormat.MacQuarantine ? MacGet(fd, name, bytes, size, 0, 0) : LinuxGet(fd, name, bytes, size);

    private static ArchiveOriginSnapshot Fail(int error, bool readingValue, ArchiveOriginFormat format)
    {
        // 93 on macOS or 61 elsewhere counts as absence only during the size probe. During the
        // value read it means the attribute vanished between the two calls, so it becomes Changed.
        if (error == (format == ArchiveOriginFormat.MacQuarantine ? 93 : 61))
            return readingValue
                ? ArchiveOriginSnapshot.Unavailable(format, ArchiveOriginFailure.Changed)
                : ArchiveOriginSnapshot.Absent(format);
        // The remaining codes become failure reasons: 1 or 13 map to AccessDenied, 16 to InUse, 7
        // to TooLarge and 34 to Changed. The platform-dependent 45 or 95 maps to Unsupported, and
        // anything else to IoFailure.
        return ArchiveOriginSnapshot.Unavailable(format, error switch
        {
            1 or 13 => ArchiveOriginFailure.AccessDenied,
            16 => ArchiveOriginFailure.InUse,
            7 => ArchiveOriginFailure.TooLarge,
            34 => ArchiveOriginFailure.Changed,
            _ when error == (format == ArchiveOriginFormat.MacQuarantine ? 45 : 95) => ArchiveOriginFailure.Unsupported,
            _ => ArchiveOriginFailure.IoFailure,
        });
    }

    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxGet(int fd, string name, byte[]? value, nint size);
    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint MacGet(int fd, string name, byte[]? value, nint size, uint position, int options);
    [LibraryImport("libc", EntryPoint = "fsetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int LinuxSet(int fd, string name, byte[]? value, nint size, int flags);
    [LibraryImport("libc", EntryPoint = "fsetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MacSet(int fd, string name, byte[]? value, nint size, uint position, int options);
}
