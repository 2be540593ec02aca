/*
 * Deletes the native originals of an archive move after the archive has been saved, and never
 * rolls the archive back. It checks that a frozen source selection is present, then maps each
 * source root to its captured root member. It removes files first, then folders from deepest to
 * shallowest, and journals an intent for each deletion. A skipped or failed item blocks its
 * ancestor folders, and an empty folder kept by design marks itself and its ancestors as kept. The
 * finally block settles progress, marks each request root completed or failed, and writes a
 * summary, even after cancellation or an expected I/O error.
 */
using LanteZo.Core.Jobs;
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanteZo.Core.Archives;

/// <summary>Removes native sources after the archive is published; never rolls an archive back.</summary>
internal static class ArchiveNativeMoveSources
{
    /// <summary>
    /// reviewPublished receives true once before any removal and false before each member. When
    /// committedInputs is null, every member counts as committed.
    /// </summary>
    internal static void Remove(Job job, JobJournal journal, ArchivePlan request,
        ArchiveCapturedSelection selection, System.Action<bool, CancellationToken> reviewPublished,
        IReadOnlySet<int>? committedInputs = null, IReadOnlySet<int>? keptByDesign = null)
    {
        // Every request change must pair with a job source, or root completion at the end would
        // index mismatched lists.
        if (!request.MoveSources || !selection.CanRemoveSources || selection.SourceSpecification is not { } specification
            || request.Changes.Count != job.Request.Sources.Count)
            throw new ArgumentException("A native move requires its frozen source selection.");
        // Ordinals are 1-based to match RootSelector. A duplicate specification path makes Add
        // throw before anything is removed.
        var rootOrdinals = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < specification.Count; index++)
            rootOrdinals.Add(specification[index].Path, index + 1);
        // Only parentless captured nodes are roots. The final root verdict reads the outcome of
        // this member.
        var rootEntities = new Dictionary<int, int>();
        foreach (var member in selection.Members)
            if (selection.CapturedNode(member.Id).Parent is null)
                rootEntities.Add(member.RootSelector, member.Id);
        var removed = new HashSet<int>();
        var blocked = new HashSet<ArchiveSelectionNode>();
        var intentionallyKept = new HashSet<ArchiveSelectionNode>();
        var files = 0;
        var directories = 0;
        var settled = 0;
        var omitted = 0;
        job.AddTotals(selection.Members.Count, 0);
        job.RecordUndoRemainder(request.ArchivePath,
            "Archive moves have no automatic inverse; Undo does not remove archive members or recreate originals.");
        void ReportNotRemoved(string path, string reason)
            => job.AddIssue(new JobIssue(IssueSeverity.Warning, path,
                "Archive saved; " + reason, StepOutcome.Committed));

        // Marks only the ancestors, not the node itself, so that any folder above an unremoved
        // item is later skipped through the blocked check.
        void BlockLineage(ArchiveSelectionNode node)
        {
            for (var parent = node.Parent; parent is not null; parent = parent.Parent)
                blocked.Add(parent);
        }

        // Unlike BlockLineage, this includes the node itself, so the kept folder and every folder
        // above it count as retained.
        void KeepLineage(ArchiveSelectionNode node)
        {
            for (var current = node; current is not null; current = current.Parent)
                intentionallyKept.Add(current);
        }

        try
        {
            job.SetSummary("Archive saved; removing originals.");
            job.Checkpoint();
            reviewPublished(true, job.Token);
            // Files run first and folders run deepest first, so a folder is visited only after its
            // contents have been removed or have blocked it. For example, a depth-3 folder goes
            // before its depth-1 parent.
            var fileMembers = selection.Members.Where(member => member.Type == ArchiveMemberType.File);
            var directoryMembers = selection.Members.Where(member => member.Type == ArchiveMemberType.Directory)
                .OrderByDescending(member => selection.CapturedNode(member.Id).Depth);

            void RemoveOriginal(ArchiveCapturedMember member)
            {
                job.Checkpoint();
                reviewPublished(false, job.Token);
                var node = selection.CapturedNode(member.Id);
                // RootSelector is 1-based, so selector 1 reads specification[0]. The target is the
                // root's containing directory joined with the native relative path.
                var rootPath = specification[node.RootSelector - 1].Path;
                var target = Path.Combine(Path.GetDirectoryName(rootPath)!,
                    node.NativeRelativePath.Replace('/', Path.DirectorySeparatorChar));
                job.SetCurrent("Removing original: " + target);
                // When a kept-by-design folder has a blocked or excluded descendant, it is
                // reported as not removed. Otherwise it counts as omitted and is kept.
                if (keptByDesign?.Contains(member.Id) == true)
                {
                    if (blocked.Contains(node) || selection.HasExcludedDescendants(member.Id))
                    {
                        BlockLineage(node);
                        job.ItemSkipped();
                        settled++;
                        ReportNotRemoved(target,
                            "The source folder contains an excluded item or a child not confirmed moved.");
                    }
                    else
                    {
                        omitted++;
                        KeepLineage(node);
                        job.ItemSkipped();
                        settled++;
                        job.AddIssue(new JobIssue(IssueSeverity.Info, target,
                            "This folder holds no file, so the cabinet does not store it. It was left where it is.",
                            StepOutcome.Committed));
                    }
                    return;
                }
                // Selection grammar may keep an ancestor while staging a
                // selected item. Such an item is not an original to remove.
                if (committedInputs != null && !committedInputs.Contains(member.Id))
                {
                    BlockLineage(node);
                    job.ItemSkipped();
                    settled++;
                    return;
                }
                if (blocked.Contains(node) || selection.HasExcludedDescendants(member.Id))
                {
                    BlockLineage(node);
                    job.ItemSkipped();
                    settled++;
                    ReportNotRemoved(target, "The source folder contains an excluded item or a child not confirmed moved.");
                    return;
                }
                // Reached only when nothing below is blocked, for a folder above a kept empty
                // folder. Such a folder stays without a warning.
                if (intentionallyKept.Contains(node))
                {
                    job.ItemSkipped();
                    settled++;
                    return;
                }
                // Only files use an aside name. The unique name keeps concurrent moves in one
                // directory from colliding.
                var staged = member.Type == ArchiveMemberType.File && selection.RemovesThroughAsideName
                    ? ".lantezo-move-" + Guid.NewGuid().ToString("N") : null;
                // The intent is journaled before the change so an interrupted removal leaves a
                // record. The aside path, if any, sits beside the target.
                var step = journal.Intent("archive-native-move-delete", target, request.ArchivePath,
                    staged is null ? null : Path.Combine(Path.GetDirectoryName(target)!, staged));
                try
                {
                    selection.RemoveCaptured(member.Id, job.Token, staged);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to the outer handler, which stops the loop and
                    // keeps the remaining originals.
                    journal.Done(step, StepOutcome.CanceledBeforeChange);
                    throw;
                }
                catch (Exception error) when (Expected(error))
                {
                    // An expected error ends only this item. The loop goes on with the next
                    // member.
                    journal.Done(step, StepOutcome.PartiallyApplied,
                        "Archive saved; source removal not confirmed. " + error.Message);
                    BlockLineage(node);
                    job.ItemSkipped();
                    settled++;
                    ReportNotRemoved(target, error.Message);
                    return;
                }
                removed.Add(member.Id);
                if (member.Type == ArchiveMemberType.File) files++;
                else directories++;
                job.ItemDone();
                settled++;
                journal.Done(step, StepOutcome.Committed);
            }

            // The archive is already available; never roll it back after a
            // source removal failure.
            foreach (var member in fileMembers)
                RemoveOriginal(member);
            foreach (var member in directoryMembers)
                RemoveOriginal(member);
        }
        catch (OperationCanceledException)
        {
            ReportNotRemoved(request.ArchivePath, "Move canceled after the archive was saved; remaining originals were kept.");
        }
        catch (Exception error) when (Expected(error))
        {
            // The archive is already available; never roll it back after an operational error.
            ReportNotRemoved(request.ArchivePath, "Source removal stopped: " + error.Message);
        }
        finally
        {
            // Tops progress up to the member count after cancellation or an error, so every member
            // is accounted for once.
            while (settled < selection.Members.Count)
            {
                job.ItemSkipped();
                settled++;
            }
            for (var index = 0; index < request.Changes.Count; index++)
            {
                // Root paths are matched ordinally after full-path normalization and
                // trailing-separator trimming. A root counts as completed if it was removed, or if
                // it was kept intentionally, is not blocked and has no excluded descendants.
                var sourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Changes[index].SourcePath));
                if (rootOrdinals.TryGetValue(sourcePath, out var rootSelector)
                    && rootEntities.TryGetValue(rootSelector, out var rootEntity)
                    && (removed.Contains(rootEntity) || intentionallyKept.Contains(selection.CapturedNode(rootEntity))
                        && !blocked.Contains(selection.CapturedNode(rootEntity))
                        && !selection.HasExcludedDescendants(rootEntity)))
                    job.RootCompleted(index);
                else
                    job.RootFailed(index);
            }
            // Uses the same kept-and-not-blocked test as the root verdict.
            var retained = selection.Members.Count(member => intentionallyKept.Contains(selection.CapturedNode(member.Id))
                && !blocked.Contains(selection.CapturedNode(member.Id))
                && !selection.HasExcludedDescendants(member.Id));
            // For example, 10 members, 7 removed, 1 retained and 2 excluded give 4 items not
            // confirmed removed. Overflow throws instead of wrapping.
            var despiteOmittedFolders = checked(selection.Members.Count - removed.Count - retained
                + selection.ExcludedCount);
            // There are three wordings: a full move that also notes omitted empty folders, a plain
            // full move, and a partial removal that adds a cancel note.
            job.SetSummary(despiteOmittedFolders == 0 && omitted > 0
                ? $"Archive saved; moved {Count(files, "original file")} and {Count(directories, "folder")}; {Omitted(omitted)}."
                : despiteOmittedFolders == 0
                ? $"Archive saved; moved {Count(files, "original file")} and {Count(directories, "folder")}."
                : $"Archive saved; removed {Count(files, "original file")} and {Count(directories, "folder")}; "
                    + $"{Count(despiteOmittedFolders, "source item")} {(despiteOmittedFolders == 1 ? "was" : "were")} not confirmed removed"
                    + (job.IsCancellationRequested ? "; move canceled." : "."));
        }
    }
    /// <summary>
    /// For example, 1 gives "1 folder" and 1500 gives "1,500 folders", using current-culture N0.
    /// </summary>
    private static string Count(int count, string noun)
        => count == 1 ? "1 " + noun : count.ToString("N0") + " " + noun + "s";

    /// <summary>
    /// Plural counts are formatted with the invariant culture, unlike Count.
    /// </summary>
    private static string Omitted(int count) => count == 1
        ? "1 folder that holds no file was left where it is"
        : FormattableString.Invariant($"{count:N0} folders that hold no file were left where they are");

    /// <summary>
    /// Only these exception types are treated as operational and reported. Any other exception
    /// propagates after the finally block runs.
    /// </summary>
    private static bool Expected(Exception error)
        => error is IOException or UnauthorizedAccessException or NotSupportedException or Win32Exception;
}
