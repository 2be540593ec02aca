/*
 * Carries out the file jobs that change the disk (permanent delete, recycle, create, rename, bulk
 * rename and link) and the Undo that reverses them. Each executor reads its Job's request, fixes
 * the totals up front, then handles the sources in order. For each source it checks that the item
 * is still there and unchanged, writes a journal intent, runs the I/O through TryIo, closes the
 * journal step with an outcome, and marks the item and its root by index. Each successful change
 * records an UndoStep. UndoExecutor later gives that plan to UndoRunner, which applies the
 * inverses newest first and reports on every step.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>What a link job creates: the kind of link, and whether a symbolic link stores a relative target.</summary>
public sealed record LinkOptions(LinkKind Kind, bool Relative);

/// <summary>Deletes the sources permanently. Nothing goes to the trash and no Undo can bring them back.</summary>
internal sealed class DeleteExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// Totals count one per source, so progress counts roots and not the items inside a deleted
    /// tree. Each index ends as exactly one RootCompleted or RootFailed, unless an exception ends
    /// the whole job.
    /// </summary>
    public override void Execute()
    {
        var sources = Job.Request.Sources;
        Job.AddTotals(sources.Count);
        Job.TotalsFinal = true;
        for (int index = 0; index < sources.Count; index++)
        {
            // Runs once per source before that source is touched, so the job's own checks happen
            // between items rather than partway through one.
            Job.Checkpoint();
            var source = sources[index];
            // A source with no disk path ends the whole job with this exception, not just this
            // item. Sources earlier in the list have already been deleted by then.
            var path = source.FileSystemPath ?? throw new NotSupportedException("Only items on disk can be deleted here.");
            CheckAdministratorPaths(null, path);
            Job.SetCurrent(path);
            var info = Fs.TryGetInfo(path);
            // A missing item is only a warning and a skip, but its root still counts as failed, so
            // the roots never all read as completed.
            if (info is null)
            {
                Issue(IssueSeverity.Warning, path, "It was already gone.", StepOutcome.Skipped, "missing");
                Job.ItemSkipped();
                Job.RootFailed(index);
                continue;
            }
            // Both guards leave the item untouched. A mismatch with the compared info counts as
            // skipped, while a change since review counts as failed.
            if (ChangedSinceCompared(source, info, path)) { Job.ItemSkipped(); Job.RootFailed(index); continue; }
            if (ChangedSinceReview(source, path)) { Job.ItemFailed(); Job.RootFailed(index); continue; }
            // The intent is journaled before any change, and Done closes it after, so an
            // interrupted run leaves a record of the deletion it had begun.
            int step = Journal.Intent("delete", path, null);
            bool ok = true;
            // Only a real folder goes through the tree deletion. A link to a folder takes the else
            // branch.
            if (info.IsDirectory && !info.IsLink)
            {
                BoundTreeDeletion? result = null;
                // DeleteTreeBound gets Job.Checkpoint so it can be stopped while it walks the
                // tree. If TryIo reports success, the lambda ran and result holds whatever
                // DeleteTreeBound returned.
                ok = TryIo(path, "delete", () => result = Fs.DeleteTreeBound(path, Job.Checkpoint));
                if (ok && result is null)
                {
                    // A file system that cannot remove a tree item by item as it walks it removes nothing.
                    ok = false;
                    Issue(IssueSeverity.Error, path, "This file system cannot delete a folder tree here; nothing was deleted.", StepOutcome.CanceledBeforeChange);
                }
                else if (ok && result is { } tree && (tree.Failed > 0 || tree.ReadOnlyKept > 0 || tree.InUse > 0))
                {
                    // Any item that failed, was read-only and kept, or was in use makes the whole
                    // root failed, even though part of the tree is gone. Example: Done 120, Failed
                    // 2, InUse 1 gives "120 items were deleted; 3 stay."
                    ok = false;
                    // At most the first 16 problems become separate issues, and the summary line
                    // after them counts every item that stays.
                    foreach (var problem in tree.Problems.Take(16))
                        Issue(IssueSeverity.Error, path, problem, StepOutcome.PartiallyApplied);
                    Issue(IssueSeverity.Error, path,
                        $"{tree.Done:N0} items were deleted; {tree.Failed + tree.ReadOnlyKept + tree.InUse:N0} stay.", StepOutcome.PartiallyApplied);
                }
            }
            else
            {
                // A link to a folder is removed as the link it is, never through to its target.
                ok = TryIo(path, "delete", () => { if (info.IsDirectory) Fs.DeleteDirectory(path); else Fs.DeleteFile(path); }, step);
            }
            // A partial tree deletion is journaled as Failed, although some items were removed.
            Journal.Done(step, ok ? StepOutcome.Committed : StepOutcome.Failed);
            if (ok)
            {
                // No UndoStep is recorded, only a note for the path, since nothing exists to
                // restore.
                Job.RecordUndoRemainder(path, "Permanently deleted; no Undo can bring it back.");
                Job.ItemDone();
                Job.RootCompleted(index);
            }
            else
            {
                Job.ItemFailed();
                Job.RootFailed(index);
            }
        }
        Job.SetCurrent(null);
    }
}

/// <summary>Moves the sources to the recycle bin or trash, where Undo can restore them from.</summary>
internal sealed class RecycleExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// Follows the same per-source shape as the delete. It also asks the file system whether each
    /// item can go to the recycle destination, and it recycles one path per call.
    /// </summary>
    public override void Execute()
    {
        var sources = Job.Request.Sources;
        Job.AddTotals(sources.Count);
        Job.TotalsFinal = true;
        for (int index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var source = sources[index];
            // As with delete, a source with no disk path ends the whole job, after the earlier
            // sources have already been recycled.
            var path = source.FileSystemPath ?? throw new NotSupportedException("Only items on disk can be moved to " + RecycleText.Destination + ".");
            Job.SetCurrent(path);
            var info = Fs.TryGetInfo(path);
            if (info is null)
            {
                Issue(IssueSeverity.Warning, path, "It was already gone.", StepOutcome.Skipped, "missing");
                Job.ItemSkipped();
                Job.RootFailed(index);
                continue;
            }
            if (ChangedSinceCompared(source, info, path)) { Job.ItemSkipped(); Job.RootFailed(index); continue; }
            if (ChangedSinceReview(source, path)) { Job.ItemFailed(); Job.RootFailed(index); continue; }
            // Only the Native, Sidecar and Eligible classifications go on. Any other stops before
            // the journal intent, so nothing is written or changed. The item's size is part of the
            // question.
            if (Fs.ClassifyRecycle(path, info.Size) is not (RecycleClassification.Native or RecycleClassification.Sidecar or RecycleClassification.Eligible))
            {
                Issue(IssueSeverity.Error, path, "It cannot go to " + RecycleText.Destination + " here; nothing was changed. Delete it permanently if that is what you want.",
                    StepOutcome.CanceledBeforeChange);
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            int step = Journal.Intent("recycle", path, null);
            IReadOnlyList<RecycleResult>? results = null;
            // Recycle takes a list, but exactly one path is passed, so results[0] belongs to this
            // source.
            bool ran = TryIo(path, "move to " + RecycleText.Destination, () => results = Fs.Recycle([path], null, Job.Token), step);
            // Result stays null when TryIo failed or when the call returned anything but exactly
            // one result.
            var result = ran && results is { Count: 1 } ? results[0] : null;
            if (result is { Outcome: RecycleOutcome.Recycled })
            {
                Journal.Done(step, StepOutcome.Committed);
                // From holds the recycled id when one was given, otherwise the original path. To
                // is the original path, where Undo restores the item. Size and time are kept with
                // the step.
                Job.RecordUndo(new UndoStep(UndoKind.RestoreRecycled, result.RecycledId ?? path, path, info.Size, info.ModifiedUtc.Ticks, result.RecycledId));
                Job.ItemDone();
                Job.RootCompleted(index);
                continue;
            }
            // ReviewRequired maps to Uncertain, Aborted maps to CanceledBeforeChange, and anything
            // else, including a null result, maps to Failed. Example: an Aborted result is
            // journaled as CanceledBeforeChange.
            var outcome = result?.Outcome is RecycleOutcome.ReviewRequired ? StepOutcome.Uncertain
                : result?.Outcome is RecycleOutcome.Aborted ? StepOutcome.CanceledBeforeChange : StepOutcome.Failed;
            Journal.Done(step, outcome, result?.Reason);
            // If TryIo itself returned false, no issue is added here and the item counts as
            // skipped. If the call ran without recycling, an error issue is added and the item
            // counts as failed. A null result then shows as CanceledBeforeChange on the issue
            // while the journal says Failed.
            if (ran)
                Issue(IssueSeverity.Error, path, result?.Reason ?? "It could not be moved to " + RecycleText.Destination + " here; nothing was changed.",
                    result is null ? StepOutcome.CanceledBeforeChange : outcome);
            if (ran) Job.ItemFailed(); else Job.ItemSkipped();
            Job.RootFailed(index);
        }
        Job.SetCurrent(null);
    }
}

/// <summary>Creates one empty folder or file in the destination folder.</summary>
internal sealed class CreateExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// Creates exactly one item, so totals are 1 and the root index is always 0.
    /// </summary>
    public override void Execute()
    {
        var request = Job.Request;
        var folder = request.Destination!.Path;
        // The name comes from NewName, or else the first entry of NewNames. Neither being present
        // throws before anything is counted.
        var name = request.NewName ?? request.NewNames?.FirstOrDefault() ?? throw new ArgumentException("A new item needs a name.");
        if (PathUtil.ValidateNewName(name) is { } problem) throw new ArgumentException(problem);
        bool directory = request.Kind == JobKind.CreateDirectory;
        var path = Path.Join(folder, name);
        CheckAdministratorPaths(null, path);
        Job.AddTotals(1);
        Job.TotalsFinal = true;
        Job.SetCurrent(path);
        Job.Checkpoint();
        int step = Journal.Intent(directory ? "create-folder" : "create-file", path, null);
        bool ok = TryIo(path, directory ? "create the folder" : "create the file", () =>
        {
            // A reviewed destination path sends creation through CreateReviewedLeaf, with the
            // folder, name, checkpoint and journal. The existence check and plain creation below
            // are then skipped.
            if (request.ExpectedDestinationPath is { } review)
            {
                Fs.CreateReviewedLeaf(review, folder, name, directory, Job.Checkpoint, Journal);
                return;
            }
            // FileMode.CreateNew also refuses an existing file, so a file that appears between
            // this check and the create still fails with an IOException.
            if (Fs.TryGetInfo(path) is not null) throw new IOException($"\"{name}\" is already there.");
            // For a file, the empty using block makes a zero-length file and closes the handle at
            // once.
            if (directory) Fs.CreateDirectory(path);
            else using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        }, step);
        // A failed create is journaled and counted as skipped, not failed.
        Journal.Done(step, ok ? StepOutcome.Committed : StepOutcome.Skipped);
        if (!ok) { Job.ItemSkipped(); Job.RootFailed(0); return; }
        // The time is read back after creation. If it cannot be read, 0 switches off the time
        // check in Unchanged. Size 0 means Undo removes the file only while it is still empty.
        Job.RecordUndo(new UndoStep(directory ? UndoKind.RemoveEmptyDirectory : UndoKind.RemoveFile, path, path, 0,
            Fs.TryGetInfo(path)?.ModifiedUtc.Ticks ?? 0));
        Job.ItemDone();
        Job.RootCompleted(0);
        Job.SetCurrent(null);
    }
}

/// <summary>Renames one item in its folder.</summary>
internal sealed class RenameExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// Renames one item within its own folder. The old path and old size and time go into the Undo
    /// step.
    /// </summary>
    public override void Execute()
    {
        var request = Job.Request;
        if (request.Sources.Count != 1) throw new ArgumentException("A rename takes one item; several take a list of new names.");
        var source = request.Sources[0];
        var path = source.FileSystemPath ?? throw new NotSupportedException("Only items on disk can be renamed here.");
        var name = request.NewName ?? throw new ArgumentException("A rename needs the new name.");
        if (PathUtil.ValidateNewName(name) is { } problem) throw new ArgumentException(problem);
        // The target stays in the source's folder, and only the last part of the path changes.
        var target = Path.Join(Path.GetDirectoryName(path), name);
        CheckAdministratorPaths(path, target);
        Job.AddTotals(1);
        Job.TotalsFinal = true;
        Job.SetCurrent(path);
        Job.Checkpoint();
        var info = Fs.TryGetInfo(path);
        if (info is null)
        {
            Issue(IssueSeverity.Error, path, "It is no longer there; nothing was renamed.", StepOutcome.Failed, "missing");
            Job.ItemFailed();
            Job.RootFailed(0);
            return;
        }
        // A case-only change such as "a.txt" to "A.txt" skips the existence check. On a
        // case-insensitive file system the target would otherwise find the item itself.
        bool caseOnly = string.Equals(path, target, StringComparison.OrdinalIgnoreCase);
        if (!caseOnly && Fs.TryGetInfo(target) is not null)
        {
            Issue(IssueSeverity.Error, target, $"\"{name}\" is already there; nothing was renamed.", StepOutcome.CanceledBeforeChange);
            Job.ItemFailed();
            Job.RootFailed(0);
            return;
        }
        int step = Journal.Intent("rename", path, target);
        bool ok = TryIo(path, "rename", () => Fs.Move(path, target, false, true), step);
        Journal.Done(step, ok ? StepOutcome.Committed : StepOutcome.Skipped);
        if (!ok) { Job.ItemSkipped(); Job.RootFailed(0); return; }
        // A folder records size -1, which tells Unchanged to skip the size comparison on Undo.
        Job.RecordUndo(new UndoStep(UndoKind.RenameBack, target, path, info.IsDirectory ? -1 : info.Size, info.ModifiedUtc.Ticks));
        Job.ItemDone();
        Job.RootCompleted(0);
        Job.SetCurrent(null);
    }
}

/// <summary>Renames several items at once, one new name each. Every item first takes a private name and then
/// its new one, so names may be exchanged among the items.</summary>
internal sealed class BulkRenameExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// Runs in stages. It first plans and validates every item, then checks for name clashes, then
    /// parks every item under a private name, and only then gives each its final name. Because
    /// every item leaves its name before any item takes a new one, a swap such as a to b and b to a
    /// works.
    /// </summary>
    public override void Execute()
    {
        var request = Job.Request;
        var sources = request.Sources;
        var names = request.NewNames ?? throw new ArgumentException("A bulk rename needs its new names.");
        if (names.Count != sources.Count) throw new ArgumentException("Each item needs exactly one new name.");
        Job.AddTotals(sources.Count);
        Job.TotalsFinal = true;
        var moves = new List<(int Index, string From, string Temp, string To, FileSystemItemInfo Info)>();
        // Duplicate targets throw during planning, before any item is moved.
        var targets = new HashSet<string>(PathUtil.SafetyComparer);
        for (int index = 0; index < sources.Count; index++)
        {
            var path = sources[index].FileSystemPath ?? throw new NotSupportedException("Only items on disk can be renamed here.");
            // An invalid name throws and ends the job. Nothing on disk has changed yet, though
            // earlier missing items may already be counted as failed.
            if (PathUtil.ValidateNewName(names[index]) is { } problem) throw new ArgumentException(problem);
            var to = Path.Join(Path.GetDirectoryName(path), names[index]);
            CheckAdministratorPaths(path, to);
            if (!targets.Add(to)) throw new ArgumentException($"Two items would both be named \"{names[index]}\".");
            var info = Fs.TryGetInfo(path);
            if (info is null)
            {
                Issue(IssueSeverity.Error, path, "It is no longer there; it was not renamed.", StepOutcome.Failed, "missing");
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            // An item is skipped only when its target is identical both by SafetyComparer and by
            // ordinal comparison. A case-only change still goes through parking.
            if (PathUtil.SafetyComparer.Equals(path, to) && string.Equals(path, to, StringComparison.Ordinal))
            {
                Job.ItemSkipped();
                Job.RootCompleted(index);
                continue;
            }
            // The private name sits in the same folder: a prefix plus the first 12 of the 32 hex
            // digits that ToString("N") gives a new GUID.
            moves.Add((index, path, Path.Join(Path.GetDirectoryName(path), ".lantezo-rename-" + Guid.NewGuid().ToString("N")[..12]), to, info));
        }
        // A target that is another planned item's current name is being vacated, so it does not
        // count as taken.
        var renamed = new HashSet<string>(moves.Select(m => m.From), PathUtil.SafetyComparer);
        // A clash throws before any item is parked, so nothing is renamed. The clash must be with
        // something outside the batch and not a case-only change of the item itself. Example: with
        // a to b and b to a, both names are in renamed, so nothing throws.
        foreach (var move in moves)
            if (!renamed.Contains(move.To) && !string.Equals(move.From, move.To, StringComparison.OrdinalIgnoreCase) && Fs.TryGetInfo(move.To) is not null)
                throw new IOException($"\"{Path.GetFileName(move.To)}\" is already there; nothing was renamed.");
        // Only items that got their private name go on to the second pass. An item whose park
        // failed keeps its original name.
        var parked = new List<(int Index, string From, string Temp, string To, FileSystemItemInfo Info)>();
        foreach (var move in moves)
        {
            Job.Checkpoint();
            Job.SetCurrent(move.From);
            // The intent records the source, target and private name, so an interrupted run can
            // find the parked item.
            int step = Journal.Intent("rename-park", move.From, move.To, move.Temp);
            bool ok = TryIo(move.From, "rename", () => Fs.Move(move.From, move.Temp, false, true), step);
            Journal.Done(step, ok ? StepOutcome.Committed : StepOutcome.Skipped);
            if (ok) parked.Add(move);
            else { Job.ItemSkipped(); Job.RootFailed(move.Index); }
        }
        // Second pass: each parked item moves from its private name to its new one, in planning
        // order.
        foreach (var move in parked)
        {
            Job.SetCurrent(move.Temp);
            int step = Journal.Intent("rename", move.Temp, move.To);
            bool ok = TryIo(move.Temp, "rename", () => Fs.Move(move.Temp, move.To, false, true));
            if (!ok)
            {
                // The item goes back to its own name rather than stay under the private one.
                bool back = TryIo(move.Temp, "restore the name", () => Fs.Move(move.Temp, move.From, false, true));
                // CanceledBeforeChange means the item is back under its own name. Uncertain means
                // it still has the private name, and the issue below tells the user.
                Journal.Done(step, back ? StepOutcome.CanceledBeforeChange : StepOutcome.Uncertain);
                if (!back) Issue(IssueSeverity.Error, move.Temp, "It keeps a private name; rename it back by hand.", StepOutcome.Uncertain);
                Job.ItemFailed();
                Job.RootFailed(move.Index);
                continue;
            }
            Journal.Done(step, StepOutcome.Committed);
            // Every step is RenameBatchBack and recorded in one unbroken run, so UndoRunner can
            // group them back into a single batch.
            Job.RecordUndo(new UndoStep(UndoKind.RenameBatchBack, move.To, move.From, move.Info.IsDirectory ? -1 : move.Info.Size, move.Info.ModifiedUtc.Ticks));
            Job.ItemDone();
            Job.RootCompleted(move.Index);
        }
        Job.SetCurrent(null);
    }
}

/// <summary>Creates a link to each source in the destination folder, under the reviewed names.</summary>
internal sealed class LinkExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// Creates one link per source in the destination folder. It refuses a missing target or a name
    /// that is already taken, without changing anything.
    /// </summary>
    public override void Execute()
    {
        var request = Job.Request;
        // The request must carry link options.
        var options = request.Link!;
        var folder = request.Destination?.Path ?? throw new ArgumentException("Links need a destination folder.");
        var sources = request.Sources;
        Job.AddTotals(sources.Count);
        Job.TotalsFinal = true;
        for (int index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var source = sources[index];
            var target = source.FileSystemPath ?? throw new NotSupportedException("Links point only at items on disk.");
            // The name is the entry at this index of NewNames when the list is long enough,
            // otherwise the source's own name.
            var name = request.NewNames is { } names && index < names.Count ? names[index] : source.Name;
            if (PathUtil.ValidateNewName(name) is { } problem) throw new ArgumentException(problem);
            var link = Path.Join(folder, name);
            CheckAdministratorPaths(target, link);
            Job.SetCurrent(link);
            // The target must exist, since whether it is a folder is passed on to CreateLink.
            var info = Fs.TryGetInfo(target);
            if (info is null)
            {
                Issue(IssueSeverity.Error, target, "It is no longer there; no link was made.", StepOutcome.Failed, "missing");
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            if (Fs.TryGetInfo(link) is not null)
            {
                Issue(IssueSeverity.Error, link, $"\"{name}\" is already there; no link was made.", StepOutcome.CanceledBeforeChange);
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            // Only a symbolic link with Relative set stores a path relative to the link's folder.
            // Example: folder /a/links and target /a/data/x store "../data/x". Every other case
            // stores the full target path.
            var stored = options.Relative && options.Kind == LinkKind.Symbolic ? Path.GetRelativePath(folder, target) : target;
            int step = Journal.Intent("link", target, link);
            bool ok = TryIo(link, "create the link", () => Fs.CreateLink(link, stored, options.Kind, info.IsDirectory), step);
            Journal.Done(step, ok ? StepOutcome.Committed : StepOutcome.Skipped);
            if (!ok) { Job.ItemSkipped(); Job.RootFailed(index); continue; }
            // Size -1 and time 0 are recorded, and the link's removal on Undo is decided by its
            // kind, not by size or time.
            Job.RecordUndo(new UndoStep(options.Kind == LinkKind.HardLink ? UndoKind.RemoveCreatedHardLink : UndoKind.RemoveCreatedLink,
                link, target, -1, 0));
            Job.ItemDone();
            Job.RootCompleted(index);
        }
        Job.SetCurrent(null);
    }
}

/// <summary>Runs the Undo of a finished job from the plan its reservation holds.</summary>
internal sealed class UndoExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    /// <summary>
    /// The totals equal the plan's steps. The runner's callback marks progress after every step it
    /// finishes.
    /// </summary>
    public override void Execute()
    {
        var plan = Job.Request.UndoPlan!;
        Job.AddTotals(plan.Steps.Count);
        Job.TotalsFinal = true;
        // Restored and Removed count as done, and Failed counts as failed with an error. Every
        // other outcome, such as Kept or NotAttempted, counts as skipped with a warning.
        var runner = new UndoRunner(plan, Fs, Job.Checkpoint, outcome =>
        {
            Job.SetCurrent(outcome.From);
            switch (outcome.Outcome)
            {
                case UndoOutcomeKind.Restored or UndoOutcomeKind.Removed: Job.ItemDone(); break;
                case UndoOutcomeKind.Failed:
                    Job.ItemFailed();
                    Issue(IssueSeverity.Error, outcome.From, outcome.Reason, StepOutcome.Failed);
                    break;
                default:
                    Job.ItemSkipped();
                    Issue(IssueSeverity.Warning, outcome.From, outcome.Reason, StepOutcome.Skipped);
                    break;
            }
        }, Journal);
        // The finally block builds the report even when Run throws. The reason given to unreached
        // steps depends on whether cancellation was requested.
        try { runner.Run(); }
        finally
        {
            Job.UndoReport = runner.Report(Job.IsCancellationRequested ? "The Undo was canceled before this step." : "The Undo stopped before this step.");
            Job.SetSummary(Job.UndoReport.Summary);
            Job.SetCurrent(null);
        }
    }
}

/// <summary>Applies the inverses of an Undo plan, newest first, each only when what it undoes is still as the
/// job left it.</summary>
internal sealed class UndoRunner(UndoPlan plan, IFileSystemOperations fs, Action checkpoint, Action<UndoOutcome>? stepDone = null, JobJournal? journal = null)
{
    /// <summary>
    /// Outcomes are kept in the order applied, newest step first. Report depends on this list
    /// matching a prefix of the reversed plan, one entry per step.
    /// </summary>
    private readonly List<UndoOutcome> _outcomes = [];

    internal void Run()
    {
        // Reversing applies the inverses newest first, so each undoes a state the later changes
        // have already left.
        var steps = plan.Steps.Reverse().ToArray();
        for (int i = 0; i < steps.Length; i++)
        {
            checkpoint();
            // Consecutive RenameBatchBack steps in the reversed order form one batch. Example: a
            // plan R, B1, B2, B3, M reverses to M, B3, B2, B1, R. B3 to B1 go to ApplyBatch
            // together, and i moves on to B1.
            if (steps[i].Kind == UndoKind.RenameBatchBack)
            {
                // The names of one bulk rename go back together, through private names, since they may
                // have been exchanged among its items.
                int end = i;
                while (end + 1 < steps.Length && steps[end + 1].Kind == UndoKind.RenameBatchBack) end++;
                // One outcome is recorded per batch step, which keeps the outcome count aligned
                // with the step count.
                foreach (var outcome in ApplyBatch(steps[i..(end + 1)])) Record(outcome);
                i = end;
                continue;
            }
            // The journal is optional, so an intent is written only when a journal was given.
            int? intent = journal?.Intent("undo-" + steps[i].Kind, steps[i].From, steps[i].To);
            var result = Apply(steps[i]);
            if (intent is { } n) journal!.Done(n, Outcome(result), result.Reason);
            Record(result);
        }
    }

    /// <summary>
    /// Each outcome is stored for the report and passed on at once to the optional stepDone
    /// callback.
    /// </summary>
    private void Record(UndoOutcome outcome)
    {
        _outcomes.Add(outcome);
        stepDone?.Invoke(outcome);
    }

    /// <summary>
    /// Maps an Undo outcome onto a journal outcome. Kept and NotAttempted both become Skipped.
    /// </summary>
    private static StepOutcome Outcome(UndoOutcome outcome) => outcome.Outcome switch
    {
        UndoOutcomeKind.Restored or UndoOutcomeKind.Removed => StepOutcome.Committed,
        UndoOutcomeKind.Failed => StepOutcome.Failed,
        _ => StepOutcome.Skipped,
    };

    /// <summary>Renames a bulk rename's items back: each unchanged item first takes a private name, then its
    /// old one, unless something outside the batch took that name meanwhile.</summary>
    private IEnumerable<UndoOutcome> ApplyBatch(UndoStep[] batch)
    {
        // Every slot ends up set. The first loop gives a Failed or Kept result or parks the item,
        // and the second loop sets every parked slot, so the non-null assertion on return holds.
        var results = new UndoOutcome?[batch.Length];
        var parked = new List<(int Index, string Temp)>();
        // A batch step's old name that another step in the batch is vacating does not count as
        // taken.
        var leaving = new HashSet<string>(batch.Select(s => s.From), PathUtil.SafetyComparer);
        for (int i = 0; i < batch.Length; i++)
        {
            var step = batch[i];
            UndoOutcome Result(UndoOutcomeKind kind, string reason) => new(step.Kind, step.From, step.To, kind, reason);
            try
            {
                var now = fs.TryGetInfo(step.From);
                if (now is null) { results[i] = Result(UndoOutcomeKind.Failed, "It is no longer where the job put it."); continue; }
                if (!Unchanged(step, now)) { results[i] = Result(UndoOutcomeKind.Kept, "It changed after the job, so it was left where it is."); continue; }
                if (!leaving.Contains(step.To) && !string.Equals(step.From, step.To, PathUtil.SafetyComparison) && fs.TryGetInfo(step.To) is not null)
                {
                    results[i] = Result(UndoOutcomeKind.Kept, "Something else now has its old name, so it was left where it is.");
                    continue;
                }
                // The private name stays in the item's current folder, with the same 12-hex-digit
                // scheme as the bulk rename.
                var temp = Path.Join(Path.GetDirectoryName(step.From), ".lantezo-undo-" + Guid.NewGuid().ToString("N")[..12]);
                int? intent = journal?.Intent("undo-rename-park", step.From, step.To, temp);
                fs.Move(step.From, temp, false, true);
                if (intent is { } n) journal!.Done(n, StepOutcome.Committed);
                parked.Add((i, temp));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                results[i] = Result(UndoOutcomeKind.Failed, ErrorText.Describe(ex));
            }
        }
        // Second pass: only items that were parked move to their old names.
        foreach (var (index, temp) in parked)
        {
            var step = batch[index];
            int? intent = journal?.Intent("undo-" + step.Kind, temp, step.To);
            try
            {
                fs.Move(temp, step.To, false, true);
                results[index] = new UndoOutcome(step.Kind, step.From, step.To, UndoOutcomeKind.Restored, "Put back.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // It goes back to the name the job gave it rather than stay under the private one.
                try { fs.Move(temp, step.From, false, true); }
                catch (Exception again) when (again is IOException or UnauthorizedAccessException)
                {
                    // If the item cannot return to the job's name either, it stays under the
                    // private name and the journal is asked for recovery.
                    journal?.RequireRecovery();
                }
                results[index] = new UndoOutcome(step.Kind, step.From, step.To, UndoOutcomeKind.Failed, ErrorText.Describe(ex));
            }
            if (intent is { } n) journal!.Done(n, Outcome(results[index]!), results[index]!.Reason);
        }
        return results.Select(r => r!);
    }

    /// <summary>What every step came to; steps never reached read as not attempted, for <paramref name="reason"/>.</summary>
    internal UndoReport Report(string reason)
    {
        var done = _outcomes.Count;
        // Skip(done) works because the outcomes follow the reversed plan one per step. Example: 5
        // steps with 2 outcomes give 3 NotAttempted entries.
        var rest = plan.Steps.Reverse().Skip(done).Select(s => new UndoOutcome(s.Kind, s.From, s.To, UndoOutcomeKind.NotAttempted, reason));
        return new UndoReport(plan, _outcomes.Concat(rest).ToArray());
    }

    /// <summary>
    /// Applies one inverse. It checks that the item is still as the job left it before changing
    /// anything, and it turns I/O and access errors into Failed outcomes.
    /// </summary>
    private UndoOutcome Apply(UndoStep step)
    {
        UndoOutcome Result(UndoOutcomeKind kind, string reason) => new(step.Kind, step.From, step.To, kind, reason);
        try
        {
            switch (step.Kind)
            {
                case UndoKind.MoveBack or UndoKind.RenameBack or UndoKind.RenameBatchBack:
                {
                    var now = fs.TryGetInfo(step.From);
                    if (now is null) return Result(UndoOutcomeKind.Failed, "It is no longer where the job put it.");
                    if (!Unchanged(step, now)) return Result(UndoOutcomeKind.Kept, "It changed after the job, so it was left where it is.");
                    // A case-only rename back skips the occupied-name check, since the old name
                    // may resolve to the item itself.
                    bool caseOnly = string.Equals(step.From, step.To, PathUtil.SafetyComparison);
                    if (!caseOnly && fs.TryGetInfo(step.To) is not null)
                        return Result(UndoOutcomeKind.Kept, "Something else now has its old name, so it was left where it is.");
                    // A move to another mount removed the emptied source folders; they are made again.
                    fs.CreateDirectory(Path.GetDirectoryName(step.To)!);
                    fs.Move(step.From, step.To, false, true);
                    return Result(UndoOutcomeKind.Restored, "Put back.");
                }
                case UndoKind.RestoreRecycled:
                {
                    // Restores only when the original path is free. Otherwise the item stays
                    // recycled.
                    if (fs.TryGetInfo(step.To) is not null)
                        return Result(UndoOutcomeKind.Kept, "Something else now has its name, so it stays in " + RecycleText.Destination + ".");
                    // Without a recycled id the restore is not tried and the step fails.
                    return step.RecycledId is { } id && fs.TryRestoreRecycled(id, step.To, out var error)
                        ? Result(UndoOutcomeKind.Restored, "Restored from " + RecycleText.Destination + ".")
                        : Result(UndoOutcomeKind.Failed, "It could not be restored from " + RecycleText.Destination + ".");
                }
                case UndoKind.RemoveFile:
                {
                    var now = fs.TryGetInfo(step.From);
                    if (now is null) return Result(UndoOutcomeKind.Removed, "It was already gone.");
                    // Removes only a file whose recorded size and time still match. For a created
                    // file the recorded size is 0.
                    if (now.IsDirectory || !Unchanged(step, now)) return Result(UndoOutcomeKind.Kept, "It changed after the job, so it was kept.");
                    fs.DeleteFile(step.From);
                    return Result(UndoOutcomeKind.Removed, "Removed.");
                }
                case UndoKind.RemoveEmptyDirectory:
                {
                    var now = fs.TryGetInfo(step.From);
                    if (now is null) return Result(UndoOutcomeKind.Removed, "It was already gone.");
                    // The folder is kept if it is now a file, is a link, or holds any entry at
                    // all.
                    if (!now.IsDirectory || now.IsLink || Directory.EnumerateFileSystemEntries(step.From).Any())
                        return Result(UndoOutcomeKind.Kept, "It is not empty, so it was kept.");
                    fs.DeleteDirectory(step.From);
                    return Result(UndoOutcomeKind.Removed, "Removed.");
                }
                case UndoKind.RemoveCreatedLink or UndoKind.RemoveCreatedHardLink:
                {
                    var now = fs.TryGetInfo(step.From);
                    if (now is null) return Result(UndoOutcomeKind.Removed, "It was already gone.");
                    // A symbolic link must still be a link. A hard link only needs to exist, since
                    // it cannot be told apart from the original.
                    if (step.Kind == UndoKind.RemoveCreatedLink && !now.IsLink)
                        return Result(UndoOutcomeKind.Kept, "It is no longer a link, so it was kept.");
                    // Only a real folder is removed as a folder. A link, even one to a folder,
                    // goes through DeleteFile.
                    if (now.IsDirectory && !now.IsLink) fs.DeleteDirectory(step.From); else fs.DeleteFile(step.From);
                    return Result(UndoOutcomeKind.Removed, "Removed.");
                }
                // Kept outcomes count as skipped in UndoExecutor and in the journal.
                case UndoKind.KeepCreated:
                    return Result(UndoOutcomeKind.Kept, "Kept as the job made it.");
                default:
                    return Result(UndoOutcomeKind.NotAttempted, "This change is undone where it was made, not here.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become outcomes. Any other exception leaves Run, and
            // UndoExecutor's finally block still builds the report.
            return Result(UndoOutcomeKind.Failed, ErrorText.Describe(ex));
        }
    }

    /// <summary>Whether an item is still as the job left it: its recorded size (files) and time, when recorded.</summary>
    private static bool Unchanged(UndoStep step, FileSystemItemInfo now) =>
        (step.Size < 0 || now.IsDirectory || now.Size == step.Size)
        && (step.ModifiedTicks <= 0 || now.IsDirectory || now.ModifiedUtc.Ticks == step.ModifiedTicks);
}
