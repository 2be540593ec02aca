/*
 * Copies Linux POSIX ACLs, stored as the access and default extended attributes, through libc
 * calls on open descriptors, so every read and write hits one pinned file or folder.
 * ProbeDirectory snapshots a folder's identity, mode and raw ACL bytes. CopyDirectory later
 * requires the source to still match that snapshot before replaying it onto the destination, and
 * CopyFile does the same for an open source and destination stream in one step. Each copy clears
 * the destination's ACLs, writes the source's, applies the mode with fchmod, then re-reads both
 * sides and throws on any mismatch.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using LanteZo.Core.Archives.Unix;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>Descriptor-relative, error-checked Linux POSIX ACL preservation.</summary>
internal static partial class LinuxPosixAcl
{
    private const string AccessAcl = "system.posix_acl_access";
    private const string DefaultAcl = "system.posix_acl_default";
    /// <summary>
    /// These errno values mean "no such ACL": Read returns null and Remove ignores them.
    /// </summary>
    private const int NoData = 61;
    private const int NotSupported = 95;
    /// <summary>
    /// Upper bound of 1,048,576 bytes on an ACL attribute; Read refuses anything larger.
    /// </summary>
    private const int MaxAclBytes = 1 << 20;
    /// <summary>
    /// Directory and NoFollow make open fail on a non-folder or on a final symbolic link; the flags
    /// are read from LinuxOpenFlags.Current on each use.
    /// </summary>
    private static int OpenDirectoryFlags =>
        LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow |
        LinuxOpenFlags.CloseOnExec;

    /// <summary>
    /// Snapshot taken by ProbeDirectory and later replayed by CopyDirectory; a null Access or
    /// Default means the attribute was absent or unsupported.
    /// </summary>
    internal readonly record struct DirectoryMetadata(
        FileIdentity Identity, uint Mode, byte[]? Access, byte[]? Default)
    {
        public bool HasMetadata => Access is not null || Default is not null;
    }

    internal static DirectoryMetadata ProbeDirectory(string path)
    {
        using SafeFileHandle directory = OpenDirectory(path);
        // Identity and mode come from the open descriptor, not the path, so they describe the same
        // folder whose ACLs are read next.
        UnixStat directoryStat = UnixFiles.Stat(directory) is { IsDirectory: true } heldStat ? heldStat :
            throw new IOException("The source folder's identity could not be read.");
        int descriptor = Descriptor(directory);
        return new DirectoryMetadata(directoryStat.Identity, directoryStat.Mode,
            Read(descriptor, AccessAcl), Read(descriptor, DefaultAcl));
    }

    /// <summary>
    /// Copies the source's access ACL and derived mode onto the already-open destination. It
    /// returns false only when fchmod fails and neither side had an access ACL; every other failure
    /// throws.
    /// </summary>
    internal static bool CopyFile(
        FileStream source, FileStream destination, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        UnixStat sourceBefore = UnixFiles.Stat(source.SafeFileHandle) is { IsRegular: true } before ? before :
            throw new IOException("The source file's identity could not be read.");
        UnixStat destinationBefore = UnixFiles.Stat(destination.SafeFileHandle) is { IsRegular: true } copied ? copied :
            throw new IOException("The copied file's identity could not be read.");
        int sourceDescriptor = Descriptor(source.SafeFileHandle);
        int destinationDescriptor = Descriptor(destination.SafeFileHandle);
        byte[]? accessAcl = Read(sourceDescriptor, AccessAcl);
        ct.ThrowIfCancellationRequested();
        // The source ACL is read twice, with a cancellation check between; any change in identity,
        // mode or ACL bytes between the reads aborts the copy.
        if (UnixFiles.Stat(source.SafeFileHandle) is not { } sourceCurrent ||
            sourceCurrent.Identity != sourceBefore.Identity ||
            sourceCurrent.Mode != sourceBefore.Mode ||
            !Same(Read(sourceDescriptor, AccessAcl), accessAcl))
        {
            throw new IOException("The source file's ACL changed while it was copied; " +
                "the incomplete copy was discarded.");
        }
        // Any access ACL already on the destination is removed before the source's is set, so the
        // result carries exactly the source's ACL or none.
        bool hadCopiedAcl = Read(destinationDescriptor, AccessAcl) is not null;
        if (hadCopiedAcl) Remove(destinationDescriptor, AccessAcl);
        if (accessAcl is not null) Set(destinationDescriptor, AccessAcl, accessAcl);
        // The mode comes from UnixPermissions.ForCopy, called with false here and with true for
        // folders in CopyDirectory.
        uint mode = (uint)UnixPermissions.ForCopy((UnixFileMode)sourceBefore.Mode, false);
        if (FChmod(destinationDescriptor, mode) != 0)
        {
            // A failed fchmod throws when either side carried an access ACL; with no ACL involved
            // the caller gets false instead.
            if (accessAcl is not null || hadCopiedAcl) {
                throw Failure("set the copied file's permissions");
            }
            return false;
        }
        // Final check after fchmod: the destination ACL bytes must equal the source's, the
        // destination must keep its identity and have exactly the new mode, and the source must be
        // unchanged since the first stat.
        if (!Same(Read(destinationDescriptor, AccessAcl), accessAcl) ||
            UnixFiles.Stat(destination.SafeFileHandle) is not { } copiedAfter ||
            copiedAfter.Identity != destinationBefore.Identity ||
            copiedAfter.Mode != mode ||
            UnixFiles.Stat(source.SafeFileHandle) is not { } sourceAfter ||
            sourceAfter.Identity != sourceBefore.Identity ||
            sourceAfter.Mode != sourceBefore.Mode ||
            !Same(Read(sourceDescriptor, AccessAcl), accessAcl))
        {
            throw new IOException("The copied file's POSIX ACL did not match the source; the incomplete copy was discarded.");
        }
        ct.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>
    /// expected is a ProbeDirectory snapshot of source, and destinationIdentity is the identity the
    /// destination must have; both folders are reopened without following links and checked before
    /// anything is written.
    /// </summary>
    internal static bool CopyDirectory(
        string source, string destination, DirectoryMetadata expected,
        FileIdentity destinationIdentity, CancellationToken ct)
    {
        using SafeFileHandle sourceHandle = OpenDirectory(source);
        using SafeFileHandle destinationHandle = OpenDirectory(destination);
        int sourceDescriptor = Descriptor(sourceHandle);
        int destinationDescriptor = Descriptor(destinationHandle);
        if (UnixFiles.Stat(sourceHandle) is not { IsDirectory: true } sourceStat ||
            sourceStat.Identity != expected.Identity || sourceStat.Mode != expected.Mode ||
            UnixFiles.Stat(destinationHandle)?.Identity != destinationIdentity ||
            !Same(Read(sourceDescriptor, AccessAcl), expected.Access) ||
            !Same(Read(sourceDescriptor, DefaultAcl), expected.Default))
        {
            throw new IOException("The folder or its ACL changed before its metadata could be copied.");
        }
        ct.ThrowIfCancellationRequested();
        // Recorded before clearing, so a later fchmod failure still throws when the destination
        // had carried any ACL.
        bool hadDestinationAcl = Read(destinationDescriptor, AccessAcl) is not null ||
            Read(destinationDescriptor, DefaultAcl) is not null;
        // Both attributes are removed unconditionally; Remove tolerates absence, so the
        // destination ends with only what expected carries.
        Remove(destinationDescriptor, AccessAcl);
        Remove(destinationDescriptor, DefaultAcl);
        if (expected.Access is not null) Set(destinationDescriptor, AccessAcl, expected.Access);
        if (expected.Default is not null) Set(destinationDescriptor, DefaultAcl, expected.Default);
        uint mode = (uint)UnixPermissions.ForCopy((UnixFileMode)expected.Mode, true);
        if (FChmod(destinationDescriptor, mode) != 0)
        {
            if (expected.HasMetadata || hadDestinationAcl) throw Failure("set the copied folder's permissions");
            return false;
        }
        // Same post-chmod verification as CopyFile, covering both the access and the default ACL
        // on each side.
        if (!Same(Read(destinationDescriptor, AccessAcl), expected.Access) ||
            !Same(Read(destinationDescriptor, DefaultAcl), expected.Default) ||
            UnixFiles.Stat(destinationHandle) is not { } destinationStat ||
            destinationStat.Identity != destinationIdentity || destinationStat.Mode != mode ||
            UnixFiles.Stat(sourceHandle) is not { } sourceAfter ||
            sourceAfter.Identity != expected.Identity || sourceAfter.Mode != expected.Mode ||
            !Same(Read(sourceDescriptor, AccessAcl), expected.Access) ||
            !Same(Read(sourceDescriptor, DefaultAcl), expected.Default))
        {
            throw new IOException("The copied folder's POSIX ACL did not match the source.");
        }
        ct.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>
    /// Null equals only null; two arrays are equal when their bytes match in order.
    /// </summary>
    private static bool Same(byte[]? a, byte[]? b)
        => a is null ? b is null : b is not null && a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Returns an owned handle; if the stat does not show a folder, the handle is closed before
    /// throwing.
    /// </summary>
    internal static SafeFileHandle OpenDirectory(string path)
    {
        int descriptor = Open(path, OpenDirectoryFlags);
        if (descriptor < 0) throw Failure("open the folder without following a link");
        SafeFileHandle handle = new((nint)descriptor, ownsHandle: true);
        if (UnixFiles.Stat(handle) is not { IsDirectory: true })
        {
            handle.Dispose();
            throw new IOException("The path no longer names a folder.");
        }
        return handle;
    }

    /// <summary>
    /// The checked cast throws OverflowException if the handle value does not fit an int file
    /// descriptor.
    /// </summary>
    private static int Descriptor(SafeFileHandle handle) => checked((int)handle.DangerousGetHandle());

    private static byte[]? Read(int fd, string name)
    {
        // The first call, with a null buffer and size 0, asks fgetxattr only for the attribute
        // length.
        nint length = FGetXattr(fd, name, null, 0);
        if (length < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error == NoData || error == NotSupported) return null;
            throw Failure("read the POSIX ACL");
        }
        // A zero-length attribute is rejected here too, since length 0 falls in the <= 0 range.
        if (length is <= 0 or > MaxAclBytes)
        {
            throw new IOException("The POSIX ACL is outside the supported size.");
        }
        byte[] bytes = new byte[(int)length];
        // The second call fills the buffer; if the attribute changed size between the calls, the
        // returned count differs and the read throws.
        if (FGetXattr(fd, name, bytes, length) != length)
        {
            throw Failure("read the complete POSIX ACL");
        }
        return bytes;
    }

    private static void Set(int fd, string name, byte[] bytes)
    {
        // Flags 0 lets fsetxattr either create the attribute or replace an existing one.
        if (FSetXattr(fd, name, bytes, bytes.Length, 0) != 0)
        {
            throw Failure("copy the POSIX ACL");
        }
    }

    private static void Remove(int fd, string name)
    {
        // Absent or unsupported attributes count as already removed; any other error throws.
        if (FRemoveXattr(fd, name) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error != NoData && error != NotSupported)
            {
                throw Failure("clear an inherited POSIX ACL");
            }
        }
    }

    /// <summary>
    /// Reads the last P/Invoke error when the exception is built, so it must be called right after
    /// the failing call and before any other P/Invoke.
    /// </summary>
    private static IOException Failure(string action)
        => new($"Linux could not {action} (errno {Marshal.GetLastPInvokeError()}).");

    /// <summary>
    /// Every import sets SetLastError so Marshal.GetLastPInvokeError reports the errno of the
    /// latest call; string parameters are marshalled as UTF-8.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags);
    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint FGetXattr(int fd, string name, byte[]? value, nint size);
    [LibraryImport("libc", EntryPoint = "fsetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int FSetXattr(int fd, string name, byte[] value, nint size, int flags);
    [LibraryImport("libc", EntryPoint = "fremovexattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int FRemoveXattr(int fd, string name);
    [LibraryImport("libc", EntryPoint = "fchmod", SetLastError = true)]
    [SuppressMessage("Design", "CA1060:Move pinvokes to native methods class",
        Justification = "POSIX ACL primitives are isolated in this Linux-only byte-preserving helper.")]
    private static partial int FChmod(int fd, uint mode);
}
