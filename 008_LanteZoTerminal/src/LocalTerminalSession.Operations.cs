/*
 * Handles the keys and background work behind the decision prompt, the Interrupted and cleanup
 * pages, and the quit flow. Slow work such as journal scans, cleanup checks and deletions runs on
 * Task.Run. Its results come back through _owner.TryPost, where _disposed and the
 * _interruptedGeneration counter drop results that arrive too late. ScanInterrupted starts a new
 * generation and resets the page state. BeginCleanupReview takes a cleanup admission, and
 * CleanupConfirmKey hands that admission to a background delete once the confirmation word is
 * typed. OpenQuit and QuitKey refuse to quit while a cleanup, recovery or hex save is busy, and
 * otherwise close directly, ask first, or wait for work to end.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Transfers;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Answers the pending decision from a key. It works in two modes: a typed-word mode while
    /// _decisionAsking is set, and a single-key mode otherwise. Conflicts are answered through
    /// LocalCopyConflict.TryAnswer and other requests through TryResolve. Only a successful answer
    /// clears _decision and pops the page. A refused answer leaves the prompt open.
    /// </summary>
    private void DecisionKey(KeyChord key, string text)
    {
        var pending = _decision;
        if (pending == null)
            return;
        if (_decisionAsking)
        {
            // Escape only leaves the typed question. The decision itself stays pending, so the
            // user is back at the single-key prompt.
            if (key == new KeyChord("Escape"))
            {
                _decisionAsking = false;
                _decisionProblem = null;
                _field.Set("", 4096, 0, 0);
                return;
            }
            // Any key other than Enter edits the field. An edit that changes it clears the earlier
            // refusal message.
            if (key != new KeyChord("Enter"))
            {
                if (Edit(key, text))
                    _decisionProblem = null;
                return;
            }
            // Enter confirms only when the field holds the word "replace". Anything else sets a
            // refusal message and keeps the question open.
            if (!Typed(FieldText, "replace"))
            {
                _decisionProblem = TypeWordRefusal("replace",
                    "replace this and every later conflict of this kind");
                return;
            }
            _decisionAsking = false;
            _decisionProblem = null;
            _field.Set("", 4096, 0, 0);
            // The typed mode is already closed here. If CanAccept is false or the answer is
            // refused, _decision stays set and the key prompt shows again.
            if (!CanAccept || !LocalCopyConflict.TryAnswer(pending, new Decision(DecisionAction.Overwrite, _applyToAll)))
                return;
            _decision = null;
            PopEntry(false);
            return;
        }
        // Keys with modifiers are ignored in the single-key mode.
        if (key.Mods != KeyMods.None)
            return;
        if (key.Key == "Escape")
        {
            // The operation stays parked on its question; the pages behind stay usable.
            _decision = null;
            PopEntry(false);
            return;
        }
        // PageUp and PageDown move the detail view by 4 rows. Only the lower bound of 0 is
        // enforced here.
        if (key.Key == "PageUp")
        {
            _detailOffset = Math.Max(0, _detailOffset - 4);
            return;
        }
        if (key.Key == "PageDown")
        {
            _detailOffset += 4;
            return;
        }
        // A toggles apply-to-all only for request kinds that offer it. A ConfirmRequest qualifies
        // only when OffersApplyToAll is true. Toggling and scrolling do not need CanAccept.
        if (key.Key == "A" && pending.Request is ConflictRequest or ErrorRequest
            or ConfirmRequest { OffersApplyToAll: true })
        {
            _applyToAll = !_applyToAll;
            return;
        }
        if (!CanAccept)
            return;
        // Maps the key to an action for each request kind. For conflicts and errors, Enter means
        // Skip. For a confirmation, Enter picks InitialAction when it is among the offered
        // Actions, and Cancel otherwise. E needs CanRenameReviewedExisting, and R on an error
        // needs CanRetry. An unmapped key gives null, and null is ignored.
        var selected = pending.Request switch
        {
            ConflictRequest => key.Key switch
            {
                "Enter" or "S" => DecisionAction.Skip,
                "R" => DecisionAction.Overwrite,
                "K" => DecisionAction.KeepBoth,
                "E" when CanRenameReviewedExisting(pending, (ConflictRequest)pending.Request)
                    => DecisionAction.RenameExisting,
                "C" => DecisionAction.Cancel,
                _ => (DecisionAction?)null
            },
            ErrorRequest error => key.Key switch
            {
                "Enter" or "S" => DecisionAction.Skip,
                "R" when error.CanRetry => DecisionAction.Retry,
                "C" => DecisionAction.Cancel,
                _ => (DecisionAction?)null
            },
            ConfirmRequest confirm => key.Key switch
            {
                "Enter" => confirm.Actions.Contains(confirm.InitialAction)
                    ? confirm.InitialAction : DecisionAction.Cancel,
                "R" => DecisionAction.Retry,
                "S" => DecisionAction.Skip,
                "P" => DecisionAction.Create,
                "F" => DecisionAction.Force,
                "K" => DecisionAction.Keep,
                "J" => DecisionAction.Discard,
                "C" => DecisionAction.Cancel,
                _ => (DecisionAction?)null
            },
            _ => (DecisionAction?)null
        };
        if (selected == null)
            return;
        // An overwrite sent to every later conflict, when ReplaceDeletesOld holds, is not sent
        // yet. The prompt first switches to typed mode with a 16-character field that must receive
        // "replace".
        if (pending.Request is ConflictRequest conflict
            && selected.Value == DecisionAction.Overwrite
            && _applyToAll && ReplaceDeletesOld(conflict))
        {
            // Overwriting an existing entry destroys it: "apply to all" must name
            // the destroyed entries only after the user asks that plural question.
            _decisionAsking = true;
            _decisionProblem = null;
            _field.Set("", 16, 0, 0);
            return;
        }
        if (pending.Request is ConflictRequest)
        {
            // Conflicts carry the apply-to-all flag exactly as toggled.
            if (!LocalCopyConflict.TryAnswer(pending, new Decision(selected.Value, _applyToAll)))
                return;
        }
        else if (pending.Request is ErrorRequest)
        {
            // Apply-to-all is consumed only on an actual Skip (which is what it offers).
            if (!pending.TryResolve(new Decision(selected.Value,
                    _applyToAll && selected.Value == DecisionAction.Skip)))
                return;
        }
        else if (pending.Request is ConfirmRequest offered)
        {
            // The key must name one of the offered actions; F when Force is not offered, for
            // example, does nothing. Apply-to-all goes along only when the request offers it and
            // the action is not Cancel.
            if (!offered.Actions.Contains(selected.Value)
                || !pending.TryResolve(new Decision(selected.Value,
                    offered.OffersApplyToAll && _applyToAll
                    && selected.Value != DecisionAction.Cancel)))
                return;
        }
        else
        {
            return;
        }
        _decision = null;
        PopEntry(false);
    }

    /// <summary>
    /// Builds at most five lines from job journals written in the last 24 hours, newest first, in
    /// the form "when  state  title - summary". Take(5) runs before the check for an end record. A
    /// journal without an end record therefore still uses up one of the five places, and it yields
    /// no line.
    /// </summary>
    private static IReadOnlyList<string> RecentlyEnded(string journals)
    {
        var ended = new List<string>();
        try
        {
            var since = DateTime.UtcNow.AddDays(-1);
            foreach (var file in new DirectoryInfo(journals).EnumerateFiles("job-*.fcj")
                         .Where(file => file.LastWriteTimeUtc >= since)
                         .OrderByDescending(file => file.LastWriteTimeUtc)
                         .Take(5))
            {
                var records = JobJournal.ReadAll(file.FullName);
                var end = records.LastOrDefault(record => record.Type == "end");
                if (end == null)
                    continue;
                // The end time is parsed as a round-trip invariant stamp and shown in local time
                // as "MMM dd HH:mm". A missing or unparsable time shows as "earlier".
                var when = DateTime.TryParse(end.Get("time"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var stamp)
                    ? stamp.ToLocalTime().ToString("MMM dd HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture)
                    : "earlier";
                // A known JobState shows its Describe text. Otherwise the raw state text is shown,
                // and "ended" when the state is missing.
                var state = Enum.TryParse<JobState>(end.Get("state"), out var parsed)
                    ? parsed.Describe() : end.Get("state") ?? "ended";
                var title = records.FirstOrDefault(record => record.Type == "begin")
                    ?.Get("title") ?? "Operation";
                // A summary that is empty or exactly "Stopping" is left off the line.
                var finish = end.Get("summary");
                ended.Add($"{when}  {state}  {title}"
                    + (string.IsNullOrEmpty(finish) || finish == "Stopping" ? "" : " - " + finish));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The journals stay on disk for the next Operations check; nothing is lost.
        }
        // After a caught read failure, the lines gathered before the failure are still returned.
        return ended;
    }

    /// <summary>
    /// Counts, on a background task, the interrupted jobs waiting for recovery and the jobs ended
    /// with state Canceled and summary "Stopping" in the last hour. If either count is non-zero, it
    /// posts one status notice. Interrupted jobs come from the general journal scan plus the
    /// permission scan for Windows, or for Linux and macOS. Other systems add 0.
    /// </summary>
    private void NoticeEndedWork()
    {
        // The journals path is read here on the calling thread. The task uses only this local
        // copy.
        var journals = _paths.Journals;
        Task.Run(() =>
        {
            var awaiting = 0;
            var ended = 0;
            try
            {
                // Adds the general recovery count to the platform's permission-journal count.
                awaiting = JournalRecovery.Scan(journals).Count
                    + (OperatingSystem.IsWindows()
                        ? LanteZo.Platform.Windows.Permissions.WindowsPermissionJournalRecovery.Scan(journals).Count
                        : OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()
                        ? PermissionJournalRecovery.ScanUnix(journals).Count : 0);
                var since = DateTime.UtcNow.AddHours(-1);
                foreach (var file in new DirectoryInfo(journals).EnumerateFiles("job-*.fcj")
                             .Where(file => file.LastWriteTimeUtc >= since))
                {
                    var end = JobJournal.ReadAll(file.FullName)
                        .LastOrDefault(record => record.Type == "end");
                    if (end != null && end.Get("state") == nameof(JobState.Canceled)
                        && end.Get("summary") == "Stopping")
                        ended++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException or JsonException)
            {
                // Any listed failure drops the whole notice, including a count already made.
                return;
            }
            if (awaiting == 0 && ended == 0)
                return;
            // The wording follows the counts: 1 gives "job" or "job was", and any other count
            // gives "jobs" or "jobs were". Each part appears only when its count is above 0.
            var notice = (awaiting > 0
                ? UiCount(awaiting) + " interrupted job" + (awaiting == 1 ? "" : "s") + " found. " : "")
                + (ended > 0 ? UiCount(ended) + " job" + (ended == 1 ? " was" : "s were")
                    + " stopped when an earlier session ended. " : "") + "F12 then I shows them.";
            // The status change runs on the owner's side. It is skipped if the session was
            // disposed meanwhile.
            _owner.TryPost(() =>
            {
                if (_disposed)
                    return;
                AppendStatus(notice);
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Opens the Interrupted list and clears any earlier cleanup outcome first. When UnwindTo
    /// reports one of the interrupted or cleanup pages, the method returns without a new scan.
    /// Otherwise it pushes the page and starts a scan.
    /// </summary>
    private void OpenInterrupted()
    {
        _cleanupOutcome = _cleanupRetained = null;
        if (UnwindTo(page => page is Page.Interrupted or Page.CleanupReview
            or Page.CleanupConfirm))
            return;
        PushPage(Page.Interrupted);
        ScanInterrupted();
    }

    private void ScanInterrupted(string? message = null)
    {
        // A scan replaces the jobs under any open review, so close the cleanup
        // screens: their job is no longer in the list, and a stale one must stop
        // the page from drawing and its typed confirmation from deleting. A
        // cleanup already running finishes into the old generation and is
        // discarded when it lands.
        CancelPermissionCurrent();
        _cleanupAdmission?.Dispose();
        _cleanupAdmission = null;
        // Bumping the generation makes the posted result of any earlier scan fail its generation
        // check. A cleanup check begun before this point is also dropped, and its admission
        // disposed.
        var generation = ++_interruptedGeneration;
        _interrupted = [];
        _recentlyEnded = [];
        _artifactPresence = [];
        _directoryPresence = [];
        _artifactIndex = _interruptedIndex = _detailOffset = 0;
        _interruptedMessage = message ?? "";
        _interruptedScan = InterruptedScan.Scanning;
        _interruptedScanProblem = "";
        _cleanupReview = null;
        _pendingCleanupReview = null;
        _cleanupJob = null;
        _cleanupBusy = false;
        // The test hook is read before the task starts, so the task does not read the field later.
        var beforeScan = BeforeInterruptedScanForTests;
        Task.Run(() =>
        {
            beforeScan?.Invoke();
            IReadOnlyList<InterruptedJob> awaiting;
            IReadOnlyList<string> ended;
            IReadOnlyList<CopyArtifactPresence[]> presence;
            IReadOnlyList<CopyDirectoryPresence[]> directories;
            string problem;
            try
            {
                // The problem text is empty only when no journal directory was unavailable and no
                // journal failed to decode.
                var scan = _jobs.InterruptedJobs();
                awaiting = scan.Jobs;
                problem = scan.DirectoriesUnavailable == 0 && scan.Undecodable == 0
                    ? "" : InterruptedScanProblem(scan);
                ended = RecentlyEnded(_paths.Journals);
                // The presence arrays follow the order of awaiting. Entry i describes the
                // artifacts and directories of job i.
                presence = awaiting.Select(job => job.CopyArtifacts
                    .Select(CopyArtifactObservation.Observe).ToArray()).ToArray();
                directories = awaiting.Select(job => job.CopyDirectories
                    .Select(CopyDirectoryObservation.Observe).ToArray()).ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or ArgumentException)
            {
                // A scanner bug or a failing disk leaves the page saying so, never
                // "checking" forever.
                awaiting = [];
                ended = [];
                presence = [];
                directories = [];
                var cause = ex is IOException or UnauthorizedAccessException
                    ? "The disk refused the check: " + ex.Message + "."
                    : "The check could not finish (" + ex.GetType().Name + ").";
                problem = cause + " Cleanup still checks each artifact when you act: nothing is removed without asking.";
            }
            _owner.TryPost(() =>
            {
                // A stale generation or a disposed session discards the whole scan result.
                if (_disposed || generation != _interruptedGeneration)
                    return;
                _cleanupJob = null;
                _interrupted = awaiting;
                _artifactPresence = presence.ToArray();
                _directoryPresence = directories.ToArray();
                _recentlyEnded = ended;
                _interruptedScanProblem = problem;
                // Any problem text marks the scan Failed, even when some jobs were listed.
                // BeginCleanupReview then refuses to act.
                _interruptedScan = problem.Length == 0 ? InterruptedScan.Ready : InterruptedScan.Failed;
                UpdateArchiveScan(awaiting);
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Starts a fresh scan so the list reflects the cleanup. It then stores the message and
    /// retained path, which F3 on the Interrupted page shows and any other key clears.
    /// </summary>
    private void ShowCleanupOutcome(DirectCopyCleanupResult result)
    {
        ScanInterrupted();
        _cleanupOutcome = result.Message;
        _cleanupRetained = result.RetainedPath;
    }

    /// <summary>
    /// Throws InvalidOperationException unless the Interrupted page is live. It then raises
    /// Changed, as the posted cleanup path does.
    /// </summary>
    internal void ShowCleanupOutcomeForTests(DirectCopyCleanupResult result)
    {
        if (!IsLive(Page.Interrupted))
            throw new InvalidOperationException("The Interrupted page is not open.");
        ShowCleanupOutcome(result);
        Changed?.Invoke();
    }

    /// <summary>
    /// Ignores keys with modifiers, and all keys while a cleanup check or delete is running.
    /// </summary>
    private void InterruptedKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None || _cleanupBusy)
            return;
        // F3 opens the last cleanup outcome in full. A second line names the retained path when
        // one exists.
        if (key.Key == "F3" && _cleanupOutcome is { } outcome)
        {
            var retained = _cleanupRetained;
            OpenFullNames("CLEANUP OUTCOME",
                retained == null ? [TerminalText.Evidence(outcome)]
                : [TerminalText.Evidence(outcome), "Retained " + TerminalText.PathEvidence(retained)]);
            return;
        }
        // Navigation and paging keys keep the outcome message. Any other key clears it before it
        // is handled.
        if (key.Key is not ("Up" or "Down" or "Left" or "Home" or "Right" or "PageUp"
            or "PageDown" or "End"))
        {
            _cleanupOutcome = _cleanupRetained = null;
        }
        switch (key.Key)
        {
            case "Escape":
                CancelPermissionCurrent();
                PopEntry(false);
                return;
            // Changing the job cancels the current permission read and resets the artifact
            // selection and the scroll.
            case "Left":
                CancelPermissionCurrent();
                _interruptedIndex = Math.Max(0, _interruptedIndex - 1);
                _artifactIndex = _detailOffset = 0;
                return;
            case "Right":
                CancelPermissionCurrent();
                // The index is clamped to the last job. With 3 jobs, index 2 stays 2. With no
                // jobs, it stays 0.
                _interruptedIndex = Math.Min(Math.Max(0, _interrupted.Count - 1), _interruptedIndex + 1);
                _artifactIndex = _detailOffset = 0;
                return;
            case "Up":
                CancelPermissionCurrent();
                _artifactIndex = Math.Max(0, _artifactIndex - 1);
                _detailOffset = 0;
                return;
            case "Down":
            {
                CancelPermissionCurrent();
                var job = _interrupted.ElementAtOrDefault(_interruptedIndex);
                // Permission jobs move through their Sources and copy jobs through their
                // CopyArtifacts. For example, 4 artifacts allow indexes 0 to 3.
                var last = job?.IsPermissions == true ? job.Sources.Count
                    : job?.CopyArtifacts.Count ?? 0;
                _artifactIndex = Math.Min(Math.Max(0, last - 1), _artifactIndex + 1);
                _detailOffset = 0;
                return;
            }
            case "PageUp":
                _detailOffset = Math.Max(0, _detailOffset - 4);
                return;
            case "PageDown":
                _detailOffset += 4;
                return;
            case "R":
                ReadPermissionCurrent();
                return;
            case "C":
                // A job with archive transaction records goes to archive recovery instead of
                // copy-artifact cleanup.
                if (_interrupted.ElementAtOrDefault(_interruptedIndex)?.ArchiveTransactions.HasRecords == true)
                {
                    BeginArchiveRecoveryReview();
                    return;
                }
                BeginCleanupReview();
                break;
        }
    }

    /// <summary>
    /// Guards the cleanup against an unsupported system, a running or failed scan, and a missing
    /// job or artifact, setting a message for each. It then asks JobManager for an admission on a
    /// background task. On success the posted step stores the admission, the job, and either a
    /// review or a pending review, and switches to CleanupConfirm.
    /// </summary>
    private void BeginCleanupReview()
    {
        // Other systems explain why cleanup is unavailable without guessing.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows())
        {
            _interruptedMessage = "Native copy-artifact cleanup is unavailable on this system. "
                + "Inspect the retained journal and path.";
            return;
        }
        // An empty list while the scan still runs, or after it failed, says
        // "nothing here" in a state it cannot know: name the state instead.
        if (_interruptedScan == InterruptedScan.Scanning)
        {
            _interruptedMessage = "Wait for the scan to finish: the journals are still being read.";
            return;
        }
        if (_interruptedScan == InterruptedScan.Failed)
        {
            _interruptedMessage = "Nothing can be cleaned up: the scan failed. Esc, then I in Operations scans again.";
            return;
        }
        var job = _interrupted.ElementAtOrDefault(_interruptedIndex);
        var receipt = job?.CopyArtifacts.ElementAtOrDefault(_artifactIndex);
        if (job == null || receipt == null)
        {
            _interruptedMessage = _interrupted.Count == 0
                ? "Nothing to clean up: no interrupted job is left."
                : "Nothing to clean up for this job: it recorded no partial copy.";
            return;
        }
        // While busy, Interrupted and CleanupConfirm ignore keys, and Quit is refused.
        _cleanupBusy = true;
        _interruptedMessage = "Checking the recorded artifact and its parent" + TerminalGlyphs.Ellipsis;
        // The generation is captured now, so a scan that starts while the check runs can be
        // detected when the result lands.
        var generation = _interruptedGeneration;
        _cleanupTask = Task.Run(() =>
        {
            JobManager.DirectCopyCleanupAdmission? admission = null;
            DirectCopyCleanupReview? review = null;
            PendingDirectCopyCleanupReview? pending = null;
            try
            {
                // A failure of the held-journal check or of the admission is treated like a
                // refused admission.
                _paths.HeldJournals?.VerifyNamed();
                admission = _jobs.BeginDirectCopyCleanup(job.Journal, _paths.Journals, out review,
                    out pending);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException)
            {
                admission = null;
                review = null;
                pending = null;
            }
            _owner.TryPost(() =>
            {
                if (_disposed)
                    return;
                // Without an admission, the message names the artifact's full path for the user to
                // inspect by hand.
                if (admission == null)
                {
                    _cleanupBusy = false;
                    _interruptedMessage = "This copy artifact could not be checked. "
                        + $"Inspect it yourself: {receipt.FullPath}";
                    return;
                }
                // A newer scan replaced the job list, so the admission is released rather than
                // kept for a job no longer shown.
                if (generation != _interruptedGeneration)
                {
                    admission.Dispose();
                    return;
                }
                _cleanupAdmission = admission;
                _cleanupJob = job;
                _cleanupReview = review;
                _pendingCleanupReview = pending;
                // Clears the confirmation field and limits it to 16 characters before the confirm
                // page opens.
                _field.Set("", 16, 0, 0);
                _cleanupProblem = null;
                _cleanupBusy = false;
                _detailOffset = 0;
                _page = Page.CleanupConfirm;
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Reads the typed confirmation for the reviewed artifact, and handles Escape and paging. Enter
    /// with the PermanentConfirmation word moves the admission to a background task. That task
    /// deletes the reviewed artifact or finishes the pending review, then posts the outcome back to
    /// the Interrupted page.
    /// </summary>
    private void CleanupConfirmKey(KeyChord key, string text)
    {
        if (_cleanupBusy)
            return;
        if (key == new KeyChord("Escape"))
        {
            // Backing out releases the admission and clears the review, so confirming later needs
            // a new check.
            _cleanupAdmission?.Dispose();
            _cleanupAdmission = null;
            _cleanupProblem = null;
            _page = Page.Interrupted;
            _cleanupReview = null;
            _pendingCleanupReview = null;
            _cleanupJob = null;
            return;
        }
        if (key == new KeyChord("PageUp"))
        {
            // Pages by one row less than the visible detail rows, and by at least 1 row. With 10
            // rows, the step is 9.
            _detailOffset = Math.Max(0,
                _detailOffset - Math.Max(1, _detailRows - 1));
            return;
        }
        if (key == new KeyChord("PageDown"))
        {
            _detailOffset += Math.Max(1, _detailRows - 1);
            return;
        }
        if (key != new KeyChord("Enter"))
        {
            if (Edit(key, text))
                _cleanupProblem = null;
            return;
        }
        if (!Typed(FieldText, PermanentConfirmation))
        {
            _cleanupProblem = TypeWordRefusal(PermanentConfirmation,
                "delete this exact incomplete artifact");
            return;
        }
        // Without a job, a review of either kind, and an admission, the confirmation does nothing.
        if (_cleanupJob == null || (_cleanupReview == null && _pendingCleanupReview == null)
            || _cleanupAdmission == null)
            return;
        var review = _cleanupReview;
        var pendingReview = _pendingCleanupReview;
        var admission = _cleanupAdmission;
        var artifact = (review?.Receipt ?? pendingReview!.Receipt).FullPath;
        // The field is cleared so the admission belongs to the task. The using block disposes it
        // after Delete or Finish.
        _cleanupAdmission = null;
        _cleanupBusy = true;
        _cleanupTask = Task.Run(() =>
        {
            DirectCopyCleanupResult result;
            using (admission)
            {
                try
                {
                    _paths.HeldJournals?.VerifyNamed();
                    // A full review deletes the artifact. A pending review is completed through
                    // Finish instead.
                    result = review != null ? admission.Delete(review)
                        : admission.Finish(pendingReview!);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidOperationException)
                {
                    // A refused cleanup becomes a failed result whose message carries the
                    // exception text.
                    result = new DirectCopyCleanupResult(false,
                        "Cleanup was refused: " + ex.Message, null);
                }
            }
            _owner.TryPost(() =>
            {
                if (_disposed)
                    return;
                // The panels listing the artifact's folder are read again, whichever page is shown.
                foreach (var panel in _panels)
                    if (ShowsFolderOf(panel, artifact))
                        RefreshWhenShown(panel);
                // The outcome is shown only if the confirm page can become Interrupted, or if
                // Interrupted is still live. The panel refresh above runs either way.
                if (!Become(Page.CleanupConfirm, Page.Interrupted) && !IsLive(Page.Interrupted))
                    return;
                ShowCleanupOutcome(result);
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Decides how a quit request proceeds. Busy cleanup, archive recovery, hex save or hex
    /// recovery blocks it with a message. Unsaved or unfinished hex work goes to the hex exit
    /// review. Active jobs open the Quit overlay. Otherwise StopRequested fires at once.
    /// </summary>
    private void OpenQuit()
    {
        if (VisiblePage == Page.Quit)
            return;
        if (_cleanupBusy || _archiveRecoveryBusy)
        {
            // The page behind the notice says what it is doing blocking Quit.
            switch (VisiblePage)
            {
                // When the busy page is visible, the reason goes into that page's own message.
                // Otherwise it goes to the status line.
                case Page.Interrupted when _cleanupBusy:
                    _interruptedMessage = "The cleanup check is running; quit after it ends.";
                    return;
                case Page.CleanupConfirm when _cleanupBusy:
                    _cleanupProblem = "The cleanup is removing the artifact; quit after it ends.";
                    return;
                case Page.ArchiveRecovery when _archiveRecoveryBusy:
                    _archiveRecoveryMessage = "The archive recovery is running; quit after it ends.";
                    return;
            }
            _status = _cleanupBusy
                ? "A copy cleanup is running; quit after it ends."
                : "An archive recovery is running; quit after it ends.";
            return;
        }

        // An unsaved hex edit is confirmed as data loss. An interrupted or recovery
        // hex screen also asks before closing, because leaving it hides how its
        // work ended. A clean completed inspection exits directly.
        var hex = _hex;
        if (hex != null)
        {
            if (hex.Busy)
            {
                hex.Message = "A hex save or recovery is finishing. Wait for its result before quitting.";
                return;
            }
            // A dirty editor, an interrupted save or a recovery journal all need review before
            // closing.
            if (hex.Editor.DirtyBytes > 0 || hex.Interrupted != null || hex.JournalPath != null)
            {
                if (!UnwindTo(IsHexPage))
                {
                    _status = "Save or leave the hex editor before quitting.";
                    return;
                }
                // If unwinding leaves a page other than a hex page visible, nothing more happens
                // here.
                if (!IsHexPage(VisiblePage))
                    return;
                // The exit review remembers that quitting should follow once the hex screen
                // closes.
                _hexQuitAfterClose = true;
                _page = Page.HexExitReview;
                return;
            }
        }
        if (_hexRecovery is { Busy: true })
        {
            _status = "Hex recovery is finishing; wait for its result before quitting.";
            return;
        }

        if (HasActiveWork)
            PushOverlay(Page.Quit);
        else
            StopRequested?.Invoke();
    }

    /// <summary>
    /// Lists the pages that belong to the hex editor; UnwindTo uses the list to find one.
    /// </summary>
    private static bool IsHexPage(Page page)
        => page is Page.Hex or Page.HexDiscard or Page.HexJump or Page.HexRecoveryDialog
            or Page.HexRecoveryCompare or Page.HexRecoveryPick or Page.HexReinterpret
            or Page.HexInspect or Page.HexReconsider or Page.HexExitReview
            or Page.HexEdit or Page.HexValue or Page.HexValueReview or Page.HexGoTo or Page.HexSave or Page.HexSaveReview
            or Page.HexSaveAs or Page.HexSaveAsReview or Page.HexSaving or Page.HexInterrupted;

    /// <summary>
    /// While a quit-when-idle request is pending, shows ExitPendingWords and returns true.
    /// Otherwise it returns false and leaves the status unchanged.
    /// </summary>
    private bool ExitPending()
    {
        if (!_exitWhenIdle)
            return false;
        _status = ExitPendingWords;
        return true;
    }

    private void QuitKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None)
            return;
        // With an exit already pending, Enter or S withdraws it, and Escape closes the overlay but
        // keeps it. C goes on to cancel the work. Every other key, W included, is ignored.
        if (_exitWhenIdle)
        {
            if (key.Key == "Enter" || key.Key == "S")
            {
                _exitWhenIdle = false;
                PopEntry(false);
                _status = "LanteZo stays open; the jobs go on.";
                return;
            }
            if (key.Key == "Escape")
            {
                PopEntry(false);
                return;
            }
            if (key.Key != "C")
                return;   // nothing changes until one of those words is read
        }
        // Without a pending exit, Escape and Enter only close the overlay.
        if (key.Key == "Escape" || key.Key == "Enter")
        {
            PopEntry(false);
            return;
        }
        if (key.Key is not ("W" or "C"))
            return;
        // F12 then Q is a request to leave, asked again from the Operations page so
        // the screen behind says what is still being watched. Only C stops anything.
        _exitWhenIdle = true;
        PopEntry(false);
        OpenOperations();
        _status = key.Key == "C"
            ? "Canceling jobs; an active private-file action finishes before LanteZo quits."
            : "LanteZo quits when jobs and private-file actions finish.";
        if (key.Key == "C")
        {
            // Besides the jobs, remote and archive edits are stopped only in their preparing,
            // reading or capturing stages. Edits in other stages are left to finish.
            _jobs.CancelActiveWork();
            if (_remoteEdit?.Stage is RemoteEditStage.Preparing or RemoteEditStage.ReadingWorking
                or RemoteEditStage.ReadingServer or RemoteEditStage.Capturing)
                _remoteEdit.Stop.Cancel();
            if (_archiveEdit?.Stage is ArchiveEditStage.Preparing or ArchiveEditStage.ReadingWorking
                or ArchiveEditStage.ReadingArchive or ArchiveEditStage.Capturing)
                _archiveEdit.Stop.Cancel();
        }
        // Update runs after the cancellations.
        Update();
    }
}
