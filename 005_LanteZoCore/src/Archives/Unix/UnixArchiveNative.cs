/*
 * Wraps the libc calls behind native Unix archive storage on macOS and Linux, for x64 or ARM64
 * only. Directories are reached by walking from the root one validated name at a time, and later
 * work goes through the pinned descriptors with `openat`-style calls. Before a file or edit folder
 * is trusted, the code checks the caller's identity, owner, mode, link count and ACLs. Failures
 * become `ArchiveWriteException`s, or `IOException`s that carry the errno. Directory listing reads
 * raw `dirent` records, with each platform's byte offsets, under entry-count and byte budgets.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Unix;

internal static partial class UnixArchiveNative
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid input, so bad UTF-16 or UTF-8 names raise
    /// exceptions and are never replaced silently.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    private const string UnavailableText = "The native Unix archive storage/permission control is unavailable; retain existing evidence.";

    /// <summary>
    /// Field order follows `struct group` as filled by `getgrgid_r`: name, password, gid, then a
    /// null-terminated array of member-name pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct GroupEntry
    {
        internal byte* Name;
        internal byte* Password;
        internal uint Gid;
        internal byte** Members;
    }

    /// <summary>
    /// Fills the caller's entry and buffer. It returns an errno-style status directly rather than
    /// through errno, so no `SetLastError` is set.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "getgrgid_r")]
    private static unsafe partial int GetGroup(
        uint gid,
        GroupEntry* group,
        byte* buffer,
        nuint length,
        GroupEntry** result);

    [LibraryImport("libc", EntryPoint = "filesec_init")]
    private static partial nint FileSecInit();

    [LibraryImport("libc", EntryPoint = "filesec_set_property", SetLastError = true)]
    private static unsafe partial int FileSecSet(nint security, int property, void* value);

    [LibraryImport("libc", EntryPoint = "filesec_free")]
    private static partial void FileSecFree(nint security);

    [LibraryImport("libc", EntryPoint = "acl_init", SetLastError = true)]
    private static partial nint AclInit(int count);

    [LibraryImport("libc", EntryPoint = "acl_get_flagset_np", SetLastError = true)]
    private static unsafe partial int AclFlagSet(nint acl, nint* flags);
    [LibraryImport("libc", EntryPoint = "acl_add_flag_np", SetLastError = true)]
    private static partial int AclAddFlag(nint flags, int flag);

    [LibraryImport("libc", EntryPoint = "acl_set_flagset_np", SetLastError = true)]
    private static partial int AclSetFlagSet(nint acl, nint flags);

    [LibraryImport("libc", EntryPoint = "acl_free")]
    private static partial int AclFree(nint acl);

    [LibraryImport("libc", EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static partial nint GetAcl(int fd, int type);

    [LibraryImport("libc", EntryPoint = "acl_get_entry", SetLastError = true)]
    private static unsafe partial int AclEntry(nint acl, int kind, nint* entry);

    [LibraryImport("libc", EntryPoint = "acl_get_tag_type", SetLastError = true)]
    private static unsafe partial int AclTag(nint entry, int* tag);

    [LibraryImport("libc", EntryPoint = "acl_get_flag_np", SetLastError = true)]
    private static partial int AclGetFlag(nint flags, int flag);

    [LibraryImport("libc", EntryPoint = "acl_get_permset", SetLastError = true)]
    private static unsafe partial int AclPermSet(nint entry, nint* rights);

    [LibraryImport("libc", EntryPoint = "acl_get_perm_np", SetLastError = true)]
    private static partial int AclGetPerm(nint rights, int right);

    [LibraryImport("libc", EntryPoint = "getuid")]
    private static partial uint GetUid();

    [LibraryImport("libc", EntryPoint = "geteuid")]
    internal static partial uint GetEuid();

    [LibraryImport("libc", EntryPoint = "getgid")]
    private static partial uint GetGid();

    [LibraryImport("libc", EntryPoint = "getegid")]
    internal static partial uint GetEgid();

    [LibraryImport("libc", EntryPoint = "issetugid")]
    private static partial int IsSetugid();

    [LibraryImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static partial int Fsync(int fd);

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(int fd, int command, nint value);
    /// <summary>
    /// Apple's ARM64 calling convention passes variadic arguments on the stack. The six filler
    /// arguments use up registers x2 to x7, so `value` lands where `fcntl` reads its third
    /// argument.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int FcntlMacArm64(
        int fd,
        int command,
        nint x2,
        nint x3,
        nint x4,
        nint x5,
        nint x6,
        nint x7,
        nint value);

    [LibraryImport("libc", EntryPoint = "getgroups", SetLastError = true)]
    private static unsafe partial int GetGroups(int count, uint* groups);
    /// <summary>
    /// Returns true when the group is the effective gid or one of the supplementary groups. Any
    /// failure of `getgroups`, or a count above 65,536, gives false.
    /// </summary>
    internal static unsafe bool MayGiveGroup(uint group)
    {
        if (group == GetEgid()) return true;
        // A count of zero asks `getgroups` only for the number of groups. The second call then
        // fills the buffer and may return a different count, which is used for the search.
        var count = GetGroups(0, null);
        if (count <= 0 || count > 65_536) return false;
        var groups = new uint[count];
        fixed (uint* pointer = groups) count = GetGroups(count, pointer);
        return count > 0 && groups.AsSpan(0, count).Contains(group);
    }

    /// <summary>
    /// Every permission bit tested besides 16. Each one must be clear for an entry to pass
    /// `DeniesOnlyDeletion`.
    /// </summary>
    private static readonly int[] RightsOtherThanDelete =
    [2, 4, 8, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 1048576];

    /// <summary>
    /// Passes only when bit 16 reads as set (1). Every other listed bit must read as clear (0), and
    /// an error result (-1) fails either test.
    /// </summary>
    private static bool DeniesOnlyDeletion(nint rights)
    {
        if (AclGetPerm(rights, 16) != 1) return false;
        foreach (var right in RightsOtherThanDelete)
            if (AclGetPerm(rights, right) != 0) return false;
        return true;
    }

    internal static bool Mac => OperatingSystem.IsMacOS();
    /// <summary>
    /// The same extra open flags go on every open in this class, including the platform's
    /// close-on-exec and no-follow flags, so a symbolic link as the final name fails rather than
    /// being followed.
    /// </summary>
    internal static int SafeOpen => Mac
        ? 0x1000000 | 0x100 | 0x0004
        : LinuxOpenFlags.CloseOnExec
            | LinuxOpenFlags.Current.NoFollow | 0x800;
    internal static int DirectoryFlag => Mac ? 0x00100000 : LinuxOpenFlags.Current.Directory;
    internal static void RequirePlatform()
    {
        // `&&` binds tighter than `||`, so this throws for any OS other than macOS or Linux, or
        // for any architecture other than x64 or ARM64.
        if (!Mac && !OperatingSystem.IsLinux()
            || RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.Arm64))
            throw new PlatformNotSupportedException("Native Unix archive storage requires x64 or ARM64.");
    }

    /// <summary>
    /// Returns the real uid. Both real ids must be non-zero and equal to the effective ids, the
    /// process must not be set-id, and group 0 must not be among the supplementary groups.
    /// </summary>
    internal static unsafe uint RequireOrdinaryIdentity()
    {
        RequirePlatform();
        if (!Mac) return Linux.LinuxArchiveNative.RequireOrdinaryIdentity();
        var uid = GetUid();
        var gid = GetGid();
        if (uid == 0 || gid == 0
            || GetEuid() != uid || GetEgid() != gid || IsSetugid() != 0)
            throw new UnauthorizedAccessException(
                "New archive storage requires an ordinary unchanged Unix identity.");
        var count = GetGroups(0, null);
        if (count < 0 || count > 65_536) throw Unavailable();
        // The array is at least one element long so `fixed` gets a usable pointer. With zero
        // groups, `GetGroups(0, pointer)` returns 0, which matches `count`.
        var groups = new uint[Math.Max(1, count)];
        fixed (uint* pointer = groups)
            if (GetGroups(count, pointer) != count
                || groups.AsSpan(0, count).Contains(0u))
                throw Unavailable();
        return uid;
    }

    /// <summary>
    /// Throws `ArgumentException` unless the name is one non-empty path component other than `.` or
    /// `..`, with no control character, DEL, slash, backslash or U+FFFD.
    /// </summary>
    internal static void Leaf(string leaf)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        if (leaf.Length == 0 || leaf is "." or ".." || leaf.Any(
            c => c < 0x20 || c == 0x7F || c == '/' || c == '\\' || c == '\uFFFD'))
            throw new ArgumentException("A single unambiguous Unix archive name is required.");
        try
        {
            // The limit is counted in UTF-8 bytes, not characters. For example, 128 copies of 'é'
            // take 256 bytes and are rejected.
            if (Utf8.GetByteCount(leaf) > 0xFF)
                throw new ArgumentException("The Unix archive filename is too long.");
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException(
                "The Unix archive filename has invalid Unicode.");
        }
    }

    /// <summary>
    /// Returns an open handle to the directory that `path` names. Each component was opened
    /// relative to the one before it, so no component is resolved through a symbolic link.
    /// </summary>
    internal static SafeFileHandle PinDirectory(string path)
    {
        RequirePlatform();
        // The comparison with `GetFullPath` rejects forms such as `/a/../b` or `/a/./b`. A
        // trailing slash is refused on anything but `/`.
        if (!Path.IsPathFullyQualified(path)
            || path != Path.GetFullPath(path)
            || (path.Length > 1 && path.EndsWith('/')))
            throw new ArgumentException(
                "An absolute canonical Unix archive directory is required.");
        var directory = Handle(Open("/", SafeOpen | DirectoryFlag));
        try
        {
            foreach (var component in path.Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries))
            {
                Leaf(component);
                // The next component opens before the current handle is disposed, so a directory
                // is held at every step. The catch below disposes whichever handle is current.
                var held = Handle(OpenAt(Fd(directory), component, SafeOpen | DirectoryFlag));
                directory.Dispose();
                directory = held;
            }
            if (UnixFiles.Stat(directory) is not { IsDirectory: true })
                throw Unavailable();
            return directory;
        }
        catch
        {
            directory.Dispose();
            throw;
        }
    }

    internal static SafeFileHandle Child(
        SafeFileHandle parent,
        string leaf,
        bool write = false)
    {
        Leaf(leaf);
        // Opens read-only, or read-write when `write` is set (flag 2), with no create flag, so the
        // name must already exist.
        return Handle(OpenAt(
            Fd(parent),
            leaf,
            SafeOpen | (write ? 2 : 0)));
    }

    internal static SafeFileHandle ChildDirectory(
        SafeFileHandle parent,
        string leaf)
    {
        Leaf(leaf);
        return Handle(OpenAt(Fd(parent), leaf, SafeOpen | DirectoryFlag));
    }

    internal static unsafe SafeFileHandle Create(
        SafeFileHandle parent,
        string fullPath,
        string leaf)
    {
        Leaf(leaf);
        // On Linux this is a create-exclusive `openat` under `parent` with mode 384 (octal 0600).
        // On macOS the open goes by `fullPath` instead, with a file-security object attached.
        if (!Mac)
            return Handle(OpenAt(
                Fd(parent),
                leaf,
                SafeOpen | 2 | 0x40 | 0x80,
                384));
        var security = FileSecInit();
        if (security == 0) throw Unavailable();
        nint acl = 0;
        try
        {
            // Builds an empty ACL carrying flag 0x00020000, then stores it and mode 0600 in the
            // security object. Any failing step throws before the open.
            acl = AclInit(0);
            nint flags = 0;
            if (acl == 0
                || AclFlagSet(acl, &flags) != 0
                || AclAddFlag(flags, 0x00020000) != 0
                || AclSetFlagSet(acl, flags) != 0)
                throw Unavailable();
            ushort mode = 384;
            if (FileSecSet(security, 4, &mode) != 0
                || FileSecSet(security, 5, &acl) != 0)
                throw Unavailable();
            return Handle(OpenX(fullPath, SafeOpen | 2 | 0x200 | 0x800, security));
        }
        finally
        {
            // Both objects are freed on success too. `OpenX` does not take ownership of them.
            if (acl != 0) AclFree(acl);
            FileSecFree(security);
        }
    }

    internal static void RequirePrivateWorking(SafeFileHandle held, uint user) =>
        RequirePrivateCore(held, user, true);

    internal static void RequirePrivate(SafeFileHandle held, uint user) =>
        RequirePrivateCore(held, user, false);

    private static unsafe void RequirePrivateCore(
        SafeFileHandle held,
        uint user,
        bool working)
    {
        // A working file must be regular, owned by `user` and have no mode bits above the low
        // nine. A final file must have exactly mode 0x180 (octal 0600).
        var metadata = UnixFiles.Stat(held);
        if (metadata is not {
            IsRegular: true,
            Owner: var owner,
            Mode: var mode
        } || owner != user || (working
            ? (mode & 0xFFFFFE00u) != 0
            : mode != 0x180u))
            throw Unavailable();
        // A link count other than 1 means the file has another name, and is rejected.
        if (ArchiveUnixOuterMetadata.Capture(
            held,
            CancellationToken.None).Native is not { LinkCount: 1 })
            throw Unavailable();
        if (Mac && !working)
        {
            var acl = GetAcl(Fd(held), 0x100); // ACL_TYPE_EXTENDED
            if (acl == 0)
            {
                // Errno 2 (ENOENT) from `acl_get_fd_np` means the file has no extended ACL, which
                // is accepted.
                if (Marshal.GetLastPInvokeError() == 2) return;
                throw Unavailable();
            }
            try
            {
                nint entry = 0;
                // The ACL must be empty. Only `acl_get_entry` returning -1 with errno 22 (EINVAL)
                // for the first entry counts as "no entries"; any entry or other error throws.
                var result = AclEntry(acl, 0, &entry);
                if (result == 0 || result != -1 || Marshal.GetLastPInvokeError() != 22)
                    throw Unavailable();
            }
            finally { AclFree(acl); }
        }
    }

    internal static void SyncFile(SafeFileHandle file)
    {
        // Runs `fsync` first. On macOS it then also runs `F_FULLFSYNC`. The errno of whichever
        // call failed goes into the exception.
        if (Fsync(Fd(file)) != 0 ||
            Mac && Fcntl(Fd(file), 51, 0) != 0) // F_FULLFSYNC
            throw SyncFailed(Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// The errno goes into both the message and the inner exception's `HResult`.
    /// </summary>
    internal static ArchiveWriteException SyncFailed(int errno) =>
        new(ArchiveWriteReason.PublicationUnavailable,
            "The drive reported an error while the archive was being saved. Check the drive, and review the archive before continuing.",
            new IOException(
                "fsync failed (errno " + errno.ToString(CultureInfo.InvariantCulture) + ").")
            { HResult = errno });

    internal static unsafe void RequireCreationDirectory(
        SafeFileHandle directory,
        uint user)
    {
        // The folder must be owned by `user` and must not be writable by others (bit 2). Group
        // write (bit 0x10) is allowed only when `UserPrivateGroupFolder` confirms a Linux group
        // that holds just this account.
        if (UnixFiles.Stat(directory) is not
            { IsDirectory: true, Owner: var owner, Mode: var mode }
            || owner != user || (mode & 2) != 0
            || (mode & 0x10) != 0 && !UserPrivateGroupFolder(directory))
            throw new ArchiveWriteException(
                ArchiveWriteReason.PublicationUnavailable,
                "Archive writing needs a folder you own that no other user or shared group can change.");
        if (!Mac) return;
        var acl = GetAcl(Fd(directory), 0x100);
        if (acl == 0)
        {
            if (Marshal.GetLastPInvokeError() == 2) return;
            throw Unavailable();
        }
        try
        {
            nint entry = 0;
            var entries = 0;
            // The first call asks for entry kind 0 and each later call for -1, which steps to the
            // next entry. The loop ends when `acl_get_entry` stops returning 0.
            for (var kind = 0; AclEntry(acl, kind, &entry) == 0; kind = -1)
            {
                int tag = 0;
                nint flags = 0, rights = 0;
                // Each entry must have tag 2, must not have flags 0x20, 0x40 or 0x100, and must
                // deny exactly the delete right. More than 4,096 entries is also refused.
                if (++entries > 4096
                    || AclTag(entry, &tag) != 0 || tag != 2
                    || AclFlagSet(entry, &flags) != 0
                    || AclGetFlag(flags, 0x20) != 0
                    || AclGetFlag(flags, 0x40) != 0
                    || AclGetFlag(flags, 0x100) != 0
                    || AclPermSet(entry, &rights) != 0
                    || !DeniesOnlyDeletion(rights))
                    throw new ArchiveWriteException(
                        ArchiveWriteReason.PublicationUnavailable,
                        "Archive writing needs a folder whose access list (ACL) gives no one else access and limits nothing but deleting the folder itself.");
            }
            // The walk must end with errno 22 (EINVAL), marking the end of the list. Any other
            // errno is a read failure.
            if (Marshal.GetLastPInvokeError() != 22) throw Unavailable();
        }
        finally { AclFree(acl); }
    }

    /// <summary>
    /// Pins the folder by path and runs the private-group test. Pinning or metadata errors give
    /// false rather than an exception.
    /// </summary>
    internal static bool IsUserPrivateGroupFolder(string folder)
    {
        try
        {
            using var directory = PinDirectory(folder);
            return UserPrivateGroupFolder(directory);
        }
        catch (Exception ex) when (ex is ArchiveWriteException or IOException
            or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    // Name and supplementary membership must both name the invoking account.
    private static unsafe bool UserPrivateGroupFolder(SafeFileHandle directory)
    {
        // Always false on macOS, so group-writable folders are never accepted there.
        if (Mac) return false;
        ArchiveUnixOuterMetadata metadata;
        try
        {
            metadata = ArchiveUnixOuterMetadata.CaptureDirectory(
                directory,
                CancellationToken.None);
        }
        catch (Exception ex) when (ex is ArchiveWriteException or IOException
            or UnauthorizedAccessException or ArgumentException)
        { return false; }
        // The folder must have no ACL, and its group must be the effective gid, before the group
        // database is consulted.
        if (metadata.AclPresent || metadata.Native.Group != GetEgid()) return false;
        var account = Environment.UserName;
        // Tries buffers of 16 KiB, 64 KiB, 256 KiB and 1 MiB. Status 34 (ERANGE) moves to the next
        // size, and running past 1 MiB returns false.
        for (var capacity = 16_384; capacity <= 1_048_576; capacity *= 4)
        {
            var memory = (byte*)NativeMemory.Alloc((nuint)capacity);
            try
            {
                var group = new GroupEntry();
                GroupEntry* result = null;
                var status = GetGroup(metadata.Native.Group, &group, memory, (nuint)capacity, &result);
                if (status == 34) continue;
                // A missing group, a lookup error, or a name different from `Environment.UserName`
                // all give false.
                if (status != 0 || result == null
                    || Marshal.PtrToStringUTF8((nint)group.Name) != account) return false;
                // Every listed member must also be the account. An empty member list passes.
                for (var member = group.Members; member != null && *member != (byte*)0; member++)
                    if (Marshal.PtrToStringUTF8((nint)(*member)) != account) return false;
                return true;
            }
            finally { NativeMemory.Free(memory); }
        }
        return false;
    }
    /// <summary>
    /// Returns a new owned handle for a duplicate of the descriptor, using fcntl command 67 on
    /// macOS and 0x406 on Linux. The ARM64 macOS path uses the stack-passing overload.
    /// </summary>
    internal static SafeFileHandle Duplicate(SafeFileHandle file) =>
        Handle(Mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? FcntlMacArm64(Fd(file), 67, 0, 0, 0, 0, 0, 0, 0)
            : Fcntl(Fd(file), Mac ? 67 : 0x406, 0));

    internal static void SyncDirectory(SafeFileHandle directory)
    {
        if (Fsync(Fd(directory)) != 0)
            throw SyncFailed(Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// The `checked` cast throws `OverflowException` if the handle value does not fit in an `int`.
    /// </summary>
    internal static int Fd(SafeFileHandle file) =>
        checked((int)file.DangerousGetHandle());

    /// <summary>
    /// A negative result is turned into an `IOException` carrying the errno. Any other value is
    /// wrapped in a handle that closes the descriptor on dispose.
    /// </summary>
    internal static SafeFileHandle Handle(int fd)
    {
        if (fd < 0)
            throw OpenFailed(Marshal.GetLastPInvokeError());
        return new SafeFileHandle(fd, true);
    }

    private static IOException OpenFailed(int errno) =>
        new("The native Unix archive open failed (errno " +
            errno.ToString(CultureInfo.InvariantCulture) + ").", errno);

    internal static ArchiveWriteException Unavailable() =>
        new(ArchiveWriteReason.PublicationUnavailable,
            UnavailableText);

    internal static ArchiveWriteException Unavailable(int errno) =>
        new(ArchiveWriteReason.PublicationUnavailable,
            UnavailableText,
            new IOException(
                "The native call failed (errno " +
                errno.ToString(CultureInfo.InvariantCulture) + ").", errno));

    /// <summary>
    /// Creates `leaf` as a fresh, empty, private directory under `parent` and returns it open.
    /// Errno 1, 13 or 30 become a destination-denied error when `folder` is given, with errno 30
    /// marking the destination as read-only.
    /// </summary>
    internal static SafeFileHandle CreateEditDirectory(
        SafeFileHandle parent,
        string leaf,
        uint user,
        CancellationToken ct,
        string folder = null)
    {
        Leaf(leaf);
        ct.ThrowIfCancellationRequested();
        if (EditMkdirAt(Fd(parent), leaf, 448) != 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            if (folder != null && errno is 1 or 13 or 30)
                throw ArchiveWriteMessages.DestinationDenied(folder, null, errno == 30);
            throw Unavailable(errno);
        }
        var directory = ChildDirectory(parent, leaf);
        try
        {
            if (Mac)
            {
                // On macOS an empty ACL replaces any extended ACL, so the directory inherits no
                // entries from its parent.
                var acl = AclInit(0);
                if (acl == 0) throw Unavailable();
                try
                {
                    if (EditSetAcl(Fd(directory), acl, 0x100) != 0)
                        throw Unavailable();
                }
                finally { AclFree(acl); }
            }
            // `mkdirat` was given 448 (octal 0700), but the process umask can clear bits. `fchmod`
            // then sets exactly 0700, which `RequireEditDirectory` demands.
            if (EditChmod(Fd(directory), 448) != 0)
                throw Unavailable(Marshal.GetLastPInvokeError());
            RequireEditDirectory(directory, user);
            // The callback throws for any entry, so this passes only if the new directory holds
            // nothing besides `.` and `..`.
            EnumerateSelection(directory, _ => throw Unavailable(), ct);
            ct.ThrowIfCancellationRequested();
            return directory;
        }
        catch
        {
            directory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requires exact mode 0x1C0 (octal 0700) and ownership by `user`, then applies the
    /// creation-folder checks, including the macOS ACL rules.
    /// </summary>
    internal static void RequireEditDirectory(SafeFileHandle directory, uint user)
    {
        if (UnixFiles.Stat(directory) is not
            { IsDirectory: true, Owner: var owner, Mode: 0x1C0u }
            || owner != user)
            throw Unavailable();
        RequireCreationDirectory(directory, user);
    }

    internal static SafeFileHandle CreateEditFile(SafeFileHandle parent, string leaf)
    {
        Leaf(leaf);
        // Adds create and exclusive flags (the values differ per platform), so an existing name
        // fails. Mode 384 gives octal 0600.
        var flags = SafeOpen | 2 | (Mac ? 0xA00 : 0xC0);
        return Handle(Mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? EditOpenAtMacArm64(Fd(parent), leaf, flags, 0, 0, 0, 0, 0, 384)
            : OpenAt(Fd(parent), leaf, flags, 384));
    }

    internal static void PublishEditFile(
        SafeFileHandle directory,
        string source,
        string target)
    {
        if (RenameExclusive(directory, source, target) != 0)
            throw new IOException(
                "The new edit record name could not be claimed without replacement.",
                Marshal.GetLastPInvokeError());
    }

    internal static int RenameExclusive(
        SafeFileHandle directory,
        string source,
        string target)
    {
        Leaf(source);
        Leaf(target);
        return Mac
            ? EditRenameMac(Fd(directory), source, Fd(directory), target, 4)
            : EditRenameLinux(Fd(directory), source, Fd(directory), target, 1);
    }

    [LibraryImport("libc", EntryPoint = "fchmod", SetLastError = true)]
    private static partial int EditChmod(int fd, uint mode);

    [LibraryImport("libc", EntryPoint = "acl_set_fd_np", SetLastError = true)]
    private static partial int EditSetAcl(int fd, nint acl, int type);

    internal static SafeFileHandle OpenEditAdmissionFile(SafeFileHandle parent, string leaf)
    {
        Leaf(leaf);
        // Creates the file if absent but also opens an existing one, since this is a create flag
        // without an exclusive flag.
        var flags = SafeOpen | 2 | (Mac ? 0x200 : 0x40);
        return Handle(Mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? EditOpenAtMacArm64(Fd(parent), leaf, flags, 0, 0, 0, 0, 0, 384)
            : OpenAt(Fd(parent), leaf, flags, 384));
    }

    internal static bool TryLockEditAdmission(SafeFileHandle file)
    {
        // Operation 6 is an exclusive, non-blocking `flock`. EINTR (4) or the platform's
        // would-block errno (35 on macOS, 11 on Linux) returns false, and other errors throw.
        if (EditFlock(Fd(file), 6) == 0) return true;
        var errno = Marshal.GetLastPInvokeError();
        if (errno == 4 || errno == (Mac ? 35 : 11)) return false;
        throw new IOException("The native edit storage gate could not be locked.", errno);
    }

    internal static bool TryLockEditCreation(SafeFileHandle file, bool exclusive)
    {
        // Asks for a non-blocking shared (1) or exclusive (2) lock. Would-block returns false, and
        // EINTR is retried up to 1,024 times before throwing.
        for (var retries = 0; ; retries++)
        {
            if (EditFlock(Fd(file), (exclusive ? 2 : 1) | 4) == 0) return true;
            var errno = Marshal.GetLastPInvokeError();
            if (errno == (Mac ? 35 : 11)) return false;
            if (errno != 4 || retries >= 1024)
                throw new IOException("The native edit creation folder could not be locked.", errno);
        }
    }

    /// <summary>
    /// Operation 8 releases the lock. The return value is ignored.
    /// </summary>
    internal static void UnlockEditCreation(SafeFileHandle file) =>
        EditFlock(Fd(file), 8);

    [LibraryImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static partial int EditFlock(int fd, int operation);

    internal static SafeFileHandle ChildOrAbsent(SafeFileHandle directory, string leaf)
    {
        Leaf(leaf);
        // Returns null only when the open fails with errno 2 (ENOENT). Other failures throw
        // through `Handle`.
        var fd = OpenAt(Fd(directory), leaf, SafeOpen);
        if (fd < 0 && Marshal.GetLastPInvokeError() == 2) return null;
        return Handle(fd);
    }

    internal static SafeFileHandle SelectionAncestor(SafeFileHandle directory) =>
        Handle(OpenAt(Fd(directory), "..", SafeOpen | DirectoryFlag));

    /// <summary>
    /// Kind checks go in order link, directory, regular file, so a symbolic link is never reported
    /// as its target. A child that has vanished raises `Changed`.
    /// </summary>
    internal static ArchiveSelectionEntry InspectSelection(SafeFileHandle parent, string leaf)
    {
        if (UnixFiles.StatChild(parent, leaf) is not { } metadata)
            throw ArchiveCapturedSelection.Changed();
        return new ArchiveSelectionEntry(
            leaf,
            metadata.IsLink ? ArchiveSelectionKind.Link
            : metadata.IsDirectory ? ArchiveSelectionKind.Directory
            : metadata.IsRegular ? ArchiveSelectionKind.File
            : ArchiveSelectionKind.Other,
            metadata.Identity.ToString());
    }

    /// <summary>
    /// A name that is not valid UTF-8 arrives as null and raises `Changed` rather than being
    /// skipped.
    /// </summary>
    internal static void EnumerateSelection(
        SafeFileHandle parent,
        Action<ArchiveSelectionEntry> visit,
        CancellationToken ct) =>
        EnumerateSelectionNames(
            parent,
            (name, _) => visit(InspectSelection(
                parent,
                name ?? throw ArchiveCapturedSelection.Changed())),
            ct);

    internal static unsafe void EnumerateSelectionNames(
        SafeFileHandle parent,
        Action<string, ulong> visit,
        CancellationToken ct)
    {
        // Opens `.` again so the directory stream gets its own descriptor. Closing the stream then
        // leaves the caller's `parent` handle open.
        using var reopened = Handle(OpenAt(Fd(parent), ".", SafeOpen | DirectoryFlag));
        var stream = FdOpenDir(Fd(reopened));
        if (stream == 0) throw ArchiveCapturedSelection.Changed();
        // The directory stream now owns the descriptor.
        reopened.SetHandleAsInvalid();
        Exception failure = null;
        try
        {
            var entries = 0;
            long consumed = 0;
            var nameOffset = Mac ? 21 : 19;
            var largestRecord = Mac ? 1048 : 280;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // x64 macOS needs the `$INODE64` entry point to get the 64-bit inode `dirent`
                // layout that the offsets below assume.
                var record = Mac && RuntimeInformation.ProcessArchitecture == Architecture.X64
                    ? ReadDirInode64(stream)
                    : ReadDir(stream);
                if (record == null)
                {
                    // The generated stub clears errno before `readdir`, so a null result with
                    // errno 0 is the end of the directory, and any other errno is a read error.
                    if (Marshal.GetLastPInvokeError() == 0) break;
                    throw ArchiveCapturedSelection.Changed();
                }
                // `.` and `..` are counted before being skipped, so the cap of 100,002 leaves room
                // for them.
                if (++entries > 100_002) throw ArchiveWriteBudget.Limit();
                // Bytes 16 and 17 hold the record length on both platforms. The name starts at
                // byte 21 on macOS and byte 19 on Linux, and a record must be longer than that
                // offset and no larger than 1,048 or 280 bytes.
                int length = BinaryPrimitives.ReadUInt16LittleEndian(
                    new ReadOnlySpan<byte>(record + 16, 2));
                if (length <= nameOffset || length > largestRecord)
                    throw ArchiveCapturedSelection.Changed();
                // Record bytes are charged against a 128 MiB budget across the whole listing.
                ArchiveWriteBudget.Reserve(consumed, length, 128L * 1024 * 1024);
                consumed += length;
                var tail = new ReadOnlySpan<byte>(record + nameOffset, length - nameOffset);
                var end = tail.IndexOf((byte)0);
                // The name must be NUL-terminated within the record and between 1 and 1,023 bytes
                // (macOS) or 255 bytes (Linux). On macOS it must also match the stored name length
                // at byte 18.
                if (end <= 0 || end > (Mac ? 1023 : 255)
                    || Mac && end != BinaryPrimitives.ReadUInt16LittleEndian(
                        new ReadOnlySpan<byte>(record + 18, 2)))
                    throw ArchiveCapturedSelection.Changed();
                var raw = tail[..end];
                if (raw.SequenceEqual("."u8) || raw.SequenceEqual(".."u8)) continue;
                string name;
                try { name = Utf8.GetString(raw); }
                catch (DecoderFallbackException) { name = null; }
                // The callback receives the decoded name and the 64-bit inode number from the
                // record's first eight bytes.
                visit(name, BinaryPrimitives.ReadUInt64LittleEndian(new ReadOnlySpan<byte>(record, 8)));
            }
        }
        catch (Exception ex)
        {
            failure = ex;
            throw;
        }
        finally
        {
            // A close failure throws only when nothing else failed, so an earlier exception is not
            // replaced.
            if (CloseDir(stream) != 0 && failure == null)
                throw ArchiveCapturedSelection.Changed();
        }
    }

    [LibraryImport("libc", EntryPoint = "fdopendir", SetLastError = true)]
    private static partial nint FdOpenDir(int fd);

    [LibraryImport("libc", EntryPoint = "readdir", SetLastError = true)]
    private static unsafe partial byte* ReadDir(nint stream);

    [LibraryImport("libc", EntryPoint = "readdir$INODE64", SetLastError = true)]
    private static unsafe partial byte* ReadDirInode64(nint stream);

    [LibraryImport("libc", EntryPoint = "closedir", SetLastError = true)]
    private static partial int CloseDir(nint stream);
}
