using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives.Unix;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Removal TARGETED AT ITEM IDENTITY ON POSIX: the item's parent directory is pinned, the item is matched by its
/// device+inode, set aside under a generated name with a no-replace rename, checked again and only then unlinked.
/// Everything underneath a folder is the safe walk: entries are resolved and removed relative to a pinned ancestor
/// chain, never following a link. Only the qualified file systems (ext4, XFS, Btrfs, tmpfs and APFS) are used;
/// any other situation refuses.
/// </summary>
internal static partial class UnixIdentifiedRemoval
{
    /// <summary>The identity-bound folder delete's walk depth; the recursion only needs a finite termination bound.</summary>
    internal const int MaxDepth = 1024;
    /// <summary>
    /// The problem list is capped at this many texts; the counts stay exact.
    /// </summary>
    private const int MaxProblems = 64;
    /// <summary>
    /// A leading dot keeps set-aside entries hidden. One is left behind, and named in the problem
    /// text, only when it could neither be removed nor renamed back.
    /// </summary>
    private const string AsidePrefix = ".lantezo-removing-";
    private const string UnqualifiedText = "This file system is not a qualified route for reviewed changes (ext4, XFS, Btrfs, tmpfs or APFS); nothing was changed.";

    // ----- the POSIX surface (libc) -----

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int OpenAt(int directory, string leaf, int flags, uint mode);

    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FStatFs(int fd, byte* buffer);

    [LibraryImport("libc", EntryPoint = "close", SetLastError = true)]
    private static partial int Close(int fd);

    [LibraryImport("libc", EntryPoint = "fdopendir", SetLastError = true)]
    private static partial nint FdOpenDir(int fd);

    [LibraryImport("libc", EntryPoint = "readdir", SetLastError = true)]
    private static unsafe partial byte* ReadDir(nint stream);

    [LibraryImport("libc", EntryPoint = "closedir", SetLastError = true)]
    private static partial int CloseDir(nint stream);

    [LibraryImport("libc", EntryPoint = "renameat2", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int RenameAt2(int fromDirectory, string from, int toDirectory, string to, uint flags);

    // macOS: RENAME_EXCL is its no-replace flag, so targeted renames keep the same no-overwrite posture.
    [LibraryImport("libc", EntryPoint = "renameatx_np", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int RenameAtXNp(int fromDirectory, string from, int toDirectory, string to, uint flags);

    [LibraryImport("libc", EntryPoint = "unlinkat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int UnlinkAt(int directory, string leaf, int flags);

    /// <summary>
    /// This decoder throws on invalid bytes, so an undecodable name becomes null instead of a
    /// replacement-character string that would name a different entry.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>Invoked with the leaf name right before an entry is renamed.</summary>
    internal static readonly AsyncLocal<Action<string>?> BeforeSetAside = new AsyncLocal<Action<string>?>();

    /// <summary>Linux on x64 or Arm64, and macOS on Arm64.</summary>
    internal static bool Supported =>
        (OperatingSystem.IsLinux() && (RuntimeInformation.ProcessArchitecture == Architecture.X64 || RuntimeInformation.ProcessArchitecture == Architecture.Arm64))
            || (OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64);

    private static bool Mac => OperatingSystem.IsMacOS();

    /// <summary>Remove one non-folder item (a file or a link itself) by its identity.</summary>
    internal static BoundDeletion DeleteFile(string path, string identity, CancellationToken ct)
    {
        if (!TryPinParent(path, out var parent, out var leaf, out var refusal))
            return new BoundDeletion(false, true, refusal);
        using var pinnedParent = parent!;
        var current = UnixFiles.StatChild(pinnedParent, leaf);
        if (!current.HasValue)
            return new BoundDeletion(false, true, "The item is no longer there.");
        if (current.Value.Identity.ToString() != identity)
            return new BoundDeletion(false, true, "Another object now has this name.");
        // A link to a folder passes this check, because the link itself is what gets removed.
        if (current.Value.IsDirectory && !current.Value.IsLink)
            return new BoundDeletion(false, true, "This name now holds a folder.");
        ct.ThrowIfCancellationRequested();
        var problem = RemoveName(pinnedParent, leaf, identity, directory: false, out var changed);
        // The parent is committed only when the entry was actually unlinked.
        if (problem == null) SyncDirectory(pinnedParent);
        return new BoundDeletion(problem == null, changed, problem);
    }

    /// <summary>Reject a path whose folder cannot be pinned or is not on a qualified file system.</summary>
    internal static string? RouteRefusal(string path) {
        // The pin is released at once, so a null result describes only this moment.
        if (!TryPinParent(path, out var pin, out _, out var refusal)) return refusal;
        pin!.Dispose(); return null;
    }

    /// <summary>The recycle bin over POSIX: pin the PARENT, bind the item by pinned parent + leaf + device:inode, and
    /// only then proceed; <see cref="MoveToTrash"/> creates an exclusive <c>.trashinfo</c> record inside the pinned
    /// trash info directory and then renames the item INTO the pinned trash files directory without replacing anything.
    /// A trash folder owned by someone else or on another file system is refused.</summary>
    internal static RecycleResult Trash(string path, string identity, UnixTrash.Location trash, CancellationToken ct, string? recordAs = null)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return new RecycleResult(path, RecycleOutcome.Aborted, null, "Identity-bound trash moves are not available on this platform.");

        // pin the PARENT, bind name+inode, pin both trash directories, then hand off to MoveToTrash.
        if (!TryPinParent(path, out var parent, out var leaf, out var refusal))
            return new RecycleResult(path, RecycleOutcome.Aborted, null, refusal);
        using var pinnedParent = parent!;
        var current = UnixFiles.StatChild(pinnedParent, leaf);
        // Missing and replaced are reported alike here, because either way the reviewed object is
        // not at this name.
        if (!current.HasValue || current.Value.Identity.ToString() != identity)
            return new RecycleResult(path, RecycleOutcome.Aborted, null, "Another object now has this name; nothing was moved.");

        SafeFileHandle files, info;
        try
        {
            UnixTrash.Prepare(trash);
            // The trash files directory is pinned through its real path, so a link in its path is
            // resolved once, before pinning.
            files = UnixArchiveNative.PinDirectory(UnixFiles.RealPath(trash.Files) ?? trash.Files);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return new RecycleResult(path, RecycleOutcome.Aborted, null, "The trash folder cannot be used: " + exception.Message);
        }
        using (files)
        {
            try { info = trash.Info == null ? null! : UnixArchiveNative.PinDirectory(UnixFiles.RealPath(trash.Info) ?? trash.Info); }
            catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
            { return new RecycleResult(path, RecycleOutcome.Aborted, null, "The trash folder cannot be used: " + exception.Message); }
            // A using block accepts a null handle, so a trash without an info directory passes
            // through.
            using (info)
            {
                // a trash folder belonging to somebody else is not a destination we write into.
                var filesStat = UnixFiles.Stat(files); var fileInfo = info == null ? default(UnixStat?) : UnixFiles.Stat(info);
                // Both trash directories must be owned by the current user; the info directory is
                // checked only when there is one.
                if (filesStat is not { IsDirectory: true } || filesStat.Value.Owner != UnixPermissions.CurrentUserId ||
                    (info != null && fileInfo?.Owner != UnixPermissions.CurrentUserId))
                    return new RecycleResult(path, RecycleOutcome.Aborted, null, "The trash folder belongs to someone else; nothing was moved.");
                // rename cannot cross a file system: a trash on another device than the item is refused, not emulated.
                if (filesStat.Value.Device != current.Value.Device)
                    return new RecycleResult(path, RecycleOutcome.Aborted, null, "The trash is on another file system; nothing was moved.");
                // A link to a folder is trashed as a non-directory.
                return MoveToTrash(pinnedParent, leaf, identity, path, trash, files, info, current.Value.IsDirectory && !current.Value.IsLink, ct, recordAs);
            }
        }
    }

    private static RecycleResult MoveToTrash(SafeFileHandle parent, string leaf, string identity, string path,
        UnixTrash.Location trash, SafeFileHandle files, SafeFileHandle info, bool directory, CancellationToken ct, string? recordAs = null)
    {
        // The record's Path= comes from recordAs when given, so an item can be trashed under a
        // name other than its current one; trailing slashes are trimmed so the file name is never
        // empty for a folder path.
        var full = Path.GetFullPath(recordAs ?? path).TrimEnd('/');   // the record's ORIGINAL PATH (may be recorded under a different name)
        var recordName = recordAs is null ? leaf : Path.GetFileName(full.TrimEnd('/'));
        if (string.IsNullOrEmpty(recordName)) recordName = leaf;
        var unique = recordName;
        for (var n = 0; n <= 100; n++)                                // attempt 0 keeps the ORIGINAL name; only a real collision numbers it
        {
            ct.ThrowIfCancellationRequested();
            // Attempt 0 uses the name unchanged; later attempts ask for a fresh unique name,
            // counting a clash in either the files directory or its .trashinfo sibling. The loop
            // gives up after 101 attempts.
            var candidate = n == 0 ? unique : PathUtil.MakeUniqueName(unique, c => UnixFiles.StatChild(files, c) != null || (info != null && UnixFiles.StatChild(info, c + ".trashinfo") != null), directory);
            // A name already in use is skipped before any record is created, so no record is
            // written for it.
            if (UnixFiles.StatChild(files, candidate) != null) continue;

            // THE RECORD FIRST: the name is reserved before the item moves, created exclusively, so two concurrent
            // moves can never name the same trashed object.
            string? record = null;
            if (info != null)
            {
                record = candidate + ".trashinfo";
                if (!TryCreateInfo(info, record, trash, full, out var taken, out var reason))
                {
                    if (taken) continue;                              // somebody else holds this name: try the next
                    return new RecycleResult(path, RecycleOutcome.Failed, null, reason);
                }
            }

            BeforeSetAside.Value?.Invoke(leaf);
            // The rename moves whatever holds the leaf name now, not necessarily the object
            // checked above; the identity check after it is what binds the move.
            if (Rename(parent, leaf, files, candidate) != 0)
            {
                var errno = Marshal.GetLastPInvokeError();
                if (record != null) Unlink(info!, record, false);     // nothing crossed: nothing to keep
                // EEXIST means the candidate appeared in the trash since the check; the record has
                // already been removed above, so the next name starts clean.
                if (errno == 17) continue;                            // the name is taken: try the next
                return new RecycleResult(path, errno == 2 ? RecycleOutcome.Aborted : RecycleOutcome.Failed, null,
                    errno == 18 ? "The trash is on another file system; nothing was moved." : Errno("The item could not be moved to the trash", errno));
            }
            // did a DIFFERENT item take the vacated name before we moved?
            if (UnixFiles.StatChild(files, candidate)?.Identity.ToString() != identity)
            {
                // The put-back is also no-replace. If the original name was taken again meanwhile,
                // it fails and the other object stays in the trash with its record kept.
                var put = Rename(files, candidate, parent, leaf) == 0;
                if (put && record != null) Unlink(info!, record, false);
                if (!put) return new RecycleResult(path, RecycleOutcome.Failed, null, "Another object took this name during the move and is now in the trash as " + candidate + ".");
                return new RecycleResult(path, RecycleOutcome.Aborted, null, "Another object took this name during the move; it was put back and nothing was trashed.");
            }
            // The trash directory is committed before the source directory, so after a crash the
            // item should be found in the trash rather than in neither place.
            SyncDirectory(files); SyncDirectory(parent);
            return new RecycleResult(path, RecycleOutcome.Recycled, Path.Combine(trash.Files, candidate), null);
        }
        return new RecycleResult(path, RecycleOutcome.Failed, null, "The trash holds too many items with this name.");
    }

    /// <summary>Create the reserved <c>.trashinfo</c> through its pinned directory, EXCLUSIVELY. On EEXIST
    /// (another move holds the record name) <paramref name="taken"/> is set so the caller chooses the next name;
    /// any OTHER error is a hard stop.</summary>
    private static bool TryCreateInfo(SafeFileHandle info, string record, UnixTrash.Location trash, string full, out bool taken, out string? error)
    {
        taken = false; error = null;
        // macOS keeps no .trashinfo records.
        if (Mac) { taken = false; error = "This trash keeps no records on macOS."; return false; }
        // write-only, created exclusively, close-on-exec
        var record_ = OpenAt(UnixArchiveNative.Fd(info), record, 193 | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec, 384);
        if (record_ < 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            taken = errno == 17;
            error = Errno("The trash record could not be created", errno);
            return false;
        }
        using var stream = new SafeFileHandle((IntPtr)record_, ownsHandle: true);
        // With a top directory, the path is stored relative to it: top "/mnt/d" and full
        // "/mnt/d/a/b.txt" give "a/b.txt". Without one the absolute path is stored.
        var relative = trash.TopDirectory != null
            ? Path.GetRelativePath(trash.TopDirectory, full)          // the XDG Path= is RELATIVE to the top folder
            : full;
        // DeletionDate is local time to the second, with no zone offset.
        var body = Encoding.UTF8.GetBytes("[Trash Info]\nPath=" + UnixTrash.Escape(relative) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n");
        try
        {
            RandomAccess.Write(stream, body, 0);
            // The record is flushed before returning, so it is on disk before the item is renamed
            // into the trash.
            RandomAccess.FlushToDisk(stream);
            return true;
        }
        catch (IOException exception)
        {
            // A record that could not be written fully is removed so it does not describe an item
            // that never arrived; taken stays false, so the caller stops.
            Unlink(info, record, false);
            error = "The trash record could not be written: " + exception.Message;
            return false;
        }
    }

    /// <summary>The identity-bound folder delete: pin the parent, bind the folder by name and identity, open it through
    /// the parent handle without following a link, and walk it. A different file system underneath is refused, not
    /// entered; the top folder is removed only when everything inside it went.</summary>
    internal static BoundTreeDeletion DeleteTree(
        string path, string identity, Action? checkpoint, Func<string, bool>? deleteReadOnly, CancellationToken ct)
    {
        if (!TryPinParent(path, out var parent, out var leaf, out var refusal))
            return new BoundTreeDeletion(0, 1, new[] { refusal! });
        using var pinnedParent = parent!;
        var top = UnixFiles.StatChild(pinnedParent, leaf);
        // A link to a folder is refused here: only a real directory with the reviewed identity is
        // walked.
        if (top is not { IsDirectory: true, IsLink: false } || top.Value.Identity.ToString() != identity)
            return new BoundTreeDeletion(0, 1, new[] { "The reviewed folder no longer has this name; nothing was removed." });
        // THE ROOT HANDLE: pinned THROUGH the parent HANDLE without following a link, and it must be
        // the SAME DIRECTORY the name check just proved and, where the kernel exposes one, the same MOUNT.
        var topMount = UnixFiles.LinuxMountIdChild(pinnedParent, leaf);
        SafeFileHandle root;
        try { root = UnixArchiveNative.ChildDirectory(pinnedParent, leaf); }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        { return new BoundTreeDeletion(0, 1, new[] { "The reviewed folder could not be opened without following a link: " + exception.Message }); }
        var walk = new Walk(top.Value.Device, topMount, checkpoint, deleteReadOnly, ct);
        using (root)
        {
            // The handle is opened by name after the stat, so its identity is compared again to
            // catch a swap in between.
            if (UnixFiles.Stat(root)?.Identity != top.Value.Identity || UnixFiles.LinuxMountId(root) != topMount)
                return new BoundTreeDeletion(0, 1, new[] { "The reviewed folder changed while it was opened; nothing was removed." });
            var top_ok = walk.Run(root, path, 0);
            UnixIdentifiedRemoval.SyncDirectory(root);                 // the walk's own commits reach the directory
            // A top folder that still has content counts as one more failure and is not removed.
            if (!top_ok) walk.Failed++;                                 // the top is never removed over its own problems
            else
            {
                var removed = RemoveName(pinnedParent, leaf, identity, directory: true, out _);
                if (removed != null) { walk.Failed++; walk.Problem(path + ": " + removed); } else walk.Done++;
            }
        }
        SyncDirectory(pinnedParent);
        return new BoundTreeDeletion(walk.Done, walk.Failed, walk.Problems) { ReadOnlyKept = walk.ReadOnlyKept };
    }

    /// <summary>Move an entry by its identity. Refuses to OVERWRITE (the rename itself is no-replace, so an object
    /// created in the same instant is never replaced), and rechecks after the move, putting the item BACK when
    /// another object was moved instead.</summary>
    /// <param name="sourceParentIdentity">When given, the identity the pinned source parent must still have.</param>
    /// <param name="destinationParentIdentity">The same bind for <paramref name="destination"/>'s parent handle.</param>
    internal static BoundMove MoveIdentified(string source, string destination, string identity, CancellationToken ct,
        string? sourceParentIdentity = null, string? destinationParentIdentity = null)
    {
        if (!TryPinParent(source, out var parent, out var leaf, out var refusal))
            return new BoundMove(false, true, refusal);
        using var sourceParent = parent!;
        if (sourceParentIdentity != null)
        {
            // The parent checks are optional. When given, they bind the pinned handles to the
            // reviewed folders, not just to their paths.
            var bound = UnixFiles.Stat(sourceParent)?.Identity.ToString();
            if (bound != sourceParentIdentity)
                return new BoundMove(false, true, "The reviewed source parent changed; nothing was moved.");
        }

        if (!TryPinParent(destination, out var destParent, out var destLeaf, out refusal))
            return new BoundMove(false, true, refusal);
        using var destinationParent = destParent!;
        if (destinationParentIdentity != null)
        {
            var bound = UnixFiles.Stat(destinationParent)?.Identity.ToString();
            if (bound != destinationParentIdentity)
                return new BoundMove(false, true, "The reviewed destination parent changed; nothing was moved.");
        }

        var current = UnixFiles.StatChild(sourceParent, leaf);
        if (current == null || current.Value.Identity.ToString() != identity)
            return new BoundMove(false, true, "Another object now has the source name; nothing was moved.");

        // ONE FILE SYSTEM: a rename is refused across devices anyway (EXDEV).
        var onto = UnixFiles.Stat(destinationParent);
        // The device check comes before the rename, so a cross-device move is refused without
        // attempting it.
        if (onto == null || onto.Value.Device != current.Value.Device)
            return new BoundMove(false, true, "The destination is on another file system; nothing was moved.");

        // ENOENT (the item is gone), EEXIST and EXDEV are ANSWERS, not failures.
        ct.ThrowIfCancellationRequested();
        BeforeSetAside.Value?.Invoke(leaf);
        if (Rename(sourceParent, leaf, destinationParent, destLeaf) != 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            // ENOENT, EEXIST and EXDEV report that the source or destination no longer matches the
            // review, so these set the changed flag.
            return new BoundMove(false, errno is 2 or 17 or 18,
                errno switch { 17 => "An item with the destination name appeared; nothing was moved.",
                    18 => "The destination is on another file system; nothing was moved.",
                    2 => "The source disappeared before it could be moved.",
                    _ => Errno("The item could not be moved", errno) });
        }
        // did a DIFFERENT item take the vacated source name before the move?
        if (UnixFiles.StatChild(destinationParent, destLeaf)?.Identity.ToString() != identity)
        {
            var back = Rename(destinationParent, destLeaf, sourceParent, leaf) == 0;   // ours goes back to its name
            // not renamed BACK = the other object now has the destination name
            return new BoundMove(false, true, back ? "Another object took the source name during the move; it was put back and nothing was moved." : "Another object took the source name during the move and now has the destination name.") { Uncertain = !back };
        }
        SyncDirectory(destinationParent); SyncDirectory(sourceParent);
        return new BoundMove(true, false, null);
    }

    /// <summary>Remove one bound entry: recheck its identity, set it aside under a generated name (no-replace), check
    /// that the set-aside entry is still the bound object, and only then unlink it. Returns null on success, otherwise
    /// the reason; <paramref name="changed"/> tells that the name no longer held the bound object.</summary>
    private static string? RemoveName(SafeFileHandle parent, string leaf, string identity, bool directory, out bool changed)
    {
        changed = false;
        if (UnixFiles.StatChild(parent, leaf)?.Identity.ToString() != identity)
        {
            changed = true;
            return "it was replaced and is kept.";
        }
        BeforeSetAside.Value?.Invoke(leaf);
        // The entry is set aside under a fresh random name before unlinking. The unlink then acts
        // on a name nobody else was given, and the identity check below ties it to the bound
        // object.
        var aside = AsidePrefix + Guid.NewGuid().ToString("N");
        if (Rename(parent, leaf, parent, aside) != 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            // Only ENOENT counts as the name having changed; any other rename error leaves the
            // name holding the bound object.
            changed = errno == 2;
            return errno == 2 ? "it disappeared before it could be removed." : Errno("it could not be set aside for removal", errno);
        }
        if (UnixFiles.StatChild(parent, aside)?.Identity.ToString() != identity)
        {
            changed = true;
            return Rename(parent, aside, parent, leaf) != 0
                ? "another object took its name during removal and is kept as " + aside + "."
                : "another object took its name during removal and is kept.";
        }
        if (!Unlink(parent, aside, directory))
        {
            var errno = Marshal.GetLastPInvokeError();
            // On a failed unlink the entry goes back to its name without replacing anything. If
            // that fails too, it stays under the set-aside name, which the message reports.
            var restored = Rename(parent, aside, parent, leaf) == 0;
            var notEmpty = directory && (errno == 39 || errno == 66);     // ENOTEMPTY on Linux and macOS
            return Errno(notEmpty ? "new items appeared in it, so it is kept" : "it could not be removed", errno) + (restored ? "." : "; it is kept as " + aside + ".");
        }
        return null;
    }

    /// <summary>Pin the parent folder of an absolute path and split off its leaf name; refuses unsupported platforms
    /// and file systems outside the qualified set.</summary>
    private static bool TryPinParent(string path, out SafeFileHandle? parent, out string leaf, out string? refusal)
    {
        parent = null;
        leaf = "";
        refusal = null;
        if (!Supported)
        {
            refusal = "Identity-bound removal is not available on this platform.";
            return false;
        }
        try
        {
            if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute path is required.");
            PathUtil.RefuseAmbiguousUnixName(path);
            // GetFullPath resolves "." and ".." segments, and the trailing slash is trimmed so
            // "/a/b/" yields the leaf "b".
            var full = Path.GetFullPath(path).TrimEnd('/');
            var folder = Path.GetDirectoryName(full);
            leaf = Path.GetFileName(full);
            if (folder == null || !ValidLeaf(leaf)) throw new ArgumentException("The item has no removable name.");
            // Only the folder is resolved through RealPath, never the leaf, so a link leaf is
            // acted on itself and not on its target.
            var real = UnixFiles.RealPath(folder) ?? throw new IOException("The item's folder is not available.");
            parent = UnixArchiveNative.PinDirectory(real);
            // The file-system check runs on the pinned handle, so it judges the directory actually
            // held, not whatever the path names later.
            if (!NativeRenameFileSystem(parent))
            {
                parent.Dispose();
                parent = null;
                refusal = UnqualifiedText;
                return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            refusal = "The item's folder could not be held: " + exception.Message;
            return false;
        }
    }

    /// <summary>Whether the pinned directory lies on a qualified file system: APFS on macOS; ext4, XFS, Btrfs or
    /// tmpfs on Linux. An unreadable or unknown type is refused.</summary>
    internal static unsafe bool NativeRenameFileSystem(SafeFileHandle directory)
    {
        byte* buffer = stackalloc byte[4096];
        // The buffer is zeroed, and it is larger than the statfs structure on either platform, so
        // unwritten fields read as zero and an empty type name is refused.
        new Span<byte>(buffer, 4096).Clear();
        if (FStatFs(UnixArchiveNative.Fd(directory), buffer) != 0) return false;
        if (Mac)
        {
            var type = new ReadOnlySpan<byte>(buffer + 72, 16);      // f_fstypename
            var end = type.IndexOf((byte)0);
            // end > 0 requires a non-empty name terminated within the 16-byte field.
            return end > 0 && type[..end].SequenceEqual("apfs"u8);
        }
        // On Linux f_type is read as a 64-bit value at offset 0.
        return *(long*)buffer switch                                  // f_type
        {
            0xEF53L or 0x01021994L or 0x58465342L or 0x9123683EL => true,   // ext4, tmpfs, XFS, Btrfs
            _ => false,
        };
    }

    private static bool ValidLeaf(string leaf) =>
        leaf.Length > 0 && leaf != "." && leaf != ".." && !leaf.Contains('/') && !leaf.Contains('\0');

    private static string Errno(string what, int errno) => what + " (errno " + errno.ToString(CultureInfo.InvariantCulture) + ")";

    // ----- one reviewed directory, listed and removed without following a single link -----

    /// <summary>Every child by name and inode, via a DUPLICATE of the reviewed handle (which has its own directory
    /// offset, so the caller's cursor stays where it was). A name that is not valid UTF-8 is listed as null.</summary>
    private static unsafe List<(string? Name, ulong Inode)> Names(SafeFileHandle directory, CancellationToken ct)
    {
        // Reopening "." gives a descriptor that fdopendir and closedir can own and close, so the
        // caller's handle stays open and keeps its own offset.
        var duplicate = OpenAt(UnixArchiveNative.Fd(directory), ".", UnixArchiveNative.SafeOpen | UnixArchiveNative.DirectoryFlag, 0);
        if (duplicate < 0) throw new IOException(Errno("The folder could not be read", Marshal.GetLastPInvokeError()));
        var stream = FdOpenDir(duplicate);
        // fdopendir failed and took no ownership, so the duplicate descriptor must be closed here.
        if (stream == 0) { var errno = Marshal.GetLastPInvokeError(); Close(duplicate); throw new IOException(Errno("The folder could not be read", errno)); }
        var names = new List<(string?, ulong)>();
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // readdir returns null both at the end and on error, and only errno tells them
                // apart, so errno is cleared first.
                Marshal.SetLastPInvokeError(0);
                var entry = ReadDir(stream);
                if (entry == null)
                {
                    var errno = Marshal.GetLastPInvokeError();
                    if (errno == 0) break;                             // a clean end of the listing
                    throw new IOException(Errno("The folder could not be read", errno));
                }
                // The record length sits at offset 16. The name starts at 19 on Linux and 21 on
                // macOS, and the record may not exceed 280 or 1048 bytes. For example, a Linux
                // record of length 24 leaves a 5-byte name field.
                var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(entry + 16, 2));
                var nameOffset = Mac ? 21 : 19;
                var maximumRecord = Mac ? 1048 : 280;
                // REFUSE a malformed record rather than overreading.
                if (recordLength <= nameOffset || recordLength > maximumRecord)
                    throw new IOException("The folder listing was malformed.");
                var field = new ReadOnlySpan<byte>(entry + nameOffset, recordLength - nameOffset);
                var terminator = field.IndexOf((byte)0);
                // The name must end within the record, be non-empty, and on macOS match the name
                // length stored at offset 18.
                if (terminator <= 0 || terminator > (Mac ? 1023 : 255) ||
                    (Mac && terminator != BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(entry + 18, 2))))
                    throw new IOException("The folder listing was malformed.");
                var raw = field[..terminator];
                if (raw.SequenceEqual("."u8) || raw.SequenceEqual(".."u8)) continue;
                string? decoded; try { decoded = StrictUtf8.GetString(raw); } catch (DecoderFallbackException) { decoded = null; }
                names.Add((decoded, BinaryPrimitives.ReadUInt64LittleEndian(new ReadOnlySpan<byte>(entry, 8))));
            }
            return names;
        }
        finally { CloseDir(stream); }
    }

    /// <summary>The no-clobber rename between two pinned directories: <c>renameat2</c> with RENAME_NOREPLACE on Linux,
    /// <c>renameatx_np</c> with RENAME_EXCL on macOS. Returns 0 on success.</summary>
    private static int Rename(SafeFileHandle fromDirectory, string from, SafeFileHandle toDirectory, string to)
    {
        // The EINVAL is set so a caller reading the last error sees this refusal rather than a
        // stale value.
        if (!ValidLeaf(from) || !ValidLeaf(to)) { Marshal.SetLastPInvokeError(22); return -1; }   // EINVAL
        return Mac
            ? RenameAtXNp(UnixArchiveNative.Fd(fromDirectory), from, UnixArchiveNative.Fd(toDirectory), to, 4)    // RENAME_EXCL
            : RenameAt2(UnixArchiveNative.Fd(fromDirectory), from, UnixArchiveNative.Fd(toDirectory), to, 1);     // RENAME_NOREPLACE
    }

    /// <summary>Remove an entry BY NAME relative to its pinned parent (<c>unlinkat</c>, which never follows a link),
    /// as a directory when asked.</summary>
    private static bool Unlink(SafeFileHandle parent, string leaf, bool directory)
    {
        if (!ValidLeaf(leaf)) return false;
        return UnlinkAt(UnixArchiveNative.Fd(parent), leaf, directory ? (Mac ? 0x80 : 0x200) : 0) == 0;   // AT_REMOVEDIR
    }

    /// <summary>Commit the directory's pending structure. A failure here is not a claim that the operation
    /// itself failed, so it is ignored.</summary>
    private static void SyncDirectory(SafeFileHandle directory)
    { try { UnixArchiveNative.SyncDirectory(directory); } catch (IOException) { } }

    /// <summary>The folder walk: lists each pinned folder, opens child folders through it without following a link,
    /// stays on the same device and mount, and removes every entry by its identity.</summary>
    private sealed class Walk
    {
        private readonly ulong device;
        private readonly ulong? mount;
        private readonly Action? checkpoint;
        private readonly Func<string, bool>? deleteReadOnly;
        private readonly CancellationToken ct;
        internal int Done;
        internal int Failed;
        internal int ReadOnlyKept;

        public Walk(ulong device, ulong? mount, Action? checkpoint, Func<string, bool>? deleteReadOnly, CancellationToken ct)
        {
            this.device = device;
            this.mount = mount;
            this.checkpoint = checkpoint;
            this.deleteReadOnly = deleteReadOnly;
            this.ct = ct;
            Problems = new List<string>();
        }

        internal List<string> Problems { get; }

        internal void Problem(string text)
        {
            // Only the first 64 problem texts are kept; further failures are still counted in
            // Failed.
            if (Problems.Count < MaxProblems) Problems.Add(text);
        }

        /// <summary>Empty one pinned folder; true when everything inside it was removed.</summary>
        internal bool Run(SafeFileHandle directory, string display, int depth)
        {
            // The top folder is depth 0, so a folder 1024 levels down is neither read nor removed,
            // and each ancestor is kept.
            if (depth >= MaxDepth)
            {
                Failed++;
                Problem(display + ": the folder tree exceeds the " + MaxDepth.ToString(CultureInfo.InvariantCulture) + "-level delete limit; the rest is kept.");
                return false;
            }
            List<(string? Name, ulong Inode)> names;
            try { names = Names(directory, ct); }
            catch (IOException exception)
            {
                Failed++;
                Problem(display + ": the folder could not be read: " + exception.Message);
                return false;
            }
            var complete = true;
            foreach (var (name, _) in names)
            {
                // The checkpoint runs once per entry, before the cancellation check.
                checkpoint?.Invoke();
                ct.ThrowIfCancellationRequested();
                if (name == null)
                {
                    Failed++; complete = false;
                    Problem(display + ": an entry whose name is not valid UTF-8 is kept.");
                    continue;
                }
                var shown = display.EndsWith('/') ? display + name : display + "/" + name;
                var stat = UnixFiles.StatChild(directory, name);
                // An entry that vanished since the listing is skipped without counting as done or
                // failed.
                if (!stat.HasValue) continue;
                var child = stat.Value;
                var childIdentity = child.Identity.ToString();
                if (child.IsDirectory && !child.IsLink)
                {
                    // The device and mount are checked before the child is opened, so a mounted
                    // file system is never entered.
                    if (child.Device != device || (mount.HasValue && UnixFiles.LinuxMountIdChild(directory, name) != mount))
                    {
                        Failed++; complete = false;
                        Problem(shown + ": another file system is mounted here; LanteZo does not delete into it.");
                        continue;
                    }
                    SafeFileHandle handle;
                    try { handle = UnixArchiveNative.ChildDirectory(directory, name); }
                    catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
                    {
                        Failed++; complete = false;
                        Problem(shown + ": the folder could not be opened: " + exception.Message);
                        continue;
                    }
                    bool emptied;
                    using (handle)
                    {
                        // The child is opened after it was stat'ed, so a folder swapped in between
                        // is kept rather than emptied.
                        if (UnixFiles.Stat(handle)?.Identity != child.Identity)
                        {
                            Failed++; complete = false;
                            Problem(shown + ": the folder changed while it was being removed and is kept.");
                            continue;
                        }
                        emptied = Run(handle, shown, depth + 1);
                        // The child's own removals are committed before its name is removed from
                        // this folder.
                        SyncDirectory(handle);
                    }
                    if (!emptied) { complete = false; Failed++; }
                    else
                    {
                        var removed = RemoveName(directory, name, childIdentity, directory: true, out _);
                        if (removed != null) { Failed++; complete = false; Problem(shown + ": " + removed); }
                        else Done++;
                    }
                }
                else if (child.IsRegular && (child.Mode & 0x80) == 0 && deleteReadOnly != null && !deleteReadOnly(shown))
                {
                    // a read-only file the caller chose to keep
                    ReadOnlyKept++; complete = false;
                }
                else
                {
                    var removed = RemoveName(directory, name, childIdentity, directory: false, out _);
                    if (removed != null) { Failed++; complete = false; Problem(shown + ": " + removed); }
                    else Done++;
                }
            }
            return complete;
        }
    }
}
