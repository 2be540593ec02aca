/*
 * Manages one copy destination file on Linux by holding open directory handles and acting on names
 * only relative to them. The constructor walks from the root to the reviewed parent folder and
 * pins it. Create opens an unnamed or a named file there, and Record duplicates that handle,
 * captures its identity and journals it. RecordSource and HashSource keep the source open so both
 * sides are hashed through held handles, and PublishNoReplace then links an anonymous artifact
 * into place. Static helpers create or bind destination folders through the same pinned walk, and
 * Dispose asks the journal for recovery when a created artifact was never confirmed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Jobs;

// One Linux artifact lifetime. Its parent directory and any created object stay
// pinned; every mutation is a non-replacing or CAS syscall against those
// handles, never a retyped path. Failure retains the directory entry so ambiguous
// bytes stay recoverable under their journal-bound name.
internal sealed partial class LinuxCopyArtifact : IDisposable
{
    private readonly JobJournal _journal;
    private readonly string _source, _destination, _path, _parentPath;
    private readonly bool _anonymous; private readonly DestinationPathReview _review;
    private readonly IReadOnlyDictionary<string, FileIdentity>? _knownFolders;
    /// <summary>
    /// _parent is pinned once in the constructor and is the base for every relative call; _file and
    /// _sourceFile are duplicates owned and disposed by this instance.
    /// </summary>
    private SafeFileHandle _parent, _file, _sourceFile;
    private global::LanteZo.Core.FileSystem.UnixStat? _sourceFacts;
    /// <summary>
    /// _identity stays null until Record runs, so IsNamedAt returns false before that; _confirmed
    /// is set only by Confirm and decides, with Created, whether Dispose requests recovery.
    /// </summary>
    private FileIdentity? _identity; private bool _confirmed, _published;
    private bool _replacementTouchedNamespace;
    /// <summary>
    /// Pinning happens here, so a destination that no longer matches its review throws before any
    /// artifact exists; the null-forgiving operator assumes the path has a directory part.
    /// </summary>
    internal LinuxCopyArtifact(JobJournal journal, string source, string destination, string path,
        DestinationPathReview review, bool anonymous, IReadOnlyDictionary<string, FileIdentity>? knownFolders = null)
    {
        _journal = journal; _source = source; _destination = destination; _path = path;
        _parentPath = Path.GetDirectoryName(path)!; _anonymous = anonymous; _review = review;
        _knownFolders = knownFolders; _parent = PinParent(review, _parentPath, knownFolders);
    }
    internal bool Created { get; private set; }
    internal bool Anonymous => _anonymous;
    internal bool Published => _published;
    /// <summary>
    /// Re-stats the held handle on every read and throws unless it is still a regular file with the
    /// identity captured by Record, so Size also fails before Record has run.
    /// </summary>
    internal long Size {
        get => _file != null && global::LanteZo.Core.FileSystem.UnixFiles.Stat(_file) is { IsRegular: true
            } actual && actual.Identity == _identity ? actual.Size
            : throw new IOException("The held copy artifact changed.");
    }
    /// <summary>
    /// Opens relative to the pinned parent, never by full path. An anonymous artifact passes the
    /// leaf '.' with the directory flag, giving an object with no name until PublishNoReplace links
    /// it; a direct artifact is created under its own leaf with no-follow among its flags.
    /// </summary>
    internal SafeFileHandle Create()
    {
        var leaf = _anonymous ? "." : Path.GetFileName(_path);
        var flags = _anonymous
            ? 0x400000 | LinuxOpenFlags.Current.Directory | 2 | LinuxOpenFlags.CloseOnExec
            : 64 | 2 | 128 | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec;
        // The raw descriptor is narrowed with checked, so a value outside int range throws
        // OverflowException instead of being truncated.
        var handle = OpenAt(checked((int)_parent.DangerousGetHandle()), leaf, flags, 384);
        if (handle < 0) {
            var error = Marshal.GetLastPInvokeError();
            // Only for anonymous staging are errno 22 and 95 reported as lacking unnamed staging;
            // every other failure gets the generic text, and both carry the errno.
            var text = _anonymous && (error is 22 or 95)
                ? "This Linux destination does not support safe unnamed copy staging."
                : "Cannot create the reviewed copy artifact.";
            throw new IOException($"{text} (errno {error}).", error);
        }
        // Created is set before Record runs, so Dispose requests recovery unless Confirm follows,
        // except for an anonymous artifact that was never published.
        Created = true; return new SafeFileHandle(handle, true);
    }
    /// <summary>
    /// Keeps its own duplicate of the given handle and journals its identity; a named artifact also
    /// records its path, birth stamp and the source size, which is null if RecordSource has not run
    /// yet.
    /// </summary>
    internal void Record(SafeFileHandle file)
    {
        // Set before the stat, so a record that throws still leaves Dispose to request recovery
        // for a named artifact.
        Created = true;
        if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(file) is not { IsRegular: true } actual)
            throw new IOException("The copy artifact's native identity is unavailable.");
        _file = Archives.Unix.UnixArchiveNative.Duplicate(file); _identity = actual.Identity;
        if (_anonymous) _journal.CopyAnonymousArtifactCreated(_source, _destination, actual.Identity.ToString());
        else _journal.CopyArtifactCreated(_source, _destination, _path, actual.Identity.ToString(),
            global::LanteZo.Core.FileSystem.UnixFiles.LinuxBirthStamp(file), _sourceFacts?.Size);
    }
    internal void RecordSource(SafeFileHandle file, SourcePathReview? approved)
    {
        if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(file) is not { IsRegular: true } actual)
            throw new IOException("The opened copy source is not an ordinary file.");
        // With a review, the opened file must match its identity string, mount id, size and last
        // write time exactly; a null review only requires a regular file.
        if (approved != null && (approved.Identity is not { } identity || identity != actual.Identity.ToString()
            || approved.MountId is not { } mount
            || mount != global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountId(file)
            || approved.Info.Size != actual.Size
            || approved.Info.ModifiedUtc != File.GetLastWriteTimeUtc(file)))
            throw new IOException("The opened copy source no longer matches the reviewed item.");
        // Any earlier held source is released before the new duplicate replaces it, and this stat
        // becomes the baseline SourceStillOpened compares against.
        _sourceFile?.Dispose(); _sourceFile = Archives.Unix.UnixArchiveNative.Duplicate(file);
        _sourceFacts = actual;
    }
    /// <summary>
    /// Uses UnixStat equality against the snapshot from RecordSource; returns false when no source
    /// is held.
    /// </summary>
    internal bool SourceStillOpened() => _sourceFile != null && _sourceFacts is { } facts
        && global::LanteZo.Core.FileSystem.UnixFiles.Stat(_sourceFile) == facts;
    /// <summary>
    /// Names in another directory are rejected by ordinal comparison of the directory part. For an
    /// unpublished anonymous artifact asked about its own path, success means it is still unnamed:
    /// same identity and a link count of zero. Otherwise the leaf is stat'ed inside the pinned
    /// parent and must be a regular file with the recorded identity.
    /// </summary>
    internal bool IsNamedAt(string name)
    {
        if (_identity is not { } identity || !string.Equals(
            Path.GetDirectoryName(name), _parentPath, StringComparison.Ordinal)) return false;
        if (_anonymous && !_published && name == _path) return _file != null
            && global::LanteZo.Core.FileSystem.UnixFiles.Stat(_file) is { IsRegular: true } anon
            && anon.Identity == identity && anon.LinkCount == 0;
        return global::LanteZo.Core.FileSystem.UnixFiles.StatChild(_parent, Path.GetFileName(name))
            is { IsRegular: true } actual && actual.Identity == identity;
    }
    internal bool ParentStillNamed()
    {
        // Re-walks the reviewed path from the root and compares the result with the pinned handle;
        // an IOException during the walk, such as from a swapped or removed folder, yields false.
        try {
            using var current = PinParent(_review, _parentPath, _knownFolders);
            return global::LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity
                == global::LanteZo.Core.FileSystem.UnixFiles.Stat(_parent)?.Identity;
        } catch (IOException) { return false; }
    }
    internal static SafeFileHandle OpenAbsoluteDirectory(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new IOException("The copy artifact path is not absolute.");
        // Each component is opened relative to the previous handle, which is released once the
        // next is open; /a/b takes three opens: '/', 'a', 'b'. OpenDirectory rejects '.' and '..'
        // components.
        var current = OpenDirectory("/", DirectoryFlags);
        try {
            foreach (var component in path.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                var next = OpenDirectory(component, DirectoryFlags, current);
                current.Dispose(); current = next;
            }
            return current;
        } catch { current.Dispose(); throw; }
    }
    internal string Hash(Action<long> progress, CancellationToken ct)
    {
        if (_file == null) throw new IOException("The copy artifact has no held file.");
        // Size is read before and after hashing: a changed identity throws from Size itself, and a
        // changed size throws here.
        var length = Size;
        var hash = HashHeld(_file, length, progress, ct);
        if (Size != length) throw new IOException("The held copy artifact changed during verification.");
        return hash;
    }
    internal bool WriteOriginMark(string mark)
        => _file != null && global::LanteZo.Core.FileSystem.UnixFileOperations.WriteLinuxOriginMark(_file, mark);
    internal void Flush()
    {
        if (_file == null) throw new IOException("The copy artifact has no held file.");
        // Flushes the file only; the directory entry is synced separately in PublishNoReplace.
        RandomAccess.FlushToDisk(_file);
    }
    internal string HashSource(Action<long> progress, CancellationToken ct)
    {
        // The source is hashed over the size captured by RecordSource, with SourceStillOpened
        // checked before and after, so a source that changes during the read is rejected.
        if (_sourceFile == null || _sourceFacts is not { } facts || !SourceStillOpened())
            throw new IOException("The held copy source changed before verification.");
        var hash = HashHeld(_sourceFile, facts.Size, progress, ct);
        if (!SourceStillOpened()) throw new IOException("The held copy source changed during verification.");
        return hash;
    }
    private static string HashHeld(SafeFileHandle file, long length, Action<long> progress,
        CancellationToken ct)
    {
        // Hashes exactly length bytes with positioned reads. Each read is capped at the 64 KiB
        // buffer or the bytes left: for length 100000 the reads are 65536 then 34464, and progress
        // reports 65536 then 100000. A read returning zero or less before length throws, bytes
        // past length are never read, and the result is uppercase hex.
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[64 * 1024]; long done = 0;
        while (done < length) {
            ct.ThrowIfCancellationRequested();
            var read = RandomAccess.Read(file, buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - done)), done);
            if (read <= 0) throw new IOException("A held copy file ended during verification.");
            incremental.AppendData(buffer, 0, read); done += read; progress(done);
        }
        return Convert.ToHexString(incremental.GetHashAndReset());
    }
    internal void PublishNoReplace(string target)
    {
        // Target must lie in the reviewed directory. The held descriptor is linked there with an
        // empty source path, and the call fails instead of overwriting when the name already
        // exists.
        if (!_anonymous) throw new InvalidOperationException("A direct copy already has its reviewed final name.");
        if (!string.Equals(Path.GetDirectoryName(target), _parentPath, StringComparison.Ordinal))
            throw new IOException("The copy publication changed its reviewed directory.");
        var parent = checked((int)_parent.DangerousGetHandle());
        if (LinkAt(checked((int)_file!.DangerousGetHandle()), "", parent,
            Path.GetFileName(target), 0x1000) != 0) {
            var error = Marshal.GetLastPInvokeError();
            throw new IOException($"Cannot publish the reviewed copy without replacing an item (errno {error}).", error);
        }
        // _published is set before verification so that, if the check below fails, Dispose treats
        // the now named artifact as needing recovery unless Confirm was called.
        _published = true;
        if (!IsNamedAt(target)) { _journal.RequireRecovery();
            throw new IOException("The published copy cannot be identified at its reviewed destination."); }
        // The parent is reopened through '.' and compared by identity before syncing, so the new
        // entry is made durable in the directory that received it.
        var directory = OpenAt(parent, ".", LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow
            | LinuxOpenFlags.CloseOnExec, 0);
        if (directory < 0) throw new IOException("The published copy directory cannot be opened for sync.",
            Marshal.GetLastPInvokeError());
        using var handle = new SafeFileHandle(directory, true);
        if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(handle)?.Identity
            != global::LanteZo.Core.FileSystem.UnixFiles.Stat(_parent)?.Identity)
            throw new IOException("The published copy directory changed before sync.");
        global::LanteZo.Core.Archives.Unix.UnixArchiveNative.SyncDirectory(handle);
    }

    /// <summary>
    /// Only this stops Dispose from requesting recovery for a created artifact.
    /// </summary>
    internal void Confirm() => _confirmed = true;
    internal static FileIdentity BindExistingDirectory(DestinationPathReview review, string path,
        Dictionary<string, FileIdentity> knownFolders, string? expectedIdentity = null)
    {
        // Walks to an existing folder, optionally checks its identity string, and stores the
        // identity in knownFolders so later walks through this path reject a swapped folder.
        using var handle = PinParent(review, path, knownFolders);
        if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(handle) is not { IsDirectory: true } actual)
            throw new IOException("The existing destination folder is unavailable.");
        var identity = actual.Identity;
        if (expectedIdentity != null && identity.ToString() != expectedIdentity)
            throw new IOException("A reviewed existing destination folder changed.");
        knownFolders[path] = identity;
        return identity;
    }
    internal static FileIdentity CreateCopyDirectory(DestinationPathReview review, JobJournal journal,
        string path, Dictionary<string, FileIdentity> knownFolders)
    {
        // Creates one leaf in a pinned parent, reopens it relative to that parent to check mount
        // and identity, journals it and adds it to knownFolders, then walks again from the root to
        // confirm the path still leads to it. Any failure after the create requests recovery,
        // since a folder may now exist.
        var parentPath = Path.GetDirectoryName(path) ?? throw new IOException("The copy folder has no parent.");
        var leaf = Path.GetFileName(path);
        if (leaf.Length == 0 || leaf is "." or ".." || leaf.Contains('/') || leaf.Contains('\0'))
            throw new IOException("The copy folder has an ambiguous name.");
        PathUtil.RefuseAmbiguousUnixName(leaf);
        using var parent = PinParent(review, parentPath, knownFolders);
        if (MkdirAt(checked((int)parent.DangerousGetHandle()), leaf, 448) != 0)
            throw new IOException("The reviewed copy folder could not be created.", Marshal.GetLastPInvokeError());
        try {
            using var created = OpenDirectory(leaf, DirectoryFlags, parent);
            if (global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountId(created)
                != review.MountId) throw new IOException("The created copy folder changed Linux mounts.");
            if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(created) is not { IsDirectory: true } actual)
                throw new IOException("The created copy folder could not be identified.");
            var identity = actual.Identity;
            journal.CopyDestinationDirectoryCreated(path, identity.ToString());
            knownFolders[path] = identity;
            using var current = PinParent(review, path, knownFolders);
            if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity != identity)
                throw new IOException("The created copy folder changed before its contents were copied.");
            return identity;
        } catch { journal.RequireRecovery(); throw; }
    }

    internal static void SetDirectoryTime(DestinationPathReview review, string path,
        IReadOnlyDictionary<string, FileIdentity> knownFolders, DateTime modifiedUtc)
    {
        // Here PinParent walks to the folder itself, which is reopened via '.' and compared by
        // identity before its write time is set through the reopened handle.
        using var parent = PinParent(review, path, knownFolders);
        var opened = OpenAt(checked((int)parent.DangerousGetHandle()), ".",
            LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec, 0);
        if (opened < 0) throw new IOException("The reviewed copy folder cannot be opened for metadata.",
            Marshal.GetLastPInvokeError());
        using var handle = new SafeFileHandle(opened, true);
        if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(handle)?.Identity
            != global::LanteZo.Core.FileSystem.UnixFiles.Stat(parent)?.Identity)
            throw new IOException("The reviewed copy folder changed before metadata was applied.");
        File.SetLastWriteTimeUtc(handle, modifiedUtc);
    }
    internal static string CreateDestinationDirectory(DestinationPathReview review, JobJournal journal,
        Action check)
    {
        // Creates each missing level between the existing ancestor and the reviewed folder, each
        // made and reopened relative to the previous handle, mount-checked and journaled before
        // becoming the next parent. For ancestor /a and directory /a/b/c it makes b under /a, then
        // c under b, and returns c's identity string. check runs before each level, so a caller
        // can stop between them.
        if (!review.CreatesDirectory) throw new ArgumentException("The reviewed folder already exists.", nameof(review));
        var ancestor = review.ExistingAncestor;
        var relative = Path.GetRelativePath(ancestor, review.Directory);
        var parent = PinParent(review, ancestor, null); var created = false;
        try {
            foreach (var component in relative
                .Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                check();
                if (component is "." or ".." || component.Contains('\0'))
                    throw new IOException("The destination folder has an ambiguous component.");
                PathUtil.RefuseAmbiguousUnixName(component);
                var result = MkdirAt(checked((int)parent.DangerousGetHandle()), component, 511);
                if (result != 0) { var error = Marshal.GetLastPInvokeError(); throw new IOException($"The reviewed destination folder could not be created (errno {error}).", error); }
                // confirmed covers one level: if mkdir succeeded but reopening, the mount check or
                // journaling fails, the inner finally requests recovery for that level, and the
                // outer catch requests it as well.
                created = true; var confirmed = false;
                try {
                    ancestor = Path.Join(ancestor, component);
                    var next = OpenDirectory(component, DirectoryFlags, parent);
                    try {
                        var mount = global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountId(next);
                        if (mount != review.MountId)
                            throw new IOException("The created destination folder changed Linux mounts.");
                        var identity = global::LanteZo.Core.FileSystem.UnixFiles.Stat(next)?.Identity.ToString()
                            ?? throw new IOException("The created destination folder could not be identified.");
                        journal.CopyDestinationDirectoryCreated(ancestor, identity);
                        confirmed = true;
                    } catch { next.Dispose(); throw; }
                    // The previous parent is released only after the new level is journaled; the
                    // outer finally disposes whichever handle is current.
                    parent.Dispose(); parent = next;
                } finally { if (!confirmed) journal.RequireRecovery(); }
            }
            return global::LanteZo.Core.FileSystem.UnixFiles.Stat(parent)?.Identity.ToString()
                ?? throw new IOException("The reviewed destination folder is unavailable.");
        } catch {
            if (created) journal.RequireRecovery();
            throw;
        }
        finally { parent.Dispose(); }
    }

    public void Dispose()
    {
        _sourceFile?.Dispose(); _file?.Dispose(); _parent.Dispose();
        // Handles are released first; recovery is requested for a created but unconfirmed
        // artifact, except an anonymous one never published, which has no name left behind.
        if (Created && !_confirmed && (!_anonymous || _published)) _journal.RequireRecovery();
    }
    private static SafeFileHandle PinParent(DestinationPathReview review, string parentPath,
        IReadOnlyDictionary<string, FileIdentity>? knownFolders = null)
    {
        // The walk starts at the reviewed folder, or at its existing ancestor when the review
        // creates folders. After reaching that baseline from the root, it requires the review's
        // identity and mount, so a review lacking either always fails. Each deeper component must
        // stay on that mount and keep any identity recorded in knownFolders. Baseline /d with
        // parentPath /d/x/y gives relative x/y, so x then y are opened and checked.
        var baseline = review.CreatesDirectory ? review.ExistingAncestor : review.Directory;
        var relative = Path.GetRelativePath(baseline, parentPath);
        // A result of '..' or one starting with '../' lies outside the baseline; a rooted result
        // means the paths share no common root.
        if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal)
            || Path.IsPathRooted(relative)) throw new IOException("The copy artifact is outside the reviewed destination.");
        var current = OpenDirectory("/", DirectoryFlags);
        try {
            foreach (var component in baseline.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                var next = OpenDirectory(component, DirectoryFlags, current);
                current.Dispose(); current = next;
            }
            if (review.Identity == null || global::LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity.ToString() != review.Identity)
                throw new IOException("The reviewed destination folder changed before the copy artifact was opened.");
            if (review.MountId is not ulong reviewed ||
                global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountId(current) != reviewed)
                throw new IOException("The reviewed destination changed Linux mounts.");
            if (relative != ".") {
                var path = baseline;
                foreach (var component in relative
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                    var next = OpenDirectory(component, DirectoryFlags, current);
                    current.Dispose(); current = next;
                    path = Path.Join(path, component);
                    if (global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountId(current) != reviewed)
                        throw new IOException("The copy destination crossed a Linux mount.");
                    // Keys are matched as exact strings built with Path.Join, so a key written
                    // differently, such as with a trailing slash, finds no entry and skips the
                    // identity check.
                    if (knownFolders != null && knownFolders.TryGetValue(path, out var expected)
                        && global::LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity != expected)
                        throw new IOException("A reviewed destination folder changed.");
                }
            }
            return current;
        } catch { current.Dispose(); throw; }
    }
    private static int DirectoryFlags => 0x200000 | LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow
        | LinuxOpenFlags.CloseOnExec;
    private static SafeFileHandle OpenDirectory(string leaf, int flags, SafeFileHandle? parent = null)
    {
        // Without a parent only '/' is accepted and is passed with the fixed descriptor -100; with
        // a parent the leaf must be one non-empty component other than '.' or '..', with no slash
        // or NUL.
        if (parent == null && leaf != "/" || parent != null && (leaf.Length == 0 || leaf is "." or ".."
            || leaf.Contains('/') || leaf.Contains('\0')))
            throw new IOException("The copy destination has an ambiguous directory component.");
        if (parent != null) PathUtil.RefuseAmbiguousUnixName(leaf);
        var handle = OpenAt(parent == null ? -100 : checked((int)parent.DangerousGetHandle()), leaf, flags, 0);
        if (handle < 0) throw new IOException("The reviewed copy destination cannot be opened through its directory components.",
            Marshal.GetLastPInvokeError());
        return new SafeFileHandle(handle, true);
    }
    internal bool ReplacementTouchedNamespace => _replacementTouchedNamespace;
    internal static unsafe bool CanGuardedReplace(DestinationPathReview review, string target,
        IReadOnlyDictionary<string, FileIdentity> knownFolders)
    {
        // Returns true only on Linux x64 when the parent can be pinned, its filesystem type word
        // equals one fixed value, and the target is a regular single-link file on the reviewed
        // mount. The listed exceptions become false.
        if (!OperatingSystem.IsLinux()
            || RuntimeInformation.ProcessArchitecture != Architecture.X64) return false;
        var parentPath = Path.GetDirectoryName(target);
        if (parentPath == null) return false;
        try {
            using var parent = PinParent(review, parentPath, knownFolders);
            // The 256-byte stack buffer is cleared first, and only its first native-sized word is
            // read below.
            byte* buffer = stackalloc byte[256]; var bytes = new Span<byte>(buffer, 256);
            bytes.Clear();
            if (FStatFs(parent, buffer) != 0) return false; // Type at offset 0.
            if (*(nint*)buffer != 0x00EF53) return false;
            var leaf = Path.GetFileName(target);
            var identity = global::LanteZo.Core.FileSystem.UnixFiles.StatChild(parent, leaf);
            return identity is { IsRegular: true, LinkCount: 1 }
                && global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountIdChild(parent, leaf) == review.MountId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
            return false;
        }
    }

    // Match that exact generation; a path alone is deliberately insufficient.
    private bool MatchesOld(SafeFileHandle old, string leaf, FileTreeReview.Item prior,
        CancellationToken ct)
    {
        // The held old file must agree with the prior review on identity, single link, size, mount
        // and write time, and must still be what the pinned parent names as leaf. If the review
        // holds content, the file is hashed and compared, then stat, time and name are checked
        // again so a change during hashing fails the match. IOException or
        // UnauthorizedAccessException gives false.
        try {
            var version = prior.Version!;
            if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(old) is not
                { IsRegular: true, LinkCount: 1 } before || before.Identity.ToString() != version.Identity
                || before.Size != version.Info.Size || global::LanteZo.Core.FileSystem.UnixFiles.LinuxMountId(old)
                != version.MountId || File.GetLastWriteTimeUtc(old) != version.Info.ModifiedUtc
                || global::LanteZo.Core.FileSystem.UnixFiles.StatChild(_parent, leaf)?.Identity
                    != before.Identity)
                return false;
            // The digest is compared by plain string equality, so content.Sha256 must use the same
            // uppercase hex that HashHeld produces.
            if (prior.Content is { } content
                && HashHeld(old, content.Length, _ => { }, ct) != content.Sha256)
                return false;
            return global::LanteZo.Core.FileSystem.UnixFiles.Stat(old) is
                { } recheck && recheck.Identity == before.Identity
                && recheck.Size == before.Size
                && File.GetLastWriteTimeUtc(old) == version.Info.ModifiedUtc
                && global::LanteZo.Core.FileSystem.UnixFiles.StatChild(_parent, leaf)?.Identity
                    is { } second && second == before.Identity;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private BoundReplacement RestoreOrRetain(string targetLeaf, string recoveryLeaf,
        string recoveryPath, string reason)
    {
        // Renames the recovery name back to the target with flag 1, only while the parent is still
        // named and the recovery name holds a regular file. After a sync, success needs the target
        // to carry the retired identity, the recovery name gone and the parent still named; that
        // result carries no recovery path. Every other outcome, including sync errors, returns
        // recoveryPath so both names are kept, and both request recovery.
        var parent = checked((int)_parent.DangerousGetHandle());
        var retired = global::LanteZo.Core.FileSystem.UnixFiles.StatChild(_parent, recoveryLeaf);
        if (ParentStillNamed()
            && retired is { IsRegular: true } recovered
            && RenameAt2(parent, recoveryLeaf, parent, targetLeaf, 1) == 0) {
            try {
                SyncParent();
                if (global::LanteZo.Core.FileSystem.UnixFiles.StatChild(_parent, targetLeaf)?.Identity
                        == recovered.Identity
                    && global::LanteZo.Core.FileSystem.UnixFiles.StatChild(_parent, recoveryLeaf) == null
                    && ParentStillNamed()) {
                    _journal.RequireRecovery();
                    return new BoundReplacement(false, true, null,
                        reason + " The retired object was restored; review the interrupted step.", null);
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        _journal.RequireRecovery();
        return new BoundReplacement(false, true, recoveryPath,
            reason + " The retired name may contain a file; keep both names for recovery review.", null);
    }

    private void SyncParent()
    {
        // Same reopen, identity comparison and sync as at the end of PublishNoReplace, for changes
        // made in the pinned parent.
        var fd = OpenAt(checked((int)_parent.DangerousGetHandle()), ".",
            LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec, 0);
        if (fd < 0) throw new IOException("The copy's destination directory cannot be opened for sync.",
            Marshal.GetLastPInvokeError());
        using var handle = new SafeFileHandle(fd, true);
        if (global::LanteZo.Core.FileSystem.UnixFiles.Stat(handle)?.Identity
            != global::LanteZo.Core.FileSystem.UnixFiles.Stat(_parent)?.Identity)
            throw new IOException("The copy's destination directory changed before sync.");
        global::LanteZo.Core.Archives.Unix.UnixArchiveNative.SyncDirectory(handle);
    }
    /// <summary>
    /// Fills the caller's buffer for the handle's filesystem; CanGuardedReplace reads only its
    /// leading type word.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FStatFs(SafeFileHandle handle, byte* buffer);
}
