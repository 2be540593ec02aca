/*
 * Drives the hex save review screen, shuts down the hex editor, runs the hex recovery pages for
 * interrupted saves, and loads the hidden-data inventory for a file. Slow work runs on a
 * background task and reports back through _owner.TryPost, so session fields are only changed
 * inside posted callbacks. Each posted callback first checks that the session is not disposed,
 * that the run or page is still current, and that its captured generation matches. Busy flags
 * allow one job per recovery run. The Drain methods block on the stored Work task before
 * disposing, while the Close methods avoid closing anything that is busy.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

sealed partial class LocalTerminalSession
{
    void DrawHexWriteReview(TerminalFrame frame, HexRun run)
    {
        // The save-as review reuses this layout; copy picks the destination section, the heading
        // and the footer keys.
        var copy = _page == Page.HexSaveAsReview;
        frame.Put(0, 0, "=^.^=  HEX PATCH / " + (copy ? "CREATE NEW COPY" : "SAVE ORIGINAL"), true, tone: FrameTone.Accent);
        // All review lines are built first and then windowed by ReviewOffset, so any amount of
        // content can be scrolled.
        var lines = new List<(string Text, FrameTone TextTone)>
        {
            (Many(run.Editor.DirtyBytes, "changed byte") + ", fixed file length " + UiCount(run.Editor.Length) + " B",
                FrameTone.Mark),
            ("", FrameTone.Default),
            (copy ? "SOURCE / unchanged" : "ORIGINAL / in-place target", FrameTone.Target)
        };
        // Math.Max(1, _width - 1) keeps the wrap width positive on a zero- or one-column terminal
        // and leaves the last column unused.
        lines.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(run.Editor.Path), Math.Max(1, _width - 1))
            .Select(line => (line, FrameTone.Default)));
        if (copy)
        {
            lines.Add(("", FrameTone.Default));
            lines.Add(("NEW FILE / never replaces an existing name", FrameTone.Target));
            lines.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(run.Destination ?? ""), Math.Max(1, _width - 1))
                .Select(line => (line, FrameTone.Default)));
            lines.Add(("", FrameTone.Default));
            // A null DestinationReview means the destination check has not reported yet; the
            // footer then omits the Enter action.
            lines.Add((run.DestinationReview == null
                ? "Checking the destination directory…"
                : "The original and its staged edits stay open after the copy.", FrameTone.Warning));
        }
        else
        {
            lines.Add(("", FrameTone.Default));
            lines.AddRange(TerminalText.WordWrap(
                "A durable range journal precedes the non-atomic write; an interruption needs Finish or Roll back.",
                Math.Max(1, _width - 1)).Select(line => (line, FrameTone.Warning)));
            // The concurrent-writer warning appears only when the editor does not exclude other
            // writers.
            if (!run.Editor.ExcludesWriters)
                lines.AddRange(TerminalText.WordWrap(
                    "Other programs can write meanwhile. LanteZo checks original bytes before saving.",
                    Math.Max(1, _width - 1)).Select(line => (line, FrameTone.Warning)));
        }
        var staged = run.Editor.StagedRanges();
        lines.Add(("", FrameTone.Default));
        lines.Add(("STAGED / " + Many(staged.Count, "run"), FrameTone.Target));
        // At most 64 runs are listed; with 70 staged runs, 64 lines are followed by one summary
        // line counting the other 6.
        foreach (var range in staged.Take(64))
            lines.Add((HexRunLine(range), FrameTone.Mark));
        if (staged.Count > 64)
            lines.Add((Many(staged.Count - 64, "more staged run") + ".", FrameTone.Muted));
        // Content starts at row 2, and the bottom rows hold the position line and the key footer,
        // hence _height - 5 rows.
        var capacity = Math.Max(1, _height - 5);
        // Key handling may leave ReviewOffset out of range, so it is clamped here and stored back.
        // For example, 30 lines and a capacity of 15 allow offsets 0 to 15.
        run.ReviewOffset = Math.Clamp(run.ReviewOffset, 0, Math.Max(0, lines.Count - capacity));
        for (var i = run.ReviewOffset; i < Math.Min(lines.Count, run.ReviewOffset + capacity); i++)
            frame.Put(2 + i - run.ReviewOffset, 0, lines[i].Text, false, _width, lines[i].TextTone);
        // The position line appears only when the content does not fit in the window.
        if (lines.Count > capacity)
            frame.Put(_height - 2, 0,
                $"Review line {UiCount(run.ReviewOffset + 1)} of {UiCount(lines.Count)}  Up/Down PgUp/PgDn scroll",
                tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, copy
            ? run.DestinationReview == null
                ? "Checking destination…  Esc Change path"
                : "Enter Create exact new file  Esc Change path"
            : "Enter Save exact original  Esc Back", tone: FrameTone.Accent);
    }

    /// <summary>
    /// Shows the same number of leading bytes from both arrays. It drops one byte at a time until
    /// the line fits in _width - 1 columns.
    /// </summary>
    string HexRunLine(HexPatchRange range)
    {
        // The offset is uppercase hex without padding; for example, offset 4096 prints as 0x1000.
        var prefix = $"0x{range.Offset:X}  {Many(range.Original.Length, "byte")}  ";
        var shown = range.Original.Length;
        while (true)
        {
            var line = prefix + HexSample(range.Original, shown) + " " + TerminalText.Arrow + " " +
                       HexSample(range.Replacement, shown);
            // The loop stops at one byte even if the line is still too wide, so it always ends.
            if (shown <= 1 || TerminalText.Width(line) <= _width - 1) return line;
            shown--;
        }
    }

    /// <summary>
    /// Writes bytes as space-separated two-digit uppercase hex in invariant culture and marks
    /// truncation. For example, {0x0A, 0xFF, 0x10} with shown 2 gives "0A FF ...".
    /// </summary>
    static string HexSample(byte[] value, int shown) =>
        string.Join(' ', value.Take(shown).Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))) +
        (shown < value.Length ? " ..." : "");

    // Never closes under an in-flight read: the task owns its stream and reports into these
    // fields, so disposal waits for the read instead of racing it (and for an in-flight write).
    void CloseHexEditor()
    {
        // Incremented on every call, including when the editor stays open.
        _hexOpening++;
        // Returns when there is no editor or it is Busy; a busy editor stays in _hex.
        if (_hex is not { Busy: false } run) return;
        // _hex is cleared before Dispose, so nothing reaches the disposed editor through the
        // field.
        _hex = null;
        run.Editor.Dispose();
    }

    // Blocks until the read and any accepted write have left the stream, then closes it.
    void DrainAndCloseHexEditor()
    {
        try
        {
            // Waits synchronously. Any failure except out-of-memory is ignored, because only
            // completion matters before disposal.
            _hex?.Work?.GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }

        // _hex is read again after the wait and disposed without a Busy check, unlike
        // CloseHexEditor.
        if (_hex is not { } run) return;
        _hex = null;
        run.Editor.Dispose();
    }

    /// <summary>
    /// Used as the page predicate for UnwindTo and Become.
    /// </summary>
    static bool IsHexRecoveryPage(Page page) => page is Page.HexRecoveryList or Page.HexRecoveryDetail or Page.HexRecoveryApplying;

    // Changing or leaving the page invalidates stale inspections instead of trusting a path
    // that may have been cleared or replaced underneath the user.
    void OpenHexRecovery()
    {
        // No recovery page opens once foreground is lost or an exit is pending.
        if (_foregroundLost || ExitPending()) return;
        // A true result from UnwindTo ends the call without starting a new run or scan.
        if (UnwindTo(IsHexRecoveryPage)) return;
        // Closing first bumps the old run's generation. Its late callbacks then also fail the
        // ReferenceEquals check against _hexRecovery.
        CloseHexRecovery();
        var run = _hexRecovery = new HexRecoveryRun();
        ShowPage(Page.HexRecoveryList);
        ReadHexRecoveryPaths(run);
    }

    void ReadHexRecoveryPaths(HexRecoveryRun run, string? outcome = null)
    {
        // One background job per run; a request made while Busy is dropped, not queued.
        if (run.Busy) return;
        // The callback applies results only if this generation is still current when it runs.
        var generation = ++run.Generation;
        run.Busy = true;
        // Outcome carries a prior success message, which DrawHexRecovery shows above the list.
        run.Outcome = outcome;
        run.Message = "Reading the private hex recovery folder" + TerminalGlyphs.Ellipsis;
        run.Work = Task.Run(() =>
        {
            // Starts empty, so a failed scan shows an empty list together with the problem text.
            IReadOnlyList<string> paths = [];
            string? problem = null;
            try { paths = HexSaveJournal.Pending(_paths.HexRecoveryDirectory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            { problem = TerminalText.Reason(ex); }
            _owner.TryPost(() =>
            {
                // Busy is cleared before the staleness checks, so a run whose result is discarded
                // can still start new work.
                run.Busy = false;
                if (_disposed || !ReferenceEquals(_hexRecovery, run) || generation != run.Generation) return;
                run.Paths = paths;
                // Keeps the selection valid for the new list; index 5 with 3 paths becomes 2, and
                // zero paths gives 0.
                run.Index = Math.Clamp(run.Index, 0, Math.Max(0, paths.Count - 1));
                // Record and Inspection described a journal from the earlier list, so they are
                // dropped.
                run.Record = null;
                run.Inspection = null;
                run.Message = problem ?? (paths.Count == 0 ? "No interrupted hex saves in this account." :
                    Many(paths.Count, "journal") + " kept for review. Enter inspects " +
                    (paths.Count == 1 ? "it" : "one") + " without changing it.");
                Become(IsHexRecoveryPage, Page.HexRecoveryList);
                Changed?.Invoke();
            });
        });
    }

    void ReadHexRecoveryDetail(HexRecoveryRun run)
    {
        // Needs an idle run and at least one journal path.
        if (run.Busy || run.Paths.Count == 0) return;
        // The path is captured now, so later selection changes cannot change which journal is
        // read.
        var path = run.Paths[run.Index];
        var generation = ++run.Generation;
        run.Busy = true;
        run.Record = null;
        run.Inspection = null;
        run.Outcome = null;
        run.Scroll = 0;
        run.Message = "Reading and inspecting this exact journal" + TerminalGlyphs.Ellipsis;
        // The page switches at once, so the detail view shows the progress message while reading.
        _page = Page.HexRecoveryDetail;
        run.Work = Task.Run(() =>
        {
            HexRecoveryRecord? record = null;
            HexRecoveryInspection? inspection = null;
            string? problem = null;
            try
            {
                // The journal is read and then inspected in one job; an exception from either is
                // turned into a problem message.
                record = HexSaveJournal.Read(path);
                inspection = HexSaveJournal.Inspect(record);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
            { problem = TerminalText.Reason(ex); }
            _owner.TryPost(() =>
            {
                run.Busy = false;
                if (_disposed || !ReferenceEquals(_hexRecovery, run)) return;
                // A newer generation means Escape left the detail view. Only the "leaving" message
                // is swapped for the list prompt, and results are not applied.
                if (generation != run.Generation)
                {
                    if (run.Message == LeavingInspection) run.Message = ChooseJournal;
                    Changed?.Invoke();
                    return;
                }
                run.Record = record;
                run.Inspection = inspection;
                // Message priority: read error first, then the inspection's blocker, then the
                // ready text.
                run.Message = problem ?? inspection?.Blocker ??
                    "Journal and target can be reviewed for Finish or Roll back.";
                Changed?.Invoke();
            });
        });
    }

    void HexRecoveryKey(KeyChord key, string text)
    {
        // No key is handled while a recovery is being applied.
        if (_hexRecovery is not { } run || _page == Page.HexRecoveryApplying) return;
        // While a confirmation word is pending, Escape cancels, Enter checks the typed word, and
        // any other key edits the field.
        if (_page == Page.HexRecoveryDetail && run.Word is { } word)
        {
            if (key == new KeyChord("Escape"))
            { run.Word = null; run.Message = "Nothing was applied; the journal is kept."; return; }
            if (key == new KeyChord("Enter"))
            {
                // A mismatch keeps the prompt open and explains what must be typed.
                if (!Typed(FieldText, word))
                { run.Message = TypeWordRefusal(word, word == RollbackWord ? "roll the file back" : "finish the save"); return; }
                run.Word = null;
                // Busy, record and blocker are checked again at Enter time, because they may have
                // changed since the prompt opened.
                if (!run.Busy && run.Record is { } record && run.Inspection?.Blocker == null)
                    ApplyHexRecovery(run, record, rollback: word == RollbackWord);
                return;
            }
            Edit(key, text);
            return;
        }
        // Outside the prompt, keys with modifiers are ignored.
        if (key.Mods != KeyMods.None) return;
        if (key.Key == "Escape")
        {
            if (_page == Page.HexRecoveryDetail)
            {
                // Bumping the generation makes an in-flight detail read stale. The message says
                // "leaving" until that read's callback swaps it.
                ++run.Generation;
                run.Record = null;
                run.Inspection = null;
                run.Message = run.Busy ? LeavingInspection : ChooseJournal;
                _page = Page.HexRecoveryList;
            }
            else
            {
                // Escape from the list discards the run and returns to the panels.
                CloseHexRecovery();
                ClosePage(Page.HexRecoveryList, Page.Panels);
            }
            return;
        }
        // Escape is handled above, so it still works while Busy; everything else waits.
        if (run.Busy) return;
        if (_page == Page.HexRecoveryList)
        {
            if (key.Key == "R") { ReadHexRecoveryPaths(run); return; }
            if (run.Paths.Count == 0) return;
            switch (key.Key)
            {
                case "Down": run.Index = Math.Min(run.Paths.Count - 1, run.Index + 1); break;
                case "Up": run.Index = Math.Max(0, run.Index - 1); break;
                // Page steps are one row less than the list's visible rows; height 25 shows 19
                // rows and steps 18.
                case "PageDown": run.Index = Math.Min(run.Paths.Count - 1, run.Index + Math.Max(1, _height - 7)); break;
                case "PageUp": run.Index = Math.Max(0, run.Index - Math.Max(1, _height - 7)); break;
                case "Home": run.Index = 0; break;
                case "End": run.Index = run.Paths.Count - 1; break;
                case "Enter": ReadHexRecoveryDetail(run); break;
            }
            return;
        }
        if (_page != Page.HexRecoveryDetail) return;
        switch (key.Key)
        {
            case "Up": run.Scroll = Math.Max(0, run.Scroll - 1); break;
            // Scroll is not bounded here; DrawHexRecovery clamps it, which also turns End's
            // int.MaxValue into the last page.
            case "Down": run.Scroll++; break;
            case "PageUp": run.Scroll = Math.Max(0, run.Scroll - Math.Max(1, _height - 6)); break;
            case "PageDown": run.Scroll += Math.Max(1, _height - 6); break;
            case "Home": run.Scroll = 0; break;
            case "End": run.Scroll = int.MaxValue; break;
            case "R": ReadHexRecoveryDetail(run); break;
            default:
                // F or B only opens a typed-word prompt, and only when a record is loaded and the
                // inspection reports no blocker.
                if (run.Record != null && run.Inspection?.Blocker == null && key.Key is "F" or "B")
                {
                    run.Word = key.Key == "B" ? RollbackWord : FinishWord;
                    // Clears the input field before the word is typed.
                    _field.Set("", 16, 0, 0);
                    run.Message = TypeWordRule(run.Word);
                }
                break;
        }
    }

    void ApplyHexRecovery(HexRecoveryRun run, HexRecoveryRecord record, bool rollback)
    {
        if (run.Busy) return;
        run.Busy = true;
        run.Message = (rollback ? "Restoring journaled original bytes" : "Finishing journaled replacement bytes") + TerminalGlyphs.Ellipsis;
        // While this page is live, keys are ignored and CloseHexRecovery keeps the run.
        _page = Page.HexRecoveryApplying;
        run.Work = Task.Run(() =>
        {
            string? problem = null;
            HexRecoveryInspection? afterFailure = null;
            try
            {
                // The mutation scope lasts for the Recover call and is released by the using even
                // when it throws.
                using var mutation = _jobs.BeginDirectMutation();
                HexSaveJournal.Recover(record, rollback);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
                InvalidOperationException or NotSupportedException)
            {
                problem = TerminalText.Reason(ex);
                // After a failure, the journal is inspected again so the detail view shows its
                // current state; if that fails too, a note is appended and the inspection stays
                // null.
                try { afterFailure = HexSaveJournal.Inspect(record); }
                catch (Exception inspectError) when (inspectError is IOException or UnauthorizedAccessException or InvalidDataException)
                { problem += " Current journal state could not be read: " + inspectError.Message; }
            }
            _owner.TryPost(() =>
            {
                // Busy is cleared first so the rescan below is not refused by its Busy guard.
                run.Busy = false;
                if (_disposed || !ReferenceEquals(_hexRecovery, run)) return;
                if (problem == null)
                {
                    run.Message = rollback
                        ? "Original bytes restored and verified; the journal was retired."
                        : "Replacement bytes finished and verified; the journal was retired.";
                    // The success text also becomes the session status and is passed as the
                    // rescan's outcome, so it stays visible above the new list.
                    _status = run.Message;
                    Active.Refresh();
                    ReadHexRecoveryPaths(run, run.Message);
                }
                else
                {
                    run.Message = problem;
                    run.Inspection = afterFailure;
                    // On failure, the detail view returns with the new inspection so the user can
                    // decide again.
                    Become(IsHexRecoveryPage, Page.HexRecoveryDetail);
                    AskFirst(Page.HexRecoveryDetail);
                }
                Changed?.Invoke();
            });
        });
    }

    void DrawHexRecovery(TerminalFrame frame)
    {
        if (_hexRecovery is not { } run) return;
        frame.Put(0, 0, "=^.^=  HEX RECOVERY / PRIVATE JOURNALS", true, tone: FrameTone.Accent);
        if (_page == Page.HexRecoveryList && run.Outcome != null)
            frame.Put(1, 0, TerminalText.Evidence(run.Outcome), false, _width, FrameTone.Success);
        // The message moves down one row when an outcome line occupies row 1.
        frame.Put(_page == Page.HexRecoveryList && run.Outcome != null ? 2 : 1, 0,
            TerminalText.Evidence(run.Message), false, _width,
            run.Inspection?.Blocker == null ? FrameTone.Secondary : FrameTone.Warning);
        if (_page == Page.HexRecoveryApplying)
        {
            frame.Put(3, 0,
                FitKeys(_width, "Recovery rechecks the journal and original file before changing any byte.",
                    "Recovery rechecks journal and file before any byte changes."),
                tone: FrameTone.Target);
            frame.Put(_height - 1, 0, "Waiting for the guarded recovery to finish…", tone: FrameTone.Accent);
            return;
        }
        if (_page == Page.HexRecoveryList)
        {
            // The list starts at row 3 and keeps the bottom two rows for the warning and the keys.
            var visible = Math.Max(1, _height - 6);
            // Centres the selection where possible. With 14 visible rows and 30 paths, index 10
            // starts at 3, and index 28 gives 21, clamped to 16.
            var first = Math.Clamp(run.Index - visible / 2, 0, Math.Max(0, run.Paths.Count - visible));
            for (var i = first; i < Math.Min(run.Paths.Count, first + visible); i++)
                frame.Put(3 + i - first, 0,
                    (i == run.Index ? "> " : "  ") +
                    TerminalText.Evidence(Path.GetFileName(run.Paths[i])), i == run.Index, _width,
                    i == run.Index ? FrameTone.Selected : FrameTone.Default);
            if (run.Paths.Count > 0)
                frame.Put(_height - 2, 0,
                    FitKeys(_width,
                        "A missing or changed target is kept for review; recovery never guesses its replacement.",
                        "Missing or changed target: kept for review, never guessed."),
                    false, _width, FrameTone.Warning);
            frame.Put(_height - 1, 0, run.Paths.Count == 0
                ? "R Rescan  Esc Panels"
                : FitKeys(_width, "Up/Down PgUp/PgDn Choose  Enter Inspect  R Rescan  Esc Panels",
                    "Up/Down Choose  Enter Inspect  R Rescan  Esc Panels"), tone: FrameTone.Accent);
            return;
        }
        // The detail view needs a selected path to show.
        if (run.Paths.Count == 0) return;
        var lines = new List<(string Text, FrameTone TextTone)>
        {
            ("JOURNAL / retained evidence", FrameTone.Target)
        };
        lines.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(run.Paths[run.Index]), Math.Max(1, _width - 1))
            .Select(line => (line, FrameTone.Default)));
        if (run.Record is { } record)
        {
            lines.Add(("", FrameTone.Default));
            lines.Add(("TARGET / exact original path", FrameTone.Target));
            lines.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(record.TargetPath), Math.Max(1, _width - 1))
                .Select(line => (line, FrameTone.Default)));
            lines.Add(("", FrameTone.Default));
            /// <summary>
            /// The record's range count sits next to the count of ranges the journal logged as
            /// flushed.
            /// </summary>
            lines.Add(($"Length {UiCount(record.Length)} B; {Many(record.Ranges.Count, "changed range")}; " +
                       $"journal recorded {Many(record.WrittenRanges, "flushed range")}.", FrameTone.Mark));
        }
        if (run.Inspection is { } state)
        {
            lines.Add(("", FrameTone.Default));
            var text = state.Blocker ?? $"Journal ranges now: {UiCount(state.OriginalRanges)} original, " +
                $"{UiCount(state.ReplacedRanges)} replaced, {UiCount(state.MixedRanges)} mixed.";
            lines.AddRange(TerminalText.Wrap(TerminalText.Evidence(text), Math.Max(1, _width - 1))
                .Select(line => (line, state.Blocker == null ? FrameTone.Success : FrameTone.Warning)));
        }
        // Detail lines start at row 3, so _height - 6 rows fit above the footer rows.
        var capacity = Math.Max(1, _height - 6);
        // The clamp happens here because the key handler lets Scroll grow freely.
        run.Scroll = Math.Clamp(run.Scroll, 0, Math.Max(0, lines.Count - capacity));
        for (var i = run.Scroll; i < Math.Min(lines.Count, run.Scroll + capacity); i++)
            frame.Put(3 + i - run.Scroll, 0, lines[i].Text, false, _width, lines[i].TextTone);
        frame.Put(_height - 2, 0,
            $"Review line {UiCount(run.Scroll + 1)} of {UiCount(lines.Count)}; a new inspection precedes every" +
            " recovery.", false, _width, FrameTone.Muted);
        // The word prompt replaces the review-position row and the key footer.
        if (run.Word is { } typed && _page == Page.HexRecoveryDetail)
        {
            PutField(frame, _height - 2, TypeWordLabel(typed), FrameTone.Warning);
            frame.Put(_height - 1, 0, "Type " + typed + ", then Enter   Esc Keep the journal",
                tone: FrameTone.Warning);
        }
        else
            frame.Put(_height - 1, 0,
                run.Record == null || run.Inspection?.Blocker != null
                    ? "R Inspect again  Esc List; journal retained"
                    : "F Finish save  B Roll back bytes  R Inspect again  Esc List",
                tone: FrameTone.Accent);
    }

    void CloseHexRecovery()
    {
        // A run that is applying is never discarded; otherwise the generation bump and null field
        // make any pending callback stale.
        if (_hexRecovery is { } run && !IsLive(Page.HexRecoveryApplying))
        {
            ++run.Generation;
            _hexRecovery = null;
        }
    }

    void DrainAndCloseHexRecovery()
    {
        // Blocks until the stored task ends and ignores its failures, then drops the run even if
        // it was applying.
        try { _hexRecovery?.Work?.GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        _hexRecovery = null;
    }

    void OpenHiddenData()
    {
        // Hidden data is read for the file in _propertiesPath; nothing opens without one.
        var file = _propertiesPath;
        if (file == null) return;
        _hiddenPath = file;
        _page = Page.HiddenData;
        RefreshHiddenData();
    }

    void RefreshHiddenData()
    {
        var target = _hiddenPath;
        if (target == null) return;
        // Cancelling increments _hiddenGeneration and stops any earlier read before the state is
        // reset.
        CancelHiddenData();
        _hiddenInventory = null;
        _hiddenProblem = null;
        _hiddenFocus = _detailOffset = 0;
        _hiddenView = HiddenView.List;
        // The generation is captured after the increment in CancelHiddenData, so only this read's
        // callback matches it.
        var generation = _hiddenGeneration;
        var stop = _hiddenStop = new CancellationTokenSource();
        // The task is not awaited; ReadHiddenDataAsync catches its own failures and reports
        // through the posted callback.
        _ = ReadHiddenDataAsync(target, generation, stop);
    }

    async Task ReadHiddenDataAsync(string path, int generation, CancellationTokenSource stop)
    {
        LanteZo.Core.HiddenData.HiddenInventory? inventory = null;
        string? problem = null;
        try
        {
            // The read runs as owned foreground I/O keyed by the path's device. If this read's own
            // token is cancelled, the exception is swallowed and both results stay null.
            inventory = await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.Foreground, ct =>
            {
                LanteZo.Core.HiddenData.IHiddenData hidden = OperatingSystem.IsWindows()
                    ? new WindowsHiddenData()
                    : new LanteZo.Core.HiddenData.UnixHiddenData();
                return hidden.ReadInventory(
                    path, new LanteZo.Core.HiddenData.HiddenInventoryRequest(false, false), ct);
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = TerminalText.Reason(ex); }
        // The token source is disposed in the posted action's finally block, it is handed
        // stop.Dispose as TryPost's second argument, and it is disposed here when TryPost returns
        // false.
        if (!_owner.TryPost(() =>
        {
            try
            {
                // Results are dropped if the session is disposed, the page is gone, a newer read
                // started, or the path changed.
                if (_disposed || !IsLive(Page.HiddenData) || generation != _hiddenGeneration ||
                    _hiddenPath != path) return;
                _hiddenInventory = inventory;
                _hiddenProblem = problem;
                // _hiddenStop is cleared only if it still refers to this read's source.
                if (_hiddenStop == stop) _hiddenStop = null;
                Changed?.Invoke();
            }
            finally { stop.Dispose(); }
        }, stop.Dispose)) stop.Dispose();
    }

    void CancelHiddenData()
    {
        // Incrementing the generation makes any pending read's callback discard its results.
        _hiddenGeneration++;
        var stop = _hiddenStop;
        _hiddenStop = null;
        // The source may already be disposed by a finished read's callback, so
        // ObjectDisposedException is ignored.
        try { stop?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
