/*
 * Copies or moves files and folders between local folders for one job. Execute first walks every
 * root with Count so the totals are final before anything changes. It then checks, and if needed
 * creates, the reviewed destination, captures on Linux the destination under which copy artifacts
 * are made, and transfers each root. Transfer dispatches on what stands at each path to
 * TransferLink, TransferFolder or TransferFile, which recurse within a depth limit. Files are
 * staged under a private name, optionally read back and compared, then published by a move or by a
 * reviewed replacement. A move removes its source only after that. Every change is journaled as an
 * intent and then an outcome, and leaves an undo step.
 */
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>An executor that applies the request's "only files matching" filter.</summary>
internal interface IHonorsTransferFilter;

/// <summary>An executor that reads its copies back and compares them with their sources.</summary>
internal interface IHonorsReadBackVerification;

/// <summary>
/// Copies or moves items between folders on disk. Each file is journaled before it is written;
/// a conflict follows the request's policy or asks; a replacement is bound to the reviewed
/// destination; a move within one volume renames, across volumes it copies, checks and then
/// removes the source. Every change leaves its inverse for Undo.
/// </summary>
internal sealed class TransferExecutor(Job job, IFileSystemOperations fs, JobJournal journal)
    : ExecutorBase(job, fs, journal), IHonorsTransferFilter, IHonorsReadBackVerification
{
    private bool Move => Job.Request.Kind == JobKind.Move;
    private TransferOptions Options => Job.Request.Options;

    public override void Execute()
    {
        var request = Job.Request;
        // A missing destination throws before anything is counted or changed.
        var destination = request.Destination?.Path ?? throw new InvalidOperationException("A transfer needs a destination folder.");
        var sources = request.Sources;
        foreach (var source in sources)
        {
            var path = source.FileSystemPath;
            // Sources without a file system path are not counted. In the loop below they throw
            // NotSupportedException.
            if (path is not null) Count(path, Target(destination, source), 0);
        }
        Job.TotalsFinal = true;
        if (!PrepareDestination(destination))
        {
            // When the destination fails its review, every root is failed and nothing is
            // transferred.
            for (int index = 0; index < sources.Count; index++) { Job.ItemFailed(); Job.RootFailed(index); }
            return;
        }
        // A copy the user did not review (a paste, a continued transfer) is written under the destination as the job finds it.
        _artifactDestination = Job.Request.ExpectedDestinationPath
            ?? (OperatingSystem.IsLinux() ? DestinationPathReview.Capture(destination, Fs, Job.Checkpoint) : null);
        for (int index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var source = sources[index];
            var path = source.FileSystemPath ?? throw new NotSupportedException("Only items on disk can be transferred here.");
            var target = Target(destination, source);
            CheckAdministratorPaths(path, target);
            // A true result fails this root without touching it, and the loop goes on with the
            // next root.
            if (ChangedSinceReview(source, path)) { Job.ItemFailed(); Job.RootFailed(index); continue; }
            // A copy onto its own path gets the next free name, so "a.txt" becomes "a (2).txt". A
            // move onto its own path keeps the name; the inside check below does not match it,
            // because the source gets a trailing separator.
            if (PathUtil.SafetyComparer.Equals(Path.GetFullPath(path), Path.GetFullPath(target)) && !Move)
            {
                target = FreeName(target);
            }
            else if (IsInside(target, path))
            {
                // A target under the source, such as target "/a/b/c" with source "/a/b", would
                // recurse into what is being written, so it fails before any change.
                Issue(IssueSeverity.Error, path, "A folder cannot be copied or moved into itself; nothing was changed.", StepOutcome.CanceledBeforeChange);
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            // The root's relative folders are created first without a review. A failure skips the
            // root and fails it.
            if (KeepsRelativeFolder(source) && !CreateFolders(Path.GetDirectoryName(target)!, null)) { Job.ItemSkipped(); Job.RootFailed(index); continue; }
            if (Transfer(source, path, target, 0)) Job.RootCompleted(index); else Job.RootFailed(index);
        }
        Job.SetCurrent(null);
    }

    /// <summary>Where a root lands: in the destination, or under its recorded relative folder there unless
    /// the request flattens; a single root may take the reviewed new name.</summary>
    private string Target(string destination, ItemRef source) =>
        Path.Join(KeepsRelativeFolder(source) ? RelativeFolders.Resolve(destination, source.RelativeFolder!) : destination,
            Job.Request.Sources.Count == 1 && Job.Request.NewName is { } name ? name : source.Name);

    /// <summary>The destination folder every Linux copy's artifact is created under.</summary>
    private DestinationPathReview? _artifactDestination;

    /// <summary>
    /// A relative folder is kept only when the request does not flatten and the source recorded
    /// one.
    /// </summary>
    private bool KeepsRelativeFolder(ItemRef source) => !Options.Flatten && !string.IsNullOrEmpty(source.RelativeFolder);

    /// <summary>
    /// The reviewed destination must still be the folder, or the nearest existing parent, the user approved;
    /// a missing folder the review approved is then created. False, with the reason, when it changed.
    /// </summary>
    private bool PrepareDestination(string destination)
    {
        // Without a recorded review there is nothing to compare, and the destination is used as it
        // stands.
        if (Job.Request.ExpectedDestinationPath is not { } review) return true;
        Job.SetCurrent(destination);
        // Both the path, ignoring trailing separators, and the review's own match must still hold.
        if (!PathUtil.SafetyComparer.Equals(Path.TrimEndingDirectorySeparator(review.Directory), Path.TrimEndingDirectorySeparator(destination))
            || !review.Matches(Fs, Job.Checkpoint))
        {
            Issue(IssueSeverity.Error, destination, "The destination changed after it was reviewed; nothing was transferred. Review it again.", StepOutcome.CanceledBeforeChange);
            return false;
        }
        // Folders are created only when the review found that the destination did not yet exist.
        return !review.CreatesDirectory || CreateFolders(destination, review);
    }

    /// <summary>
    /// Creates the missing folders down to <paramref name="folder"/>, each journaled and undone by removing it
    /// while empty. Under a reviewed destination each level is created only beside its proven parent, the
    /// first one beside the reviewed existing folder.
    /// </summary>
    private bool CreateFolders(string folder, DestinationPathReview? review)
    {
        // The walk goes up from folder until a level exists, pushing each missing level, so they
        // are popped and created top-down. For /a/b/c with only /a present, /a/b is created and
        // then /a/b/c.
        var missing = new Stack<string>();
        for (var level = folder; Fs.TryGetInfo(level) is null; level = Path.GetDirectoryName(level)!) missing.Push(level);
        bool top = true;
        while (missing.TryPop(out var level))
        {
            var parent = Path.GetDirectoryName(level)!;
            int step = Journal.Intent("create-folder", level, null);
            bool created = TryIo(level, "create the folder", () =>
            {
                if (review is null) { Fs.CreateDirectory(level); return; }
                // Each level is created beside a fresh proof of its parent, which was either
                // created or found just before.
                var proof = DestinationPathReview.Capture(parent, Fs, Job.Checkpoint);
                // Only the first level's parent is the reviewed existing folder. So only there is
                // the proof compared with the review's identity, final path and mount.
                if (top && (proof.Identity != review.Identity || proof.FinalPath != review.FinalPath || proof.MountId != review.MountId))
                    throw new IOException("The destination changed after it was reviewed.");
                Fs.CreateReviewedLeaf(proof, parent, Path.GetFileName(level), true, Job.Checkpoint, Journal);
            }, step);
            top = false;
            // A failed level stops the walk. Levels already created stay, and so do their undo
            // steps.
            if (!created) { Journal.Done(step, StepOutcome.Skipped); return false; }
            Journal.Done(step, StepOutcome.Committed);
            Job.RecordUndo(new UndoStep(UndoKind.RemoveEmptyDirectory, level, level, -1, 0));
        }
        return true;
    }

    /// <summary>Adds what a transfer of <paramref name="path"/> will count to the totals, walking it as the transfer will.</summary>
    private void Count(string path, string target, int depth)
    {
        // A path that has vanished still counts as one item, matching the failure Transfer will
        // report for it.
        var info = Fs.TryGetInfo(path);
        if (info is null) { Job.AddTotals(1); return; }
        // Folders are descended as Transfer does them, except a same-volume move onto a free name.
        // That move is one rename, so it counts as a single item with no bytes.
        if (info.IsDirectory && !info.IsLink && depth < MaxRecursiveTreeDepth && !(Move && SameVolume(path, target) && Fs.TryGetInfo(target) is null))
        {
            Job.AddTotals(1);
            foreach (var child in Children(path)) Count(child, Path.Join(target, Path.GetFileName(child)), depth + 1);
            return;
        }
        // Files the filter hides add nothing, just as Transfer passes over them without counting
        // them.
        if (!info.IsDirectory && Options.Filter is { } filter && !filter.Shows(info.Name, false)) return;
        Job.AddTotals(1, info.IsDirectory ? 0 : info.Size);
        // Verification bytes are counted only for real files that are copied; a same-volume move
        // is expected to rename, not copy.
        if (Options.Verify is VerifyMode.ReadBack or VerifyMode.ContentHash && !info.IsDirectory && !info.IsLink
            && !(Move && SameVolume(path, target)))
            Job.AddVerifyTotal(info.Size, false);
    }

    private static IEnumerable<string> Children(string folder)
    {
        // Entries are sorted ordinally, so the order does not depend on how the file system lists
        // them. An unreadable folder yields no children.
        try { return Directory.EnumerateFileSystemEntries(folder).Order(StringComparer.Ordinal).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private bool Transfer(ItemRef root, string path, string target, int depth)
    {
        Job.Checkpoint();
        Job.SetCurrent(path);
        var info = Fs.TryGetInfo(path);
        if (info is null)
        {
            Issue(IssueSeverity.Error, path, "It is no longer there; nothing was transferred.", StepOutcome.Failed, "missing");
            Job.ItemFailed();
            return false;
        }
        // Only a root is checked against what was compared before the job; nested items are not.
        if (depth == 0 && ChangedSinceCompared(root, info, path)) { Job.ItemSkipped(); return false; }
        if (info.IsLink) return TransferLink(info, path, target);
        if (info.IsDirectory) return TransferFolder(root, info, path, target, depth);
        // A filtered-out file returns true without counting as skipped, so it neither fails its
        // folder nor differs from the totals.
        if (Options.Filter is { } filter && !filter.Shows(info.Name, false)) return true;
        return TransferFile(info, path, target, depth);
    }

    private bool TransferFolder(ItemRef root, FileSystemItemInfo info, string path, string target, int depth)
    {
        var existing = Fs.TryGetInfo(target);
        // A move onto a free name on the same volume is one rename of the whole tree, with no
        // per-child walk.
        if (Move && existing is null && SameVolume(path, target))
        {
            // One rename moves the whole folder.
            int step = Journal.Intent("move", path, target);
            // If the rename fails, the step closes as skipped and the folder is not copied
            // instead.
            if (!TryIo(path, "move", () => Fs.Move(path, target, false, true), step)) { Journal.Done(step, StepOutcome.Skipped); Job.ItemSkipped(); return false; }
            Journal.Done(step, StepOutcome.Committed);
            Job.RecordUndo(new UndoStep(UndoKind.MoveBack, target, path, -1, info.ModifiedUtc.Ticks));
            Job.ItemDone();
            return true;
        }
        // A file or link where the folder would go blocks it. An existing real folder is merged
        // into.
        if (existing is { IsDirectory: false } || existing is { IsLink: true })
        {
            Issue(IssueSeverity.Error, target, "A file of the same name stands where the folder would go; the folder was skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        if (depth >= MaxRecursiveTreeDepth)
        {
            Issue(IssueSeverity.Error, path, "The folder lies too deep to transfer; it was skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        if (existing is null)
        {
            int step = Journal.Intent("create-folder", path, target);
            if (!TryIo(target, "create the folder", () => Fs.CreateDirectory(target), step)) { Journal.Done(step, StepOutcome.Skipped); Job.ItemSkipped(); return false; }
            Journal.Done(step, StepOutcome.Committed);
            Job.RecordUndo(new UndoStep(UndoKind.RemoveEmptyDirectory, target, path, -1, 0));
        }
        bool ok = true;
        foreach (var child in Children(path))
            ok &= Transfer(root, child, Path.Join(target, Path.GetFileName(child)), depth + 1);
        // Folder times are set after the children are written, because writing them changes the
        // folder's modified time.
        if (ok && Options.PreserveTimestamps) TryIo(target, "set the folder's times", () => Fs.SetTimes(target, info.CreatedUtc, info.ModifiedUtc));
        if (Move && ok)
        {
            // Only an emptied folder is removed; what the filter left stays where it was.
            if (Children(path).Any()) { Job.ItemDone(); return true; }
            // Removing the emptied source folder is journaled as its own step. A failure turns the
            // whole folder into a skip.
            int step = Journal.Intent("remove-moved-folder", path, target);
            ok = TryIo(path, "remove the moved folder", () => Fs.DeleteDirectory(path), step);
            Journal.Done(step, ok ? StepOutcome.Committed : StepOutcome.Skipped);
        }
        if (ok) Job.ItemDone(); else Job.ItemSkipped();
        return ok;
    }

    private bool TransferLink(FileSystemItemInfo info, string path, string target)
    {
        // A link never overwrites anything; any item already at the target skips the link.
        if (Fs.TryGetInfo(target) is not null)
        {
            Issue(IssueSeverity.Warning, target, "An item of the same name is already there; the link was skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        int step = Journal.Intent(Move ? "move-link" : "copy-link", path, target);
        if (Move && SameVolume(path, target))
        {
            if (!TryIo(path, "move the link", () => Fs.Move(path, target, false, true), step)) { Journal.Done(step, StepOutcome.Skipped); Job.ItemSkipped(); return false; }
            Journal.Done(step, StepOutcome.Committed);
            Job.RecordUndo(new UndoStep(UndoKind.MoveBack, target, path, -1, info.ModifiedUtc.Ticks));
            Job.ItemDone();
            return true;
        }
        // For a copy, or a move across volumes, the link itself is recreated, not what it points
        // to.
        if (!Fs.TryCopyLink(path, target, info.IsDirectory, out var error))
        {
            Journal.Done(step, StepOutcome.Failed, error);
            Issue(IssueSeverity.Error, path, "The link could not be copied: " + (error ?? "the file system refused it."), StepOutcome.Failed);
            Job.ItemFailed();
            return false;
        }
        // The undo step is recorded as soon as the new link exists, before a move removes its
        // source.
        Job.RecordUndo(new UndoStep(UndoKind.RemoveCreatedLink, target, info.LinkTarget ?? path, -1, 0));
        if (Move && !TryIo(path, "remove the moved link", () => { if (info.IsDirectory) Fs.DeleteDirectory(path); else Fs.DeleteFile(path); }))
        {
            // When the source link cannot be removed, the step is partially applied: the new link
            // and its undo step stay and the item fails.
            Journal.Done(step, StepOutcome.PartiallyApplied);
            Job.ItemFailed();
            return false;
        }
        Journal.Done(step, StepOutcome.Committed);
        Job.ItemDone();
        return true;
    }

    private bool TransferFile(FileSystemItemInfo info, string path, string target, int depth)
    {
        var existing = Fs.TryGetInfo(target);
        bool replace = false;
        QuestionReview? atQuestion = null;
        if (existing is not null)
        {
            if (existing.IsDirectory && !existing.IsLink)
            {
                Issue(IssueSeverity.Error, target, "A folder of the same name stands where the file would go; the file was skipped.", StepOutcome.Skipped);
                Job.ItemSkipped();
                return false;
            }
            var conflict = Conflict(info, existing, path, target);
            // The state at the question is captured before resolving, for comparison if Replace is
            // chosen.
            atQuestion = ReviewAtQuestion(conflict, target);
            switch (Resolve(conflict))
            {
                case DecisionAction.Skip:
                    Job.ItemSkipped();
                    Job.AddBytes(0);
                    // A skipped item leaves its folder whole, as its policy asked; a skipped root is not committed.
                    return depth > 0;
                case DecisionAction.KeepBoth:
                    target = FreeName(target);
                    break;
                case DecisionAction.Rename:
                    var aside = FreeName(target);
                    if (!TryIo(target, "rename the existing item", () => Fs.Move(target, aside, false, true))) { Job.ItemSkipped(); return false; }
                    Job.RecordUndo(new UndoStep(UndoKind.RenameBack, aside, target, existing.Size, existing.ModifiedUtc.Ticks));
                    break;
                case DecisionAction.Replace:
                    replace = true;
                    break;
                // Any other answer, Cancel included, throws and ends the job.
                default:
                    throw CancelledByAnswer();
            }
        }
        // A same-volume move without replacement is a single rename. A replacing move goes through
        // the staged copy, so the replacement can be bound to its review.
        if (Move && SameVolume(path, target) && !replace)
        {
            int step = Journal.Intent("move", path, target);
            if (!TryIo(path, "move", () => Fs.Move(path, target, false, true), step)) { Journal.Done(step, StepOutcome.Skipped); Job.ItemSkipped(); return false; }
            Journal.Done(step, StepOutcome.Committed);
            Job.AddBytes(info.Size);
            Job.RecordUndo(new UndoStep(UndoKind.MoveBack, target, path, info.Size, info.ModifiedUtc.Ticks));
            Job.ItemDone();
            return true;
        }
        // The copy is written beside the destination under a private name, checked, and only then
        // takes the destination's name, so a reader never sees a half-written file under it.
        var staging = Path.Join(Path.GetDirectoryName(target), ".lantezo-" + Guid.NewGuid().ToString("N")[..12] + ".tmp");
        // The journal step carries the private name too, so a step left open points at the file to
        // remove.
        int copyStep = Journal.Intent(Move ? "move-copy" : "copy", path, target, staging);
        long reported = 0;
        // Progress receives running totals and adds only the difference: calls with 4 MiB and then
        // 10 MiB add 4 MiB and then 6 MiB. It then paces the copy.
        void Progress(long done) { Job.AddBytes(done - reported); reported = done; Pace(); }
        bool copied;
        try
        {
            copied = TryIo(path, "copy", () =>
            {
                reported = 0;
                // The artifact path is taken on Linux only when the captured destination has a
                // known identity and already existed, its final path equal to its nearest existing
                // ancestor.
                if (OperatingSystem.IsLinux() && _artifactDestination is { Identity: not null } review && review.FinalPath == review.ExistingAncestor)
                    CopyAsArtifact(review, path, target, staging, Progress);
                else
                    Fs.CopyFile(path, staging, new FileCopyOptions { PreserveMetadata = Options.PreserveTimestamps, AllowDecryptedDestination = false },
                        (done, _) => Progress(done), Job.Token);
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy leaves no private file behind and closes its step, so its job ends as cancelled.
            TryDelete(staging);
            Journal.Done(copyStep, StepOutcome.CanceledBeforeChange);
            throw;
        }
        if (!copied)
        {
            TryDelete(staging);
            Journal.Done(copyStep, StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        // Whatever progress did not report is added now, so the item contributes exactly its
        // source size to the bytes done.
        Job.AddBytes(info.Size - reported);
        // A cancel that comes before the copy takes its name removes it too, as a cancelled copy does.
        bool UnlessCancelled(Func<bool> step) { try { return step(); } catch (OperationCanceledException) { TryDelete(staging); Journal.Done(copyStep, StepOutcome.CanceledBeforeChange); throw; } }
        // The staged copy is read back before it takes its name, so a mismatch never reaches the
        // destination and the source is kept.
        if (Options.Verify is VerifyMode.ReadBack or VerifyMode.ContentHash && !UnlessCancelled(() => ReadBack(path, staging, info.Size)))
        {
            TryDelete(staging);
            Journal.Done(copyStep, StepOutcome.Failed, "The copy read back differently from its source.");
            Issue(IssueSeverity.Error, path, "The copy read back differently from its source; it was removed and the source kept.", StepOutcome.Failed);
            Job.ItemFailed();
            return false;
        }
        if (replace)
        {
            // A null review means the destination changed since the question; the staged copy is
            // removed and the existing item left alone.
            var review = ReviewForReplacement(target, existing!, atQuestion);
            if (review is null)
            {
                TryDelete(staging);
                Journal.Done(copyStep, StepOutcome.CanceledBeforeChange);
                Issue(IssueSeverity.Warning, target, ChangedSinceQuestion, StepOutcome.CanceledBeforeChange);
                Job.ItemSkipped();
                return false;
            }
            var bound = ReplaceReviewed(staging, target, review, copyStep);
            if (!bound.Published)
            {
                TryDelete(staging);
                Journal.Done(copyStep, Unpublished(bound), bound.Reason);
                Issue(IssueSeverity.Error, target, bound.Reason ?? "The destination could not be replaced.", Unpublished(bound));
                ReportRetained(bound, "The previous version was kept.", target);
                Job.ItemFailed();
                return false;
            }
            // Any retained previous version is reported even after a successful replacement.
            ReportRetained(bound, "The previous version was kept.", target);
        }
        else if (!UnlessCancelled(() => TryIo(target, "publish the copy", () => Fs.Move(staging, target, false, true))))
        {
            // A failed publish removes the staged copy, and the item is skipped with the source
            // untouched.
            TryDelete(staging);
            Journal.Done(copyStep, StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        // A move removes its source only after the copy is published. If removal fails, the copy
        // stays, and its undo step removes it.
        if (Move)
        {
            if (!TryIo(path, "remove the moved file", () => Fs.DeleteFile(path)))
            {
                Journal.Done(copyStep, StepOutcome.PartiallyApplied, "The copy was written but the source stays.");
                Job.RecordUndo(new UndoStep(UndoKind.RemoveFile, target, path, info.Size, info.ModifiedUtc.Ticks));
                Job.ItemFailed();
                return false;
            }
            Job.RecordUndo(new UndoStep(UndoKind.MoveBack, target, path, info.Size, info.ModifiedUtc.Ticks));
        }
        else if (!replace)
        {
            // A plain copy's undo removes the file as written. A replacing copy records no undo
            // step here.
            var written = Fs.TryGetInfo(target);
            Job.RecordUndo(new UndoStep(UndoKind.RemoveFile, target, path, written?.Size ?? info.Size, written?.ModifiedUtc.Ticks ?? 0));
        }
        Journal.Done(copyStep, StepOutcome.Committed);
        Job.ItemDone();
        return true;
    }

    /// <summary>
    /// On Linux the private copy is a journaled copy artifact: it is created through
    /// the pinned destination folder and recorded with its identity and its source's length before a byte is
    /// written, so the partial file a killed copy leaves is the one cleanup finds and removes. A copy that fails
    /// here removes its own artifact.
    /// </summary>
    private void CopyAsArtifact(DestinationPathReview review, string path, string target, string staging, Action<long> progress)
    {
        using var artifact = new LinuxCopyArtifact(Journal, path, target, staging, review, anonymous: false);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        // The source is recorded from its open handle before the output file exists.
        artifact.RecordSource(input.SafeFileHandle, null);
        // The output handle comes from the artifact, created through the pinned destination
        // folder, not by opening the staging path.
        using var output = new FileStream(artifact.Create(), FileAccess.Write, 1);
        try
        {
            // The written file's identity is recorded before any byte is written to it.
            artifact.Record(output.SafeFileHandle);
            var buffer = new byte[1 << 20];
            long copied = 0;
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                Job.Checkpoint();
                output.Write(buffer, 0, read);
                progress(copied += read);
            }
            output.Flush(flushToDisk: true);
            // Both the POSIX ACL copy and the write time follow PreserveTimestamps, and both
            // happen after the data is flushed.
            if (Options.PreserveTimestamps) LinuxPosixAcl.CopyFile(input, output, Job.Token);
            if (Options.PreserveTimestamps) File.SetLastWriteTimeUtc(output.SafeFileHandle, File.GetLastWriteTimeUtc(input.SafeFileHandle));
        }
        catch
        {
            // Only an artifact that is gone is settled; one that stays is left to the journal's recovery.
            try { if (artifact.IsNamedAt(staging)) Fs.DeleteFile(staging); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (!File.Exists(staging)) artifact.Confirm();
            throw;
        }
        // On success the artifact is confirmed; giving the file its name is left to the caller's
        // move.
        artifact.Confirm();
    }

    /// <summary>Holds the copy back while it runs ahead of the review's rate limit (bytes a second; 0 is unlimited).</summary>
    private void Pace()
    {
        // The delay weighs the bytes done against the rate limit over the time the pace clock has
        // run.
        var delay = _pace.Delay(Job.BytesDone, Options.RateLimit, 0, _pace.Clock.Elapsed);
        // Waiting on the token's handle returns early when the job is cancelled, and the throw
        // then ends the copy.
        if (delay > TimeSpan.Zero && Job.Token.WaitHandle.WaitOne(delay)) Job.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// One pace per executor, so the rate limit spans every file of the job.
    /// </summary>
    private readonly TransferPace _pace = new();

    /// <summary>Reads the source and its copy again and compares their SHA-256.</summary>
    private bool ReadBack(string source, string copy, long size)
    {
        try
        {
            // Each file is hashed in 1 MiB reads with a checkpoint per read, so a cancel
            // interrupts even a large verification.
            byte[] Hash(string path)
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 20];
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    Job.Checkpoint();
                    hash.AppendData(buffer, 0, read);
                    Job.AddDataProcessed(read);
                }
                return hash.GetHashAndReset();
            }
            // The source is hashed completely before the copy. Both passes add to the data
            // processed, while the verified size is added once.
            var same = Hash(source).AsSpan().SequenceEqual(Hash(copy));
            Job.AddVerified(size);
            return same;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read error counts as a mismatch, so the copy is removed and the item fails.
            return false;
        }
    }

    private bool SameVolume(string a, string b)
    {
        try
        {
            // The volume of the target's folder is used because the target itself usually does not
            // exist yet.
            var folder = Path.GetDirectoryName(b) ?? b;
            // Volume roots are compared without regard to case.
            return string.Equals(Fs.GetVolumeRoot(a), Fs.GetVolumeRoot(folder), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static bool IsInside(string target, string source)
    {
        // Trailing separators are trimmed, and one is appended to the source. So /a/bc is not
        // inside /a/b, but /a/b/c is.
        var full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, PathUtil.SafetyComparison);
    }

    private void TryDelete(string path)
    {
        // A failed removal leaves a warning instead of failing the item.
        try { if (Fs.TryGetInfo(path) is not null) Fs.DeleteFile(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Issue(IssueSeverity.Warning, path, "A partial copy could not be removed; delete it when it is no longer needed.", StepOutcome.PartiallyApplied);
        }
    }

    /// <summary>The first free name "name (2).ext", "name (3).ext" … beside <paramref name="path"/>.</summary>
    internal static string FreeName(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Counting starts at 2 with no upper bound. With "a.txt" and "a (2).txt" present, the
        // result is "a (3).txt".
        for (int n = 2; ; n++)
        {
            var candidate = Path.Join(folder, $"{stem} ({n}){extension}");
            // A dangling link counts as taken, since both Exists checks are false for it.
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && !IsDanglingLink(candidate)) return candidate;
        }
    }

    private static bool IsDanglingLink(string path)
    {
        try { return new FileInfo(path).LinkTarget is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}
