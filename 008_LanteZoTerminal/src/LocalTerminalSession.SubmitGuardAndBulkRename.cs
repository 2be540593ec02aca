/*
 * Guards the keys that start an action. On a page marked to ask first, the submitting key opens a
 * one-line question that must be answered before that key is dispatched again, and a short guard
 * time swallows keys typed ahead. NoteReadiness watches for the top page to become ready, so a
 * submit pressed while it was waiting asks first instead of acting. DrawQuestion paints the open
 * question, or a hint, on the bottom rows. The bulk rename form opens after a chain of checks,
 * turns its fields into rename rules, builds its preview on a background task and handles its own
 * keys and pastes; preview results return through the owner's post and are kept only while the
 * form and its generation still match.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// What the submitting key of a page would do, as the action and its
    /// effect for the confirmation question; null where nothing is asked.
    private (string Action, string Effect)? SubmittingActionCore(Page page, KeyChord key)
    {
        // A page holding a typed word, or a sync review that lists words, gets no question; null
        // lets the key through unasked.
        if (HoldsWord(page) || (page == Page.SyncReview && _sync != null && SyncWords(_sync).Length != 0))
        {
            return null;
        }
        // A remote edit asks only while the server check reports Unchanged; any other check state
        // gets no question.
        if (page == Page.RemoteEdit && _remoteEdit?.ServerCheck != CommitCheck.Unchanged)
        {
            return null;
        }
        // F9 is the queueing variant on the transfer pages, and any other submitting key starts
        // the work. Example: F9 on Review during a move gives ("Queue the move", "queues it").
        bool queues = key.Key == "F9";
        // The rename and duplicate review flags take precedence over the transfer kind; anything
        // that is not a move reads as a copy.
        string noun = _renameReview ? "rename" : _duplicateReview ? "duplicate" : _transferKind == JobKind.Move ? "move" : "copy";
        // Pages not listed here map to null, so their keys never ask.
        return page switch
        {
            Page.Review => queues ? ("Queue the " + noun, "queues it") : ("Start the " + noun, "starts it"),
            Page.RemoteTransferReview => queues ? ("Queue the server transfer", "queues it") : ("Start the server transfer", "starts it"),
            Page.MtpUploadReview => queues ? ("Queue the device upload", "queues it") : ("Start the device upload", "starts it"),
            Page.ArchiveAdd => queues ? ("Queue the archive change", "queues it") : ("Start the archive change", "starts it"),
            Page.DeleteReview => ("Move the reviewed items to " + RecycleText.BareDestination, "moves them"),
            Page.SyncReview => ("Start the synchronization", "starts it"),
            Page.UndoReview => ("Start the Undo", "starts it"),
            Page.ExtractReview => ("Start the extraction", "starts it"),
            Page.PackReview => ("Create the archive", "creates it"),
            Page.BulkRename => ("Rename the items", "renames them"),
            Page.LinkReview => ("Create the links", "creates them"),
            Page.ArchiveFolder => ("Create the folder in the archive", "creates it"),
            Page.RemoteMutationReview => ("Apply this server change", "applies it"),
            Page.MtpCreateReview => ("Create the folder on the device", "creates it"),
            Page.MtpRenameReview => ("Rename it on the device", "renames it"),
            Page.HexSaveReview => ("Save the reviewed bytes into the file", "saves them"),
            Page.HexSaveAsReview => ("Create the edited copy", "creates it"),
            Page.RemoteEdit => ("Commit the edit to the server", "commits it"),
            Page.ArchiveEdit => ("Commit the edit to the archive", "commits it"),
            Page.PermissionGrantReview or Page.PosixAclGrantReview => ("Apply the access rule change", "applies it"),
            Page.PermissionModeReview => ("Apply the mode change", "applies it"),
            Page.RegistryCreateReview => ("Create the Registry key", "creates it"),
            Page.RegistryNewValueReview => ("Create the Registry value", "creates it"),
            Page.RegistryEditValueReview => ("Change the Registry value", "changes it"),
            Page.RegistryRenameValueReview or Page.RegistryRenameKeyReview => ("Rename it in the Registry", "renames it"),
            Page.RegistryCopyValueReview or Page.RegistryCopyKeyReview => ("Copy it in the Registry", "copies it"),
            Page.DiskUsageExportReview => ("Write the report", "writes it"),
            Page.CleanupConfirm => ("Delete the incomplete copy artifact", "deletes it"),
            Page.ArchiveRecovery => ("Apply the archive cleanup", "applies it"),
            Page.HexInterrupted or Page.HexRecoveryDetail => key.Key == "B"
                ? ("Roll the file back to its journaled original bytes", "rolls it back")
                : ("Finish the interrupted save", "finishes it"),
            _ => null,
        };
    }

    /// Makes the page's submitting key ask first; on the top page a short
    /// guard also swallows keys that were already on their way.
    private void AskFirst(PageEntry entry)
    {
        if (!Submits(entry.Page)) return;
        entry.AskFirst = true;
        if (ReferenceEquals(entry, _entries[^1]))
        {
            // Only the top entry gets the guard time, as only it receives keys now; a lower entry
            // is just marked to ask.
            entry.GuardUntil = Clock() + 250;
        }
    }

    private void AskFirst(Page page)
    {
        PageEntry entry = EntryOf(page);
        if (entry != null) AskFirst(entry);
    }

    private void OverlayClosedOnto(PageEntry entry)
    {
        _question = null;
        // Closing an overlay always drops an open question, and nothing more is done when the
        // entry beneath is itself an overlay.
        if (IsOverlay(entry.Page)) return;
        if (HoldsWord(entry.Page))
        {
            // The typed word is cleared, so a word entered before the overlay opened can't confirm
            // the page right after it closes.
            entry.Field.Set("", entry.Field.Limit, 0, 0);
        }
        if (!Submits(entry.Page)) return;
        // Unlike AskFirst, this sets the guard without checking that the entry is on top.
        entry.AskFirst = true;
        entry.GuardUntil = Clock() + 250;
    }

    private void NoteReadiness()
    {
        PageEntry top = _entries[^1];
        if (IsOverlay(top.Page)) return;
        bool ready = ReadyToSubmit(top.Page);
        // On a page change the remembered readiness is rebased: it stays ready only if it was
        // ready before and no submit came while waiting, so otherwise the check below fires anew
        // for this page.
        if (top.Page != top.ReadyPage)
        {
            bool fresh = top.SubmitDuringWait || !top.WasReady;
            top.ReadyPage = top.Page;
            top.WasReady = !fresh && ready;
        }
        // This branch runs once, at the moment a waiting page becomes ready.
        if (ready && !top.WasReady)
        {
            if (HoldsWord(top.Page))
            {
                top.Field.Set("", top.Field.Limit, 0, 0);
            }
            // A submit pressed before the page was ready is not carried out later; the page is
            // switched to ask first instead.
            if (top.SubmitDuringWait)
            {
                top.SubmitDuringWait = false;
                AskFirst(top);
                // When this page's sub view takes Enter, the guard is dropped so the next key is
                // not swallowed.
                if (top.SubViewEnter) top.GuardUntil = 0;
            }
            top.SubViewEnter = false;
        }
        top.WasReady = ready;
    }

    /// Takes the key when it answers or dismisses an open question, falls
    /// inside the guard time, or submits a page that asks first.
    private bool GuardSubmittingKey(KeyChord key)
    {
        PageEntry top = _entries[^1];
        // Overlays handle their own keys; a question left on the page beneath is dropped.
        if (IsOverlay(top.Page))
        {
            _question = null;
            return false;
        }
        Question question = _question;
        if (question is not null)
        {
            // A question opened on another entry or page is stale; it is dropped and the key is
            // judged afresh below.
            if (!ReferenceEquals(question.Entry, top) || question.Page != top.Page)
            {
                _question = null;
            }
            else
            {
                // A question opened by a one-letter key is answered with Enter; one opened by
                // Enter or a function key is answered with Y, plain or shifted.
                bool answered = question.AnswerIsEnter
                    ? key == EnterKey
                    : key.Key == "Y" && key.Mods is KeyMods.None or KeyMods.Shift;
                if (answered)
                {
                    _question = null;
                    top.AskFirst = false;
                    // AskFirst is cleared before the opener is dispatched again, so that key goes
                    // through instead of raising the question once more.
                    DispatchPageKey(question.Opener, null);
                    return true;
                }
                // Repeating the opener keeps the question open and does nothing else.
                if (key == question.Opener) return true;
                // Any other key, Escape included, closes the question and is consumed, so it never
                // reaches the page.
                _question = null;
                return true;
            }
        }
        if (top.GuardUntil != 0)
        {
            // Inside the guard time every key but Escape is consumed; Escape, or the first key
            // after the guard time, clears the guard.
            if (Clock() < top.GuardUntil && key != EscapeKey) return true;
            top.GuardUntil = 0;
        }
        if (!IsSubmittingKey(top.Page, key)) return false;
        // A submitting key on a page that is not ready passes through, but is remembered so
        // NoteReadiness can make the page ask once it is ready.
        if (!ReadyToSubmit(top.Page))
        {
            top.SubmitDuringWait = true;
            if (SubViewTakesEnter(top.Page)) top.SubViewEnter = true;
            return false;
        }
        // The key passes unasked when the page no longer asks first, can't submit now, or has no
        // action to name.
        if (!top.AskFirst || !CanSubmitNow(top.Page) || SubmittingAction(top.Page, key) is not { } action)
        {
            return false;
        }
        // Example: F9 on a copy review gives "Queue the copy? Y queues it, Esc goes back."; a
        // one-letter key such as B is answered with Enter instead.
        bool letter = key.Key.Length == 1;
        string answer = letter ? "Enter" : "Y";
        _question = new Question(top, top.Page, key, letter, $"{action.Item1}? {answer} {action.Item2}, Esc goes back.");
        return true;
    }

    private void DrawQuestion(TerminalFrame frame)
    {
        PageEntry top = _entries[^1];
        Question question = _question;
        // Only a question that still matches the top entry and page is drawn; it fills the bottom
        // row, cut and padded to the width, in the warning tone.
        if (question is not null && ReferenceEquals(question.Entry, top) && question.Page == top.Page)
        {
            frame.Put(_height - 1, 0, TerminalText.PadCell(TerminalText.Cell(question.Text, _width), _width), true, null, FrameTone.Warning, null, 0, false);
            return;
        }
        // The hint uses the row above the bottom, and only when that row has no visible text, so
        // it never covers page content.
        if (!IsOverlay(top.Page) && WouldAsk(top) && _height >= 2
            && !frame.Runs.Any(run => run.Y == _height - 2 && run.Text.Trim().Length > 0))
        {
            string hint = SubmitsWithLetter(top.Page)
                ? "Its key asks first here: Enter then confirms."
                : "Its key asks first here: Y then confirms.";
            frame.Put(_height - 2, 0, TerminalText.Cell(hint, _width), false, null, FrameTone.Muted, null, 0, false);
        }
    }

    /// <summary>
    /// Values without a label here fall back to the enum's own name.
    /// </summary>
    internal static string CaseLabel(RenameCase value) => value switch
    {
        RenameCase.KeepTyped => "As typed",
        RenameCase.Lower => "lower case",
        RenameCase.Upper => "UPPER CASE",
        RenameCase.FirstUpper => "First letter upper",
        RenameCase.TitleCase => "Title Case",
        _ => value.ToString(),
    };

    private void OpenBulkRename() => OpenBulkRename(false);

    private void OpenBulkRename(bool pathChecked)
    {
        // Each check sets its own status and stops; they run in this order, so the first problem
        // found is the one shown.
        if (RefuseInArchive()) return;
        if (ExitPending()) return;
        Location location = Active.Location;
        if (location is null || !location.IsFileSystem)
        {
            _status = "Open an ordinary local folder to rename its items.";
            return;
        }
        // In the panel's order (rows hidden by the filter last), so the counter and the preview follow what is shown.
        ItemRef[] items = Active.GetSelection()
            .Where(item => item.Kind is EntryKind.File or EntryKind.Directory)
            .OrderBy(item => (uint)Active.GetVisibleIndex(Active.FindStoreIndex(item.Name)))
            .ToArray();
        if (items.Length == 0)
        {
            _status = "Mark or focus the files and folders to rename.";
            return;
        }
        string refusal = SessionStateRefusal();
        if (refusal != null)
        {
            _status = refusal;
            return;
        }
        // WaitForListing resumes through the parameterless overload, so after the listing every
        // check runs again with the path not yet checked.
        if (WaitForListing(OpenBulkRename)) return;
        // Example: a selection of 10,001 items is refused as a whole, and the form does not open.
        if (items.Length > 10_000)
        {
            _status = "Rename at most " + UiCount(10_000) + " items at a time.";
            return;
        }
        // Every item must sit directly in the panel's location; a selection spanning folders is
        // refused.
        if (items.Any(item => item.Parent != location))
        {
            _status = "Bulk rename works within one folder; this selection spans several.";
            return;
        }
        // The path check calls back into this method with pathChecked true, so all the checks
        // above run again before the form opens.
        if (!pathChecked)
        {
            WhenPanelPathAllowed(location.Path, () => OpenBulkRename(true), "Open an ordinary local folder to rename its items.", null);
            return;
        }
        // The form keeps the items, location, panel and current mark revision; the first preview
        // runs without the typing pause.
        _rename = new RenameForm(items, location, Active, Active.MarkRevision);
        _page = Page.BulkRename;
        RecomputeRenamePreview(false);
    }

    /// The rules the form's fields describe, or null with the problem that
    /// keeps them from being read.
    private RenameRules RenameRulesOf(RenameForm form, out string problem)
    {
        problem = null;
        // Field 7 holds the counter start; the Integer style with the invariant culture accepts a
        // sign and surrounding white space.
        if (!long.TryParse(form.Value(7), NumberStyles.Integer, CultureInfo.InvariantCulture, out long start))
        {
            problem = "The counter start is not a whole number.";
            return null;
        }
        int digits;
        string digitsText = form.Value(8).Trim();
        // Auto width is the digit count of the last counter value without its sign, at least 1.
        // Example: start 1 with 120 items ends at 120, so 3 digits; start -5 with 3 items ends at
        // -3, so 1 digit.
        if (digitsText is "" or "auto")
        {
            digits = Math.Max(1, (start + form.Items.Count - 1).ToString(CultureInfo.InvariantCulture).TrimStart('-').Length);
        }
        else if (!int.TryParse(form.Value(8), NumberStyles.None, CultureInfo.InvariantCulture, out digits) || digits < 1 || digits > 18)
        {
            // Explicit widths are parsed with NumberStyles.None, so only bare digits from 1 to 18
            // are taken.
            problem = "Counter digits must be auto or 1 to 18.";
            return null;
        }
        // Fields 0 to 3 are the text fields; the counter step is fixed at 1.
        return new RenameRules(form.Value(0), form.Value(1), form.Value(2), form.Value(3), form.Regex, form.MatchCase, RenameCases[form.Case], start, 1, digits);
    }

    internal Action HoldRenamePreviewForTests { get; set; }

    internal int RenamePreviewChecksForTests => Volatile.Read(ref _renamePreviewChecks);

    /// Starts a fresh preview off the owner thread; a typed change waits a
    /// short pause first, and an older preview still running is cancelled.
    private void RecomputeRenamePreview(bool typed = true)
    {
        RenameForm form = _rename;
        if (form == null) return;
        // Each recompute raises the generation, so a preview that finishes after a newer one has
        // started is dropped when posted back.
        int generation = ++form.Generation;
        form.Rows = null;
        // Cancelling the older token ends its pause or its existence checks, and a cancelled run
        // posts nothing.
        CancelWork(form.Stop);
        form.Stop = null;
        RenameRules rules = RenameRulesOf(form, out form.Problem);
        // Computing stays false when the fields can't be read; form.Problem then holds the reason
        // and no task starts.
        form.Computing = rules is not null;
        if (rules is null) return;
        IFileSystemOperations files = _jobs.FileOperations;
        Action hold = HoldRenamePreviewForTests;
        CancellationTokenSource stop = form.Stop = new CancellationTokenSource();
        CancellationToken token = stop.Token;
        // Typed changes wait RenamePreviewPause, so a burst of keys cancels the earlier runs
        // during their pause and only the last one goes on to check the disk.
        TimeSpan pause = typed ? RenamePreviewPause : TimeSpan.Zero;
        _ = Task.Run(async () =>
        {
            IReadOnlyList<RenamePreview> rows = null;
            string error = null;
            try
            {
                if (pause > TimeSpan.Zero)
                {
                    await Task.Delay(pause, token).ConfigureAwait(false);
                }
                // The test hook runs before the cancellation check, so a test can hold the task
                // and cancel it in the meantime.
                hold?.Invoke();
                token.ThrowIfCancellationRequested();
                // Preparation is given no token; cancellation is seen only before it and between
                // the existence checks.
                BulkRenamePreparation preparation = BulkRenamePlanner.Prepare(form.Items, rules, null, CancellationToken.None);
                Interlocked.Increment(ref _renamePreviewChecks);
                var existing = new HashSet<int>();
                // Each candidate's target path is looked up through the file operations; a hit
                // records that row's index as an existing target.
                foreach (RenameExistenceCandidate candidate in preparation.Candidates)
                {
                    token.ThrowIfCancellationRequested();
                    if (files.TryGetInfo(candidate.TargetPath) is not null)
                    {
                        existing.Add(candidate.Index);
                    }
                }
                rows = preparation.WithExistingTargets(existing);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run ends here without a post; the newer recompute owns the form.
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                error = exception.Message;
            }
            finally
            {
                // A cancelled token is disposed here when the run saw the cancellation and posts
                // nothing; otherwise the post below disposes it on the owner thread.
                if (token.IsCancellationRequested) stop.Dispose();
            }
            _owner.Post(() =>
            {
                // form.Stop is cleared only while it still belongs to this run, so a newer
                // preview's token is left alone.
                if (ReferenceEquals(form.Stop, stop)) form.Stop = null;
                stop.Dispose();
                // Results are dropped once the session is disposed, the form was closed or
                // replaced, or a newer generation started.
                if (_disposed || !ReferenceEquals(_rename, form) || generation != form.Generation) return;
                form.Rows = rows;
                // RowsFor records the rules these rows were built from; Problem takes this run's
                // error, or null when there was none.
                form.RowsFor = rules;
                form.Problem = error;
                form.Computing = false;
                Changed?.Invoke();
            });
        });
    }

    private void BulkRenameKey(KeyChord key, string text)
    {
        RenameForm form = _rename;
        if (form == null)
        {
            _page = Page.Panels;
            return;
        }
        if (key == new KeyChord("Escape", KeyMods.None))
        {
            CancelWork(form.Stop);
            _rename = null;
            _page = Page.Panels;
            return;
        }
        // While a submit is in progress, only Escape is handled and every other key is ignored.
        if (form.Submitting) return;
        if (key == new KeyChord("Enter", KeyMods.None))
        {
            SubmitBulkRename(form);
            return;
        }
        int count = RenameFieldLabels.Length;
        if (key == new KeyChord("Tab", KeyMods.None) || key == new KeyChord("Down", KeyMods.None))
        {
            // Field focus wraps both ways. Example: with 9 fields, Up on field 0 gives (0 + 8) % 9
            // = 8.
            form.Field = (form.Field + 1) % count;
            return;
        }
        if (key == new KeyChord("Tab", KeyMods.Shift) || key == new KeyChord("Up", KeyMods.None))
        {
            form.Field = (form.Field + count - 1) % count;
            return;
        }
        if (key.Key == "PageDown")
        {
            // PageDown moves by one page of preview rows, at least 1; PageUp moves back the same
            // way but stops at 0.
            form.Offset += Math.Max(1, form.PageRows);
            return;
        }
        if (key.Key == "PageUp")
        {
            form.Offset = Math.Max(0, form.Offset - Math.Max(1, form.PageRows));
            return;
        }
        // F3 lists the full names: "=" for a row that keeps its name, an arrow for a change, "!"
        // with the problem for a refused row, with normalization twins flagged.
        if (key.Key == "F3" && key.Mods == KeyMods.None && form.Rows is { Count: > 0 } rows)
        {
            IReadOnlySet<string> twins = RenameTwins(rows);
            OpenFullNames("BULK RENAME", rows.Select(row =>
            {
                string oldLine = FullNameLine(row.OldName, false, twins.Contains(row.OldName), null, null);
                return oldLine + (row.Problem != null
                    ? "  ! " + TerminalText.Evidence(row.Problem)
                    : (row.Changes ? " " + TerminalText.Arrow + " " : " = ") + FullNameLine(row.NewName, false, twins.Contains(row.NewName), null, null));
            }));
            return;
        }
        bool changed = false;
        // Fields 4, 5 and 6 are toggles: Space flips regex, flips match case, or steps to the next
        // case mode with wrap-around.
        if (form.Field is >= 4 and <= 6)
        {
            if (key == new KeyChord("Space", KeyMods.None) || text == " ")
            {
                if (form.Field == 4)
                {
                    form.Regex = !form.Regex;
                }
                else if (form.Field == 5)
                {
                    form.MatchCase = !form.MatchCase;
                }
                else
                {
                    form.Case = (form.Case + 1) % RenameCases.Length;
                }
                changed = true;
            }
        }
        else
        {
            // A text field restarts the preview only when the edit reports a change, so cursor
            // moves leave it running.
            changed = form.Fields[form.Field].Edit(key, text) == TerminalTextField.Result.Changed;
        }
        if (changed) RecomputeRenamePreview(true);
    }

    /// Names in the preview that differ only in Unicode normalization,
    /// computed once per set of rows.
    private IReadOnlySet<string> RenameTwins(IReadOnlyList<RenamePreview> rows)
    {
        // The cache is keyed on the identity of the rows list, so each new preview result is
        // scanned once.
        if (ReferenceEquals(_renameTwinsRows, rows)) return _renameTwins;
        _renameTwinsRows = rows;
        return _renameTwins = TerminalText.NormalizationTwins(rows.SelectMany(row => new[] { row.OldName, row.NewName }));
    }

    private void BulkRenamePaste(string value)
    {
        RenameForm form = _rename;
        // Toggle fields take no paste.
        if (form == null || form.Field is >= 4 and <= 6) return;
        string before = form.Fields[form.Field].Text;
        string problem = form.Fields[form.Field].PasteLine(value);
        // A refused paste shows its problem in the form and leaves the text and the preview as
        // they were.
        if (problem != null)
        {
            form.Problem = problem;
            return;
        }
        // Only a paste that changed the text restarts the preview.
        if (form.Fields[form.Field].Text != before)
        {
            RecomputeRenamePreview(true);
        }
    }
}
