/*
 * Runs the local hex patch editor of the terminal session. Opening checks the focused listing
 * entry, asks for path approval, then builds the editor and looks for a matching save journal on a
 * worker task. The result is posted back to the owner thread, where it becomes the shared `_hex`
 * run. Later edits are staged in memory through a byte review, and saves and recovery actions go
 * through one busy-guarded worker. Stale background results are dropped by checking `_disposed`,
 * the current `_hex` run, `_hexOpening` or a review generation before they touch state. The same
 * run drives drawing, and `_page` selects the footer, prompt and review layout.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using System.Buffers;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Stores the chosen Save As path and shows the review page at once with no review yet. The
    /// folder check then runs off the owner thread, and its result is applied only if the session
    /// still shows this run's review for the same request.
    /// </summary>
    private void ReviewHexSaveAsDestination(HexRun run, string destination)
    {
        run.Destination = destination;
        run.DestinationReview = null;
        run.ReviewOffset = 0;
        _page = Page.HexSaveAsReview;
        // Called before the worker starts, so the question is up while the folder check is still
        // running.
        AskFirst(_entries[^1]);
        // Each call bumps the generation, so a slower, older check that posts after a newer one
        // fails the comparison below and is dropped.
        long generation = ++run.DestinationReviewGeneration;
        _ = Task.Run(() =>
        {
            DestinationPathReview? review = null;
            string? problem = null;
            try
            {
                var directory = Path.GetDirectoryName(destination)
                    ?? throw new IOException("Choose a destination inside a folder.");
                // The no-op callback is passed only to satisfy `Capture`; this path needs just the
                // captured review, not progress.
                review = DestinationPathReview.Capture(directory, _jobs.FileOperations, () => { });
                // A destination whose folder would have to be created is rejected. Save As writes
                // only into folders that already exist.
                if (review.CreatesDirectory)
                    throw new IOException("Save As needs an existing destination folder.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                // Only the listed I/O, access and argument failures become a shown problem. Any
                // other exception ends the worker task without posting.
                problem = ex.Reason();
            }
            _owner.TryPost(() =>
            {
                // Drops the result if the session was disposed, another hex run replaced this one,
                // the review page is no longer live, or a newer review started.
                if (_disposed || !ReferenceEquals(_hex, run) || !IsLive(Page.HexSaveAsReview)
                    || run.DestinationReviewGeneration != generation)
                    return;
                if (problem is not null)
                {
                    run.Message = "Destination review failed: " + problem;
                    // A failed review goes back to the Save As input, with the reason kept in the
                    // run's message.
                    Become(IsHexPage, Page.HexSaveAs);
                }
                else run.DestinationReview = review;
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Plain entry point; the path approval step has not run yet.
    /// </summary>
    private void OpenHexEditor() => OpenHexEditor(false);

    /// <summary>
    /// Runs in two passes. The first pass validates the focus and asks `WhenPanelPathAllowed`,
    /// which may call back with `pathChecked` true. Only that second pass starts the open.
    /// </summary>
    private void OpenHexEditor(bool pathChecked)
    {
        // Nothing opens while an exit is pending.
        if (ExitPending()) return;
        EntryData raw = default;
        // Editing needs a focused, plain local file in a fully loaded listing with no refresh or
        // issues, and a foreground that was not lost. Links, reparse points, encrypted and
        // unavailable entries are refused.
        if (_foregroundLost || Active.Location is not { IsFileSystem: true } d ||
            Active.State != ListingState.Complete || Active.IsRefreshing ||
            Active.Issues.Count > 0 || !Active.TryGetFocused(out raw) ||
            raw.Kind != EntryKind.File || raw.Has(EntryFlags.Symlink | EntryFlags.ReparsePoint |
                EntryFlags.Reparse | EntryFlags.Encrypted | EntryFlags.Unavailable))
        {
            _status = "Focus an ordinary local file in a complete listing to edit its existing bytes.";
            return;
        }
        // The path comes from the listing's folder plus the entry name captured in `raw`.
        var path = Path.Join(d.Path, raw.Name);
        if (!pathChecked)
        {
            WhenPanelPathAllowed(path, () => OpenHexEditor(true));
            return;
        }
        // The focused item, its listing and its index are captured now. The posted step can then
        // confirm the same entry is still at that index before taking ownership of the editor.
        var item = Active.GetItemRef(Active.FocusedStoreIndex);
        var sourceListing = Active;
        int sourceIndex = Active.FocusedStoreIndex;
        // Each open gets a new number. A later open, or any other bump of `_hexOpening`, makes
        // this one stale when its result is posted.
        var opening = ++_hexOpening;
        var openingStatus = "Opening a protected hex editor for " + path.PathEvidence() + "…";
        StatusEvidence(openingStatus);
        _ = Task.Run(() =>
        {
            try
            {
                // The editor is built from the size and modified time seen in the listing. If
                // construction fails, the I/O catches below report it.
                var editor = new TerminalHexEditor(path, raw.Size, raw.Modified);
                HexSaveJournal.FileIdentity? identity = null;
                HexRecoveryRecord? interrupted = null;
                HexRecoveryInspection? inspection = null;
                // A pending journal of an interrupted save of this very file opens the editor on
                // its interrupted page; an unreadable journal closes the editor again.
                try
                {
                    // The identity is read once here, so the posted step can detect a change of
                    // the held file between this scan and taking ownership.
                    identity = editor.TargetIdentity;
                    // Only the first pending journal whose record matches this path, length and
                    // identity is used; the loop stops there.
                    foreach (var journal in HexSaveJournal.Pending(_paths.HexRecoveryDirectory))
                        if (HexSaveJournal.Read(journal) is { } record && record.Matches(path, editor.Length, identity))
                        { interrupted = record; break; }
                }
                catch { editor.Dispose(); throw; }
                // Everything after this point runs on the owner thread, where session state is
                // changed.
                _owner.TryPost(() =>
                {
                    // If the user moved off the panels or a newer open began, no HexRun will
                    // own this editor, so it is disposed here.
                    if (_disposed || _hexOpening != opening || VisiblePage != Page.Panels)
                    {
                        editor.Dispose();
                        return;
                    }
                    // Re-checks identity and the journal match on the owner thread. A file that
                    // changed after the scan is not opened on a recovery page built for other
                    // bytes.
                    if (interrupted is not null
                        && (identity?.Equals(editor.TargetIdentity) != true
                            || !interrupted.Matches(path, editor.Length, identity)))
                    {
                        var mismatch = "The held file changed while opening its interrupted-save state, so no original bytes were compared.";
                        StatusEvidence(mismatch);
                        editor.Dispose();
                        return;
                    }
                    // The source listing must still be a file-system listing holding the same
                    // entry at the captured index; otherwise the editor is released unused.
                    if (sourceListing.Location is not { IsFileSystem: true } ||
                        sourceIndex >= sourceListing.TotalCount ||
                        !sourceListing.GetItemRef(sourceIndex).SameEntry(item))
                    {
                        var stale = "The focused file changed before its editor opened; no bytes were changed.";
                        StatusEvidence(stale);
                        editor.Dispose();
                        return;
                    }
                    // The new run owns the editor from here. Busy starts true when a journal was
                    // found, so edits and saves wait for the verification below.
                    _hex = new HexRun(editor)
                    {
                        Busy = interrupted is not null,
                        Interrupted = interrupted,
                        Inspection = inspection,
                        JournalPath = interrupted?.JournalPath,
                        Cursor = 0,
                        Message = interrupted is not null
                            ? "Original bytes verified. Its journal's saved exit allows finishing; a save that stopped before its own original check must be rolled back first."
                            : editor.Length == 0
                                ? "This empty file stays fixed at zero bytes."
                                : "Use arrows or HJKL. E edits a byte; S reviews writing it in place; A saves a new copy.",
                    };
                    // The reader loads pages on its own; each loaded page redraws the editor while
                    // it is still the current one.
                    editor.PageLoaded += () => _owner.TryPost(() =>
                    {
                        if (!_disposed && ReferenceEquals(_hex?.Editor, editor)) Changed?.Invoke();
                    });
                    // A found journal opens on the interrupted page; otherwise on the normal
                    // editor page.
                    ShowPage(interrupted is null ? Page.HexEdit : Page.HexInterrupted);
                    // The opening status is set only when the path approval callback runs.
                    WhenPanelPathAllowed(path, () => _status = openingStatus);
                    var recoveryPath = interrupted?.JournalPath;
                    if (recoveryPath is not null)
                    {
                        StatusEvidence("Checking interrupted bytes for " + path.PathEvidence()
                            + "; no save or rollback has started until verification finishes.");
                        // The inspection task is kept in `Work` on the run while the journal's
                        // ranges are checked off the owner thread.
                        _hex.Work = Task.Run(() =>
                        {
                            HexRecoveryInspection? checkedInspection = null;
                            string? problem = null;
                            try
                            {
                                // `Inspect` may return null, which the posted step below treats as
                                // bytes not loaded yet.
                                checkedInspection = editor.Inspect(interrupted);
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                or InvalidDataException)
                            {
                                problem = ex.Reason();
                            }
                            _owner.TryPost(() =>
                            {
                                // The result is dropped if the session closed or another editor
                                // replaced this one.
                                if (_disposed || !ReferenceEquals(_hex?.Editor, editor)
                                    || !ReferenceEquals(_hex.Work, _hex.Work))
                                    return;
                                if (problem is not null)
                                {
                                    _hex.Message = "Interrupted-save verification failed: " + problem;
                                    StatusEvidence(_hex.Message);
                                    Become(IsHexPage, Page.HexInterrupted);
                                }
                                else if (checkedInspection is null)
                                {
                                    _hex.Message = editor.ReadError ?? "Loading bytes to verify the interrupted save.";
                                    StatusEvidence(_hex.Message);
                                    Become(IsHexPage, Page.HexInterrupted);
                                }
                                else
                                {
                                    // Only a completed inspection clears `Busy`. A blocker, if
                                    // any, replaces the default message and hides the finish and
                                    // roll-back keys when drawn.
                                    _hex.Busy = false;
                                    _hex.Inspection = checkedInspection;
                                    _hex.Message = checkedInspection.Blocker
                                        ?? "Original bytes verified. Its journal's saved exit allows finishing; a save that stopped before its own original check must be rolled back first.";
                                    StatusEvidence(_hex.Message);
                                }
                                Changed?.Invoke();
                            });
                        });
                    }
                    if (recoveryPath is null)
                        StatusEvidence("Once a unique lock and file identity are held, reading this held file's existing bytes starts automatically.");
                    Changed?.Invoke();
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed open is reported only as a status line; no run is created, so `_hex`
                // stays as it was.
                var problem = ex.Reason();
                _owner.TryPost(() =>
                {
                    // A failed open is shown only while this open is still current and the panels
                    // are shown.
                    if (!_disposed && _hexOpening == opening && VisiblePage == Page.Panels)
                        _status = problem;
                });
            }
            catch (InvalidDataException ex)
            {
                // This catch sees the journal read failure rethrown after the inner catch disposed
                // the editor.
                var problem = ex.Message;
                _owner.TryPost(() =>
                {
                    if (!_disposed && _hexOpening == opening && VisiblePage == Page.Panels)
                    {
                        // An unreadable journal closed the editor again; it stays for the hex
                        // recovery review.
                        StatusEvidence("Interrupted journal needs recovery review: " + problem);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Uses 8 bytes per row unless the width fits the offset digits plus 72 cells. For example, 8
    /// digits at width 79 gives 79 &lt; 80, so 8 bytes per row; width 80 gives 16.
    /// </summary>
    private int HexEditorPerRow(long length) => _width < TerminalText.HexOffsetDigits(length) + 72 ? 8 : 16;

    /// <summary>
    /// Places the copy next to the original. For example, `C:\a\report.txt` becomes `C:\a\report
    /// (edited).txt`.
    /// </summary>
    private static string SuggestHexCopyName(string path) => Path.Combine(Path.GetDirectoryName(path)!,
        Path.GetFileNameWithoutExtension(path) + " (edited)" + Path.GetExtension(path));

    /// <summary>
    /// Prepares a before and after review of `replacement` at the cursor without changing the
    /// file's length. It leaves the review page closed until the original bytes can be read in
    /// full.
    /// </summary>
    private void ReviewHexValue(HexRun run, byte[] replacement)
    {
        // The replacement must fit in the bytes left after the cursor. For a 10-byte file with the
        // cursor at 8, a 3-byte value fails because 3 > 2.
        if (replacement.Length > run.Editor.Length - run.Cursor)
        {
            run.PendingValue = null;
            run.Message = "The edit extends past the original end; this editor never changes file length.";
            return;
        }
        var before = new byte[replacement.Length];
        // A short or failed read means the bytes are not loaded yet or cannot be read.
        if (!run.Editor.TryRead(run.Cursor, before, out int count) || count != before.Length)
        {
            // When there is no read error, the value is kept pending so the review can reopen once
            // the page loads. A read error drops it.
            run.PendingValue = run.Editor.ReadError is null ? replacement : null;
            run.Message = run.Editor.ReadError is { } err ? "Cannot review the selected bytes: " + err : "Loading the selected bytes; their review opens automatically.";
            return;
        }
        run.PendingValue = null;
        run.Before = before;
        run.After = replacement;
        run.Message = "Review the original and replacement bytes before staging this change.";
        // The page changes only after both the before and after arrays are set.
        _page = Page.HexValueReview;
    }

    /// <summary>
    /// Moves the review scroll offset and reports whether the key was handled. Any key with
    /// modifiers is left to other handlers.
    /// </summary>
    private bool ScrollHexReview(HexRun run, KeyChord key)
    {
        if (key.Mods != KeyMods.None) return false;
        // A page step is the screen height minus six rows, and at least one row.
        int size = Math.Max(1, _height - 6);
        switch (key.Key)
        {
            case "Up": run.ReviewOffset = Math.Max(0, run.ReviewOffset - 1); return true;
            // Down, PageDown and End put no upper limit on the offset here.
            case "Down": run.ReviewOffset++; return true;
            case "PageUp": run.ReviewOffset = Math.Max(0, run.ReviewOffset - size); return true;
            case "PageDown": run.ReviewOffset += size; return true;
            case "Home": run.ReviewOffset = 0; return true;
            case "End": run.ReviewOffset = int.MaxValue; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Accepts 1 to 8 bytes written as pairs of hex digits, with whitespace ignored anywhere. For
    /// example, "0A FF" compacts to "0AFF" and gives two bytes. A 1-, 3- or 18-digit entry fails on
    /// length.
    /// </summary>
    private static bool TryParseHexBytes(string text, out byte[]? bytes, out string? problem)
    {
        bytes = null;
        var compact = new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        // The problem text is set before the checks, so every false return carries it. Success
        // clears it.
        problem = "Enter 1 to 8 bytes as two hex digits each, with optional spaces.";
        if (compact.Length is < 2 or > 16 || (compact.Length & 1) != 0) return false;
        try
        {
            // Non-hex characters of the right length raise `FormatException`, which is turned into
            // a false result.
            bytes = Convert.FromHexString(compact);
            problem = null;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one save or recovery `action` off the owner thread and applies its outcome on the owner
    /// thread. A run already busy ignores the call, so only one journaled action can run per run.
    /// </summary>
    private void BeginHexWork(HexRun run, Func<string> action, Action success)
    {
        if (run.Busy) return;
        run.Busy = true;
        _page = Page.HexSaving;
        run.Work = Task.Run(() =>
        {
            string? result = null;
            string? problem = null;
            string? journal = null;
            HexRecoveryRecord? interrupted = null;
            HexRecoveryInspection? inspection = null;
            HexRecoveryInspection? afterFailure = null;
            try
            {
                // The direct-mutation scope from the jobs object covers only the action and is
                // released before any journal inspection.
                using var mutation = _jobs.BeginDirectMutation();
                result = action();
            }
            catch (HexSaveInterruptedException ex)
            {
                // An interrupted save carries its journal path. The journal is read and inspected
                // so the run can switch to the recovery page.
                journal = ex.JournalPath;
                problem = ex.Message;
                try
                {
                    interrupted = HexSaveJournal.Read(journal);
                    inspection = run.Editor.Inspect(interrupted);
                }
                catch (Exception inspectError) when (inspectError is IOException or InvalidDataException
                    or UnauthorizedAccessException)
                {
                    // A journal that cannot be read yet still moves to the interrupted page with
                    // its path, but with no record or inspection.
                    problem += " Journal cannot be read yet: " + inspectError.Message;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                problem = ex.Reason();
            }
            // When a recovery action fails on a run that already had a journal, that journal is
            // inspected again so the shown ranges match the bytes now on disk.
            if (problem is not null && run.Interrupted is { } journalBeforeFailure)
            {
                try { afterFailure = run.Editor.Inspect(journalBeforeFailure); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidDataException)
                { problem += " Current journal state could not be read: " + ex.Message; }
            }
            _owner.TryPost(() =>
            {
                // `Busy` is cleared before the stale check, so a run that was replaced is not left
                // busy.
                run.Busy = false;
                if (_disposed || !ReferenceEquals(_hex, run)) return;
                // A problem takes precedence over the action's result text; with neither, a
                // neutral message is shown.
                run.Message = problem ?? result ?? "Hex action ended.";
                if (afterFailure is not null) run.Inspection = afterFailure;
                if (journal is not null)
                {
                    run.Interrupted = interrupted;
                    run.Inspection = inspection;
                    run.JournalPath = journal;
                    Become(IsHexPage, Page.HexInterrupted);
                }
                else if (problem is null) success();
                else Become(IsHexPage, run.Interrupted is null && run.JournalPath is null ? Page.HexSave : Page.HexInterrupted);
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Draws a window of rows around the cursor, with hex values, ASCII and highlights for the
    /// cursor and changed bytes. It then adds a wrapped message and a footer chosen by the current
    /// page.
    /// </summary>
    private void DrawHexEditor(TerminalFrame frame)
    {
        if (_hex is null) return;
        // Both write review pages replace the whole byte view.
        if (_page is Page.HexSaveReview or Page.HexSaveAsReview)
        {
            DrawHexWriteReview(frame, _hex);
            return;
        }
        var editor = _hex.Editor;
        int per = HexEditorPerRow(editor.Length);
        int digits = TerminalText.HexOffsetDigits(editor.Length);
        // Hex values start after the offset digits, a space, the separator and a space, so at
        // `digits + 3`.
        int asciiStart = digits + 3;
        // Ten rows are kept for the header and footer, and at least one byte row is shown.
        int offsetRows = Math.Max(1, _height - 10);
        // Keeps the cursor row near the middle of the window. For example, cursor 4660 with 16 per
        // row and 20 rows gives row 291, minus 10, so the window starts at byte 4496.
        long first = Math.Max(0, _hex.Cursor / per - offsetRows / 2) * per;
        var bytes = new byte[(int)Math.Min((long)offsetRows * per, editor.Length - first)];
        int count = 0;
        // No bytes are read while a worker is busy, so the byte rows stay empty during saving and
        // verification.
        bool readable = !_hex.Busy && editor.TryRead(first, bytes, out count);
        frame.Put(0, 0, "=^.^=  HEX PATCH / LOCAL  " + (_hex.Busy ? "SAVING" : "FIXED LENGTH"), emphasis: true, tone: FrameTone.Label);
        frame.Put(1, 0, TerminalText.TailCell(TerminalText.PathEvidence(editor.Path), _width), role: TerminalRole.Path);
        frame.Put(2, 0, $"Byte 0x{_hex.Cursor:X} / 0x{editor.Length - 1:X}   {UiCount(editor.DirtyBytes)} changed, {UiCount(editor.TouchedBytes)} touched, staging limit 8 MiB", tone: editor.DirtyBytes > 0 ? FrameTone.Selected : FrameTone.Info, limit: _width);
        frame.Put(3, 0, "OFFSET".PadRight(digits + 1) + new string(' ', per * 3 - 1) + "   ASCII" + (editor.DirtyBytes > 0 ? "   * staged" : ""), tone: FrameTone.Info, limit: _width);
        // Rows stop at the number of bytes actually read, so a short read shows only the full and
        // partial rows it filled.
        for (int shownRow = 0; shownRow < offsetRows && shownRow * per < count; shownRow++)
        {
            int n = Math.Min(per, count - shownRow * per);
            var source = bytes.AsSpan(shownRow * per, n);
            string values = string.Join(' ', source.ToArray().Select(value => value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
            string ascii = new string(source.ToArray().Select(value => value is >= 32 and <= 126 ? (char)value : '.').ToArray());
            long rowStart = first + shownRow * per;
            string separator = TerminalGlyphs.VerticalLine;
            // The values are padded to a full row's width, so the ASCII column stays aligned on a
            // short last row.
            string text = $"{rowStart.ToString("X" + digits, System.Globalization.CultureInfo.InvariantCulture)} {separator} {values.PadRight(per * 3 - 1)} {separator} {ascii}";
            frame.Put(4 + shownRow, 0, text, limit: _width, tone: (shownRow & 1) == 0 ? FrameTone.Default : FrameTone.Info);
            for (int index = 0; index < n; index++)
            {
                long position = rowStart + index;
                // The cursor and changed bytes are drawn again over the plain row, in both the hex
                // and ASCII columns.
                if (position == _hex.Cursor || editor.IsModified(position))
                {
                    // A changed byte under the cursor is shown as the cursor, without the
                    // changed-byte role.
                    var role = editor.IsModified(position) && position != _hex.Cursor
                        ? TerminalRole.ChangedByte : (TerminalRole?)null;
                    frame.Put(4 + shownRow, asciiStart + index * 3, source[index].ToString("X2", System.Globalization.CultureInfo.InvariantCulture), position == _hex.Cursor, tone: editor.IsModified(position) ? FrameTone.Warning : FrameTone.Target, role: role);
                    // The star sits in the space that follows the two hex digits.
                    if (editor.IsModified(position)) frame.Put(4 + shownRow, asciiStart + 2 + index * 3, "*", tone: FrameTone.Warning);
                    frame.Put(4 + shownRow, asciiStart + per * 3 + 2 + index, ascii[index].ToString(), position == _hex.Cursor, tone: editor.IsModified(position) ? FrameTone.Warning : FrameTone.Target, role: role);
                }
            }
        }
        // The loading note appears only when nothing was read and no worker is running.
        if (!readable && !_hex.Busy && count == 0) frame.Put(4, 0, "Loading held file bytes…", tone: FrameTone.Info);
        var areaIssue = editor.ReadError;
        // A read error takes precedence over the run's message.
        var messageRows = TerminalText.WordWrap(areaIssue is { Length: > 0 }
            ? TerminalText.Evidence("Read error: " + areaIssue) : _hex.MessageShown,
            Math.Max(1, _width - 1)).ToList();
        // Keeps at most two message rows by joining everything after the first row into the
        // second, which the width limit then cuts.
        if (messageRows.Count > 2)
            messageRows = [messageRows[0], string.Join(" ", messageRows.Skip(1))];
        // Message rows end just above the four footer rows.
        for (int row = 0; row < messageRows.Count; row++)
            frame.Put(_height - 4 - messageRows.Count + row, 0, messageRows[row], limit: _width,
                tone: editor.ReadError is not null ? FrameTone.Error : FrameTone.Info);
        switch (_page)
        {
            case Page.HexValue:
                PutField(frame, _height - 3, "New hex bytes > ", tone: FrameTone.Target);
                frame.Put(_height - 1, 0, "Enter Review bytes  Esc Back", tone: FrameTone.Label);
                break;
            case Page.HexValueReview:
                frame.Put(_height - 4, 0, $"At 0x{_hex.Cursor:X}: {Convert.ToHexString(_hex.Before ?? [])} {TerminalText.Arrow} {Convert.ToHexString(_hex.After ?? [])}", tone: FrameTone.Target, limit: _width);
                frame.Put(_height - 2, 0, FitKeys(_width, "This stages bytes in memory; S separately reviews writing the original file.", "Stages bytes in memory; S reviews the write separately."), tone: FrameTone.Error, limit: _width);
                frame.Put(_height - 1, 0, "Enter Stage these exact bytes  Esc Edit input", tone: FrameTone.Label);
                break;
            case Page.HexGoTo:
                PutField(frame, _height - 3, "Hex offset > ", tone: FrameTone.Target);
                frame.Put(_height - 1, 0, "Enter Go  Esc Back", tone: FrameTone.Label);
                break;
            case Page.HexSaveAs:
                PutField(frame, _height - 3, "New file > ", tone: FrameTone.Target);
                frame.Put(_height - 1, 0, "Enter Review new file  Esc Back", tone: FrameTone.Label);
                break;
            case Page.HexSaving:
                frame.Put(_height - 2, 0, "Writing and checking; this step cannot be canceled midway.", tone: FrameTone.Error);
                frame.Put(_height - 1, 0, "Waiting for the journaled action to finish…", tone: FrameTone.Label);
                break;
            case Page.HexInterrupted:
                frame.Put(_height - 4, 0, FitKeys(_width, "Interrupted in-place save; the original may hold a mix of old and new ranges.", "Interrupted in-place save: old and new ranges may mix."), tone: FrameTone.Error);
                frame.Put(_height - 3, 0, _hex.Interrupted is { } jr ? "Journal " + TerminalText.TailCell(TerminalText.PathEvidence(jr.JournalPath), Math.Max(12, _width - 9)) : FitKeys(_width, "The journal could not be read; keep it for a later recovery review.", "The journal could not be read; keep it for recovery."), tone: FrameTone.Target, limit: _width);
                // A recovery-word prompt drawn below writes over this inspection line on the same
                // row.
                if (_hex.Inspection is { } inspection)
                    frame.Put(_height - 2, 0, inspection.Blocker ?? $"Original {UiCount(inspection.OriginalRanges)}; replaced {UiCount(inspection.ReplacedRanges)}; mixed {UiCount(inspection.MixedRanges)} ranges.", tone: inspection.Blocker is null ? FrameTone.Info : FrameTone.Error, limit: _width);
                if (_hex.RecoveryWord is { } recoveryWord)
                {
                    PutField(frame, _height - 2, TypeWordLabel(recoveryWord), tone: FrameTone.Warning);
                    frame.Put(_height - 1, 0, "Type " + recoveryWord + ", then Enter   Esc Keep the journal", tone: FrameTone.Error);
                }
                else frame.Put(_height - 1, 0, _hex.Interrupted is not null
                    ? (_hex.Inspection?.Blocker is null
                        ? FitKeys(_width, "F Finish save  B Roll back bytes  Esc Leave and retain journal", "F Finish  B Roll back  Esc Leave with journal")
                        : "Esc Leave and retain journal")
                    : "Esc Leave and retain journal", tone: FrameTone.Label);
                break;
            case Page.HexExitReview:
                // Without a journal, leaving discards the staged bytes; with one, the journal is
                // kept.
                frame.Put(_height - 3, 0, _hex.JournalPath is null
                    ? FitKeys(_width, "Discard " + Many(editor.DirtyBytes, "unsaved staged byte") + "? The file stays as it is.", "Discard " + Many(editor.DirtyBytes, "staged byte") + "? The file stays as it is.")
                    : FitKeys(_width, "Leave this editor? The recovery journal stays for a later review.", "Leave this editor? Its recovery journal stays for review."), tone: FrameTone.Error);
                frame.Put(_height - 1, 0, _hex.JournalPath is null ? "D Discard and leave  K or Esc Keep editing" : "D Leave editor  K or Esc Keep editing", tone: FrameTone.Label);
                break;
            default:
                frame.Put(_height - 2, 0, FitKeys(_width, "Arrows/HJKL Move  PgUp/PgDn Page  G Go to  E Edit  U Undo  Y Redo", "Arrows Move  PgUp/PgDn Page  G Go to  E Edit  U Undo  Y Redo"), tone: FrameTone.Label);
                frame.Put(_height - 1, 0, "S Review in-place save  A Save new copy  Esc Back", tone: FrameTone.Label);
                break;
        }
    }
}
