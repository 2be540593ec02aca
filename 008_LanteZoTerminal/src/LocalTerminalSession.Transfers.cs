/*
 * Routes F5 and F6 copy and move requests to the right review, builds a local copy draft, prepares
 * its review in the background and submits it to the job queue; it also handles the keys of the
 * Operations workspace. OpenReview checks the source and target panels in a fixed order and hands
 * off to the extract, remote, archive-add or referenced paths, or captures a LocalCopyDraft
 * itself. Capture and preparation finish on other tasks, so their results are posted back to the
 * owner and kept only if the capture or probe generation counter still matches. Submit queues the
 * reviewed job under the _admission lock and records where it came from, and CloseReview resets
 * all review state. Operations keys find the selected job by reference, so the selection survives
 * pruning, and warning rows sit above the job list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Transfers;

namespace LanteZo.Terminal;
/// <summary>Copy/move review, queue submission, and the Operations workspace.</summary>
internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Duplicate and rename use the active panel as their own target; exactPath and select preload
    /// the destination field and highlight a range in it. The checks run in order: recovery views,
    /// result-set batches, single referenced items, remote panels, archives, working sets, and
    /// finally ordinary local folders.
    /// </summary>
    private void OpenReview(
        bool duplicate = false,
        string? exactPath = null,
        JobKind kind = JobKind.Copy,
        bool rename = false,
        (int Offset, int Length)? select = null)
    {
        if (ExitPending()) return;
        // When WaitForListing returns true, this call stops here; the lambda it is given repeats
        // the call with the same arguments.
        if (WaitForListing(() => OpenReview(duplicate, exactPath, kind, rename, select))) return;
        // A recovery source only supports the plain F5 case, which becomes an extract review;
        // duplicate, rename, move and exact-path requests get a status line instead.
        if (Active.Location is { Scheme: "recovery" })
        {
            if (kind == JobKind.Copy && !duplicate && !rename && exactPath is null)
                OpenExtractReview();
            else
                _status = "Deleted-item recovery reads the image only. Use F5 to review a copy to TARGET.";
            return;
        }
        if (Target.Location is { Scheme: "recovery" })
        {
            _status = "TARGET is a read-only deleted-item view. Open an ordinary output folder in that panel.";
            return;
        }
        // With more than one marked reference in a result set, a batch review is tried first; if
        // TryOpenResultBatch returns false, the checks below still run.
        if (!duplicate && !rename && exactPath is null && ResultSetProvider.IsResultSet(Active.Location)
            && Active.MarkedCount > 1 && TryOpenResultBatch(kind))
            return;
        // With zero or one mark, the item is the focused row's reference when nothing is marked,
        // or the single marked reference otherwise.
        if (!duplicate && !rename && exactPath is null && ResultSetProvider.IsResultSet(Active.Location)
            && Active.Location is { } source && Active.Provider is ResultSetProvider results
            && Active.MarkedCount <= 1)
        {
            ItemRef? item = null;
            if (Active.MarkedCount == 0
                && Active.TryGetFocused(out var focused)) item = results.GetItemRef(source, focused);
            else if (Active.MarkedCount == 1)
            {
                var marked = Active.GetSelection();
                // The item is taken only when the selection holds exactly one reference; any other
                // count leaves item null.
                if (marked.Count == 1) item = marked[0];
            }
            // A non-file-system reference goes to a referenced transfer: a copy is allowed from an
            // archive or a server-owned parent, a move only from a server-owned parent. A move of
            // an archive member fails this test and is refused just below.
            if (item is not null && !item.Parent.IsFileSystem
                && ((kind == JobKind.Copy && (InArchiveLocation(item.Parent)
                    || (_remote?.Owns(item.Parent) ?? false)))
                || (kind == JobKind.Move && (_remote?.Owns(item.Parent) ?? false))))
            {
                OpenReferencedTransfer(item, kind, source, message => _status = message);
                return;
            }
            if (item is not null && !item.Parent.IsFileSystem)
            {
                _status = "This reference needs a connected server or archive original for one-item F5. F6 from nonlocal result sets is not available here.";
                return;
            }
        }
        // Any result-set source that gets this far needs a local file-system folder in TARGET.
        if (ResultSetProvider.IsResultSet(Active.Location)
            && Target.Location is not { IsFileSystem: true })
        {
            _status = "Copy local result-set references into a local TARGET folder. Server references need one-item provider review.";
            return;
        }
        // A server on either side sends plain F5 and F6 to the remote transfer; duplicate, rename
        // and exact-path requests are refused.
        if (IsRemote(Active) || IsRemote(Target))
        {
            if (duplicate || rename || exactPath is not null)
                _status = "Duplicate and rename use a local folder; use F5 for a reviewed server copy.";
            else OpenRemoteTransfer(kind);
            return;
        }
        // Inside an archive, only a plain copy is possible, and it becomes an extract review.
        if (InArchive(Active))
        {
            if (kind == JobKind.Copy && !duplicate && !rename && exactPath is null)
                OpenExtractReview();
            else RefuseInArchive();
            return;
        }
        // An archive TARGET adds the source to the archive, deleting the originals when kind is
        // Move; exactPath is not tested here.
        if (InArchive(Target) && !duplicate && !rename)
        {
            if (ResultSetProvider.IsResultSet(Active.Location))
                _status = "Copy result-set references into a local TARGET folder first; archive addition needs original local roots.";
            else OpenArchiveAdd(kind == JobKind.Move);
            return;
        }
        // A move out of a working set needs a writable store; a missing store counts as read-only
        // because of the ?? true.
        if (kind == JobKind.Move
            && ResultSetProvider.IsWorkingSet(Active.Location)
            && (_workingSetStore?.IsReadOnly ?? true))
        {
            _status = "This working set cannot save changed references. F6 needs writable set state; F5 copies originals.";
            return;
        }
        // The local path: the source is a file-system folder or a result set, and the target is
        // either the active panel itself (duplicate or rename) or a local folder in TARGET.
        if ((Active.Location is { IsFileSystem: true }
                || ResultSetProvider.IsResultSet(Active.Location))
            && (duplicate || rename || Target.Location is { IsFileSystem: true }))
        {
            if (kind == JobKind.Move && SessionStateRefusal() is { } refusal)
            {
                _status = refusal;
                return;
            }
            _duplicateReview = duplicate;
            _renameReview = rename;
            // A duplicate is always a copy, even when kind is Move.
            _transferKind = duplicate ? JobKind.Copy : kind;
            var sourcePanel = Active;
            var target = duplicate || rename ? Active : Target;
            var suggestion = target.Location;
            // current tells the draft whether its destination still holds: the same panel must
            // still play the target role and its location must equal the one captured here.
            Func<bool> current = ()
                => ReferenceEquals(target, duplicate || rename ? Active : Target)
                && target.Location == suggestion;
            // Above 64 marked items the capture runs in the background under the Capturing page;
            // the generation and token source let CancelCapture or a newer capture abandon it.
            if (sourcePanel.MarkedCount > 64)
            {
                var generation = ++_captureGeneration;
                var stop = _captureStop = new CancellationTokenSource();
                _captureCount = sourcePanel.MarkedCount;
                _page = Page.Capturing;
                // The task is discarded here; ReceiveCapturedDraftAsync posts its result back to
                // the owner.
                _ = ReceiveCapturedDraftAsync(LocalCopyDraft.CaptureAsync(
                    sourcePanel,
                    suggestion,
                    current,
                    _owner,
                    _io,
                    _jobs.FileOperations,
                    _paths.Refusal,
                    stop.Token), generation, suggestion, stop);
                return;
            }
            _draft = LocalCopyDraft.Capture(
                sourcePanel,
                suggestion,
                current,
                _owner,
                _io,
                _jobs.FileOperations,
                _paths.Refusal);
            // A null draft is reported as nothing focused or marked.
            if (_draft is null) _status = "Focus or mark an item to transfer";
            else EnterReview(suggestion, exactPath, select);
            return;
        }
        // Reached when no branch above handled the combination of source and target.
        _status = "This source or target cannot be reviewed for F5/F6. Choose ordinary local folders or connected server folders.";
    }

    /// <summary>
    /// Awaits the capture away from the owner, then posts back. The draft and the token source are
    /// disposed on every path that does not keep them; a kept draft belongs to _draft, which
    /// CloseReview disposes.
    /// </summary>
    private async Task ReceiveCapturedDraftAsync(
        Task<LocalCopyDraft> pending,
        int generation,
        Location? suggestion,
        CancellationTokenSource stop)
    {
        LocalCopyDraft? draft = null;
        string? failure = null;
        // Cancellation disposes the token source and ends silently; any other exception becomes
        // the status line shown after the post.
        try { draft = await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { stop.Dispose(); return; }
        catch (Exception error) { failure = "Selection capture failed: " + error.Message; }
        try
        {
            // When TryPost returns false, the draft and the token source are disposed here
            // instead.
            if (!_owner.TryPost(() =>
            {
                // The result is stale if the session was disposed, a newer capture bumped the
                // generation, another token source was installed, or the page left Capturing; the
                // draft is then disposed, not shown.
                if (_disposed || generation != _captureGeneration || _captureStop != stop
                    || _page != Page.Capturing)
                { draft?.Dispose(); stop.Dispose(); return; }
                // Bumping the generation marks this capture as finished, so a later CancelCapture
                // or capture result cannot match it.
                _captureGeneration++;
                _captureStop = null;
                _page = Page.Panels;
                if (draft is null)
                {
                    _status = failure ?? "Focus or mark an item to transfer";
                    Changed?.Invoke();
                    stop.Dispose();
                    return;
                }
                _draft = draft;
                _draft.PreparationChanged += () => Changed?.Invoke();
                EnterReview(suggestion);
            })) { draft?.Dispose(); stop.Dispose(); }
        }
        catch { draft?.Dispose(); stop.Dispose(); }
    }

    /// <summary>
    /// Cancels while tolerating a token source that has already been disposed, which
    /// ReceiveCapturedDraftAsync does on its exit paths.
    /// </summary>
    private static void CancelWork(CancellationTokenSource? source)
    {
        try { source?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The generation is bumped before anything else, so a capture result arriving later fails the
    /// check in ReceiveCapturedDraftAsync and is disposed.
    /// </summary>
    private void CancelCapture()
    {
        _captureGeneration++;
        _deleteCapture = false;
        _usageDeleteReturn = false;
        var stop = _captureStop;
        _captureStop = null;
        CancelWork(stop);
        ClosePage(Page.Capturing, Page.Panels);
    }

    private void SetRenameField(TerminalTextField field, string name, bool whole, int limit = 255)
    {
        // Filer-style rename opens with the stem highlighted, so one stroke
        // types a new name while the extension survives.
        var stem = whole ? name : NameParts.GetStem(name);
        // Selection runs from 0 over the stem: if the stem is 6 characters of a 10-character name,
        // characters 0 to 5 are highlighted; an empty stem highlights the whole name.
        field.Set(name, limit, 0, stem.Length == 0 ? name.Length : stem.Length);
    }

    /// <summary>The (offset, length) of a name's stem within its parent path.</summary>
    private static (int Offset, int Length) NamePart(string parent, string name, bool directory)
    {
        var stem = directory ? name : NameParts.GetStem(name);
        if (stem.Length == 0) stem = name;
        // The offset is where the name starts in the joined path: parent "/home/a" and name
        // "b.txt" join to "/home/a/b.txt", length 13, minus 5 gives 8, the index of "b".
        // Directories use the whole name as the stem.
        return (Path.Join(parent, name).Length - name.Length, stem.Length);
    }

    /// <summary>
    /// Fills the destination field and resets every review option to its default: hidden items
    /// included, flattening on for result-set sources, Automatic mode unless an exact path was
    /// given, no verification and no rate limit. Then it starts preparing.
    /// </summary>
    private void EnterReview(
        Location? suggestion,
        string? exactPath = null,
        (int Offset, int Length)? select = null)
    {
        _draft!.PreparationChanged += () => Changed?.Invoke();
        // Coming from the asynchronous capture, Capturing becomes Review; when Become returns
        // false, the page is set directly.
        if (!Become(Page.Capturing, Page.Review)) _page = Page.Review;
        TerminalTextField destination = ReviewField;
        var path = exactPath ?? suggestion?.Path ?? "";
        if (select is { } range)
            destination.Set(path, 4096, range.Offset, range.Length);
        else destination.Set(path, 4096, 0, 0);
        // _suggested marks the text as the panel's suggestion rather than typed input; editing,
        // completing or F3 clears it.
        _suggested = exactPath is null && suggestion is not null;
        _hidden = true;
        _flatten = ResultSetProvider.IsResultSet(_draft.SourceLocation);
        _mode = exactPath is null ? LocalCopyDestinationMode.Automatic : LocalCopyDestinationMode.ParentAndName;
        _verify = VerifyMode.None;
        _rate = 0;
        Prepare();
    }

    /// <summary>
    /// Falls back to the shared _field when the Review page has no field of its own.
    /// </summary>
    private TerminalTextField ReviewField
        => FieldOf(Page.Review) ?? _field;

    /// <summary>
    /// Each call bumps _probeGeneration so that only the newest preparation is stored, and it
    /// clears _review so that Submit refuses until that preparation arrives. Conflicts are always
    /// prepared as Uncertain.
    /// </summary>
    private void Prepare()
    {
        var draft = _draft!;
        var generation = ++_probeGeneration;
        _detailOffset = _rootIndex = 0;
        _review = null;
        var input = new LocalCopyInput(
            ReviewField.Text, _mode, _hidden,
            new LocalCopyOptions(ConflictPolicy.Uncertain, _verify, null, _rate, _flatten),
            _suggested, false, _transferKind, _renameReview);
        _ = ReceiveReviewAsync(draft.PrepareAsync(input), generation);
    }

    /// <summary>
    /// A canceled preparation is dropped; any other result is posted and stored only if it is still
    /// the newest probe and the Review page is live.
    /// </summary>
    private async Task ReceiveReviewAsync(Task<LocalCopyReview> pending, int generation)
    {
        LocalCopyReview review;
        try { review = await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _owner.Post(() =>
        {
            if (_disposed || generation != _probeGeneration || !IsLive(Page.Review)) return;
            _review = review;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Unmodified function keys toggle one option and prepare again. F2 to F4 are off for duplicate
    /// and rename because the folder is fixed, and F5 flattening applies only to copies from a
    /// result set. F6 and F7 apply only to copies, F8 or Enter submit and start, and F9 only
    /// queues.
    /// </summary>
    private void ReviewKey(KeyChord key, string text)
    {
        if (key.Mods == KeyMods.None)
        {
            switch (key.Key)
            {
                case "Escape": CloseReview(); return;
                case "F2" when !_duplicateReview && !_renameReview:
                    _mode = LocalCopyDestinationMode.FolderIntoDestination;
                    Prepare(); return;
                case "F3" when !_duplicateReview && !_renameReview:
                    _mode = LocalCopyDestinationMode.ParentAndName;
                    _suggested = false;
                    Prepare(); return;
                case "F4" when !_duplicateReview && !_renameReview:
                    _hidden = !_hidden; Prepare(); return;
                case "F5" when _transferKind == JobKind.Copy && !_duplicateReview
                    && !_renameReview && _draft is { } sourceDraft
                    && ResultSetProvider.IsResultSet(sourceDraft.SourceLocation):
                    _flatten = !_flatten; Prepare(); return;
                case "F6" when _transferKind == JobKind.Copy:
                    _verify = _verify == VerifyMode.None ? VerifyMode.Copy : VerifyMode.None;
                    Prepare(); return;
                case "F7" when _transferKind == JobKind.Copy:
                    // F7 toggles _rate between 0 and 1024 * 1024 = 1048576.
                    _rate = _rate == 0 ? 1024 * 1024 : 0; Prepare(); return;
                case "F8":
                case "Enter": Submit(QueueMode.Start); return;
                case "F9": Submit(QueueMode.AddOnly); return;
                // Details scroll four rows at a time; PageDown has no upper bound here.
                case "PageUp": _detailOffset = Math.Max(0, _detailOffset - 4); return;
                case "PageDown": _detailOffset += 4; return;
            }
        }
        // Alt+Left and Alt+Right step through the review's roots, clamped to 0 and RootCount - 1,
        // and each step restarts the details at the top.
        if (key == new KeyChord("Left", KeyMods.Alt))
        { _rootIndex = Math.Max(0, _rootIndex - 1); _detailOffset = 0; return; }
        if (key == new KeyChord("Right", KeyMods.Alt))
        {
            if (_review is { RootCount: > 0 } x) _rootIndex = Math.Min(x.RootCount - 1, _rootIndex + 1);
            _detailOffset = 0;
            return;
        }
        // Only ordinary transfers get history and completion on the destination; a completion
        // callback or a changed prompt makes the text typed and prepares again.
        if (!_renameReview && !_duplicateReview)
            switch (PromptKey("destination", key, Completes.Paths, () =>
            {
                _suggested = false;
                Prepare();
            }))
            {
                case PromptOutcome.Handled: return;
                case PromptOutcome.Changed: _suggested = false; Prepare(); return;
            }
        // Any edit that changes the text counts as typed input, so the review is prepared again
        // for the new destination.
        if (Edit(key, text)) { _suggested = false; Prepare(); }
    }

    /// <summary>The refusal for a rename target that is not one file name,
    /// in a mode where that matters -- found while typing, before review;
    /// null elsewhere (the engine judges full paths).</summary>
    private string? NewNameProblem()
    {
        // Ordinary transfers in Automatic or FolderIntoDestination mode return null here, since
        // the engine checks whole paths.
        if (!_renameReview && !_duplicateReview
            && _mode != LocalCopyDestinationMode.ParentAndName) return null;
        // Only the last path component is checked as a name.
        var name = Path.GetFileName(FieldText);
        return TerminalText.ControlNameProblem(name);
    }

    /// <summary>
    /// True only when the edit reports Changed; cursor moves and rejected keys return false.
    /// </summary>
    private bool Edit(KeyChord key, string text)
        => _field.Edit(key, text) is TerminalTextField.Result.Changed;

    private void Submit(QueueMode mode)
    {
        // When CanAccept is false, approval is blocked and only flagged, so the review stays open.
        if (!CanAccept)
        {
            _sizeBlockedApproval = true;
            return;
        }
        lock (_admission)
        {
            // Submission stops silently, with the review still open, when exit is pending, the
            // foreground is lost, no prepared review exists, the draft changed since that review
            // was made, or the new name has a problem.
            if (_exitWhenIdle || _foregroundLost ||
                _draft is not { } draft
                || _review is not { } review
                || !review.IsPrepared
                || !draft.IsCurrent(review)
                || NewNameProblem() is not null)
                return;
            // Copy/move from the clipboard must refresh the ORIGIN panel
            // after a move, even when the TARGET is elsewhere and the user
            // has navigated since committing.
            var origin = _clipboardReviewOrigin is { IsDisposed: false } o ? o : Active;
            // The finally block closes the review whether Submit succeeds or throws; the three
            // listed exception types become the status line.
            try
            {
                var job = draft.Submit(review, mode, _jobs, job =>
                {
                    // TryAdd records each job once with its origin panel, source location and mark
                    // revision; a move out of a result or working set also with the set, whose
                    // references follow the moved items when the job ends.
                    _origins.TryAdd(job, (origin, draft.SourceLocation, draft.MarkRevision));
                    if (job.Kind == JobKind.Move && ResultSetProvider.IsResultSet(draft.SourceLocation)) _referenceMoveOrigins.TryAdd(job, draft.SourceLocation);
                    origin.RememberOperation(job.Request.Sources);
                });
                // The status line shows the job's short id and points to Operations.
                _status = job.ShortId + " accepted - F12 opens Operations";
                NoteClipboardMove(job);
                // Rename and duplicate edit a fixed folder, so only ordinary
                // transfers feed the destination history.
                if (!_renameReview && !_duplicateReview) _history.Remember("destination", FieldText);
            }
            catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
            { _status = error.Message; }
            finally { CloseReview(); }
        }
    }

    /// <summary>
    /// Restores every review field to its default, so the next OpenReview starts clean; the draft
    /// is disposed here.
    /// </summary>
    private void CloseReview()
    {
        _probeGeneration++;       // abandons an in-flight review preparation
        _draft?.Dispose();
        _draft = null;
        _review = null;
        _duplicateReview = false;
        _renameReview = false;
        _transferKind = JobKind.Copy;
        _clipboardReviewOrigin = null;
        _clipboardReview = false;
        _sizeBlockedApproval = false;
        // The page always returns to panels.
        ClosePage(Page.Review, Page.Panels);
    }

    private void OpenOperations()
    {
        // F12 is the global summon: an already-open workspace stays exactly as
        // it is -- no selection reshuffle, no question-row handoff toward
        // "whatever is newest".
        if (VisiblePage == Page.Operations) return;
        // The cursor starts on the first warning row when there is one, and -1 keeps it on the
        // jobs.
        _questionRow = _waitingQuestions.Count > 0 ? 0 : -1;
        // Opening from the panels clears the panels' status line.
        if (VisiblePage == Page.Panels) _status = "";
        var jobs = _jobs.Jobs;
        var last = jobs.LastOrDefault();
        // The newest job is selected only when it differs from the newest job at the last opening;
        // otherwise the previous selection is found again by reference.
        if (last is not null && !ReferenceEquals(last, _lastOperationsNewestJob))
            SelectJob(jobs, jobs.Count - 1);
        else SelectedJobRow(jobs);
        _lastOperationsNewestJob = last;
        // Jobs that finished while the panels were up arrive together when
        // this opens, so the screen points at the first row waiting for a
        // decision, else at the first failed one, once per opening.
        var waiting = jobs.Any(job => job.Decision is { Task.IsCompleted: false });
        // A waiting decision wins over a failure: for jobs [done, failed, waiting] row 2 is
        // selected. With neither, the selection made above stays.
        for (var i = 0; i < jobs.Count; i++)
            if (waiting ? jobs[i].Decision is { Task.IsCompleted: false } : jobs[i].State == JobState.Failed)
            { SelectJob(jobs, i); break; }
        PushOverlay(Page.Operations);
    }

    /// <summary>Pops every entry above the deepest page matching
    /// <paramref name="pages"/>, closing non-overlay pages top-down. Refuses
    /// (with a status line) while an entry above still holds work. False
    /// when no matching page is open.</summary>
    private bool UnwindTo(Func<Page, bool> pages)
    {
        // The search runs from the top of the stack, so the highest matching entry is the target.
        var target = _entries.FindLastIndex(entry => pages(entry.Page));
        if (target < 0) return false;
        // Every entry above is checked before any is popped, so a refusal leaves the stack
        // untouched.
        for (int index = _entries.Count - 1; index > target; index--)
            if (HoldsWork(_entries[index]) is { } held)
            {
                _status = held + " is still open. Finish it or press Esc there first.";
                return true;
            }
        while (_entries.Count - 1 > target)
        {
            var popped = _entries[^1];
            _entries.RemoveAt(_entries.Count - 1);
            // Overlays are only removed; other pages are closed through CloseOwnPage.
            if (!IsOverlay(popped.Page)) CloseOwnPage(popped.Page);
        }
        ReturnedTo(false);
        return true;
    }

    /// <summary>Opens the Operations workspace down its detail branch --
    /// the gesture the D key performs, on demand, so harnesses can reach the
    /// rendering without a mouse or a keystroke trace.</summary>
    internal void ShowOperationDetailForTests(Job job)
    {
        // Opens with the same resets as the D key: the root view, the first row, no detail offset.
        if (VisiblePage != Page.Operations) OpenOperations();
        _operationDetailJob = job;
        _operationIssues = false;
        _operationRootIndex = _operationIssueIndex = _detailOffset = 0;
        PushPage(Page.OperationDetail);
    }

    /// <summary>The only writer of which job a screenful is keyed to: the
    /// index it shows (clamped) and the job that answers to it.</summary>
    private void SelectJob(IReadOnlyList<Job> jobs, int row)
    {
        // The row is clamped: with 3 jobs, -1 becomes 0 and 5 becomes 2; an empty list gives index
        // 0 and no job.
        _jobIndex = jobs.Count == 0 ? 0 : Math.Clamp(row, 0, jobs.Count - 1);
        _selectedJob = jobs.Count == 0 ? null : jobs[_jobIndex];
    }

    /// <summary>Finds <see cref="_selectedJob"/> in the live list --
    /// correct however the list slid under a prune. False when the selected
    /// job is no longer listed, in which case the index was re-derived and
    /// the caller should explain before acting.</summary>
    private bool SelectedJobRow(IReadOnlyList<Job> jobs)
    {
        for (var i = 0; i < jobs.Count; i++)
            if (ReferenceEquals(jobs[i], _selectedJob)) { _jobIndex = i; return true; }
        // When no job was selected, the index is re-clamped and the result is true; false only
        // when a selected job is missing.
        bool gone = _selectedJob is not null;
        SelectJob(jobs, _jobIndex);
        return !gone;
    }

    private void OperationsKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None) return;
        var jobs = _jobs.Jobs;
        // gone holds SelectedJobRow's result, which is true when the selected job is still listed.
        bool gone = SelectedJobRow(jobs);
        // Warning rows get the key first, when any are waiting.
        if (QuestionRowKey(key)) return;
        // With no jobs, only Escape and the workspace keys I, E and Y go on.
        if (jobs.Count == 0 && key.Key is not ("Escape" or "I" or "E" or "Y"))
        { _status = "No jobs yet."; return; }
        // If the selected job left the list, action keys refuse once and name the new selection;
        // pressing again acts on that job, which is now found.
        if (!gone && jobs.Count > 0
            && key.Key is "P" or "C" or "D" or "U" or "Enter")
        {
            _status = "The selected job left the list (finished jobs make room for new ones); "
                + jobs[_jobIndex].ShortId + " is selected now. Press the key again to act on it.";
            return;
        }
        switch (key.Key)
        {
            case "Escape": PopEntry(); break;
            case "Up": SelectJob(jobs, _jobIndex - 1); break;
            case "Down": SelectJob(jobs, _jobIndex + 1); break;
            // Paging moves by the number of rows the layout shows.
            case "PageUp": SelectJob(jobs, _jobIndex - OperationsLayout(jobs).Rows); break;
            case "PageDown": SelectJob(jobs, _jobIndex + OperationsLayout(jobs).Rows); break;
            case "Home": SelectJob(jobs, 0); break;
            case "End": SelectJob(jobs, jobs.Count - 1); break;
            case "P":
                if (jobs.Count <= 0) break;
                // P pauses a running job and resumes one that is Paused, PausedOverSize or reports
                // IsPaused.
                if (jobs[_jobIndex].State == JobState.Running) { jobs[_jobIndex].Pause(); _status = "Pausing " + jobs[_jobIndex].ShortId + "."; }
                else if (jobs[_jobIndex].State is JobState.Paused or JobState.PausedOverSize || jobs[_jobIndex].IsPaused) { jobs[_jobIndex].Resume(); _status = "Resuming " + jobs[_jobIndex].ShortId + "."; }
                else _status = "Only a running job can pause.";
                break;
            case "C":
                if (jobs.Count <= 0) break;
                // C cancels only jobs that have not finished.
                if (jobs[_jobIndex].State.IsFinished())
                    _status = "That job has already ended.";
                else
                { jobs[_jobIndex].Cancel(); _status = "Canceling " + jobs[_jobIndex].ShortId + "; finished items stay."; }
                break;
            case "D":
                if (jobs.Count <= 0) break;
                // With a detail page already live, D returns to it only for the same job; details
                // for another job are refused.
                if (IsLive(Page.OperationDetail))
                {
                    if (ReferenceEquals(_operationDetailJob, jobs[_jobIndex]))
                        UnwindTo(page => page == Page.OperationDetail);
                    else _status = "Another job's details are open. Press Esc there, then choose this one.";
                    break;
                }
                PushPage(Page.OperationDetail);
                _operationDetailJob = jobs[_jobIndex];
                _operationIssues = false;
                _operationRootIndex = _operationIssueIndex = _detailOffset = 0;
                break;
            case "I": OpenInterrupted(); break;
            case "Y": OpenHexRecovery(); break;
            case "E": OpenRetainedEdits(); break;
            case "U":
                if (jobs.Count <= 0) break;
                OpenUndo(jobs[_jobIndex]);
                break;
            // Enter opens the selected job's pending decision, or returns to an already open
            // decision page, with a status line when that page belongs to another job.
            case "Enter" when jobs.Count > 0 && jobs[_jobIndex].Decision is { Task.IsCompleted: false } pending:
                if (IsLive(Page.Decision))
                {
                    bool samePending = ReferenceEquals(_decision, pending);
                    UnwindTo(page => page == Page.Decision);
                    if (!samePending) _status = "Another job's decision is open. Answer it, or press Esc, then choose this one.";
                }
                else
                {
                    PushPage(Page.Decision);
                    _decision = pending;
                    _applyToAll = false;
                    _decisionAsking = false;
                    _decisionProblem = null;
                    _detailOffset = 0;
                }
                break;
            // Reached when the selected job has no unanswered decision.
            case "Enter":
                _status = "This job is not waiting for a decision. D shows its details.";
                break;
        }
    }

    /// <summary>Up off the first job enters the warning rows; Down off the
    /// last returns to the jobs; Enter opens the push-pin choice.
    /// Transfer/tool action keys act on jobs, so while the cursor is in the
    /// warning rows they say so instead.</summary>
    private bool QuestionRowKey(KeyChord key)
    {
        int questions = _waitingQuestions.Count, jobCount = _jobs.Jobs.Count;
        // With no questions, the cursor is forced back onto the jobs.
        if (questions == 0) { _questionRow = -1; return false; }
        // The row is clamped because the question list can shrink between keys.
        _questionRow = Math.Min(_questionRow, questions - 1);
        if (_questionRow < 0)
        {
            // The warning rows are entered by Home, by Up on the first job, or by Up, Down or End
            // when there are no jobs; Up lands on the last question, the others on the first.
            if (key.Key == "Home" || key.Key == "Up" && _jobIndex == 0 || jobCount == 0 && key.Key is "Up" or "Down" or "End")
            { _questionRow = key.Key == "Up" ? questions - 1 : 0; return true; }
            return false;
        }
        switch (key.Key)
        {
            case "Up": _questionRow = Math.Max(0, _questionRow - 1); return true;
            case "Home": _questionRow = 0; return true;
            // Down past the last question returns to the first job, if there is one.
            case "Down":
                if (_questionRow < questions - 1) _questionRow++;
                else if (jobCount > 0) { _questionRow = -1; SelectJob(_jobs.Jobs, 0); }
                return true;
            case "End":
                if (jobCount > 0) { _questionRow = -1; SelectJob(_jobs.Jobs, jobCount - 1); }
                else _questionRow = questions - 1;
                return true;
            case "Enter":
                OpenWaitingQuestion(_waitingQuestions[_questionRow]);
                // Re-clamped after opening, in case the question list changed its count.
                _questionRow = Math.Min(_questionRow, _waitingQuestions.Count - 1);
                return true;
            case "C" or "D" or "P" or "U":
                _status = "That key acts on a job: this row is a server question, which Enter opens.";
                return true;
            default: return false;
        }
    }

    private void OperationDetailKey(KeyChord key)
    {
        // Any key except G clears the detail message, so a G result stays until the next key.
        if (key != new KeyChord("G", KeyMods.None)) _operationDetailMessage = null;
        if (key.Mods != KeyMods.None || _operationDetailJob is not { } job) return;
        // The list length is the count of retained issues in the issues view and the count of
        // source roots otherwise.
        int issues = _operationIssues ? job.IssueTotals.Retained : job.Request.Sources.Count;
        int row = _operationIssues ? _operationIssueIndex : _operationRootIndex;
        int page = OperationDetailListRows(job);
        switch (key.Key)
        {
            case "Escape": _operationDetailJob = null; PopEntry(); break;
            case "R": _operationIssues = false; _detailOffset = 0; return;
            case "I": _operationIssues = true; _detailOffset = 0; return;
            case "Up": row = Math.Max(0, row - 1); _detailOffset = 0; break;
            // With an empty list the bound is 0, so the row stays at 0.
            case "Down": row = Math.Min(Math.Max(0, issues - 1), row + 1); _detailOffset = 0; break;
            case "Home": row = 0; _detailOffset = 0; break;
            case "End": row = Math.Max(0, issues - 1); _detailOffset = 0; break;
            case "PageUp": row = Math.Max(0, row - page); _detailOffset = 0; break;
            case "PageDown": row = Math.Min(Math.Max(0, issues - 1), row + page); _detailOffset = 0; break;
            case "Left": _detailOffset = Math.Max(0, _detailOffset - 1); break;
            case "Right": _detailOffset++; break;
            case "G":
                // G reads the one issue at the clamped row and goes to its folder.
                if (_operationIssues && issues > 0)
                    GoToIssue(job.ReadIssues(Math.Clamp(row, 0, issues - 1), 1).FirstOrDefault());
                break;
        }
        // Each view keeps its own row, written back after the move.
        if (_operationIssues) _operationIssueIndex = row; else _operationRootIndex = row;
    }

    /// <summary>
    /// Needs a fully qualified path with a non-empty parent: "/data/a/b.txt" opens "/data/a" at
    /// "b.txt", and the trailing separator is trimmed so "/data/a/" opens "/data" at "a". The first
    /// call checks that the folder is allowed and then calls again with pathChecked true.
    /// </summary>
    private void GoToIssue(JobIssue? issue, bool pathChecked = false)
    {
        string directory;
        if (issue is null || string.IsNullOrEmpty(issue.Path) || !Path.IsPathFullyQualified(issue.Path)
            || Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(issue.Path)) is not { Length: > 0 } parent)
        { _status = "This issue names no local item to go to."; return; }
        directory = parent;
        var folder = Location.FileSystem(directory);
        if (!pathChecked)
        {
            WhenPathAllowed(directory, PageAsNow(), () => GoToIssue(issue, true),
                problem: new ProblemLine(
                    () => _operationDetailMessage,
                    value => _operationDetailMessage = value));
            return;
        }
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(issue.Path));
        // If leaving for the panels fails, the detail page stays as it is.
        if (!LeaveForPanels()) return;
        _operationDetailJob = null;
        NavigateActive(folder, name);
        StatusEvidence("Opened " + TerminalText.PathEvidence(directory)
            + " at " + TerminalText.NameEvidence(name)
            + ". If it is not focused, it may be hidden or gone.");
    }

    /// <summary>
    /// True only when a replace is possible, the item types match, source and destination are
    /// different items, and the file operations allow replacing the reviewed destination.
    /// </summary>
    private bool ReplaceDeletesOld(ConflictRequest conflict) => conflict.CanReplace
        && !conflict.TypeMismatch
        && !conflict.SameItem
        && _jobs.FileOperations.CanReplaceReviewed(conflict.DestinationPath);
}
