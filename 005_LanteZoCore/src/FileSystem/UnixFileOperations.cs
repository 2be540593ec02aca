using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// The Linux and macOS file system: removal, moves and the trash bound to an item's identity
/// through a pinned parent, POSIX ACLs kept on copies, and the XDG origin mark on Linux.
/// </summary>
public sealed class UnixFileOperations : PortableFileOperations, IFileSystemOperations
{
    /// <summary>The extended attribute Linux desktops record a download's source address in.</summary>
    internal const string LinuxOriginAttribute = "user.xdg.origin.url";

    /// <summary>The origin mark of a held Linux file, or null when it has none.</summary>
    public static string? ReadLinuxOriginMark(SafeFileHandle file)
        => OperatingSystem.IsLinux() ? Xattr.Get(file, LinuxOriginAttribute) : null;

    /// <summary>Writes the origin mark on a held Linux file and reads it back.</summary>
    public static bool WriteLinuxOriginMark(SafeFileHandle file, string mark)
        => OperatingSystem.IsLinux() && Xattr.WriteReadable(file, LinuxOriginAttribute, mark);

    public override bool CopyPreservesMetadata => OperatingSystem.IsLinux();

    public override IReadOnlyList<string> GetAlternateStreams(string path)
    {
        // Linux and macOS keep extended attributes where NTFS keeps streams.
        try { return [.. new HiddenData.UnixHiddenData().List(path).Select(item => item.Name)]; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }

    public override void CopyFile(string source, string destination, FileCopyOptions options, CopyProgressCallback? progress, CancellationToken ct)
    {
        base.CopyFile(source, destination, options, progress, ct);
        if (!options.PreserveMetadata || !OperatingSystem.IsLinux()) return;
        // The source's access ACL is carried over after the bytes, bound to both held files.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
        using var output = new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1);
        LinuxPosixAcl.CopyFile(input, output, ct);
    }

    // ----- identity-bound removal and moves -----

    public override bool CanReplaceReviewed(string destination)
        => UnixIdentifiedRemoval.Supported && UnixIdentifiedRemoval.RouteRefusal(destination) is null;

    public override BoundReplacement ReplaceReviewed(string source, string destination, string expectedIdentity, string expectedSha256,
        long expectedLength, CancellationToken ct, string? recoveryPath = null, DateTime? expectedModifiedUtc = null)
    {
        if (!UnixIdentifiedRemoval.Supported)
            return base.ReplaceReviewed(source, destination, expectedIdentity, expectedSha256, expectedLength, ct, recoveryPath, expectedModifiedUtc);
        if (ReviewedContentProblem(destination, expectedIdentity, expectedSha256, expectedLength, ct) is { } problem)
            return new BoundReplacement(false, true, null, problem);
        if (expectedModifiedUtc is { } modified && File.GetLastWriteTimeUtc(destination) != modified)
            return new BoundReplacement(false, true, null, "The file's modification time changed since it was reviewed.");
        // The reviewed occupant is first moved aside by its identity to a free name, and only then
        // is the source moved into the vacated name without replacing anything.
        var retained = recoveryPath ?? Path.Combine(Path.GetDirectoryName(destination)!,
            PathUtil.MakeUniqueName(Path.GetFileName(destination) + ".previous",
                name => File.Exists(Path.Combine(Path.GetDirectoryName(destination)!, name)), false));
        var aside = UnixIdentifiedRemoval.MoveIdentified(destination, retained, expectedIdentity, ct);
        if (!aside.Moved) return new BoundReplacement(false, aside.Changed, null, aside.Reason);
        var sourceIdentity = GetFileIdentity(source);
        var placed = sourceIdentity is null
            ? new BoundMove(false, true, "The replacement is no longer available.")
            : UnixIdentifiedRemoval.MoveIdentified(source, destination, sourceIdentity, CancellationToken.None);
        if (!placed.Moved)
        {
            // The previous file goes back to its name; if that fails it stays at the retained name.
            var back = UnixIdentifiedRemoval.MoveIdentified(retained, destination, expectedIdentity, CancellationToken.None);
            return new BoundReplacement(false, placed.Changed, back.Moved ? null : retained, placed.Reason);
        }
        // Once the incoming file is in place the previous one is deleted by its identity; it stays at
        // the retained name, reported with the reason, only when that deletion fails.
        var removed = UnixIdentifiedRemoval.DeleteFile(retained, expectedIdentity, CancellationToken.None);
        return removed.Deleted ? new BoundReplacement(true, false)
            : new BoundReplacement(true, false, retained, "The incoming file was published, but the replaced file remains at a recovery name: " + removed.Reason);
    }

    public override BoundDeletion DeleteReviewedFile(string path, string expectedIdentity, string expectedSha256, long expectedLength, CancellationToken ct)
    {
        if (!UnixIdentifiedRemoval.Supported)
            return base.DeleteReviewedFile(path, expectedIdentity, expectedSha256, expectedLength, ct);
        if (ReviewedContentProblem(path, expectedIdentity, expectedSha256, expectedLength, ct) is { } problem)
            return new BoundDeletion(false, true, problem);
        return UnixIdentifiedRemoval.DeleteFile(path, expectedIdentity, ct);
    }

    public override BoundDeletion? DeleteIdentifiedFile(string path, string expectedIdentity, CancellationToken ct)
        => UnixIdentifiedRemoval.Supported ? UnixIdentifiedRemoval.DeleteFile(path, expectedIdentity, ct) : null;

    public override BoundTreeDeletion? DeleteTreeBound(string path, Action? checkpoint, Func<string, bool>? deleteReadOnly = null)
    {
        if (!UnixIdentifiedRemoval.Supported) return null;
        if (UnixFiles.Stat(path, followLinks: false) is not { IsDirectory: true, IsLink: false } folder)
            return new BoundTreeDeletion(0, 1, ["The folder is no longer there."]);
        return UnixIdentifiedRemoval.DeleteTree(path, folder.Identity.ToString(), checkpoint, deleteReadOnly, CancellationToken.None);
    }

    public BoundTreeDeletion? DeleteIdentifiedTree(string path, string expectedIdentity, Action? checkpoint, Func<string, bool>? deleteReadOnly, CancellationToken ct)
        => UnixIdentifiedRemoval.Supported ? UnixIdentifiedRemoval.DeleteTree(path, expectedIdentity, checkpoint, deleteReadOnly, ct) : null;

    public BoundMove? MoveIdentified(string source, string destination, string expectedIdentity, CancellationToken ct)
        => UnixIdentifiedRemoval.Supported ? UnixIdentifiedRemoval.MoveIdentified(source, destination, expectedIdentity, ct) : null;

    public bool SupportsReviewedMoveWithParents => UnixIdentifiedRemoval.Supported;

    public BoundMove? MoveIdentifiedReviewed(string source, string destination, string expectedIdentity, string expectedSourceParent,
        string expectedDestinationParent, CancellationToken ct, ReviewedMoveContent? content = null)
    {
        if (!UnixIdentifiedRemoval.Supported) return null;
        // Reviewed content is proven through the held file before the move.
        if (content is not null && ReviewedContentProblem(source, expectedIdentity, content.Sha256, content.Length, ct) is { } problem)
            return new BoundMove(false, true, problem);
        return UnixIdentifiedRemoval.MoveIdentified(source, destination, expectedIdentity, ct, expectedSourceParent, expectedDestinationParent);
    }

    // ----- trash -----

    public override RecycleClassification ClassifyRecycle(string path, long size)
    {
        if (!UnixIdentifiedRemoval.Supported || UnixTrash.For(path) is not { } trash) return RecycleClassification.NoRecycleBin;
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(path)).Length > 255) return RecycleClassification.NameTooLong;
        return trash.Info is null ? RecycleClassification.Native : RecycleClassification.Sidecar;
    }

    public override IReadOnlyList<RecycleResult>? RecycleIdentified(IReadOnlyList<(string Path, string? ExpectedIdentity)> items,
        Action<string>? itemStarted, CancellationToken ct)
    {
        if (!UnixIdentifiedRemoval.Supported) return null;
        var results = new List<RecycleResult>(items.Count);
        foreach (var (path, expected) in items)
        {
            ct.ThrowIfCancellationRequested();
            itemStarted?.Invoke(path);
            results.Add(TrashOne(path, expected, null, ct));
        }
        return results;
    }

    public RecycleResult? RecycleIdentifiedAs(string path, string? identity, string? recordAs, CancellationToken ct)
        => UnixIdentifiedRemoval.Supported ? TrashOne(path, identity, recordAs, ct) : null;

    private static RecycleResult TrashOne(string path, string? expected, string? recordAs, CancellationToken ct)
    {
        if (UnixTrash.For(path) is not { } trash)
            return new RecycleResult(path, RecycleOutcome.Aborted, null, "This item has no trash on its file system.");
        // Without a reviewed identity the item is bound to the one its name holds now.
        var identity = expected ?? UnixFiles.Stat(path, followLinks: false)?.Identity.ToString();
        if (identity is null) return new RecycleResult(path, RecycleOutcome.Aborted, null, "The item is no longer there.");
        return UnixIdentifiedRemoval.Trash(path, identity, trash, ct, recordAs);
    }

    public override bool TryRestoreRecycled(string recycledId, string originalPath, out string? error)
    {
        error = null;
        try
        {
            if (File.Exists(originalPath) || Directory.Exists(originalPath) || new FileInfo(originalPath).LinkTarget is not null)
            {
                error = "Another item now has the original name.";
                return false;
            }
            if (UnixFiles.Stat(recycledId, followLinks: false) is not { } item)
            {
                error = "The item is no longer in the trash.";
                return false;
            }
            var moved = UnixIdentifiedRemoval.MoveIdentified(recycledId, originalPath, item.Identity.ToString(), CancellationToken.None);
            if (!moved.Moved)
            {
                error = moved.Reason ?? "The item could not be moved back.";
                return false;
            }
            // The trash record of a restored item is removed; a leftover record only lists a
            // missing item.
            var files = Path.GetDirectoryName(recycledId);
            if (files is not null && Path.GetDirectoryName(files) is { } trash)
            {
                var record = Path.Combine(trash, "info", Path.GetFileName(recycledId) + ".trashinfo");
                try { File.Delete(record); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            }
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            error = failure.Message;
            return false;
        }
    }

    // ----- origin marks -----

    public override string? ReadOriginMark(string path)
        => OperatingSystem.IsLinux() ? Xattr.Get(path, LinuxOriginAttribute) : null;

    public override bool WriteOriginMark(string path, string mark)
        => OperatingSystem.IsLinux() && Xattr.WriteReadable(path, LinuxOriginAttribute, mark);
}
