/*
 * Holds a Unix directory open by handle and keeps re-proving that its path still names that same
 * directory before and after each operation on files inside it. A root lease pins a full path.
 * Child leases are opened or created relative to their parent's handle by leaf name and retain the
 * parent until they close, so ReviewCore walks up the chain through ReviewRetained. Most
 * operations take the shared Gate lock, call RequireOpen, review, act through UnixArchiveNative or
 * UnixExactRemoval, and review again. Only leases marked for discard delete anything; other leases
 * keep their contents and name Path for cleanup review.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Edit;

internal sealed class UnixEditDirectoryLease : EditDirectoryLease
{
    /// <summary>
    /// The held handle. This lease owns it from construction, releases it in CloseCore, and
    /// compares it against the name lookup on every review.
    /// </summary>
    private readonly SafeFileHandle directory;
    private readonly UnixEditDirectoryLease? parent;
    /// <summary>
    /// Retention taken from the parent in the constructor, so the parent stays open while this
    /// child exists. It is disposed after the handle in CloseCore.
    /// </summary>
    private readonly IDisposable? parentOwner;
    /// <summary>
    /// The child's name inside parent, used to re-resolve it through the parent's handle. It is
    /// null for a root.
    /// </summary>
    private readonly string? leaf;
    /// <summary>
    /// Owner id from RequireOrdinaryIdentity at OpenRoot. It is passed to every child and used for
    /// ownership checks on files and directories.
    /// </summary>
    private readonly uint user;
    private readonly bool isPrivate;
    /// <summary>
    /// When set, DeleteSnapshot and RemoveEmpty actually remove. Otherwise they throw and leave the
    /// content in place. It is set for removable created directories and for leases from
    /// OpenDiscardDirectory.
    /// </summary>
    private bool discard;
    /// <summary>
    /// Only changes messages: removal failures name the file as a temporary copy and point to Path
    /// for cleanup review.
    /// </summary>
    private bool capture;

    /// <summary>
    /// Opens the fixed admission file ".edit-storage.lock" in a private root and returns it as a
    /// read-write stream for TryLockStorageGate. A non-empty file is refused rather than reused. On
    /// any failure the native handle is disposed before rethrowing.
    /// </summary>
    internal override FileStream OpenStorageGate(CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); ReviewCore(ct);
            if (!isPrivate) throw new IOException("Edit admission needs a private root.");
            var admission = UnixArchiveNative.OpenEditAdmissionFile(directory, ".edit-storage.lock");
            try
            {
                UnixArchiveNative.RequirePrivate(admission, user);
                if (RandomAccess.GetLength(admission) != 0)
                    throw new IOException("The native edit storage gate is not empty. Its contents are kept.");
                ReviewCore(ct);
                return new FileStream(admission, FileAccess.ReadWrite);
            }
            catch { admission.Dispose(); throw; }
        }
    }

    /// <summary>
    /// No Gate lock or review happens here. The result reports whether the native lock on the
    /// stream's handle was obtained.
    /// </summary>
    internal override bool TryLockStorageGate(FileStream file, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return UnixArchiveNative.TryLockEditAdmission(file.SafeFileHandle);
    }

    /// <summary>
    /// The capacity query runs against the held handle with the volume serial from its own stat.
    /// The second review confirms the directory was not swapped while it ran.
    /// </summary>
    internal override FileSystemCapacitySnapshot StorageCapacity(CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); ReviewCore(ct);
            var entry = UnixFiles.Stat(directory) ?? throw new IOException("The edit root changed.");
            var snapshot = FileSystemCapacity.QueryHeldDirectory(directory, entry.Identity.VolumeSerial);
            ReviewCore(ct); return snapshot; }
    }

    internal override string Path { get; }
    internal override string Identity { get; }
    internal override SafeFileHandle Handle => directory;

    /// <summary>
    /// Takes ownership of the directory handle: if parent retention, the stat or the first review
    /// fails, both the handle and any parent retention are disposed. Identity is the handle's stat
    /// identity as text, which later reviews compare against.
    /// </summary>
    private UnixEditDirectoryLease(string path, SafeFileHandle directory, uint user, bool isPrivate,
        UnixEditDirectoryLease? parent = null, string? leaf = null)
    {
        Path = path;
        this.directory = directory;
        this.user = user;
        this.isPrivate = isPrivate;
        this.parent = parent;
        this.leaf = leaf;
        try { parentOwner = parent?.RetainForChild();
            var entry = UnixFiles.Stat(directory) ?? throw UnixArchiveNative.Unavailable();
            Identity = entry.Identity.ToString();
            ReviewCore(default);
        }
        catch { directory.Dispose(); parentOwner?.Dispose(); throw; }
    }

    /// <summary>
    /// GetFullPath makes Path absolute, so later reviews re-pin the same name regardless of the
    /// current directory. A root lease is private only when requirePrivate is true, while children
    /// are always private.
    /// </summary>
    internal static UnixEditDirectoryLease OpenRoot(string path, bool requirePrivate, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var user = UnixArchiveNative.RequireOrdinaryIdentity(); path = System.IO.Path.GetFullPath(path);
        return new UnixEditDirectoryLease(path, UnixArchiveNative.PinDirectory(path), user, requirePrivate);
    }

    /// <summary>
    /// A root re-pins Path. A child first reviews its parent chain and then reopens leaf under the
    /// parent's handle. Either way the freshly named directory must have the stored Identity, and
    /// the held handle must still be a directory with that identity, so a rename or replacement
    /// anywhere above surfaces as Unavailable. Private leases also run RequireEditDirectory with
    /// user.
    /// </summary>
    protected override void ReviewCore(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (parent is null)
        {
            using var named = UnixArchiveNative.PinDirectory(Path);
            if ((UnixFiles.Stat(named)?.Identity.ToString()) != Identity) throw UnixArchiveNative.Unavailable();
        }
        else
        {
            parent.ReviewRetained(ct);
            using var named = UnixArchiveNative.ChildDirectory(parent.Handle, leaf!);
            if ((UnixFiles.Stat(named)?.Identity.ToString()) != Identity) throw UnixArchiveNative.Unavailable();
        }
        var entry = UnixFiles.Stat(directory);
        if (entry is not { IsDirectory: true } || entry.Value.Identity.ToString() != Identity) throw UnixArchiveNative.Unavailable();
        if (isPrivate) UnixArchiveNative.RequireEditDirectory(directory, user);
    }

    /// <summary>
    /// The new child is always private and inherits user. removable marks it for both discard and
    /// capture. If the closing review fails, the child lease is disposed, which closes its handle
    /// and releases the parent retention.
    /// </summary>
    internal override EditDirectoryLease CreateDirectory(string name, CancellationToken ct, bool removable = false)
    {
        lock (Gate) { RequireOpen(); Leaf(name); ReviewCore(ct);
            var child = UnixArchiveNative.CreateEditDirectory(directory, name, user, ct);
            var result = new UnixEditDirectoryLease(System.IO.Path.Combine(Path, name), child, user, true, this, name)
                { discard = removable, capture = removable };
            try { ReviewCore(ct); return result; } catch { result.Dispose(); throw; }
        }
    }

    /// <summary>
    /// When expected is given, it must equal the child's Identity string, so a directory replaced
    /// under the same name is rejected.
    /// </summary>
    internal override EditDirectoryLease OpenDirectory(string name, string? expected, CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); Leaf(name); ReviewCore(ct);
            var child = UnixArchiveNative.ChildDirectory(directory, name);
            var result = new UnixEditDirectoryLease(System.IO.Path.Combine(Path, name), child, user, true, this, name);
            try { if (expected is not null && result.Identity != expected) throw UnixArchiveNative.Unavailable(); ReviewCore(ct); return result; }
            catch { result.Dispose(); throw; }
        }
    }

    internal override FileStream CreateFile(string name, CancellationToken ct) => OpenFileCore(name, null, true, ct);
    internal override FileStream OpenFile(string name, string? expected, CancellationToken ct) => OpenFileCore(name, expected, false, ct);

    /// <summary>
    /// Opens read-only and passes the stream to ReviewWorkingFile before returning it. An
    /// IOException whose HResult is 2 is reported as FileNotFoundException carrying the name.
    /// </summary>
    internal override FileStream OpenWorkingFile(string name, CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Working bytes need a private edit directory.");
            SafeFileHandle handle;
            try { handle = UnixArchiveNative.Child(directory, name, false); }
            catch (IOException exception) when (exception.HResult == 2) { throw new FileNotFoundException("The working copy is missing.", name, exception); }
            var file = new FileStream(handle, FileAccess.Read);
            try { ReviewWorkingFile(file, name, ct); return file; } catch { file.Dispose(); throw; }
        }
    }

    /// <summary>
    /// The stream must be a regular file owned by user with no mode bits above 0x1FF, a single link
    /// and at most 1_073_741_824 bytes, and the name must still stat to the same identity. The
    /// modification time becomes DateTime ticks in Int128 to avoid overflow: seconds 1 and
    /// nanoseconds 250 give UnixEpoch.Ticks + 10_000_000 + 2. The revision token joins identity and
    /// digest with a colon.
    /// </summary>
    internal override ContentRevision ReviewWorkingFile(FileStream file, string name, CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate || UnixFiles.Stat(file.SafeFileHandle) is not { IsRegular: true } native || native.Owner != user
                || (native.Mode & ~0x1FFu) != 0)
                throw new IOException("The working file is not an ordinary creator-owned file in its private directory.");
            var digest = ArchiveUnixOuterMetadata.Capture(file.SafeFileHandle, ct);
            var first = digest.Native;
            if (first.LinkCount != 1 || first.Length > 1_073_741_824) throw new IOException("The working file is linked or exceeds its byte budget.");
            var current = UnixFiles.StatChild(directory, name);
            if (current?.Identity != first.Identity) throw new IOException("The editor replaced the working file during its review.");
            ReviewCore(ct);
            Int128 ns = DateTime.UnixEpoch.Ticks + (Int128)first.Modified.Seconds * 10_000_000L
                + (Int128)(first.Modified.Nanoseconds / 100);
            if (ns < DateTime.MinValue.Ticks || ns > DateTime.MaxValue.Ticks) throw new IOException("The editor's modification time is outside the supported range.");
            return new ContentRevision(first.Length, (long)ns, first.Identity + ":" + digest.Digest);
        }
    }

    /// <summary>
    /// Uses the largest allowed budget of 100,000 entries.
    /// </summary>
    internal override System.Collections.Generic.IReadOnlyList<string> Names(CancellationToken ct)
        => Names(ct, 100_000);

    internal override System.Collections.Generic.IReadOnlyList<string> Names(CancellationToken ct, int maximum)
    {
        // The unsigned cast rejects negatives as well as values above 100,000. Zero is allowed,
        // and then the first entry fails.
        if ((uint)maximum > 100_000) throw new ArgumentOutOfRangeException(nameof(maximum));
        lock (Gate) { RequireOpen(); ReviewCore(ct); List<string> names = [];
            // The budget check runs before each add, so with maximum 8 exactly eight entries
            // succeed and a ninth throws.
            UnixArchiveNative.EnumerateSelection(directory, entry => { if (names.Count >= maximum) throw new IOException("The edit namespace exceeds its entry budget."); names.Add(entry.Leaf); }, ct);
            ReviewCore(ct); return names; }
    }

    internal override ArchiveOriginSnapshot ReadOrigin(FileStream file, string name, CancellationToken ct)
    {
        // The working file is fully reviewed under the lock before its origin is read from the
        // same handle.
        lock (Gate) { ReviewWorkingFile(file, name, ct); return ArchiveUnixOrigin.Read(file.SafeFileHandle, ct); }
    }

    internal override void CopyOrigin(FileStream file, string name, ArchiveOriginSnapshot origin, CancellationToken ct)
    {
        // Reviewed before and after copying, so a file swapped during the copy is reported.
        lock (Gate) { ReviewWorkingFile(file, name, ct); ArchiveUnixOrigin.CopyToNewWorkingFile(file.SafeFileHandle, origin, ct); ReviewWorkingFile(file, name, ct); }
    }

    /// <summary>
    /// Without discard the snapshot is never touched: after a review the call throws with Path, so
    /// the content stays for cleanup.
    /// </summary>
    internal override void DeleteSnapshot(FileStream file, string name, ArchiveFileObservation expected, CancellationToken ct, bool working = false)
    {
        lock (Gate)
        {
            if (discard) { RemoveReviewedFile(file, name, expected, ct, working); return; }
            ReviewCore(ct); throw new IOException("The private commit snapshot is kept for native cleanup review: " + Path);
        }
    }

    /// <summary>
    /// The same rule applies to the directory itself: only a discard lease removes. Other leases
    /// call RequireNoChildren, review and throw.
    /// </summary>
    internal override void RemoveEmpty(CancellationToken ct)
    {
        lock (Gate)
        {
            if (discard) { RemoveReviewedFolder(ct); return; }
            RequireNoChildren(); ReviewCore(ct); throw new IOException("The private edit directory is kept for cleanup review: " + Path);
        }
    }

    /// <summary>
    /// Runs outside Gate and yields the same identity text form as Identity, after the private
    /// check against user.
    /// </summary>
    internal override string Identify(SafeFileHandle file)
    {
        UnixArchiveNative.RequirePrivate(file, user); return UnixFiles.Stat(file)!.Value.Identity.ToString();
    }

    internal override string IdentifyWorking(SafeFileHandle file)
    {
        UnixArchiveNative.RequirePrivateWorking(file, user);
        return UnixFiles.Stat(file)!.Value.Identity.ToString();
    }

    /// <summary>
    /// Requires distinct source and target and an Inspect result equal to expected, then confirms
    /// source still names the expected identity. Bytes are flushed and synced before
    /// PublishEditFile, which is the last point where cancellation is honoured. After publishing,
    /// reviews use CancellationToken.None so the checks that target carries the same identity and
    /// bytes always run. The directory is synced last.
    /// </summary>
    internal override void PublishNewFile(FileStream file, string source, string target, EditFileVersion expected, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(source); Leaf(target); ReviewCore(ct);
            if (!isPrivate || source == target || Inspect(file, ct, 1_073_741_824L, false, null) != expected)
                throw new IOException("The new edit record does not match its owned artifact.");
            using (var sourceHandle = UnixArchiveNative.Child(directory, source, false))
            {
                var native = UnixFiles.Stat(sourceHandle);
                if (native?.Identity.ToString() != expected.Identity) throw new IOException("The edit record's source name changed.");
            }
            file.Flush(true); UnixArchiveNative.SyncFile(file.SafeFileHandle);
            ct.ThrowIfCancellationRequested();
            UnixArchiveNative.PublishEditFile(directory, source, target);
            ReviewCore(CancellationToken.None);
            using (var publishedHandle = UnixArchiveNative.Child(directory, target, false))
            {
                var native = UnixFiles.Stat(publishedHandle);
                if (native?.Identity.ToString() != expected.Identity) throw new IOException("The published edit record needs review.");
            }
            if (Inspect(file, CancellationToken.None, 1_073_741_824L, false, null) != expected) throw new IOException("The published edit record bytes changed.");
            UnixArchiveNative.SyncDirectory(directory);
        }
    }

    /// <summary>
    /// With create, a new file is made and returned read-write; otherwise an existing child is
    /// opened read-only. When expected is given, it must match the handle's identity.
    /// </summary>
    private FileStream OpenFileCore(string name, string? expected, bool create, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Working bytes need a private edit directory.");
            var handle = create ? UnixArchiveNative.CreateEditFile(directory, name) : UnixArchiveNative.Child(directory, name, false);
            try
            {
                UnixArchiveNative.RequirePrivate(handle, user);
                if (expected is not null && UnixFiles.Stat(handle)?.Identity.ToString() != expected) throw UnixArchiveNative.Unavailable();
                ReviewCore(ct); return new FileStream(handle, create ? FileAccess.ReadWrite : FileAccess.Read);
            }
            catch { handle.Dispose(); throw; }
        }
    }

    protected override void CloseCore()
    {
        // The finally releases the parent retention even if closing the handle throws.
        try { directory.Dispose(); } finally { parentOwner?.Dispose(); }
    }

    internal override bool CanDiscardReviewedSession => isPrivate;

    /// <summary>
    /// True only for private leases marked discard.
    /// </summary>
    internal override bool CanRemoveOwnedDirectories => isPrivate && discard;

    /// <summary>
    /// Leases opened here get discard but not capture, so failures use the plain message form.
    /// expected guards against a replaced folder.
    /// </summary>
    internal override EditDirectoryLease OpenDiscardDirectory(string name, string? expected, CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate) throw new UnauthorizedAccessException("Discard requires a private native edit namespace.");
            var child = UnixArchiveNative.ChildDirectory(directory, name);
            var result = new UnixEditDirectoryLease(System.IO.Path.Combine(Path, name), child, user, true, this, name) { discard = true };
            try { if (expected is not null && result.Identity != expected) throw new IOException("The reviewed edit folder was replaced. Its files are kept."); ReviewCore(ct); return result; }
            catch { result.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Only a private discard lease hands out files for removal. The file must be regular, owned by
    /// user, match expected and have exactly one link.
    /// </summary>
    internal override FileStream OpenDiscardFile(string name, string? expected, CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); Leaf(name); ReviewCore(ct);
            if (!isPrivate || !discard) throw new UnauthorizedAccessException("Discard requires a reviewed private native edit namespace.");
            var handle = UnixArchiveNative.Child(directory, name, false);
            try
            {
                var native = UnixFiles.Stat(handle); if (native is not { IsRegular: true } || native.Value.Owner != user) throw new IOException("The reviewed edit file is not an ordinary file of this user. Its files are kept.");
                if (expected is not null && native.Value.Identity.ToString() != expected) throw new IOException("The reviewed edit file was replaced. Its files are kept.");
                if (ArchiveUnixOuterMetadata.Capture(handle, default).Native.LinkCount != 1) throw new IOException("The reviewed edit file has another link. Its files are kept.");
                ReviewCore(ct); return new FileStream(handle, FileAccess.Read);
            }
            catch { handle.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Checks the observation, then takes and at once releases the removal lease, proving removal
    /// would be admitted without removing anything.
    /// </summary>
    internal override void ReviewRemoval(FileStream file, string name, ArchiveFileObservation expected, CancellationToken ct, bool working = false)
    {
        lock (Gate)
        {
            if (!ObserveSnapshot(file, name, ct, expected.Version.Length, working).Matches(expected)) throw new IOException("The reviewed edit file changed. Its files are kept.");
            if (UnixExactRemoval.TakeLease(file.SafeFileHandle, What(name)) is { } why) throw Kept(why);
            UnixExactRemoval.ReleaseLease(file.SafeFileHandle);
        }
    }
    /// <summary>
    /// Runs the same trial lease without the snapshot observation.
    /// </summary>
    internal override void RequireRemovable(FileStream file, string name)
    {
        lock (Gate) { if (UnixExactRemoval.TakeLease(file.SafeFileHandle, What(name)) is { } why) throw Kept(why);
            UnixExactRemoval.ReleaseLease(file.SafeFileHandle); }
    }

    private string What(string name)
        => capture ? "LanteZo's temporary copy “" + name + "”" : "“" + name + "”";

    /// <summary>
    /// Capitalizes the first character of why, so why must be non-empty. Reasons that IsInUse
    /// recognizes become EditFileInUseException, so callers can tell a busy file from other
    /// refusals.
    /// </summary>
    private IOException Kept(string why)
    {
        var message = char.ToUpperInvariant(why[0]) + why[1..] + "."
            + (capture ? " It is kept for cleanup review at " + Path : " Its files are kept.");
        return UnixExactRemoval.IsInUse(why) ? new EditFileInUseException(message) : new IOException(message);
    }

    /// <summary>
    /// Takes the removal lease before observing, so the checks and Unlink all happen while it is
    /// held. locked makes the finally release it only when it was taken. The file must still match
    /// the observation and be regular with the expected identity and one link. Unlink then receives
    /// the directory, name, handle and identity together.
    /// </summary>
    private void RemoveReviewedFile(FileStream file, string name, ArchiveFileObservation expected, CancellationToken ct, bool working)
    {
        RequireOpen(); Leaf(name); ReviewCore(ct);
        var handle = file.SafeFileHandle; bool locked = false; try { if (UnixExactRemoval.TakeLease(handle, What(name)) is { } why) throw Kept(why); locked = true;
            if (!ObserveSnapshot(file, name, ct, expected.Version.Length, working).Matches(expected)) throw new IOException("The reviewed edit file changed. Its files are kept.");
            var native = UnixFiles.Stat(handle);
            if (native is not { IsRegular: true } || native.Value.Identity.ToString() != expected.Version.Identity
                || ArchiveUnixOuterMetadata.Capture(handle, default).Native.LinkCount != 1)
                throw new IOException("The reviewed edit file was replaced. Its files are kept.");
            if (UnixExactRemoval.Unlink(directory, name, handle, expected.Version.Identity, What(name), ct) is { } result) throw Kept(result);
        }
        finally { if (locked) UnixExactRemoval.ReleaseLease(handle); }
    }

    /// <summary>
    /// A root is never removed. Names with a budget of 8 throws on a ninth entry, and any entry at
    /// all refuses removal. The folder is removed by leaf through the parent's handle only if it
    /// still carries Identity, and the lease is then disposed.
    /// </summary>
    private void RemoveReviewedFolder(CancellationToken ct)
    {
        RequireNoChildren(); ReviewCore(ct);
        if (parent is null || leaf is null) throw new IOException("The edit store's own folder is never removed.");
        if (Names(ct, 8).Count != 0) throw new IOException("The private edit folder is not empty. Its files are kept.");
        parent.ReviewRetained(ct); ct.ThrowIfCancellationRequested();
        if (UnixExactRemoval.RemoveFolder(parent.Handle, leaf, Identity, "the reviewed edit folder") is { } result) throw Kept(result);
        Dispose();
    }

    /// <summary>
    /// Captures metadata from one handle, then opens the name again and requires the same identity
    /// and an unchanged digest from a second capture. A file replaced or rewritten mid-measure is
    /// therefore rejected.
    /// </summary>
    internal override EditStoredFileSize MeasureStoredFile(string name, CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); Leaf(name); ReviewCore(ct);
            using var file = UnixArchiveNative.Child(directory, name, false);
            if (!isPrivate || UnixFiles.Stat(file) is not { IsRegular: true } native || native.Owner != user)
                throw new IOException("The stored edit is not a creator-owned ordinary file.");
            var metadata = ArchiveUnixOuterMetadata.Capture(file, ct);
            using var named = UnixArchiveNative.Child(directory, name, false);
            if (UnixFiles.Stat(named)?.Identity != metadata.Identity
                || ArchiveUnixOuterMetadata.Capture(file, ct).Digest != metadata.Digest)
                throw new IOException("The stored edit changed during size review.");
            ReviewCore(ct);
            return new EditStoredFileSize(metadata.Identity.ToString()!, metadata.Native.Length, metadata.Digest,
                MetadataCharge(metadata));
        }
    }

    /// <summary>
    /// The directory's own metadata is captured from the held handle, and its identity is compared
    /// with Identity after the review.
    /// </summary>
    internal override EditStoredDirectorySize MeasureStoredDirectory(CancellationToken ct)
    {
        lock (Gate)
        {
            RequireOpen(); ReviewCore(ct);
            var metadata = ArchiveUnixOuterMetadata.CaptureDirectory(directory, ct);
            ReviewCore(ct);
            if (metadata.Identity.ToString() != Identity) throw new IOException("The stored edit directory changed during size review.");
            return new EditStoredDirectorySize(Identity, metadata.Digest, MetadataCharge(metadata));
        }
    }

    /// <summary>
    /// Charges 128 bytes plus the ACL and origin bytes, then 8 bytes plus the UTF-8 name length and
    /// value length per extended attribute. Checked arithmetic throws on overflow. For example, no
    /// ACL or origin and one attribute with a 6-byte name and 10-byte value give 128 + 8 + 6 + 10 =
    /// 152. Missing attribute data refuses the charge.
    /// </summary>
    private static long MetadataCharge(ArchiveUnixOuterMetadata metadata)
    {
        long total = checked(128L + metadata.AclBytes.Length + metadata.Origin.Bytes.Length);
        var attributes = metadata.ExtendedAttributes ?? throw new IOException("The stored edit attributes cannot be accounted completely.");
        foreach (var attribute in attributes.Attributes)
            total = checked(total + 8 + ArchiveWritePolicy.Utf8.GetByteCount(attribute.Name) + attribute.Value.Length);
        return total;
    }
}
