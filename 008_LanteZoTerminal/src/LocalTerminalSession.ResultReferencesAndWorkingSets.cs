/*
 * Handles reference-based work for the terminal session. It covers batch and single copy or move
 * from a result panel, removing references from a result set, and re-pointing references after a
 * finished move. It also drives the working-set screen: stepping through it, naming, deleting and
 * drawing it. Batch transfers are first sorted into an archive extraction review or a
 * single-server transfer review; the server review runs only after the panel has listed the first
 * reference's folder. The working-set methods share _workingSetMode, _field, _workingSetProblem
 * and the rename, delete and pending targets, and the mode decides which list and prompt
 * DrawWorkingSets shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Returns false only when the request is not a result-panel batch: not Copy or Move, no
    /// location, not a result-set provider, fewer than two marks, or more than 64 marks. Every
    /// other outcome returns true, either after opening a review or after leaving a refusal in
    /// _status.
    /// </summary>
    private bool TryOpenResultBatch(JobKind kind)
    {
        var originList = Active.Location;
        if (kind is not (JobKind.Copy or JobKind.Move) || originList is null
            || Active.Provider is not ResultSetProvider || Active.MarkedCount <= 1) return false;
        if (Active.MarkedCount > 64) return false;

        // A result panel never becomes an original edit surface. Its explicit ItemRefs keep
        // ownership of displayed names and duplicates, unlike the normal sibling batch.
        var snapshot = Active.CaptureTransferRoots();
        if (snapshot is null) return false;
        ItemRef[] references;
        // The captured roots are copied out and then released in the finally block, so they are
        // released even if ToArray throws.
        try { references = snapshot.Value.Roots.ToArray(); }
        finally { snapshot.Value.Roots.Release(); }
        // The captured roots can still number one or fewer even though more than one item was
        // marked.
        if (references.Length <= 1) return false;
        // A batch made only of file-system references returns false, so this method does not
        // handle it.
        if (references.All(item => item.Parent.IsFileSystem)) return false;
        if (references.Any(item => InArchiveLocation(item.Parent)))
        {
            if (kind is not JobKind.Copy)
            {
                _status = "Archive members stay in their archives. Use F5 to extract copies into a local TARGET.";
                return true;
            }
            // localReferences means file-system parents. localArchiveReference is true for any
            // parent that is neither inside an archive nor on the file system, and such a mix is
            // refused.
            var localReferences = references.Any(item => item.Parent.IsFileSystem);
            var localArchiveReference = references.Any(item => !InArchiveLocation(item.Parent) && !item.Parent.IsFileSystem);
            if (localArchiveReference) { _status = "Archive batch F5 accepts archive and local originals; review server originals separately."; return true; }
            var localTarget = Target.Location;
            // Mixing file-system and archive references has extra requirements: a Linux host, a
            // file-system TARGET that exists on disk, and only plain files that are not links. A
            // single folder or link among the references refuses the whole batch.
            if (localReferences && (localTarget is null || !localTarget.IsFileSystem || !OperatingSystem.IsLinux() || !Directory.Exists(localTarget.Path) || references.Any(item => item.Kind != EntryKind.File || item.Flags.HasFlag(EntryFlags.Link))))
            { _status = "Mixed local + archive F5 needs ordinary files, Linux and an existing local TARGET folder."; return true; }
            if (references.Length > 64) { _status = "Review at most 64 collected archive references in one extraction."; return true; }
            // Names are compared with the same comparer the file system target uses. For example,
            // two members both named "a.txt" from different archives would collide in one target
            // folder.
            if (references.Select(item => item.Name).Distinct(PathUtil.SafetyComparer).Count() != references.Length)
            { _status = "Two archive members would use the same target name. Narrow the marks or choose separate folders."; return true; }
            OpenExtractReview(references, originList);
            return true;
        }
        // A user may mark references from several panes or servers. The one transfer currently
        // being created belongs to one connected server reference; never merge or cross that trust.
        if (references.Any(item => _remote?.Owns(item.Parent) != true))
        { _status = "Batch F5/F6 needs references from one connected server; review mixed originals separately."; return true; }
        if (references.Length > 64)
        { _status = "Review at most 64 collected server references in one transfer."; return true; }
        var parent = references[0].Parent;
        // All references must share the scheme and session of the first one, even when they come
        // from different folders.
        if (references.Any(reference => reference.Parent.Scheme != parent.Scheme || reference.Parent.Session != parent.Session))
        { _status = "Batch F5/F6 needs references from one server connection. Review other servers separately."; return true; }
        var differentFolders = references.Any(reference => parent != reference.Parent);
        var target = Target.Location;
        // Names must be unique under the comparer that fits the target. A file-system target uses
        // PathUtil.SafetyComparer; any other target uses ordinal case-insensitive comparison, so
        // "Report" and "report" collide there.
        var comparer = target is not null && target.IsFileSystem ? PathUtil.SafetyComparer : StringComparer.OrdinalIgnoreCase;
        if (references.Select(reference => reference.Name).Distinct(comparer).Count() != references.Length)
        { _status = "Two server references would use the same target name. Narrow the marks or rename one original."; return true; }
        // A missing store counts as read-only, so a move out of a working set is refused when
        // nothing could save the moved references.
        if (kind == JobKind.Move && ResultSetProvider.IsWorkingSet(originList) && (_workingSetStore?.IsReadOnly ?? true))
        { _status = "This working set is read-only. F6 cannot save moved server references."; return true; }

        // The visible roots are taken from the snapshot captured before navigation moves the panel
        // away from the result list.
        var visible = snapshot.Value.VisibleRoots;
        GoToResult(references[0], freshExactFocus: true);
        // If navigation left the panel page or landed somewhere other than the first reference's
        // folder, the request still counts as handled and the refusal text stays in _status.
        if (_page != Page.Panel || Active.Location != parent) return true;
        // Reveal and selection are asynchronous, so entry data must not be captured until the
        // active provider has actually produced the parent folder; then the references (those of one
        // folder checked against it) are reviewed as one transfer.
        var check = new RemoteSetCheck { session = this, parent = parent, differentFolders = differentFolders, references = references, kind = kind, resultOrigin = originList, visible = visible };
        // When WaitForListing does not defer the callback, the review runs at once against the
        // current listing.
        if (!WaitForListing(check.Review)) check.Review();
        return true;
    }

    /// <summary>
    /// Opens a review for one result reference. A copy is allowed into a file-system TARGET from a
    /// file-system, archive or server source, or between server locations owned by the remote. A
    /// move is allowed only within the same server scheme and session. Refusals go to the caller's
    /// callback rather than to _status.
    /// </summary>
    private void OpenReferencedTransfer(ItemRef reference, JobKind kind, Location? resultOrigin, Action<string> refuse)
    {
        var server = _remote?.Owns(reference.Parent) == true;
        var ownedCopyTarget = kind == JobKind.Copy && Target.Location is { IsFileSystem: true } && (reference.Parent.IsFileSystem || InArchiveLocation(reference.Parent) || server);
        var serverTarget = server && Target.Location is { } target && _remote?.Owns(target) == true
            && (kind == JobKind.Copy || (kind == JobKind.Move && reference.Parent.Scheme == target.Scheme && reference.Parent.Session == target.Session));
        if (!ownedCopyTarget && !serverTarget)
        {
            refuse(kind == JobKind.Move ? "F6 moves one collected original within its connected server; choose a server TARGET." : "F5 copies one local, archive or connected server reference into a local or connected server TARGET.");
            return;
        }
        if (kind == JobKind.Move && ResultSetProvider.IsWorkingSet(resultOrigin) && (_workingSetStore?.IsReadOnly ?? true))
        { refuse("This working set is read-only. F6 cannot save a moved server reference."); return; }
        // Marks in the source folder would mix with the single reference, so the request is
        // refused until they are cleared.
        if (Active.Location == reference.Parent && Active.MarkedCount > 0)
        { refuse("The source panel has marks. Unmark them before reviewing this one reference."); return; }
        GoToResult(reference, freshExactFocus: true);
        // After a failed navigation, the text GoToResult left in _status is passed on through
        // refuse.
        if (_page != Page.Panel) { refuse(_status); return; }
        if (!WaitForListing(() => OpenPreparedTransfer([reference], kind, resultOrigin)))
            OpenPreparedTransfer([reference], kind, resultOrigin);
    }

    private void RemoveResultPanelReferences()
    {
        // Removal needs a result-set location that resolves to its set; working sets must also
        // have a writable store.
        if (Active.Location is not { } location || Active.Provider is not ResultSetProvider provider || provider.Get(location) is not { } owningSet
            || (ResultSetProvider.IsWorkingSet(location) && (_workingSetStore?.IsReadOnly ?? true)))
        { _status = "This result set is unavailable or read-only. Open W to inspect persistent sets."; return; }
        var selection = Active.GetSelection();
        ItemRef[] selected;
        // References flagged Unavailable are left out. The selection is released in finally,
        // whether or not the filter succeeds.
        try { selected = selection.Where(item => !item.Flags.HasFlag(EntryFlags.Unavailable)).ToArray(); }
        finally { selection.Release(); }
        if (selected.Length == 0) { _status = "Focus or mark references to remove from this set. Originals stay untouched."; return; }
        // Only the set's references change. The marks are cleared and the panel is refreshed so
        // the rows that were removed disappear.
        var removed = owningSet.Remove(selected);
        Active.UnmarkEverything();
        Active.Refresh();
        _status = $"Removed {Many(removed, "reference")} from the result set. Original items stay untouched.";
    }

    private void FollowMovedResultReferences(LanteZo.Core.Jobs.Job job, LanteZo.Core.Resources.Location origin)
    {
        // Runs only for a Move with a destination whose origin is served by a result-set provider.
        // A destination that is not on the file system also needs every source on its own scheme
        // and session.
        if (job.Kind != LanteZo.Core.Jobs.JobKind.Move || job.Request.Destination is not { } destination
            || (!destination.IsFileSystem && job.Request.Sources.Any(source => source.Parent.Scheme != destination.Scheme || source.Parent.Session != destination.Session))
            || _providers.For(origin) is not LanteZo.Core.Search.ResultSetProvider provider || provider.Get(origin) is not { } owningSet) return;
        // Only completed roots are followed. Unfinished, conflicted, skipped and retry roots keep
        // their previous references for review instead of being laundered into the destination.
        var sources = job.Request.Sources;
        var mapped = new Dictionary<LanteZo.Core.Resources.ItemRef, (LanteZo.Core.Resources.ItemRef Value, string Search)>();
        foreach (var index in job.CompletedRootIndices)
        {
            // Completed indices outside the source list are skipped instead of failing the whole
            // update.
            if (index < 0 || index >= sources.Count) continue;
            var source = sources[index];
            // A requested NewName applies only when the job moved exactly one source; in a batch,
            // each root keeps its own name.
            var name = sources.Count == 1 ? job.Request.NewName ?? source.Name : source.Name;
            // The new reference keeps the source's kind, size, timestamp, flags and native
            // attributes, with only its parent and possibly its name changed.
            var reference = new LanteZo.Core.Resources.ItemRef(destination, name, source.Kind, source.Size, source.Modified)
            { Flags = source.Flags, NativeAttributes = source.NativeAttributes, NativeReparseTag = source.NativeReparseTag };
            mapped[source] = (reference, string.Empty);
        }
        // Only the completed roots are replaced; any source missing from mapped keeps its old
        // entry in the set.
        owningSet.ReplaceRange(mapped);
    }

    private int StepWorkingIndex(KeyChord key, int index, int count)
    {
        // One page is the screen height minus seven rows, never less than one. For example, with
        // height 30 the page is 23, so PageDown from index 5 in a list of 10 gives 28, clamped to
        // 9.
        var page = Math.Max(1, _height - 7);
        index = key.Key switch
        {
            "Down" => index + 1,
            "Up" => index - 1,
            "PageDown" => index + page,
            "PageUp" => index - page,
            "Home" => 0,
            "End" => count - 1,
            _ => index,
        };
        // An empty list (count 0) always yields index 0.
        return Math.Clamp(index, 0, Math.Max(0, count - 1));
    }

    private void StartWorkingSetRename(WorkingSets store, ResultSet selected)
    {
        if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
        _workingSetRenameTarget = selected;
        // The field is seeded with the current title and limited to 80 characters while renaming.
        _field.Set(selected.Title, 80);
        _workingSetMode = WorkingSetMode.Name;
        _workingSetProblem = null;
    }

    private void SaveWorkingSetName(WorkingSets store)
    {
        if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
        // ValidateName returns a problem message, or null when the name is acceptable.
        var trusted = store.ValidateName(FieldText, _workingSetRenameTarget);
        if (trusted is not null) { _workingSetProblem = trusted; return; }
        try
        {
            if (_workingSetRenameTarget is { } target)
            { store.Rename(target, FieldText); if (_workingSetCurrent is null) _workingSetListIndex = Math.Max(0, store.All.ToList().IndexOf(target)); }
            else
            {
                var set = store.Create(FieldText);
                // References waiting to be added are placed into the new set and then cleared, so
                // they are added only once.
                if (_workingSetPending is { } pending)
                {
                    var added = store.Add(set, pending);
                    _workingSetProblem = $"Created the set and added {UiCount(added)} {(added == 1 ? "reference" : "references")}. Originals stay.";
                    _workingSetPending = null;
                }
                _workingSetCurrent = set;
            }
            // After saving, the screen returns to the open set's items if there is one, otherwise
            // to the list. The field goes back to its 4096-character limit.
            _workingSetMode = _workingSetCurrent is null ? WorkingSetMode.List : WorkingSetMode.Items;
            _workingSetRenameTarget = null; _field.Set("", 4096);
        }
        catch (ArgumentException caught) { _workingSetProblem = caught.Message; }
    }

    private void DeleteWorkingSet(WorkingSets store)
    {
        if (_workingSetDeleteTarget is not { } target) { _workingSetMode = WorkingSetMode.List; return; }
        // The typed text must equal the title exactly, including case, before anything is deleted.
        if (FieldText != target.Title) { _workingSetProblem = "Type the exact set name to remove its references. Original files stay."; return; }
        if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
        store.Delete([target]);
        _workingSetDeleteTarget = null;
        _workingSetMode = WorkingSetMode.List;
        // Keeps the cursor in range after the set is gone. For example, with three sets and the
        // cursor on index 2, the count becomes 2 and the cursor moves to 1.
        _workingSetListIndex = Math.Clamp(_workingSetListIndex, 0, Math.Max(0, store.All.Count - 1));
        _workingSetProblem = "Set removed. Its original files and folders were not changed.";
        _field.Set("", 4096);
    }

    private void WorkingSetsPaste(string value)
    {
        // Pasting only reaches the field while a name is being typed; any message from PasteLine
        // replaces the current problem text.
        if (_workingSetMode is WorkingSetMode.Name or WorkingSetMode.Delete) _workingSetProblem = _field.PasteLine(value);
    }

    private void DrawWorkingSets(TerminalFrame frame)
    {
        if (_workingSetStore is not { } store) return;
        frame.Put(0, 0, _workingSetMode == WorkingSetMode.Items ? "=^.^=  WORKING SET / REFERENCES" : "=^.^=  WORKING SETS", true, tone: FrameTone.Accent);
        frame.Put(1, 0, "References only; removing one never deletes an original.", tone: FrameTone.Muted);
        var page = Math.Max(1, _height - 7);
        // Item rows are shown only when a set is open and the mode is Items or Delete; Delete
        // without an open set draws the set list.
        if (_workingSetCurrent is { } current && _workingSetMode is WorkingSetMode.Items or WorkingSetMode.Delete)
        {
            frame.Put(2, 0, TerminalText.TailCell($"{TerminalText.Evidence(current.Title)}  ·  {Many(current.Count, "item")}", _width), tone: FrameTone.Target);
            var references = current.Snapshot();
            // The window starts so the focused row sits at the bottom once it passes the first
            // page. For example, with page 23 and index 30, rows start at 8, but never past Count
            // minus page.
            var first = Math.Clamp(_workingSetItemIndex - page + 1, 0, Math.Max(0, references.Count - page));
            for (var index = 0; index < page && first + index < references.Count; ++index)
            {
                var entry = references[first + index].Item1;
                // For references that are not on the file system, the container's path is shown
                // when there is one.
                var location = entry.Parent.IsFileSystem ? entry.Parent.Path : entry.Parent.Container?.Path ?? entry.Parent.Path;
                var nameWidth = Math.Min(MaxLinkHops, Math.Max(20, _width / 2));
                var name = (first + index == _workingSetItemIndex ? "> " : "  ") + TerminalText.Evidence(entry.Name) + (entry.IsContainer ? "/" : "");
                var tone = first + index == _workingSetItemIndex ? FrameTone.Selection : FrameTone.Normal;
                if (first + index == _workingSetItemIndex) frame.Focus = (0, 3 + index);
                frame.Put(3 + index, 0, TerminalText.PadCell(TerminalText.Cell(name, nameWidth), nameWidth), tone: tone);
                frame.Put(3 + index, nameWidth, TerminalText.TailCell(" · " + TerminalText.PathEvidence(location), _width - nameWidth), tone: FrameTone.Muted);
            }
        }
        else
        {
            var sets = store.All;
            frame.Put(2, 0, _workingSetPending is { } pending ? $"Choose a set for {Many(pending.Length, "visible reference")}, or F7 to create one." : sets.Count == 0 ? "0 sets · F7 creates one" : $"{Many(sets.Count, "set")} · F7 creates · Enter opens", limit: _width, tone: FrameTone.Target);
            var first = Math.Clamp(_workingSetListIndex - page + 1, 0, Math.Max(0, sets.Count - page));
            for (var index = 0; index < page && first + index < sets.Count; ++index)
            {
                var set = sets[first + index];
                var focused = first + index == _workingSetListIndex;
                if (focused) frame.Focus = (0, 3 + index);
                var marker = "  ·  " + Many(set.Count, "reference");
                // The title is fitted to the width left after the two-character prefix and the
                // reference count, but is never narrower than four cells.
                var title = TerminalText.ReviewCell(TerminalText.Evidence(set.Title), Math.Max(4, _width - 2 - TerminalText.Width(marker)));
                frame.Put(3 + index, 0, (focused ? "> " : "  ") + title + marker, limit: _width, tone: focused ? FrameTone.Selection : FrameTone.Normal);
            }
        }
        if (_workingSetMode is WorkingSetMode.Name or WorkingSetMode.Delete)
            PutField(frame, _height - 3, _workingSetMode == WorkingSetMode.Delete ? "Type set name > " : _workingSetRenameTarget is null ? "New set > " : "Rename set > ");
        // The problem line uses the error tone in Delete mode or when the store is read-only.
        if (_workingSetProblem is { Length: > 0 } problem)
            frame.Put(_height - 2, 0, TerminalText.Cell(TerminalText.Evidence(problem), _width), tone: _workingSetMode == WorkingSetMode.Delete || store.IsReadOnly ? FrameTone.Error : FrameTone.Status);
        // FitKeys receives a long and a short key legend for the modes whose legends are long.
        frame.Put(_height - 1, 0, _workingSetMode switch
        {
            WorkingSetMode.Name => "Enter Save name   Ctrl+U Clear   Esc Back",
            WorkingSetMode.Delete => "Enter Remove set after exact name   Esc Keep references",
            WorkingSetMode.Items => FitKeys(_width, "P Panel   Enter Original   F5 Copy one   F6 Move server   F8 Remove ref   Esc Sets", "P Panel Enter Original F5 Copy F6 Move F8 Remove Esc Sets"),
            _ => store.All.Count == 0 ? $"F7 New set   Esc {WorkingSetReturnName}" : FitKeys(_width, $"Enter Open / Add references   F7 New   F2 Name   F8 Remove set   Esc {WorkingSetReturnName}", $"Enter Open/Add F7 New F2 Name F8 Remove Esc {WorkingSetReturnName}"),
        }, limit: _width, tone: FrameTone.Accent);
    }
}
