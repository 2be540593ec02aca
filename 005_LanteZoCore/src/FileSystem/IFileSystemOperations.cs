using System.IO;

namespace LanteZo.Core.FileSystem;

/// <summary>A file whose final resolution was observed, paired with the identity of the file it resolves to.</summary>
/// <param name="FinalPath">The absolute path the input resolves to, or <see langword="null"/> when the platform could not produce one.</param>
/// <param name="Identity">The identity of the file, read from the observed final path when there is one, otherwise from the path that was asked about.</param>
public readonly record struct ResolvedFileObservation(string? FinalPath, string? Identity);

/// <summary>Filesystem services that must be supplied by platform-specific code (Win32 / Linux).</summary>
public interface IFileSystemOperations
{
    /// <summary>Gets metadata and link classification without following symlinks.</summary>
    FileSystemItemInfo TryGetInfo(string path);

    /// <summary>Gets volume/free-space/filesystem capabilities for the containing volume.</summary>
    VolumeInfo GetVolumeInfo(string path);

    /// <summary>Acquires a platform hold on a regular file so it cannot be deleted or renamed for the lease lifetime.</summary>
    IDisposable HoldRegularFile(string path, string? root = null);

    /// <summary>Acquires a platform hold on a directory so the tree under it cannot be renamed, moved or deleted for the lease lifetime.</summary>
    IDisposable HoldDirectory(string path, string? root = null);

    /// <summary>Copies a regular file atomically (temp + fsync + replace); no partial destination on failure.</summary>
    void CopyFile(string source, string destination, FileCopyOptions options, CopyProgressCallback? progress, CancellationToken ct);

    /// <summary>Moves within one volume; on failure the original is retained per contract.</summary>
    void Move(string source, string destination, bool replaceExisting, bool writeThrough = false);

    /// <summary>
    /// Replaces a destination that was materially reviewed after identity/hash verification. The source is moved atomically; the old file
    /// is either recycled by the OS or retained if that cannot be proven. The returned value reports where the previous file was kept.
    /// </summary>
    BoundReplacement ReplaceReviewed(string source, string destination, string expectedIdentity, string expectedSha256, long expectedLength,
        CancellationToken ct, string? recoveryPath = null, DateTime? expectedModifiedUtc = null);

    /// <summary>
    /// Whether the platform can replace this destination while preserving the previous occupant bytes/attributes.
    /// It does not imply the caller owns or has reviewed that occupant.
    /// </summary>
    bool CanReplaceReviewed(string destination);

    /// <summary>
    /// Whether a held directory lease can be trusted after a live write through that directory. On Linux a held
    /// descendant write can move the directory itself to a redirected generation, so the drain must be deferred until
    /// all writes reach the original directory.
    /// </summary>
    bool HeldDirectoryRedirected(IDisposable lease);

    /// <summary>
    /// By default, keeping a rename target is treated as possible exactly where a reviewed replace
    /// can preserve the previous occupant. A platform whose rename path differs must override this
    /// rather than CanReplaceReviewed, or both answers change together.
    /// </summary>
    bool CanRetainRenameTarget(string destination) => CanReplaceReviewed(destination);

    /// <summary>
    /// Prepare the platform source delegation before the job writes its durable journal. Some filesystems copy a
    /// protected source into a staging file under the destination parent and can fail before a copy's final rename;
    /// binding and destroying that staging file before publishing the journal keeps every crash recoverable. Returned
    /// paths are cleaned by the move above if the commit is not durable.
    /// </summary>
    string? PrepareReviewedReplacement(string source, string destination);

    /// <summary>Move that rebinds the exception-time current identity to an otherwise empty, verified destination path.</summary>
    void MoveToFreeName(string source, string destination) => Move(source, destination, replaceExisting: false, writeThrough: true);

    /// <summary>Move with a second, cancellable phase after the platform has a durable final-path owner.</summary>
    BoundReplacement? ReplaceReviewedMoveIdentified(string source, string destination, string expectedIdentity, string expectedSha256,
        long expectedLength, ReviewedMoveBinding move, CancellationToken ct, string? recoveryPath = null, DateTime? expectedModifiedUtc = null)
        => null;

    /// <summary>Delete a verified regular file against unrelated external changes and report whether publication was proven.</summary>
    BoundDeletion DeleteReviewedFile(string path, string expectedIdentity, string expectedSha256, long expectedLength, CancellationToken ct);

    /// <summary>Delete a file currently bound to its active temp/staging owner identity.</summary>
    BoundDeletion? DeleteOwnedFile(string path, string expectedIdentity) => null;

    /// <summary>Derive a destructively-owned file's content predicate from its exact unlocked protected-open handle.</summary>
    BoundDeletion? DeleteClearOwnedFile(string path, string expectedIdentity) => null;

    /// <summary>Delete a verified regular file using kernel identity only, without requiring a SHA-256 or byte length.</summary>
    BoundDeletion? DeleteIdentifiedFile(string path, string expectedIdentity, CancellationToken ct) => null;

    /// <summary>Delete children after the caller's identity-bound tree-root review.</summary>
    BoundTreeDeletion DeleteReviewedTree(string path, IReadOnlyList<BoundDeletionEntry> reviewed, Action? checkpoint, CancellationToken ct);

    /// <summary>Delete a verified directory tree using kernel identity only, without requiring content hashes or byte counts.</summary>
    BoundTreeDeletion? DeleteIdentifiedTree(string path, string expectedIdentity, Action? checkpoint, Func<string, bool>? deleteReadOnly, CancellationToken ct)
        => null;

    /// <summary>Creates a subdirectory for a copy with the given mode; by default the same as <see cref="CreateDirectory"/>.</summary>
    void CreateDirectoryForCopy(string path, UnixFileMode mode) => CreateDirectory(path);

    /// <summary>
    /// This is also the default for CreateDirectoryForCopy. Changing it therefore changes
    /// directories created during copies unless that member is overridden too, and in that case the
    /// mode is dropped.
    /// </summary>
    void CreateDirectory(string path);
    void DeleteFile(string path);
    void DeleteDirectory(string path);

    /// <summary>Revalidate reviewed entry identities in bottom-up order and refuse at the Linux descendant-write
    /// barrier until the platform can rename children away quiescently rather than rename-and-restore. Streams
    /// remain separate diagnostics; unowned holdings are reported in Residue.</summary>
    BoundTreeDeletion DeleteTreeBound(string path, Action? checkpoint, Func<string, bool>? deleteReadOnly = null);

    /// <summary>
    /// The given attributes are applied as a whole set to the path.
    /// </summary>
    void SetAttributes(string path, FileAttributes attributes);
    void SetTimes(string path, DateTime? createdUtc, DateTime? modifiedUtc);
    /// <summary>
    /// Failure is reported through the return value and the error text, following the Try pattern.
    /// The isDirectory flag lets the platform pick the link form for directory targets.
    /// </summary>
    bool TryCopyLink(string source, string destination, bool isDirectory, out string? error);

    /// <summary>Creates a link of the given kind at <paramref name="linkPath"/> pointing to <paramref name="target"/>.</summary>
    void CreateLink(string linkPath, string target, LinkKind kind, bool isDirectory);
    /// <summary>
    /// This is nullable, so a platform can return a third answer besides yes and no.
    /// </summary>
    bool? CanCreateSymbolicLinks { get; }

    /// <summary>Classifies path against the shared hole-list policy; must not mutate the item.</summary>
    RecycleClassification ClassifyRecycle(string path, long size);

    /// <summary>Moves items to the system recycle bin and reports which identities were proven restorable.</summary>
    IReadOnlyList<RecycleResult> Recycle(IReadOnlyList<string> paths, Action<string>? itemStarted, CancellationToken ct);

    /// <summary>Move paths to platform trash while provenance is read in the same opened source directory. Null means unsupported.</summary>
    IReadOnlyList<RecycleResult>? RecycleIdentified(IReadOnlyList<(string Path, string? ExpectedIdentity)> items, Action<string>? itemStarted, CancellationToken ct) => null;

    /// <summary>Recycles one identified item and returns its result, or null when no single result was reported.</summary>
    RecycleResult? RecycleIdentifiedAs(string path, string? identity, string? recordAs, CancellationToken ct)
    {
        // The single item is wrapped in a one-element batch with no per-item callback, so
        // overrides of RecycleIdentified alone also serve this method.
        var results = RecycleIdentified([(path, identity)], null, ct);
        // A result is returned only when the batch reports exactly one entry. A null batch, which
        // is the default for platforms without identified recycling, gives null, and so do zero or
        // several entries. Callers cannot tell these cases apart here.
        if (results != null && results.Count == 1) return results[0];
        return null;
    }

    /// <summary>Moves a file bound to its expected identity; null when the platform does not support it.</summary>
    BoundMove? MoveIdentified(string source, string destination, string expectedIdentity, CancellationToken ct) => null;

    /// <summary>
    /// This is off by default, so a platform has to opt in explicitly before reviewed moves between
    /// parents are offered.
    /// </summary>
    bool SupportsReviewedMoveWithParents => false;

    /// <summary>
    /// This is off by default. A platform must override it to advertise reviewed directory copies.
    /// </summary>
    bool SupportsReviewedDirectoryCopy => false;

    /// <summary>Moves an identified item between reviewed parents; null when the platform does not support it.</summary>
    BoundMove? MoveIdentifiedReviewed(string source, string destination, string expectedIdentity, string expectedSourceParent,
        string expectedDestinationParent, CancellationToken ct, ReviewedMoveContent? content = null) => null;

    /// <summary>Restores one journal-verified bundle to a known-empty original path.</summary>
    bool TryRestoreRecycled(string recycledId, string originalPath, out string? error);

    /// <summary>Reads MotW from the exact final path; local analog marks are a labeled feature only on Linux.</summary>
    string? ReadOriginMark(string path);

    /// <summary>Applies a validated mark to one existing file. Implementations must fail instead of fabricating unverifiable trust.</summary>
    bool WriteOriginMark(string path, string mark);

    /// <summary>Whether copying preserves file metadata.</summary>
    bool CopyPreservesMetadata { get; }

    /// <summary>Complete NTFS data streams; Linux may report xattr inventory or an unchecked empty result on other filesystems.</summary>
    IReadOnlyList<string> GetAlternateStreams(string path);

    /// <summary>Return the opaque identity of the volume/filesystem containing path.</summary>
    string GetVolumeRoot(string path);

    /// <summary>
    /// Identifies a regular file with a platform held-open handle, without following a symlink, junction, or reparse point while it remains open.
    /// Returns null when the file is unavailable, a symlink/reparse point, or the platform cannot prove identity.
    /// </summary>
    string? GetFileIdentity(string path);

    /// <summary>Return the opened regular file's post-deletion identity, if the platform owns its lifetime.</summary>
    string? GetOpenedFileIdentity(Microsoft.Win32.SafeHandles.SafeFileHandle file) => null;

    /// <summary>Return attributes observed through the exact opened file that a move will use.</summary>
    FileAttributes GetOpenedFileAttributes(Microsoft.Win32.SafeHandles.SafeFileHandle file) => File.GetAttributes(file);

    /// <summary>Hold one already-opened source-filesystem leaf for the caller's disposable plan preparation.</summary>
    IDisposable? HoldArchivePackingInput(Microsoft.Win32.SafeHandles.SafeFileHandle source) => null;

    /// <summary>
    /// Writes a created entry and its checkpoint through one handle descriptor; on failure removes only that exact parsed leaf.
    /// Overrides that accept a journal must publish only the preallocated record names from that sidecar.
    /// </summary>
    void CreateReviewedLeaf(DestinationPathReview review, string parentPath, string name, bool directory, Action? checkpoint, LanteZo.Core.Jobs.JobJournal? journal)
    {
        // The default always uses the Linux reviewed-leaf helpers, whatever the platform. The
        // directory flag alone picks between creating a directory and creating an empty file. The
        // checkpoint and journal are passed through unchanged.
        if (directory) LanteZo.Core.Jobs.LinuxReviewedCreateLeaf.CreateDirectory(review, parentPath, name, checkpoint, journal);
        else LanteZo.Core.Jobs.LinuxReviewedCreateLeaf.CreateEmptyFile(review, parentPath, name, checkpoint, journal);
    }

    /// <summary>Reads the source origin mark through an already opened bounded input handle.</summary>
    string? ReadArchiveSourceOriginMark(string path, string identity, CancellationToken ct) => ReadOriginMark(path);

    /// <summary>
    /// Resolves a regular file through its held-open handle rather than the typed path. Returns its final path, and that final path's identity
    /// (the path it was asked about on platforms without a distinct final namespace). Both are null when the input is a symlink/reparse point,
    /// unavailable, or the platform cannot verify it. A final-path lookup belongs here, not in path-based code, and not in attribute-only code.
    /// </summary>
    ResolvedFileObservation ObserveResolvedFile(string path)
    {
        // The final path is looked up before the identity so the identity describes the file the
        // input resolves to rather than the name that was typed. The two calls are separate
        // lookups, so a rename between them can pair a final path with another file's identity.
        var finalPath = GetFinalPath(path);
        // When no final path is produced, the identity falls back to the input path. For example,
        // a null final path for "x/y" yields (null, identity of "x/y"), while a final path "/m/y"
        // yields ("/m/y", identity of "/m/y"). Both can be null when GetFileIdentity refuses the
        // path.
        return new(finalPath, GetFileIdentity(finalPath ?? path));
    }

    /// <summary>Returns the final path the given path resolves to, or null when unavailable.</summary>
    string? GetFinalPath(string path);

    /// <summary>
    /// Whether the platform can name an existing mount point here, on portable identity, without an open. Linux inspects the filesystem device and inode of
    /// the path and its parent with lstat: a mount point is a directory whose filesystem differs from its parent's. That catches the mount that nothing
    /// mirrors into /proc/self/mountinfo — a private bind-mount copy of a directory is one — and stays correct for a mount entry the walk merely crossed.
    /// </summary>
    bool IsMountPoint(string path) => !OperatingSystem.IsWindows() && PortableFileOperations.IsUnixMountPoint(path);

    /// <summary>
    /// Counts a folder's files, bytes and subfolders without following links (see
    /// <see cref="DirectorySizer"/>); <paramref name="progress"/> hears each interim count with the
    /// folder being counted. FolderSize, asked for with <paramref name="includeFolderSize"/>, is the
    /// bytes plus the folders' own entry sizes; otherwise null. Cancelled is true when the folder was
    /// replaced by another object while it was counted, so the count describes neither of them.
    /// </summary>
    (SizeProgress Result, long? FolderSize, bool Cancelled) SumProgress(string path, Action<SizeProgress, string> progress,
        CancellationToken ct, bool includeFolderSize = false)
    {
        var before = GetFileIdentity(path);
        var result = DirectorySizer.Compute(path, interim => progress(interim, path), ct, out long folderBytes);
        var replaced = before is not null && before != GetFileIdentity(path);
        return (result, includeFolderSize ? result.Bytes + folderBytes : null, replaced);
    }

    /// <summary>Compares two local folder trees (see <see cref="Compare.TreeCompare"/>).</summary>
    Task<Compare.TreeCompareResult> CompareTreesAsync(string leftRoot, string rightRoot, Compare.CompareCriteria criteria,
        TimeSpan tolerance, Compare.TreeCompareProgress? progress, CancellationToken ct)
        => Compare.TreeCompare.CompareAsync(leftRoot, rightRoot, criteria, tolerance, progress, ct, this);

}
