/*
 * Draws the synchronize review page, copies the focused item's name or path to the system
 * clipboard, and runs the Undo review from opening to submit or cancel. The sync page is laid out
 * from the top for the header, source, target, summary and notices, and from the bottom for
 * warnings, the typed-word field, the status line and the key footer; the item list fills the rows
 * between. A clipboard copy either writes an OSC 52 sequence through TerminalWriteRequested or
 * runs the clipboard writer on its own task, posting the result back through _owner and dropping
 * it if the session was disposed or a newer copy started. The Undo review holds a reservation
 * taken from the chosen job in OpenUndo, and CloseUndo disposes it whether the Undo was submitted
 * or canceled.
 */
using System.Buffers;
using LanteZo.Archives;
using LanteZo.Core;
using LanteZo.Core.Commands;
using LanteZo.Core.Compare;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Recovery;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Draws nothing when no review is open; as a side effect it stores the list height it computed
    /// in review.PageRows.
    /// </summary>
    private void DrawSyncReview(TerminalFrame frame)
    {
        var review = _sync;
        if (review is null) return;
        var target = review.SourceIsLeft ? review.Right : review.Left;
        var source = review.SourceIsLeft ? review.Left : review.Right;
        // Permanent only counts in Mirror mode, so a Permanent flag left set in another mode draws
        // neither the PERMANENT tag, DELETE labels nor the warning tone.
        var permanent = review.Permanent && review.Mode == SyncMode.Mirror;
        var shape = review.Mode.ToString().ToUpperInvariant() + (permanent ? " PERMANENT" : "");
        var direction = review.SourceIsLeft ? "left " + TerminalText.Arrow + " right" : "right " + TerminalText.Arrow + " left";
        frame.Put(0, 0, FitKeys(_width,
            $"=^.^=  SYNCHRONIZE  {shape}{(review.Replaces ? "" : " (no replacements)")}  {direction}",
            "=^.^=  SYNCHRONIZE  " + shape + "  " + direction), emphasis: true,
            tone: permanent ? FrameTone.Warning : FrameTone.Selected);
        // The path cell is never narrower than 10 columns, even on a terminal narrower than the
        // six-character label.
        frame.Put(1, 0, "From  " + TerminalText.TailCell(TerminalText.PathEvidence(source.Path), Math.Max(10, _width - 7)));
        frame.Put(2, 0, "To    " + TerminalText.TailCell(TerminalText.PathEvidence(target.Path), Math.Max(10, _width - 7)), tone: FrameTone.Target);
        var comparison = review.Comparison;
        // The summary is wrapped to one column less than the width, at least 20, and cut to three
        // lines.
        var summary = TerminalText.WordWrap(Many(comparison.Entries.Count(entry => entry.IsDifference),
            "difference") + " in " + Many(comparison.FoldersVisited, "folder") +
            (comparison.Complete ? "" : "; the comparison did not finish") +
            (review.Mode == SyncMode.Mirror
                ? "; removals go " + (review.Permanent ? "away PERMANENTLY" : "to " + TerminalText.TheBin)
                : ""), Math.Max(20, _width - 1)).Take(3).ToArray();
        // The summary is muted only for a finished, non-permanent comparison; otherwise it is
        // shown as a warning.
        for (var line = 0; line < summary.Length; line++)
            frame.Put(3 + line, 0, summary[line], tone: comparison.Complete && !permanent
                ? FrameTone.Muted : FrameTone.Warning);
        // An empty summary still reserves one row, so two summary lines put the notices at row 5
        // and none puts them at row 4.
        var itemRow = 3 + Math.Max(1, summary.Length);
        // The note about changed files that are kept takes precedence; the note about replaced
        // files appears only when no changed file is kept.
        var notices = review.KeptChanged == 0 ? [] : TerminalText.WordWrap(UiCount(review.KeptChanged) + " changed file" + (review.KeptChanged == 1 ? " is" : "s are") +
            " NOT updated: LanteZo replaces files only on a local Windows drive. Only new items are copied" +
            (review.Mode == SyncMode.Mirror ? " and extra ones removed." : "."), Math.Max(20, _width - 1)).Take(3).ToArray();
        if (notices.Length == 0)
        {
            var replaced = ReplacedFiles(review);
            if (replaced > 0)
                notices = TerminalText.WordWrap(Many(replaced, "file") +
                    " replaced: the old file is deleted once the new one is in place," +
                    " not kept in " + TerminalText.TheBin + "; Undo cannot restore its bytes.",
                    Math.Max(20, _width - 1)).Take(3).ToArray();
        }
        for (var line = 0; line < notices.Length; line++)
            frame.Put(itemRow + line, 0, notices[line],
                tone: FrameTone.Warning);

        var removing = PermanentRemovals(review);
        // One blank row follows the notices: notices at row 5 with two lines start the list at row
        // 8, and the Rows label, when shown, goes in that blank row 7.
        var itemsRow = itemRow + notices.Length + 1;
        // Everything that explains the page, in the same terms; the action
        // footer names what a key does, never repeats what a row says.
        var warning = new List<(string, FrameTone)>();
        // While confirming, no problem text is shown above the list; otherwise Problem wins over
        // Overlap.
        string problem = review.Confirming ? null : review.Problem ?? review.Overlap;
        var hasListing = !review.Confirming && review.Problem is null && review.Items.Count > 0;
        var warningRows = 0;
        if (review.Confirming && review.Word == PermanentConfirmation)
        {
            // Counts only included removals of folders, so the wording can say their contents go
            // with them.
            var folders = review.Items.Count(item => item.Action == SyncAction.Remove &&
                item.Include && item.CanInclude && item.Entry.IsFolder);
            warning.AddRange(TerminalText.WordWrap("Deletes " + Many(removing, "item") +
                " in the target PERMANENTLY" + (folders == 0 ? ""
                : folders == 1 ? ", the folder with all it holds" : ", folders with all they hold") +
                "; nothing goes to " + TerminalText.TheBin + ".",
                Math.Max(20, _width - 1)).Take(2).Select(line => (line, FrameTone.Warning)));
        }
        else if (review.Confirming)
        {
            warning.AddRange(TerminalText.WordWrap("Replaces " + Many(ReplacedFiles(review), "file") +
                " in the target; each old file is deleted, and Undo cannot restore its bytes.",
                Math.Max(20, _width - 1)).Take(2).Select(line => (line, FrameTone.Warning)));
        }
        if (problem is not null)
        {
            // The problem text gets the rows left above the bottom block, never fewer than 3,
            // keeping 3 back for the focused item's reason; with height 30 and the list at row 8
            // that is 30-4-8-3 = 15 rows.
            var cut = Math.Max(3, _height - 4 - itemsRow - (hasListing ? 3 : 0));
            var evidence = TerminalText.WordWrap(TerminalText.Evidence(problem), Math.Max(20, _width - 1)).ToList();
            // Lines past the cap are joined into the last kept line, so no text is dropped, though
            // that line can run past the wrapped width.
            if (evidence.Count > cut)
            {
                var capped = new List<string>();
                capped.AddRange(evidence.Take(cut - 1));
                capped.Add(string.Join(" ", evidence.Skip(cut - 1)));
                evidence = capped;
            }
            warningRows = evidence.Count;
            warning.AddRange(evidence.Select(line => (line, FrameTone.Warning)));
        }
        if (hasListing)
        {
            // The index is clamped, so an out-of-range Index still picks the first or last item.
            var item = review.Items[Math.Clamp(review.Index, 0, review.Items.Count - 1)];
            var reason = TerminalText.WordWrap("Reason  " + TerminalText.BarePathEvidence(
                item.Entry.RelativePath + (item.Entry.IsFolder ? "/" : ""),
                TerminalText.LocalPathStyle, review.Twins.Contains(item.Entry.RelativePath)) + ": " +
                TerminalText.Evidence(item.Reason), Math.Max(20, _width - 1)).ToList();
            // The reason keeps at most three rows; everything from the third row on is joined into
            // one.
            if (reason.Count > 3)
                reason = [reason[0], reason[1], string.Join(" ", reason.Skip(2))];
            warning.AddRange(reason.Select(line => (line, FrameTone.Muted)));
        }
        // While confirming, one extra row is counted for the typed-word field drawn under the
        // warnings.
        var blockEnd = warning.Count + (review.Confirming ? 1 : 0);
        // At least three rows are kept below the list, and enough for the problem text plus the
        // reason's three rows when both are shown.
        var listEnd = Math.Max(Math.Max(3, blockEnd), warningRows + (hasListing ? 3 : 0));
        // Both blocks end just above the status line at _height-2; with height 30 and a four-line
        // warning while confirming, blockEnd is 5, the warnings start at row 23 and the field sits
        // at row 27.
        var listStart = _height - 2 - listEnd;
        var warningRow = _height - 2 - blockEnd;
        for (var line = 0; line < warning.Count; line++)
            frame.Put(warningRow + line, 0, warning[line].Item1, tone: warning[line].Item2);
        if (review.Confirming)
            PutField(frame, warningRow + warning.Count, TypeWordLabel(review.Word), FrameTone.Warning);
        // The list always gets at least one row, even when the bottom block reaches up into it.
        var rows = Math.Max(1, listStart - itemsRow);
        if (review.Items.Count == 0)
            frame.Put(
                itemsRow,
                0,
                comparison.Complete
                    ? "The folders match: nothing to synchronize."
                    : "No difference was found, but the comparison did not finish.",
                tone: comparison.Complete
                    ? FrameTone.Success
                    : FrameTone.Warning
            );
        // Keeps the focused item near the middle of the page but never scrolls past the last full
        // page: with 50 items, 10 rows and Index 20, start is 15; with Index 48 it is 40.
        var start = Math.Clamp(review.Index - rows / 2, 0, Math.Max(0, review.Items.Count - rows));
        review.PageRows = rows;
        // The Rows label appears only when the items do not fit, and sits in the blank row above
        // the list.
        if (review.Items.Count > rows)
            frame.Put(itemsRow - 1, 0,
                $"Rows {UiCount(start + 1)}-{UiCount(Math.Min(review.Items.Count, start + rows))}/{UiCount(review.Items.Count)}",
                tone: FrameTone.Muted);
        for (var row = start; row < Math.Min(review.Items.Count, start + rows); row++)
        {
            var item = review.Items[row];
            // Every label is seven characters wide, so the checkbox, action and path columns stay
            // aligned.
            var action = item.Action switch
            {
                SyncAction.Copy => "copy   ",
                SyncAction.Update => "update ",
                SyncAction.Replace => "replace",
                SyncAction.Remove => permanent ? "DELETE " : "REMOVE ",
                _ => "keep   "
            };
            // Items that cannot be included, and every item while an overlap blocks the sync, show
            // a dash instead of a checkbox.
            var checkbox = item.CanInclude && review.Overlap is null ? (item.Include ? "[x]" : "[ ]") : " - ";
            var path = item.Entry.RelativePath + (item.Entry.IsFolder ? "/" : "");
            // The path column takes half the width less HashLabelWidth, at least 10 columns; the
            // reason follows after it.
            var width = Math.Max(10, _width / 2 - HashLabelWidth);
            var focused = row == review.Index;
            frame.Put(itemsRow + row - start, 0, $"{(focused ? ">" : " ")} {checkbox} {action} " +
                TerminalText.PadCell(TerminalText.TailCell(TerminalText.BarePathEvidence(
                    path, TerminalText.LocalPathStyle, review.Twins.Contains(item.Entry.RelativePath)), width), width) +
                " " + TerminalText.Evidence(item.Reason), emphasis: focused && !review.Confirming,
                tone: item.Action == SyncAction.Remove && item.Include ? FrameTone.Warning
                    : item.Include ? FrameTone.Default : FrameTone.Muted);
        }

        // The status line describes the planned actions and adds a PERMANENT note in the singular
        // or plural by the removal count.
        var description = LanteZo.Core.Compare.SyncPlanner.Describe(review.Items);
        string text = description + (removing switch
        {
            0 => "",
            1 => "; the removal is PERMANENT",
            _ => "; the removals are PERMANENT"
        });
        // A problem raised while confirming replaces the description in the status line, since the
        // upper block does not show it then.
        var refused = review.Confirming && review.Problem is not null;
        var notice = refused ? review.Problem : text;
        frame.Put(
            _height - 2,
            0,
            TerminalText.Evidence(
                review.Overlap is not null
                    ? "Synchronize is not offered; the note above says why."
                    : notice
            ),
            tone: review.Overlap is not null || refused || removing > 0
                ? FrameTone.Warning
                : FrameTone.Info
        );
        // The footer picks its keys by state in this order: a pending submit, confirmation, an
        // empty list, an overlap, then Mirror mode, which alone adds P Permanent.
        frame.Put(_height - 1, 0, review.SubmitPending != 0 ? "Esc Cancel the submit"
            : review.Confirming ? FitKeys(_width,
                "Enter Synchronize  Up/Down PgUp/PgDn Rows  Ctrl+U Clear  Esc Back to review",
                "Enter Sync  Up/Down PgUp/PgDn Rows  Esc Back to review") : review.Items.Count == 0 ? "Esc Back"
            : review.Overlap is not null
                ? "Up/Down PgUp/PgDn Rows  Esc Back"
            : review.Mode == SyncMode.Mirror
                ? FitKeys(_width,
                    "Enter Synchronize  Space Include  D Direction  M Mode  P Permanent  Esc Back",
                    "Enter Sync  Space Incl  D Dir  M Mode  P Permanent  Esc Back")
            : FitKeys(_width,
                "Enter Synchronize  Space Include  D Direction  M Mode  Esc Back",
                "Enter Sync  Space Incl  D Dir  M Mode  Esc Back"), tone: FrameTone.Accent);
    }
    /// <summary>
    /// Sets a problem on the open review, if any, so the refusal drawing can be exercised.
    /// </summary>
    internal void RefuseSyncForTests(string problem)
    {
        if (_sync is not null) _sync.Problem = problem;
    }

    /// <summary>
    /// Cancels the running tree comparison before dropping the review, so nothing keeps writing
    /// into a review that is no longer shown.
    /// </summary>
    private void DisposeSync()
    {
        CancelWork(_treeCompareStop);
        _treeCompareStop = null;
        _sync = null;
    }
    /// <summary>The launcher's channel to the terminal: sequences written
    /// outside the frame, such as OSC 52.</summary>
    internal event Action<string> TerminalWriteRequested;

    /// <summary>Writes text to the system clipboard through the chosen route and
    /// program; returns a failure note, or null when the text was copied.</summary>
    internal Func<TerminalClipboard.Route, string, string, string> SystemClipboardWriter
    {
        get; set;
    }

    /// <summary>
    /// With path false it copies the name, otherwise the full path. An Up entry counts as no focus,
    /// so the current folder is copied instead, and a search result uses its own parent folder
    /// rather than the panel's location.
    /// </summary>
    private void CopyFocused(bool path)
    {
        if (Active.Location is not { } place)
        { _status = "This panel has nothing to copy."; return; }
        var has = Active.TryGetFocused(out var focused) && focused.Kind != EntryKind.Up;
        var parent = has && focused.Tag is ResultTag found ? found.Parent : place;
        if (!path)
        {
            var name = has ? focused.Name : FolderName(place);
            if (string.IsNullOrEmpty(name))
            { _status = "This folder has no name to copy; Copy path copies its path."; return; }
            CopyToSystemClipboard("name", name, TerminalText.Evidence, StatusEvidence);
            return;
        }
        if (parent.IsFileSystem)
        {
            // Local items are joined with Path.Join; with nothing focused, the folder's own path
            // is copied.
            var full = has ? Path.Join(parent.Path, focused.Name) : parent.Path;
            CopyToSystemClipboard("path", full, TerminalText.BarePathEvidence, StatusEvidence);
            return;
        }
        // Remote paths are resolved by the owning SFTP provider and joined with RemotePath, not
        // with the local path rules.
        if (_remote is { } remote && remote.Owns(parent))
        {
            var folder = remote.Provider.Resolve(parent);
            CopyToSystemClipboard("path", has ? RemotePath.Combine(folder, focused.Name) : folder,
                TerminalText.Evidence, StatusEvidence);
            return;
        }
        _status = "Copy path covers local items and SFTP servers; here Copy name copies the name.";
    }

    /// <summary>The folder's own name: a local listing's final component, or the
    /// remote path's last segment. Null where there is no name to give.</summary>
    private string FolderName(Location location)
    {
        // Trimming the trailing separator makes a path with a trailing slash give its last
        // folder's name; a drive root gives an empty name, which CopyFocused reports as having no
        // name.
        if (location.IsFileSystem) return Path.GetFileName(Path.TrimEndingDirectorySeparator(location.Path));
        if (_remote is { } remote && remote.Owns(location))
        {
            var full = remote.Provider.Resolve(location).TrimEnd('/');
            // A remote root of "/" trims to nothing and gives null; "/home/user/" gives "user".
            return full.Length == 0 ? null : full[(full.LastIndexOf('/') + 1)..];
        }
        return null;
    }

    /// <summary>
    /// The escape function is applied only when TerminalClipboard.NeedsEscape flags the text, and
    /// the report names the escaped form and the reason.
    /// </summary>
    private void CopyToSystemClipboard(string what, string text, Func<string, string> escape,
        Action<string> report)
    {
        var (route, program, unavailable) = TerminalClipboard.Choose();
        if (route == TerminalClipboard.Route.None)
        { report(TerminalText.Evidence(unavailable)); return; }
        var escaped = TerminalClipboard.NeedsEscape(text);
        var copied = escaped ? escape(text) : text;
        var form = escaped ? " in escaped form" : "";
        var why = escaped ? ": it holds a line break, control or bidi character" : "";
        // The generation is raised before either route, so an OSC 52 copy or a newer copy also
        // makes any pending background result stale.
        var generation = ++_systemCopyGeneration;
        if (route == TerminalClipboard.Route.Osc52)
        {
            var write = TerminalWriteRequested;
            // With no listener on TerminalWriteRequested, nothing is sent and the failure is
            // reported at once.
            if (write is null) { report("Nothing copied: no terminal is attached for OSC 52."); return; }
            write(TerminalClipboard.Osc52(copied));
            report($"Sent the {what}{form} to your terminal's clipboard (OSC 52){why}.");
            return;
        }
        // A session given no writer of its own uses the shared default, read at each copy.
        var writer = SystemClipboardWriter ?? DefaultSystemClipboardWriter;
        report("Copying the " + what + "…");
        // LongRunning gives a possibly slow clipboard program its own thread instead of holding a
        // pool thread; the result returns to the session through _owner.TryPost.
        Task.Factory.StartNew(() =>
        {
            string failure;
            try { failure = writer(route, program, copied); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { failure = ex.Message; }
            _owner.TryPost(() =>
            {
                // Results from a disposed session or from an older copy are dropped, so only the
                // latest copy's outcome reaches the status.
                if (_disposed || generation != _systemCopyGeneration) return;
                report(failure is null
                    ? $"Copied the {what}{form} to the clipboard ({TerminalClipboard.Name(route)}){why}."
                    : "The " + what + " was not copied: " + TerminalText.Evidence(failure));
                Changed?.Invoke();
            });
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>Tells the operator that keys typed while the terminal's replies
    /// are pending are dropped.</summary>
    internal void WaitForTerminalReplies()
    {
        if (_disposed) return;
        _status = "Waiting for the terminal's replies; keys typed now are dropped";
        Changed?.Invoke();
    }

    internal Func<Exception> RemoteEditCreationFailureForTests { get; set; }

    /// <summary>
    /// The same stage name is parsed into each archive operation that is active; Enum.Parse throws
    /// ArgumentException if the name is not a member of that operation's enum.
    /// </summary>
    internal void SetArchiveStageForTests(string stage)
    {
        if (_archiveDelete is not null) _archiveDelete.Stage = Enum.Parse<ArchiveDeleteStage>(stage);
        if (_archiveAdd is not null) _archiveAdd.Stage = Enum.Parse<ArchiveAddStage>(stage);
        if (_archiveFolder is not null) _archiveFolder.Stage = Enum.Parse<ArchiveFolderStage>(stage);
    }

    private void OpenUndo(Job chosen)
    {
        if (_foregroundLost || ExitPending()) return;
        // When UnwindTo handles an Undo review page, no new reservation is taken.
        if (UnwindTo(judged => judged == Page.UndoReview)) return;
        var jobs = _jobs.Jobs;
        // Only one Undo may run at a time; any unfinished job carrying an UndoPlan blocks another.
        if (jobs.Any(job => job.Request.UndoPlan is not null && !job.State.IsFinished()))
        {
            _status = "An Undo is still running. F12 shows it in Operations.";
            return;
        }
        var latest = jobs.Where(job => job.State.IsFinished()).MaxBy(job => job.FinishedUtc);
        var job = chosen ?? jobs.Where(candidate => candidate.CanUndo).MaxBy(candidate => candidate.FinishedUtc);
        // With no job chosen, if the most recently finished job recorded no Undo steps because it
        // was truncated, an older job is not undone past it.
        if (chosen is null && latest is not null && latest.UndoTruncated && latest != job)
        {
            _status = "The last operation changed over " + UiCount(RemoteDescendantLimit) + " items and recorded no Undo steps.";
            return;
        }
        if (job is null || !job.CanUndo)
        {
            _status = chosen is { Kind: JobKind.Copy }
                ? "Copies have no Undo. The copied target stays."
                : "Nothing here has a guarded Undo step.";
            return;
        }
        // A null reservation means the job's Undo can no longer be reserved; the page is not
        // opened.
        var reservation = job.TryReserveUndo();
        if (reservation is null)
        {
            _status = "This job's Undo is no longer available.";
            return;
        }
        _undoReservation = reservation;
        _undoMostRecent = chosen is null;
        // Records whether finished jobs exist that are newer than the one being undone.
        _undoNewer = latest is not null && latest != job;
        _undoOffset = 0;
        // Returns to the panels rather than to an overlay page that was showing.
        _undoReturn = IsOverlay(VisiblePage) ? Page.Panels : _page;
        ShowPage(Page.UndoReview);
    }

    private void UndoReviewKey(KeyChord key)
    {
        // Chords with modifiers are ignored on this page.
        if (key.Mods != KeyMods.None) return;
        switch (key.Key)
        {
            case "Escape":
                CloseUndo();
                _status = "Undo canceled; nothing changed.";
                break;
            case "Up":
                _undoOffset = Math.Max(0, _undoOffset - 1);
                break;
            case "Down":
                // Down has no upper bound here; it only adds to the offset.
                _undoOffset++;
                break;
            case "F3":
            {
                if (_undoReservation is not { } reservation) break;
                var twins = UndoTwins(reservation.Plan);
                // Lists the plan's steps in reverse of their recorded order, each with its name
                // and, where there is one, its target, marking names that appear in twins.
                OpenFullNames("UNDO", reservation.Plan.Steps.Reverse().Select(step =>
                {
                    var judged = StepItem(step);
                    return judged.Name is null ? StepItem(step).Prefix.Trim()
                        : judged.Prefix.Trim() + "  " +
                            FullNameLine(judged.Name, true, twins.Contains(judged.Name)) +
                            (judged.Target is null ? ""
                                : judged.Arrow + FullNameLine(judged.Target, true, twins.Contains(judged.Target)));
                }));
                break;
            }
            case "PageUp":
                // Page moves use _undoPage, and the offset never goes below zero.
                _undoOffset = Math.Max(0, _undoOffset - _undoPage);
                break;
            case "PageDown":
                _undoOffset += _undoPage;
                break;
            case "Enter":
                SubmitUndo();
                break;
        }
    }

    private void SubmitUndo()
    {
        // If accepting is blocked by the terminal size, the flag is set and the review stays open
        // with its reservation.
        if (!CanAccept)
        {
            _sizeBlockedApproval = true;
            return;
        }
        lock (_admission)
        {
            // Under the admission lock, the exit, foreground and reservation checks are repeated
            // so a submit cannot race shutdown.
            if (_exitWhenIdle || _foregroundLost || _undoReservation is not { } reservation) return;
            try
            {
                var accepted = _jobs.SubmitUndo(reservation);
                _status = accepted.ShortId + " Undo accepted - F12 opens Operations";
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or NotSupportedException or IOException)
            {
                // Only these exception types are reported as a refusal; any other exception is not
                // caught here.
                _status = "Undo could not start: " + exception.Message + " The recorded steps stay available.";
            }
            finally
            {
                // The page closes and the reservation is disposed whether the job was accepted or
                // refused.
                CloseUndo();
            }
        }
    }

    private void CloseUndo()
    {
        CloseUndoModel();
        ClosePage(Page.UndoReview, _undoReturn);
    }

    private void CloseUndoModel()
    {
        // Disposing the reservation can run more than once, since the field is cleared afterward.
        _undoReservation?.Dispose();
        _undoReservation = null;
    }

    /// <summary>
    /// Leaves nine rows for the page's other lines, so a 24-row terminal lists 15 steps, and never
    /// fewer than one.
    /// </summary>
    private int UndoListHeight => Math.Max(1, _height - 5 - 4);
}
