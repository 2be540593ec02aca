/*
 * Reviews and applies a native Unix archive cleanup for the selected interrupted job.
 * BeginArchiveRecoveryReview opens a UnixArchiveRetainedRecoveryReview on a worker task and posts
 * it to the owner, which shows it on the ArchiveRecovery page. ArchiveRecoveryKey lets the user
 * scroll, keep everything or approve, with a typed confirmation first when the review removes the
 * retained backup. ApplyArchiveRecovery executes and finishes the review on another task and posts
 * the outcome into a rescan of interrupted jobs. _archiveRecoveryBusy blocks input while a task
 * runs, and _archiveRecoveryPending, guarded by _archiveRecoveryGate, holds a review in transit so
 * DrainArchiveRecoveryReview can dispose it at teardown.
 */
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>Whether a native Unix archive cleanup review is live.</summary>
    private bool ArchiveRecoveryWorkActive => _archiveRecoveryBusy || _archiveRecoveryTask is { IsCompleted: false };

    /// <summary>
    /// While a review is being prepared or applied, a second request is ignored.
    /// </summary>
    private void BeginArchiveRecoveryReview()
    {
        if (_archiveRecoveryBusy)
        {
            return;
        }
        var job = _interrupted.ElementAtOrDefault(_interruptedIndex);
        if (job is null || !ArchiveCleanupQualifies(job))
        {
            _interruptedMessage = "No qualified native archive cleanup is available. No file was removed; keep the records.";
            return;
        }
        // The captured generation lets the posted result be dropped if the interrupted list was
        // rescanned in the meantime.
        var generation = _interruptedGeneration;
        _archiveRecoveryBusy = true;
        _interruptedMessage = "Opening the identity-bound native archive and journal review" + TerminalGlyphs.Ellipsis;
        _archiveRecoveryTask = Task.Run(() =>
        {
            UnixArchiveRetainedRecoveryReview? prepared = null;
            string? refusal = null;
            try
            {
                // Held journals are verified both before and after the open; a failure of either
                // check, or of the open itself, disposes what was opened and becomes the refusal
                // text.
                _paths.HeldJournals?.VerifyNamed();
                prepared = UnixArchiveRetainedRecoveryReview.Open(_jobs, job);
                _paths.HeldJournals?.VerifyNamed();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                refusal = TerminalText.Reason(error);
                prepared?.Dispose();
                prepared = null;
            }
            if (prepared is not null)
            {
                // Under the gate, a review opened during teardown is disposed; otherwise it is
                // parked as pending so a drain can find and dispose it while it is in transit.
                lock (_archiveRecoveryGate)
                {
                    if (_disposed)
                    {
                        prepared.Dispose();
                        prepared = null;
                    }
                    else
                    {
                        _archiveRecoveryPending = prepared;
                    }
                }
            }
            var prepare = prepared;
            // If the post cannot be queued, the review is disposed here. Both the posted action
            // and the dropped path first clear the pending slot, but only if it still holds this
            // review.
            if (!_owner.TryPost(() =>
            {
                lock (_archiveRecoveryGate)
                {
                    if (ReferenceEquals(_archiveRecoveryPending, prepare))
                    {
                        _archiveRecoveryPending = null;
                    }
                }
                // A disposed session, an interrupted page that is no longer live, or a changed
                // generation discards the review and only ends the busy state.
                if (_disposed || !IsLive(Page.Interrupted) || generation != _interruptedGeneration)
                {
                    prepare?.Dispose();
                    _archiveRecoveryBusy = false;
                    return;
                }
                _archiveRecoveryBusy = false;
                if (prepare is null)
                {
                    _interruptedMessage = "Archive cleanup refused: " + (refusal ?? "The native review was unavailable.");
                }
                else
                {
                    // The new review starts with backup removal unapproved and the interrupted
                    // entry's detail scroll at the top, before the page switches.
                    _archiveRecoveryReview = prepare;
                    _archiveRecoveryBackupApproved = false;
                    _archiveRecoveryMessage = "Nothing has been removed. Native cleanup rechecks identities and recorded sealed bytes.";
                    var interrupted = EntryOf(Page.Interrupted);
                    if (interrupted is not null)
                    {
                        interrupted.DetailOffset = 0;
                    }
                    Become(Page.Interrupted, Page.ArchiveRecovery);
                }
                Changed?.Invoke();
            }, dropped: () =>
            {
                lock (_archiveRecoveryGate)
                {
                    if (ReferenceEquals(_archiveRecoveryPending, prepare))
                    {
                        _archiveRecoveryPending = null;
                    }
                }
                prepare?.Dispose();
            }))
            {
                prepare?.Dispose();
            }
        });
    }

    private void ArchiveRecoveryKey(KeyChord key, string text)
    {
        // No key is handled while a task runs.
        if (_archiveRecoveryBusy)
        {
            return;
        }
        // Confirmation mode: Escape withdraws only the approval and keeps the review; other keys
        // except Enter edit the field; Enter applies only when the exact confirmation word was
        // typed.
        if (_archiveRecoveryBackupApproved)
        {
            if (key == new KeyChord("Escape"))
            {
                _archiveRecoveryBackupApproved = false;
                _archiveRecoveryMessage = "Nothing was removed; every recorded file is kept.";
                return;
            }
            if (key != new KeyChord("Enter"))
            {
                Edit(key, text);
                return;
            }
            if (!Typed(FieldText, PermanentConfirmation))
            {
                _archiveRecoveryMessage = TypeWordRefusal(PermanentConfirmation, "remove the retained previous version");
                return;
            }
            if (_archiveRecoveryReview is { } approved)
            {
                ApplyArchiveRecovery(approved);
            }
            return;
        }
        // Outside confirmation, keys with modifiers are ignored.
        if (key.Mods != KeyMods.None)
        {
            return;
        }
        switch (key.Key)
        {
            case "Escape":
                CloseArchiveRecoveryReview();
                return;
            case "PageUp":
                // Scrolls four rows per page key and never goes above the top.
                _detailOffset = Math.Max(0, _detailOffset - 4);
                return;
            case "PageDown":
                _detailOffset += 4;
                return;
            case "D":
                // When the review removes the retained backup, D only opens the confirmation with
                // an emptied field; otherwise D applies the review at once.
                if (_archiveRecoveryReview is { RemovesBackup: true })
                {
                    _archiveRecoveryBackupApproved = true;
                    _field.Set("", 16);
                    _archiveRecoveryMessage = "This removes the retained previous version. " + TypeWordRule(PermanentConfirmation);
                }
                else if (_archiveRecoveryReview is { } review)
                {
                    ApplyArchiveRecovery(review);
                }
                return;
        }
    }

    private void ApplyArchiveRecovery(UnixArchiveRetainedRecoveryReview review)
    {
        // The review is detached from the screen before the task starts, so neither a key nor a
        // close can touch it while it runs; the task's using block owns its disposal.
        _archiveRecoveryBackupApproved = false;
        _archiveRecoveryReview = null;
        _archiveRecoveryBusy = true;
        _archiveRecoveryMessage = "Rechecking identities and bytes, then finishing the journal" + TerminalGlyphs.Ellipsis;
        _archiveRecoveryTask = Task.Run(() =>
        {
            string outcome;
            using (review)
            {
                try
                {
                    // Journals are verified, then Execute and Finish run in order; any exception
                    // except OutOfMemoryException becomes the outcome text, and the review is
                    // disposed in every case.
                    _paths.HeldJournals?.VerifyNamed();
                    review.Execute();
                    review.Finish();
                    outcome = "Exact native archive cleanup finished; the public archive was kept and its journal closed.";
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    outcome = "Archive cleanup stopped: " + TerminalText.Reason(error) + " Inspect the retained journal and files.";
                }
            }
            _owner.TryPost(() =>
            {
                _archiveRecoveryBusy = false;
                if (_disposed)
                {
                    return;
                }
                // The outcome reaches the interrupted list by rescanning when the recovery page
                // can be switched back or the interrupted page is already live.
                if (Become(Page.ArchiveRecovery, Page.Interrupted) || IsLive(Page.Interrupted))
                {
                    ScanInterrupted(outcome);
                }
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// A landed scan replaced the jobs under an open archive recovery review, so that review is
    /// closed (every recorded file kept) and the list shows again; a running recovery keeps its
    /// review until it ends.
    /// </summary>
    private void UpdateArchiveScan(IReadOnlyList<InterruptedJob> awaiting)
    {
        // A running recovery keeps its review, and no review means nothing to close; otherwise the
        // review is closed and the list returns.
        if (_archiveRecoveryBusy || _archiveRecoveryReview is null) return;
        CloseArchiveRecoveryReview();
        Become(Page.ArchiveRecovery, Page.Interrupted);
        // The extra message appears only when no job still has archive transaction records.
        if (!awaiting.Any(job => job.ArchiveTransactions.HasRecords))
            _interruptedMessage = "No interrupted archive update is left; no file was removed.";
    }

    /// <summary>
    /// While a task runs nothing changes. Otherwise the review is disposed, the approval reset, and
    /// a history entry on the recovery page is turned back into the interrupted page, with its
    /// scroll reset.
    /// </summary>
    private void CloseArchiveRecoveryReview()
    {
        if (_archiveRecoveryBusy)
        {
            return;
        }
        _archiveRecoveryReview?.Dispose();
        _archiveRecoveryReview = null;
        _archiveRecoveryBackupApproved = false;
        var recovery = EntryOf(Page.ArchiveRecovery);
        if (recovery is not null)
        {
            recovery.Page = Page.Interrupted;
            _interruptedMessage = "Kept every recorded archive file; no cleanup was approved.";
            recovery.DetailOffset = 0;
        }
    }

    private void DrainArchiveRecoveryReview()
    {
        // Waiting for the running task first means nothing can be parked after the pending slot is
        // emptied; then the parked review and the one on screen are disposed.
        _archiveRecoveryTask?.GetAwaiter().GetResult();
        lock (_archiveRecoveryGate)
        {
            _archiveRecoveryPending?.Dispose();
            _archiveRecoveryPending = null;
        }
        _archiveRecoveryReview?.Dispose();
        _archiveRecoveryReview = null;
    }

    private void DrawArchiveRecovery(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  Exact archive recovery", emphasis: true, tone: FrameTone.Warning);
        // With no review, only the title is drawn.
        if (_archiveRecoveryReview is not { } review)
        {
            return;
        }
        if (review.RemovesBackup)
        {
            frame.Put(1, 0, FitKeys(_width,
                ["CAUTION · B acknowledges, then D removes the retained previous archive version.",
                 "CAUTION · B acknowledges; D removes previous version"]), tone: FrameTone.Warning);
        }
        // The rows show the kept archive, the protocol and target, each recorded name still
        // present (to be removed after the recheck), then each one already absent, with counts
        // before each group.
        var rows = new List<(string Text, FrameTone Tone)>
        {
            ("PUBLIC ARCHIVE · KEEP  " + TerminalText.PathEvidence(review.ArchivePath), FrameTone.Target),
            ("PROTOCOL  " + review.Kind, FrameTone.Accent),
            (review.TargetDescription, FrameTone.Default),
            ("RECORDED PRIVATE NAMES PRESENT  " + UiCount(review.Present.Count), FrameTone.Warning),
        };
        rows.AddRange(review.Present.Select(path => ("REMOVE AFTER RECHECK  " + TerminalText.PathEvidence(path), FrameTone.Warning)));
        rows.Add(("ALREADY ABSENT  " + UiCount(review.Absent.Count), FrameTone.Muted));
        rows.AddRange(review.Absent.Select(path => ("ABSENT  " + TerminalText.PathEvidence(path), FrameTone.Muted)));
        rows.Add(("The native protocol checks identities, recorded sealed bytes and journal state after approval. A changed object is retained.", FrameTone.Accent));
        // Confirmation is drawn only while approved and idle; it shrinks the detail area by one
        // row to make room for the typed field, and the details start one row lower when the
        // caution line shows.
        var confirming = _archiveRecoveryBackupApproved && !_archiveRecoveryBusy;
        DrawDetails(frame, rows, review.RemovesBackup ? 3 : 2, _height - (confirming ? 4 : 3));
        if (confirming)
        {
            PutField(frame, _height - 3, TypeWordLabel(PermanentConfirmation), FrameTone.Warning);
        }
        frame.Put(_height - 2, 0, TerminalText.Evidence(_archiveRecoveryMessage), tone: FrameTone.Warning, limit: _width);
        frame.Put(_height - 1, 0, _archiveRecoveryBusy
            ? "Native cleanup in progress · wait for its result"
            : confirming
                ? "Type delete, then Enter   Esc Keep all"
                : FitKeys(_width, ["D Remove exact private files  PgUp/PgDn Inspect  Esc Keep all",
                    "D Remove reviewed files  PgUp/Dn Inspect  Esc Keep"]),
            tone: FrameTone.Accent);
    }
}
