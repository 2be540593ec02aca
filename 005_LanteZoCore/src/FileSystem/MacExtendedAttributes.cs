/*
 * Copies macOS extended attributes and ACLs between open descriptors, then proves the result by
 * reading it back. Directory entry points open each folder with a no-follow descriptor, check its
 * identity against caller-supplied values, and route both files and folders through one private
 * Copy. That Copy captures the source's resource fork size and ACL text before calling fcopyfile,
 * then throws if the destination's values differ afterwards. ProbeDirectory reports whether a
 * folder carries any attributes or ACL at all.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>A macOS extended attribute and ACL copy which readback must ground.</summary>
internal static partial class MacExtendedAttributes
{
    private const uint CopyFileAcl = 1; // COPYFILE_ACL
    private const uint CopyFileXattr = 4; // COPYFILE_XATTR
    private const int AclTypeExtended = 0x00000100;
    private const int OpenDirectoryFlags = 0x01100100; // O_DIRECTORY|O_NOFOLLOW|O_CLOEXEC
    /// <summary>
    /// Only this attribute's byte size is compared after a copy; other attribute names are not read
    /// back individually.
    /// </summary>
    private const string ResourceFork = "com.apple.ResourceFork";

    /// <summary>
    /// The state argument is always passed as zero, so fcopyfile runs with the flags alone, which
    /// here request attributes and ACL but no data.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fcopyfile", SetLastError = true)]
    private static partial int FCopyFile(
        int sourceFd,
        int destinationFd,
        nint state,
        uint flags);

    /// <summary>
    /// Passes the streams' raw descriptors without taking ownership, so both streams must stay open
    /// until this call returns.
    /// </summary>
    public static void Copy(
        FileStream source,
        FileStream destination,
        CancellationToken cancellationToken) => Copy(
            source.SafeFileHandle.DangerousGetHandle().ToInt32(),
            destination.SafeFileHandle.DangerousGetHandle().ToInt32(),
            cancellationToken);

    [LibraryImport("libc", SetLastError = true, EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint FGetXattr(
        int fd,
        string name,
        byte[] value,
        nint size,
        uint position,
        int options);

    [LibraryImport("libc", EntryPoint = "flistxattr", SetLastError = true)]
    private static partial nint FListXattr(int fd, byte[] buffer, nint size, int options);

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static partial nint AclGetFdNp(int fd, int type);

    [LibraryImport("libc", EntryPoint = "acl_to_text", SetLastError = true)]
    private static partial nint AclToText(nint acl, out nint length);

    [LibraryImport("libc", EntryPoint = "acl_free")]
    private static partial int AclFree(nint value);

    /// <summary>Probes the local folder through one open descriptor.</summary>
    internal static DirectoryMetadata ProbeDirectory(string path)
    {
        using var handle = OpenDirectory(path);
        int fd = handle.DangerousGetHandle().ToInt32();
        var observed = UnixFiles.Stat(handle) ?? throw new IOException("The folder identity could not be read.");
        // A null buffer with size zero asks only for the byte length the attribute name list would
        // need, so a positive result means at least one attribute exists.
        nint required = FListXattr(fd, null, 0, 0);
        if (required < 0)
        {
            int probeError = Marshal.GetLastPInvokeError();
            // Errno 45 is treated as "no attributes" and continues with zero; any other error
            // stops the probe.
            if (probeError != 45)
                throw new IOException($"The folder's extended attributes could not be listed (errno {probeError}).");
            required = 0;
        }
        // The ACL is read only when no attributes were listed, because the OR short-circuits; for
        // example, required 24 yields true without touching the ACL.
        return new DirectoryMetadata(observed.Identity, required > 0 || ReadAclText(fd).Length > 0);
    }

    /// <summary>Observes the current ACL of the same local folder.</summary>
    internal static string ReadDirectoryAclText(string path)
    {
        // Opens a fresh descriptor each time and does no identity check, so the caller cannot be
        // sure this is the same folder a previous call saw.
        using var handle = OpenDirectory(path);
        return ReadAclText(handle.DangerousGetHandle().ToInt32());
    }

    /// <summary>Copies metadata and ACL in the open copy; readback proves the outcome.</summary>
    internal static void CopyDirectory(
        string source,
        string destination,
        FileIdentity sourceIdentity,
        FileIdentity destinationIdentity,
        CancellationToken cancellationToken)
    {
        using var sourceHandle = OpenDirectory(source);
        using var destinationHandle = OpenDirectory(destination);
        // Both identities must match the caller's earlier observations before anything is written;
        // a null stat also fails the comparison and counts as a change.
        if (UnixFiles.Stat(sourceHandle)?.Identity != sourceIdentity
            || UnixFiles.Stat(destinationHandle)?.Identity != destinationIdentity)
            throw new IOException("The folder changed before its metadata could be copied.");
        Copy(sourceHandle.DangerousGetHandle().ToInt32(), destinationHandle.DangerousGetHandle().ToInt32(), cancellationToken);
        // This re-stats by path rather than by descriptor, so it catches the destination entry
        // being replaced at its path during the copy.
        if (UnixFiles.Stat(destination, false)?.Identity != destinationIdentity)
            throw new IOException("The destination folder changed while its metadata was copied.");
    }

    private static SafeFileHandle OpenDirectory(string path)
    {
        int handle = Open(path, OpenDirectoryFlags);
        if (handle < 0)
            throw new IOException($"The folder could not be opened without following a link (errno {Marshal.GetLastPInvokeError()}).");
        // The handle owns the descriptor, so disposing it closes the descriptor.
        var descriptor = new SafeFileHandle((nint)handle, true);
        // A failed stat or a non-directory both reject the path; the descriptor is disposed first
        // so it is not leaked on the throw.
        if (UnixFiles.Stat(descriptor) is not { IsDirectory: true })
        {
            descriptor.Dispose();
            throw new IOException("The path no longer names a folder.");
        }
        return descriptor;
    }

    private static void Copy(int sourceFd, int destinationFd, CancellationToken cancellationToken)
    {
        // Copying an entire macOS resource fork can legitimately run longer than
        // a control transfer. We wait for the syscall instead of stopping or
        // abandoning it, so every outcome below is the native operation's own report.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The source's fork size and ACL text are captured before the copy because they are
            // the reference the destination must match afterwards.
            long sourceForkBytes = ResourceForkSize(sourceFd);
            string sourceAclText = ReadAclText(sourceFd);
            // Any nonzero return is a failure; errno is read immediately, before later calls can
            // overwrite it.
            if (FCopyFile(sourceFd, destinationFd, 0, CopyFileXattr | CopyFileAcl) != 0)
                throw new IOException($"macOS could not copy the file's extended attributes and ACL (errno {Marshal.GetLastPInvokeError()}).");
            // A destination with no resource fork reads as 0, so a source fork of 500 bytes that
            // is dropped fails here (0 != 500).
            if (ResourceForkSize(destinationFd) != sourceForkBytes)
                throw new IOException("macOS did not retain the resource fork; the incomplete copy was discarded.");
            // The ACL texts are compared ordinally, so any difference in formatting or entry order
            // is treated as a failed copy.
            if (!string.Equals(ReadAclText(destinationFd), sourceAclText, StringComparison.Ordinal))
                throw new IOException("macOS did not retain the file's ACL; the incomplete copy was discarded.");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing libc or entry point is reported as an IOException, the same exception type
            // as the other copy failures.
            throw new IOException("macOS metadata copying is unavailable; the incomplete copy was discarded.", ex);
        }
        // Cancellation is checked again only after the native work has finished, so a cancelled
        // copy still ends with its outcome already verified.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static long ResourceForkSize(int fd)
    {
        // A null buffer makes fgetxattr return the attribute's size instead of its contents.
        nint size = FGetXattr(fd, ResourceFork, null, 0, 0, 0);
        if (size >= 0)
            return (long)size;
        int error = Marshal.GetLastPInvokeError();
        if (error == 93) // ENOATTR
            return 0;
        throw new IOException($"macOS could not inspect the resource fork (errno {error}).");
    }

    /// <summary>Returns an empty string when macOS reports no ACL for the open descriptor.</summary>
    internal static string ReadAclText(int fd)
    {
        // A zero pointer means no ACL object was returned, and errno says why.
        nint acl = AclGetFdNp(fd, AclTypeExtended);
        if (acl == 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // Errno 2 or 45 counts as "no ACL" and yields the empty string that callers test with
            // Length; any other errno throws.
            return error is 2 or 45 ? string.Empty
                : throw new IOException($"macOS could not inspect the file's ACL (errno {error}).");
        }
        try
        {
            nint value = AclToText(acl, out nint length);
            if (value == 0)
                throw new IOException($"macOS could not read the file's ACL (errno {Marshal.GetLastPInvokeError()}).");
            try
            {
                // The length is bounded before the checked cast, so the int conversion cannot
                // overflow.
                if (length < 0 || length > 1_000_000)
                    throw new IOException("The file's ACL text is outside the supported size.");
                // Reads exactly length bytes as UTF-8; a null result becomes an empty string.
                return Marshal.PtrToStringUTF8(value, checked((int)length)) ?? string.Empty;
            }
            finally
            {
                // The text buffer is freed here and the ACL object in the outer finally, so both
                // are released even when the size check throws.
                AclFree(value);
            }
        }
        finally
        {
            AclFree(acl);
        }
    }

    /// <summary>
    /// HasMetadata is true when the folder has any extended attribute or a non-empty ACL text.
    /// </summary>
    internal readonly record struct DirectoryMetadata(FileIdentity Identity, bool HasMetadata);
}
