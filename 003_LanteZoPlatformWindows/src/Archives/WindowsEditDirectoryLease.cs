/*
 * Holds one folder of the Windows edit store by its handle and hands out child folders and files
 * opened relative to that handle, so each step is bound to the held object rather than to a path
 * string. OpenRoot holds the root. CreateDirectory, OpenDirectory and OpenDiscardDirectory build
 * child leases that retain their parent through RetainForChild until CloseCore releases it. Every
 * operation takes Gate, calls RequireOpen and ReviewCore first, and most review again after the
 * change, so a folder swapped under its name fails with Unavailable. Files must be single-link
 * regular files within the byte budget and belong to this user before a stream is returned, and
 * only leases marked discard delete anything.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>
/// One folder of the native edit store on Windows, held by its handle. The root is walked to
/// without following links; every child is opened or created relative to its parent's handle.
/// Private folders and files carry the private descriptor (this user owns them, a protected DACL
/// grants only them), and every operation first proves that the names still lead to the held
/// objects.
/// </summary>
internal sealed class WindowsEditDirectoryLease : EditDirectoryLease
{
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, Delete = 0x00010000, Synchronize = 0x00100000,
        ReadControl = 0x00020000, ListDirectory = 0x1, AddFile = 0x2, AddSubdirectory = 0x4, Traverse = 0x20,
        ReadAttributes = 0x80;
    /// <summary>
    /// Create options: DirectoryFile and NonDirectoryFile make an open fail on the wrong kind of
    /// object, and OpenReparsePoint opens a link itself instead of its target, which is why every
    /// name-based open here passes it.
    /// </summary>
    private const uint DirectoryFile = 0x1, NonDirectoryFile = 0x40, OpenReparsePoint = 0x00200000;
    /// <summary>
    /// The rights every child folder handle is opened with: listing, adding files and folders,
    /// traversal, reading attributes and the descriptor, waiting, and deletion.
    /// </summary>
    private const uint DirectoryAccess = ListDirectory | AddFile | AddSubdirectory | Traverse | ReadAttributes | ReadControl
        | Synchronize | Delete;
    /// <summary>
    /// Byte budget for every file this lease opens or reviews: 1,073,741,824 bytes is 1 GiB, passed
    /// to Regular each time.
    /// </summary>
    private const long MaximumBytes = 1_073_741_824L;
    /// <summary>
    /// Largest Zone.Identifier stream that ReadOrigin copies into memory: 0x10000 is 65,536 bytes.
    /// </summary>
    private const int MaximumOriginBytes = 0x10000;
    /// <summary>
    /// Set only on the root lease; it owns the root handle, so the constructor's failure path and
    /// CloseCore dispose it instead of directory.
    /// </summary>
    private readonly LocalIconFileLease? root;
    private readonly SafeFileHandle directory;
    /// <summary>
    /// A child's parent: ReviewCore reviews it first and then reopens this folder's leaf through
    /// the parent's handle.
    /// </summary>
    private readonly WindowsEditDirectoryLease? parent;
    /// <summary>
    /// Retention token from the parent's RetainForChild; CloseCore disposes it only after this
    /// folder's own handle.
    /// </summary>
    private readonly IDisposable? parentOwner;
    private readonly string? leaf;
    private readonly string owner;
    /// <summary>
    /// Private descriptor built from owner and attached when CreateDirectory and OpenFileCore
    /// create new objects.
    /// </summary>
    private readonly byte[] privateSecurity;
    private readonly bool isPrivate;
    /// <summary>
    /// True only on leases from OpenDiscardDirectory or from CreateDirectory with removable;
    /// DeleteSnapshot and RemoveEmpty refuse to delete anything otherwise.
    /// </summary>
    private bool discard;

    private WindowsEditDirectoryLease(string path, LocalIconFileLease? root, SafeFileHandle directory, string owner,
        bool isPrivate, WindowsEditDirectoryLease? parent = null, string? leaf = null)
    {
        Path = path;
        this.root = root;
        this.directory = directory;
        this.owner = owner;
        this.isPrivate = isPrivate;
        this.parent = parent;
        this.leaf = leaf;
        privateSecurity = WindowsArchiveNative.PrivateSecurityDescriptor(owner);
        try
        {
            // The parent is retained before the first review, because that review reopens this
            // folder through parent.Handle.
            parentOwner = parent?.RetainForChild();
            // Identity is taken once from the held handle; every later review compares reopened
            // names and the handle itself against this string.
            Identity = ProtectedHexFile.Identity(directory).ToString();
            // The new lease is reviewed at once, so a root or child that fails its checks is never
            // returned.
            ReviewCore(default);
        }
        catch
        {
            // On failure the lease still owns the handle it was given: a root disposes its
            // LocalIconFileLease, a child its raw handle, and any parent retention is released
            // before the error is rethrown.
            if (root is not null) root.Dispose(); else directory.Dispose();
            parentOwner?.Dispose();
            throw;
        }
    }

    internal override string Path { get; }
    internal override string Identity { get; }
    internal override SafeFileHandle Handle => directory;

    /// <summary>Holds the store's root folder; with <paramref name="requirePrivate"/> it must be private.</summary>
    internal static WindowsEditDirectoryLease OpenRoot(string path, bool requirePrivate, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        ct.ThrowIfCancellationRequested();
        // An elevated process never writes an ordinary user's edit store.
        if (WindowsTokenAuthority.IsHighIntegrity)
            throw new UnauthorizedAccessException("Edit sessions require an unelevated LanteZo process.");
        using var account = WindowsIdentity.GetCurrent();
        var owner = account.User?.Value ?? throw new UnauthorizedAccessException("The edit store owner is unavailable.");
        // The path is made absolute once, and ReviewCore later walks this stored path again.
        var full = System.IO.Path.GetFullPath(path);
        // A null result means the folder could not be held without following links; LastHandle is
        // the final folder's handle, and the root field disposes it with its lease.
        var lease = LocalIconFileLease.TryOpenDirectoryWithSecurity(full)
            ?? throw new IOException("The edit store folder could not be held without following links.");
        // requirePrivate becomes isPrivate: without it the root can still be held, reviewed and
        // listed, but CreateDirectory and every file open refuse it.
        return new WindowsEditDirectoryLease(full, lease, lease.LastHandle, owner, requirePrivate);
    }

    /// <summary>
    /// Proves that the name still leads to the held folder: the root by walking its full path
    /// again, a child by reopening its leaf through the parent after the parent has reviewed
    /// itself. Then the held handle is checked by SourceDirectory, its identity is compared again,
    /// and a private lease's descriptor is required.
    /// </summary>
    protected override void ReviewCore(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (parent is null)
        {
            // The root is walked to again by its path; another folder there fails the comparison.
            using var named = LocalIconFileLease.TryOpenDirectory(Path, LeaseLinks.Refuse, false)
                ?? throw Unavailable();
            if (ProtectedHexFile.Identity(named.LastHandle).ToString() != Identity) throw Unavailable();
        }
        else
        {
            // A child is reopened by its leaf through the parent, after the parent reviewed itself.
            parent.ReviewRetained(ct);
            // The reopen asks only for attribute reads with full sharing, so it does not conflict
            // with the held handle or with other openers.
            using var named = NtFile.OpenOrThrow(parent.Handle, leaf!, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                NtFile.FILE_OPEN, DirectoryFile | OpenReparsePoint, "Review the edit folder");
            if (ProtectedHexFile.Identity(named).ToString() != Identity) throw Unavailable();
        }
        // Both the name and the held object must agree with the stored Identity; either one
        // differing throws Unavailable.
        WindowsArchiveNative.SourceDirectory(directory);
        if (ProtectedHexFile.Identity(directory).ToString() != Identity) throw Unavailable();
        if (isPrivate) WindowsArchiveNative.RequirePrivateSecurity(directory, owner);
    }

    /// <summary>
    /// Under Gate, the leaf name is checked and this folder reviewed before creating. The child's
    /// constructor reviews the child, and this folder is reviewed again before the child is
    /// returned. Any failure disposes the new lease, releasing its handle and its parent retention.
    /// The create share mode leaves out delete sharing, so other openers cannot delete or rename
    /// the folder while it is held.
    /// </summary>
    internal override EditDirectoryLease CreateDirectory(string name, CancellationToken ct, bool removable = false)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Edit folders are created only in a private edit directory.");
            // FILE_CREATE: an existing name is never reused.
            var child = NtFile.OpenOrThrow(directory, name, DirectoryAccess, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_WRITE,
                2, DirectoryFile | OpenReparsePoint, "Create the private edit folder", 0x10, privateSecurity);
            // removable sets discard on the child, so it may later delete its own snapshots and
            // remove itself.
            var result = new WindowsEditDirectoryLease(System.IO.Path.Combine(Path, name), null, child, owner, true, this, name)
                { discard = removable };
            try { ReviewCore(ct); return result; } catch { result.Dispose(); throw; }
        }
    }

    /// <summary>
    /// With expected set, a folder with a different identity is disposed and refused with
    /// Unavailable; a null expected accepts whatever folder is there. Children are always private,
    /// so their constructor also requires the private descriptor.
    /// </summary>
    internal override EditDirectoryLease OpenDirectory(string name, string? expected, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            var child = OpenChildDirectory(name);
            var result = new WindowsEditDirectoryLease(System.IO.Path.Combine(Path, name), null, child, owner, true, this, name);
            // The identity comparison runs before the parent's second review, and the catch
            // disposes the child on either failure.
            try { if (expected is not null && result.Identity != expected) throw Unavailable(); ReviewCore(ct); return result; }
            catch { result.Dispose(); throw; }
        }
    }

    internal override bool CanDiscardReviewedSession => isPrivate;

    internal override bool CanRemoveOwnedDirectories => isPrivate && discard;

    /// <summary>
    /// Like OpenDirectory, but allowed only from a private lease. The identity is required rather
    /// than optional, and the result carries discard, so DeleteSnapshot and RemoveEmpty may act on
    /// it. A mismatch throws and leaves the folder's files in place.
    /// </summary>
    internal override EditDirectoryLease OpenDiscardDirectory(string name, string expectedIdentity, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Discard requires a private native edit namespace.");
            var child = OpenChildDirectory(name);
            var result = new WindowsEditDirectoryLease(System.IO.Path.Combine(Path, name), null, child, owner, true, this, name)
                { discard = true };
            try
            {
                if (result.Identity != expectedIdentity) throw new IOException("The reviewed edit folder was replaced. Its files are kept.");
                ReviewCore(ct);
                return result;
            }
            catch { result.Dispose(); throw; }
        }
    }

    internal override FileStream CreateFile(string name, CancellationToken ct) => OpenFileCore(name, null, true, ct);

    internal override FileStream OpenFile(string name, string? expected, CancellationToken ct) => OpenFileCore(name, expected, false, ct);

    /// <summary>
    /// Opens the working copy read-only but with Delete access and full sharing, since an editor
    /// may hold or replace it. Unlike OpenFileCore it does not require the private descriptor;
    /// ReviewWorkingFile checks the owner instead.
    /// </summary>
    internal override FileStream OpenWorkingFile(string name, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Working bytes need a private edit directory.");
            var status = NtFile.TryOpen(directory, name, GenericRead | Synchronize | Delete,
                NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_WRITE | NtFile.FILE_SHARE_DELETE, NtFile.FILE_OPEN,
                NonDirectoryFile | OpenReparsePoint, out var handle, singleComponent: true);
            // Every failed status disposes the handle before throwing, and a missing name becomes
            // a FileNotFoundException carrying the name.
            if (status == NtFile.STATUS_OBJECT_NAME_NOT_FOUND) { handle.Dispose(); throw new FileNotFoundException("The working copy is missing.", name); }
            if (status < 0) { handle.Dispose(); throw NtFile.Error(status, "Open the working copy"); }
            var file = new FileStream(handle, FileAccess.Read);
            try { ReviewWorkingFile(file, name, ct); return file; } catch { file.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Returns a revision of the length, the last write time in ticks, and a version string made of
    /// the file's identity joined to a SHA-256 over its times, attributes and length. Two reviews
    /// of an untouched file give equal revisions. A save that changes only ChangeTime or the
    /// attributes still changes the digest part.
    /// </summary>
    internal override ContentRevision ReviewWorkingFile(FileStream file, string name, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new IOException("The working file is not in its private directory.");
            var handle = file.SafeFileHandle;
            // An editor may save a new file under the name; it must still be this user's own,
            // single-link regular file within the byte budget.
            var links = WindowsArchiveNative.Regular(handle, MaximumBytes, requireSingleLink: true, mayRename: false);
            // Regular returns the link count it saw, and exactly 1 is required here as well,
            // together with ownership by the lease's owner SID.
            if (links != 1 || OwnerOf(handle) != owner)
                throw new IOException("The working file is not an ordinary creator-owned file in its private directory.");
            var identity = ProtectedHexFile.Identity(handle).ToString();
            // Reopening the name without following links and comparing identities shows that the
            // name still leads to the reviewed handle, not to a file saved there afterwards.
            using (var named = NtFile.OpenOrThrow(directory, name, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                       NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Review the working file name"))
                if (ProtectedHexFile.Identity(named).ToString() != identity)
                    throw new IOException("The editor replaced the working file during its review.");
            var basic = NtFile.GetBasic(handle);
            var length = RandomAccess.GetLength(handle);
            // A final folder review after the metadata reads ties the revision to a folder that
            // was still in place.
            ReviewCore(ct);
            return new ContentRevision(length, DateTime.FromFileTimeUtc(basic.LastWriteTime).Ticks,
                identity + ":" + MetadataDigest(basic, length));
        }
    }

    /// <summary>
    /// Reads the Zone.Identifier alternate stream through the folder handle after reviewing the
    /// working file; an absent stream yields an Absent snapshot rather than an error.
    /// </summary>
    internal override ArchiveOriginSnapshot ReadOrigin(FileStream file, string name, CancellationToken ct)
    {
        lock (Gate)
        {
            ReviewWorkingFile(file, name, ct);
            // The stream is found by name, so the identity comparison below is what ties it to the
            // reviewed file handle.
            var status = NtFile.TryOpen(directory, name + ":Zone.Identifier", GenericRead | Synchronize, NtFile.FILE_SHARE_READ,
                NtFile.FILE_OPEN, NonDirectoryFile, out var stream);
            using (stream)
            {
                if (status == NtFile.STATUS_OBJECT_NAME_NOT_FOUND)
                    return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier);
                if (status < 0) throw NtFile.Error(status, "Read the working file's download mark");
                // The stream must belong to the reviewed file, not to a file now under the name.
                if (ProtectedHexFile.Identity(stream) != ProtectedHexFile.Identity(file.SafeFileHandle))
                    throw new IOException("The editor replaced the working file while its download mark was read.");
                // The length is checked before allocating, so at most 65,536 bytes are buffered.
                var length = RandomAccess.GetLength(stream);
                if (length > MaximumOriginBytes) throw new IOException("The working file's download mark is too large.");
                var bytes = new byte[length];
                var read = 0;
                // RandomAccess.Read may return fewer bytes than asked, so reading resumes at the
                // offset read so far; a zero read before the end means the stream shrank.
                while (read < bytes.Length)
                {
                    ct.ThrowIfCancellationRequested();
                    var count = RandomAccess.Read(stream, bytes.AsSpan(read), read);
                    if (count == 0) throw new IOException("The working file's download mark changed while it was read.");
                    read += count;
                }
                return ArchiveOriginSnapshot.Present(ArchiveOriginFormat.WindowsZoneIdentifier, bytes);
            }
        }
    }

    /// <summary>
    /// Unavailable refuses, Absent writes nothing, and Present creates a new stream and writes the
    /// bytes. The working file is reviewed before and after, so the mark lands on the reviewed
    /// file.
    /// </summary>
    internal override void CopyOrigin(FileStream file, string name, ArchiveOriginSnapshot origin, CancellationToken ct)
    {
        lock (Gate)
        {
            ReviewWorkingFile(file, name, ct);
            if (origin.State == ArchiveOriginState.Unavailable)
                throw new IOException("The original's download mark could not be read, so it cannot be carried over.");
            if (origin.State == ArchiveOriginState.Present)
            {
                // FILE_CREATE: a mark already on the new file is never overwritten.
                using var stream = NtFile.OpenOrThrow(directory, name + ":Zone.Identifier", GenericWrite | Synchronize,
                    NtFile.FILE_SHARE_READ, 2, NonDirectoryFile, "Copy the download mark to the working file");
                if (ProtectedHexFile.Identity(stream) != ProtectedHexFile.Identity(file.SafeFileHandle))
                    throw new IOException("The editor replaced the working file while its download mark was written.");
                // The bytes go at offset zero and are flushed to disk before the closing review.
                RandomAccess.Write(stream, origin.Bytes, 0);
                RandomAccess.FlushToDisk(stream);
            }
            ReviewWorkingFile(file, name, ct);
        }
    }

    /// <summary>
    /// A lease without discard reviews the folder and then refuses, keeping the file. Otherwise the
    /// held file must match the expected version before it is deleted: its identity (by owner for
    /// working files, by private descriptor for others), its length, a single link, and its name
    /// still leading to it. A snapshot whose length differs from expected.Version.Length is kept
    /// and reported.
    /// </summary>
    internal override void DeleteSnapshot(FileStream file, string name, ArchiveFileObservation expected, CancellationToken ct,
        bool working = false)
    {
        lock (Gate)
        {
            // Only leases opened for discard or created as removable delete; every other snapshot
            // is kept.
            if (!discard) { ReviewCore(ct); throw new IOException("The private commit snapshot is kept for native cleanup review: " + Path); }
            RequireOpen(); Leaf(name); ReviewCore(ct);
            var handle = file.SafeFileHandle;
            var identity = working ? IdentifyWorking(handle) : Identify(handle);
            if (identity != expected.Version.Identity || RandomAccess.GetLength(handle) != expected.Version.Length
                || WindowsArchiveNative.Regular(handle, MaximumBytes, requireSingleLink: true, mayRename: false) != 1)
                throw new IOException("The reviewed edit file changed. Its files are kept.");
            using (var named = NtFile.OpenOrThrow(directory, name, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                       NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Review the edit file name"))
                if (ProtectedHexFile.Identity(named).ToString() != identity)
                    throw new IOException("The reviewed edit file was replaced. Its files are kept.");
            // Cancellation is honoured only up to here; DeleteExact acts on the held handle, not
            // on the name.
            ct.ThrowIfCancellationRequested();
            WindowsArchiveNative.DeleteExact(handle);
        }
    }

    /// <summary>
    /// Removes this folder only when it is a discard lease below the root, passes
    /// RequireNoChildren, lists no names, and its parent still reviews; afterwards the lease
    /// disposes itself. A non-discard lease still runs the child and folder checks before refusing.
    /// </summary>
    internal override void RemoveEmpty(CancellationToken ct)
    {
        lock (Gate)
        {
            if (!discard)
            {
                RequireNoChildren(); ReviewCore(ct);
                throw new IOException("The private edit directory is kept for cleanup review: " + Path);
            }
            RequireNoChildren(); ReviewCore(ct);
            // The store's root is never removed.
            if (parent is null || leaf is null) throw new IOException("The edit store's own folder is never removed.");
            // Names reviews again and lists through a fresh handle, so a file added since the last
            // review keeps the folder.
            if (Names(ct).Count != 0) throw new IOException("The private edit folder is not empty. Its files are kept.");
            parent.ReviewRetained(ct);
            ct.ThrowIfCancellationRequested();
            WindowsArchiveNative.DeleteExact(directory);
            // The handle goes once its folder is gone.
            Dispose();
        }
    }

    /// <summary>
    /// Lists through a separate handle reopened from the held one, whose identity must equal
    /// Identity. More than 100,000 names fail the whole call rather than returning a partial list,
    /// and the folder is reviewed again before the names are returned.
    /// </summary>
    internal override IReadOnlyList<string> Names(CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); ReviewCore(ct);
            var opened = NtFile.TryReopenDirectoryForListing(directory, out var listing);
            using (listing)
            {
                if (opened < 0) throw NtFile.Error(opened, "List the edit folder");
                if (ProtectedHexFile.Identity(listing).ToString() != Identity) throw Unavailable();
                var names = NtFile.List(listing, 64, ct).Select(entry => entry.Name).ToList();
                if (names.Count > 100_000) throw new IOException("The edit namespace exceeds its entry budget.");
                ReviewCore(ct);
                return names;
            }
        }
    }

    /// <summary>
    /// Used for files the lease itself created, so the private descriptor is required before an
    /// identity is given.
    /// </summary>
    internal override string Identify(SafeFileHandle file)
    {
        WindowsArchiveNative.RequirePrivateSecurity(file, owner);
        return ProtectedHexFile.Identity(file).ToString();
    }

    internal override string IdentifyWorking(SafeFileHandle file)
    {
        // An editor's save may leave the default descriptor; the file must still be this user's.
        if (OwnerOf(file) != owner) throw new IOException("The working file is not owned by this user.");
        return ProtectedHexFile.Identity(file).ToString();
    }

    /// <summary>
    /// Renames a created file from source to target in this folder. First the file must match
    /// expected through Inspect, source and target must differ, and the source name must still lead
    /// to the file. Then the bytes are flushed, the rename runs, and the target name, the bytes and
    /// the folder are checked before the folder is flushed.
    /// </summary>
    internal override void PublishNewFile(FileStream file, string source, string target, EditFileVersion expected, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(source); Leaf(target); ReviewCore(ct);
            if (!isPrivate || source == target || Inspect(file, ct, MaximumBytes, false, null) != expected)
                throw new IOException("The new edit record does not match its owned artifact.");
            using (var named = NtFile.OpenOrThrow(directory, source, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                       NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Review the edit record's source name"))
                if (ProtectedHexFile.Identity(named).ToString() != expected.Identity)
                    throw new IOException("The edit record's source name changed.");
            // The bytes are durable before the name is published.
            file.Flush(true);
            ct.ThrowIfCancellationRequested();
            NtFile.Rename(file.SafeFileHandle, directory, target, false);
            // After the rename the checks run with CancellationToken.None, so a cancel cannot skip
            // the review of a name that is already published.
            ReviewCore(CancellationToken.None);
            using (var published = NtFile.OpenOrThrow(directory, target, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                       NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Review the published edit record"))
                if (ProtectedHexFile.Identity(published).ToString() != expected.Identity)
                    throw new IOException("The published edit record needs review.");
            if (Inspect(file, CancellationToken.None, MaximumBytes, false, null) != expected)
                throw new IOException("The published edit record bytes changed.");
            // Flushing the folder after the checks pass makes the new name durable.
            WindowsArchiveNative.Flush(directory);
        }
    }

    /// <summary>
    /// Either creates a new private file, opened read-write with the private descriptor, or opens
    /// an existing one read-only. In both cases the file must be a single-link regular file within
    /// the budget, carry the private descriptor and, when expected is given, have that identity;
    /// otherwise the handle is disposed.
    /// </summary>
    private FileStream OpenFileCore(string name, string? expected, bool create, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Working bytes need a private edit directory.");
            // Creation shares only reading, so while the stream is open no other opener can write,
            // rename or delete the file; an open shares reading and deletion.
            var handle = create
                ? NtFile.OpenOrThrow(directory, name, GenericRead | GenericWrite | Delete | Synchronize, NtFile.FILE_SHARE_READ,
                    2, NonDirectoryFile | OpenReparsePoint, "Create the private edit file", 0x80, privateSecurity)
                : NtFile.OpenOrThrow(directory, name, GenericRead | Delete | Synchronize, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                    NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Open the private edit file");
            try
            {
                WindowsArchiveNative.Regular(handle, MaximumBytes, requireSingleLink: true, mayRename: false);
                WindowsArchiveNative.RequirePrivateSecurity(handle, owner);
                if (expected is not null && ProtectedHexFile.Identity(handle).ToString() != expected) throw Unavailable();
                ReviewCore(ct);
                return new FileStream(handle, create ? FileAccess.ReadWrite : FileAccess.Read);
            }
            catch { handle.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Opens an existing child folder without following links and checks it with SourceDirectory;
    /// if the check throws, the handle is disposed.
    /// </summary>
    private SafeFileHandle OpenChildDirectory(string name)
    {
        var child = NtFile.OpenOrThrow(directory, name, DirectoryAccess, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_WRITE,
            NtFile.FILE_OPEN, DirectoryFile | OpenReparsePoint, "Open the private edit folder");
        try { WindowsArchiveNative.SourceDirectory(child); return child; }
        catch { child.Dispose(); throw; }
    }

    /// <summary>The owner SID of the held object.</summary>
    private static string OwnerOf(SafeFileHandle handle) =>
        new System.Security.AccessControl.RawSecurityDescriptor(WindowsArchiveNative.ReadOwnerDaclSecurity(handle), 0).Owner?.Value
        ?? throw new IOException("The held object has no owner.");

    /// <summary>The SHA-256 of the file's times, attributes and length, as uppercase hexadecimal digits.</summary>
    private static string MetadataDigest(NtFile.BasicInfo basic, long length)
    {
        // Byte layout: the creation, last write and change times at offsets 0, 8 and 16, the
        // attributes at 24, and the length at 28 through 35; a change to any of them changes the
        // hash.
        Span<byte> bytes = stackalloc byte[36];
        BitConverter.TryWriteBytes(bytes, basic.CreationTime);
        BitConverter.TryWriteBytes(bytes[8..], basic.LastWriteTime);
        BitConverter.TryWriteBytes(bytes[16..], basic.ChangeTime);
        BitConverter.TryWriteBytes(bytes[24..], basic.FileAttributes);
        BitConverter.TryWriteBytes(bytes[28..], length);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static IOException Unavailable() => new("The native edit directory changed or is unavailable.");

    /// <summary>
    /// The finally releases the parent retention even when disposing this folder's handle throws.
    /// </summary>
    protected override void CloseCore()
    {
        try { if (root is not null) root.Dispose(); else directory.Dispose(); }
        finally { parentOwner?.Dispose(); }
    }
}
