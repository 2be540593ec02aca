/*
 * Runs the archive-edit page as a small state machine of stages. Key presses and pastes are routed
 * by the current stage. Password entry, Save copy, discard and commit review each move the screen
 * between stages and start tracked background work. Folder and destination checks run off the UI
 * loop and apply their result only if the page has not changed meanwhile. Commit completion
 * acknowledges on the I/O queue, releases the commit copy under the job mutation gate, and posts
 * the outcome back to the owner loop. The methods share _archiveEdit, _archiveEditSecret and
 * _field, and _archiveCommits and _archiveAcknowledgments are guarded by _archiveCommitGate.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Edits;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Terminal;
internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Builds one result message in three steps. First it acknowledges the commit when custody
    /// allows, then it releases the pending copy, then it posts the outcome to the UI. updated
    /// stays null unless the acknowledgement step returned a record, and only a non-null record
    /// replaces the screen's session.
    /// </summary>
    private async Task FinishArchiveEditCommitAsync(
        Job job,
        EditCommitCustody<Job, EditCommitCopy, ArchiveJobPassword>.Pending pending)
    {
        string result;
        EditSessionRecord? updated = null;
        try
        {
            // This job snapshot was taken from the exact source/worker event.
            // Its completion, worker token, copy, publication and password
            // provenance check is evidence for this adapter only. Core still
            // performs its own stable-generation publication read before it
            // promotes the member or clears the recovery edit.
            if (EditCommitCustody<Job, EditCommitCopy, ArchiveJobPassword>.CanAcknowledge(
                pending.Session, job.State, Archives.Writing.ArchiveEditHost.HasPublication(job)))
            {
                // The acknowledgement runs as owned work on the archive's device queue at
                // UserCopyMove priority and is not cancellable, so a closed page cannot abandon it
                // halfway. The delegate blocks on AcknowledgeAsync inside that slot and passes
                // along the token the queue supplies.
                updated = await _io.RunOwned(
                    PathUtil.GetDeviceKey(pending.Session.ArchivePath),
                    IoPriority.UserCopyMove,
                    _ => ArchiveEdits().AcknowledgeAsync(
                        job, pending.Session, pending.Copy, pending.ReadbackPassword, _).GetAwaiter().GetResult(),
                    CancellationToken.None).ConfigureAwait(false);

                result =
                    $"Committed and verified {TerminalText.PathEvidence(pending.Session.MemberDisplay, TerminalText.PathStyle.Unix, false)} in " +
                    $"{TerminalText.PathEvidence(pending.Session.ArchivePath)}. The private edit stays open.";
            }
            else
            {
                // Custody refused acknowledgement, for example when the job state or publication
                // check does not match. Nothing is promoted here.
                result =
                    "The archive commit was not confirmed. The previous edit baseline and private copy are kept; inspect F12.";
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or InvalidOperationException)
        {
            // Only these five exception types become a user message. Any other exception leaves
            // the method here, before the release and UI steps.
            result =
                $"Commit finished, but the saved member was not acknowledged: {TerminalText.Evidence(ArchiveEditError(error))} The private edit is kept.";
        }

        try
        {
            // A verified acknowledgement consumes the private edit session,
            // so its exact working copy is stale even if its bookkeeping is
            // still referenced by another tab. Normal completion has already
            // unlinked it under the job lock; this therefore removes only a
            // same-name file that appeared before success was observed. On a
            // failed acknowledgement the copy still belongs to the private
            // edit and will be retried when the user closes/discards it.
            using var gate = _jobs.BeginDirectMutation();
            // The release is given the job's final state and is done while the direct-mutation
            // gate is held. The gate is disposed when this try block ends.
            pending.Release(job.State);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The retire problem is appended to the result, so the message reports both the
            // acknowledgement outcome and the cleanup outcome.
            result += " The sealed commit copy could not be retired: " + TerminalText.Evidence(error.Message);
        }
        finally
        {
            // The finish is recorded in _archiveCommits only when the pending copy reports
            // released. Otherwise the entry for this job stays in place.
            if (pending.IsReleased)
            {
                lock (_archiveCommitGate) _archiveCommits.CompleteFinish(job, job.State);
            }
        }

        // Screen state is only changed on the owner loop. The closure captures result and updated,
        // and it does nothing once the session has been disposed.
        this._owner.TryPost(() =>
        {
            if (this._disposed) return;
            StatusEvidence(result);
            ArchiveEditScreen? screen = this._archiveEdit;
            // The editor page is refreshed only if it still shows the same edit session id. In
            // every other case the result appears only as status evidence.
            if (screen != null && screen.Session?.Id == pending.Session.Id)
            {
                screen.Stage = ArchiveEditStage.Ready;
                screen.Message.SetEvidence(result);
                if (updated != null)
                {
                    screen.Session = updated;
                    screen.CompletionNotice = result;
                    // After a verified acknowledgement the session record changed, so the
                    // working-copy facts are read again against the new record.
                    ReadArchiveEditWorking(screen);
                }
            }

            this.Changed?.Invoke();
        });
    }

    /// <summary>
    /// Archive write failures get their user-facing wording, and any other exception shows its raw
    /// message.
    /// </summary>
    private static string ArchiveEditError(Exception error) =>
        error is ArchiveWriteException write
            ? ArchiveWriteMessages.ForUser(write)
            : error.Message;

    /// <summary>
    /// Returns an independent password object made from a single-use grant, or null for null input.
    /// The commit review uses this so its task owns its own copy while screen.Secret keeps the
    /// original.
    /// </summary>
    private static ArchiveJobPassword? CloneArchivePassword(ArchiveJobPassword? secret)
    {
        if (secret == null) return null;
        using var grant = secret.CreateGrant();
        return grant.UseOnce(value => new ArchiveJobPassword(value));
    }

    /// <summary>
    /// Before entering the Password stage, any typed secret and the screen's previous password are
    /// wiped. forCommit decides which path AcceptArchiveEditPassword takes, and retry only chooses
    /// the prompt text.
    /// </summary>
    private void ShowArchiveEditPassword(ArchiveEditScreen screen, bool forCommit, bool retry)
    {
        if (!ArchiveEditCurrent(screen)) return;
        ClearArchiveEditSecret();
        screen.Secret?.Dispose();
        screen.Secret = null;
        screen.PasswordForCommit = forCommit;
        screen.PasswordRetry = retry;
        screen.Stage = ArchiveEditStage.Password;
        screen.Problem = retry
            ? "That password did not unlock a verifiable archive. Try again or Esc to keep the edit."
            : "Enter this archive's existing password to review its complete member set.";
        this.Changed?.Invoke();
    }

    /// <summary>
    /// Empty input is refused and the typed text is kept. The typed text is wiped only after the
    /// password object was built, so a constructor ArgumentException leaves the input for
    /// correction.
    /// </summary>
    private void AcceptArchiveEditPassword(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Stage != ArchiveEditStage.Password) return;
        if (_archiveEditSecret.Length == 0)
        {
            screen.Problem = "Enter the existing archive password, or Esc to keep the private edit.";
            return;
        }

        ArchiveJobPassword reviewPassword;
        try { reviewPassword = new ArchiveJobPassword(_archiveEditSecret.Span); }
        catch (ArgumentException error) { screen.Problem = error.Message; return; }
        ClearArchiveEditSecret();

        // For a commit review the screen keeps the password and the review task gets a clone.
        // Otherwise the password is handed over to PrepareArchiveEditAsync.
        if (screen.PasswordForCommit && screen.Session != null)
        {
            screen.Secret = reviewPassword;
            screen.Stage = ArchiveEditStage.ReadingArchive;
            screen.Problem = null;
            TrackArchiveEdit(screen, ReviewArchiveEditCommitAsync(
                screen, screen.Session, CloneArchivePassword(reviewPassword)!));
            return;
        }
        screen.Stage = ArchiveEditStage.Preparing;
        screen.Problem = null;
        TrackArchiveEdit(screen, PrepareArchiveEditAsync(screen, reviewPassword));
    }

    /// <summary>
    /// Append reports false when the input is refused. A successful append also clears any earlier
    /// problem text.
    /// </summary>
    private void AppendArchiveEditSecret(ArchiveEditScreen screen, string value)
    {
        if (!_archiveEditSecret.Append(value)) screen.Problem = "Password input must be one line of at most 1,024 characters.";
        else screen.Problem = null;
    }

    private void ClearArchiveEditSecret()
    {
        _archiveEditSecret.Clear();
    }

    /// <summary>
    /// Dispatch order matters. An open path list takes every key first, then F3, F12 and Escape are
    /// handled, and only then stage-specific keys. Keys that match nothing are ignored.
    /// </summary>
    private void ArchiveEditKey(KeyChord key, string? text)
    {
        if (this._archiveEdit is not { } screen) return;
        if (screen.PathsOpen)
        {
            if (key == new KeyChord("Escape") || key == new KeyChord("F3"))
            {
                screen.PathsOpen = false;
            }
            else if (key.Mods == KeyMods.None)
            {
                // Page size is the terminal height minus six, at least 1. For a height of 30,
                // PageDown moves 24 rows. Down and End are not bounded here; End stores
                // int.MaxValue.
                var rows = Math.Max(1, this._height - 6);
                screen.PathsOffset = key.Key switch
                {
                    "Up" => Math.Max(0, screen.PathsOffset - 1),
                    "Down" => screen.PathsOffset + 1,
                    "PageUp" => Math.Max(0, screen.PathsOffset - rows),
                    "PageDown" => screen.PathsOffset + rows,
                    "Home" => 0,
                    "End" => int.MaxValue,
                    _ => screen.PathsOffset
                };
            }

            return;
        }

        // The path list opens only when no problem text is shown, a session exists, and the stage
        // is Ready or ConfirmCommit. It always starts at the top.
        if (key == new KeyChord("F3") &&
            screen.Problem is not { Length: > 0 } &&
            screen.Session != null &&
            screen.Stage is ArchiveEditStage.Ready or ArchiveEditStage.ConfirmCommit)
        {
            screen.PathsOpen = true;
            screen.PathsOffset = 0;
            return;
        }

        // F12 is refused while a private-file operation runs. Otherwise it closes the page, which
        // cancels its tracked work, and then opens the operations view.
        if (key == new KeyChord("F12"))
        {
            if (screen.Stage is ArchiveEditStage.SavingCopy or ArchiveEditStage.Discarding)
            {
                screen.Problem = "Wait for this private-file operation to finish.";
                return;
            }

            CloseArchiveEdit();
            OpenOperations();
            return;
        }

        // Escape steps back one level. Busy stages refuse it, a commit password prompt returns to
        // Ready keeping the edit, and confirm stages return to Ready with the field emptied. From
        // anywhere else Escape closes the page.
        if (key == new KeyChord("Escape"))
        {
            if (screen.Stage is ArchiveEditStage.SavingCopy or ArchiveEditStage.Discarding)
            {
                screen.Problem = "Wait for this private-file operation to finish.";
            }
            else if (screen.Stage == ArchiveEditStage.Password && screen.PasswordForCommit)
            {
                ClearArchiveEditSecret();
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = "Commit review canceled. The private edit is kept.";
            }
            else if (screen.Stage is ArchiveEditStage.ConfirmCommit or
                     ArchiveEditStage.SaveCopy or
                     ArchiveEditStage.ConfirmDiscard)
            {
                screen.Stage = ArchiveEditStage.Ready;
                this._field.Set("", 4096, 0, 0);
            }
            else
            {
                CloseArchiveEdit();
            }

            return;
        }

        if (screen.Stage == ArchiveEditStage.Password)
        {
            if (key == new KeyChord("Enter"))
            {
                AcceptArchiveEditPassword(screen);
                return;
            }

            // Every other key goes to the secret field. Outcomes other than Changed or Refused
            // leave the current problem text as it is.
            switch (_archiveEditSecret.Key(key, text))
            {
                case TerminalSecretField.Outcome.Changed:
                    screen.Problem = null;
                    break;
                case TerminalSecretField.Outcome.Refused:
                    screen.Problem = "Password input must be one line of at most 1,024 characters.";
                    break;
            }

            return;
        }

        // Ready-stage commands act only on keys without modifiers, so a modified F4 or Enter does
        // nothing here.
        if (screen.Stage == ArchiveEditStage.Ready && key.Mods == KeyMods.None)
        {
            switch (key.Key)
            {
                case "F4":
                    StartArchiveEditor(screen);
                    break;
                case "F5":
                    BeginArchiveEditSaveCopy(screen);
                    break;
                case "F8":
                    BeginArchiveEditDiscard(screen);
                    break;
                case "Enter":
                    // A changed private copy must still be previewed against
                    // the archive before any member bytes are copied again.
                    if (screen.Working?.State == EditState.Working)
                        BeginArchiveCommitReview(screen);
                    else
                        StartArchiveEditor(screen);
                    break;
            }

            return;
        }

        if (screen.Stage == ArchiveEditStage.ConfirmCommit)
        {
            if (key == new KeyChord("Enter"))
            {
                ConfirmArchiveEditCommit(screen);
                return;
            }

            // In commit confirmation the text field takes input only when the archive check asks
            // for the archive password.
            if (screen.ArchiveCheck == CommitCheck.EnterArchivePassword)
                Edit(key, text);
        }
        else if (screen.Stage == ArchiveEditStage.SaveCopy)
        {
            if (key == new KeyChord("Enter"))
            {
                SaveArchiveEditCopy(screen);
                return;
            }

            Edit(key, text);
        }
        else if (screen.Stage == ArchiveEditStage.ConfirmDiscard)
        {
            if (key == new KeyChord("Enter"))
            {
                DiscardArchiveEdit(screen);
                return;
            }

            Edit(key, text);
        }
    }

    /// <summary>
    /// Pastes follow the same stage rules as typed keys. Pastes into any other stage are dropped.
    /// </summary>
    private void PasteArchiveEdit(string value)
    {
        if (this._archiveEdit is not { } screen) return;
        if (screen.Stage == ArchiveEditStage.Password)
        {
            // Trailing line breaks are removed so a pasted line ending does not become part of the
            // password. Inner line breaks still reach Append, which may refuse them.
            var text = value.TrimEnd('\r', '\n');
            AppendArchiveEditSecret(screen, text);
        }
        else if (screen.Stage is ArchiveEditStage.SaveCopy or ArchiveEditStage.ConfirmDiscard ||
                 (screen.Stage == ArchiveEditStage.ConfirmCommit && screen.ArchiveCheck == CommitCheck.EnterArchivePassword))
        {
            // The field's paste result becomes the problem text, so a successful paste replaces
            // any earlier message.
            screen.Problem = this._field.PasteLine(value);
        }
    }

    /// <summary>
    /// Save copy needs a Ready screen, a fully readable working copy and a local file-system TARGET
    /// panel.
    /// </summary>
    private void BeginArchiveEditSaveCopy(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record || screen.Stage != ArchiveEditStage.Ready) return;
        if (screen.Working?.State is EditState.Unreadable or EditState.UnreadableUnverified)
        {
            screen.Problem = "The private file cannot be read completely; check it before Save copy.";
            return;
        }

        var target = this.Target.Location;
        if (target == null || !target.IsFileSystem)
        {
            screen.Problem = "Open an ordinary local folder in the TARGET panel for Save copy.";
            return;
        }

        var paths = this._paths;
        var checking = "Checking " + TerminalText.PathEvidence(target.Path) + "…";
        screen.Message.SetEvidence(checking);
        // CheckOffLoop runs the refusal and directory test away from the UI loop. The second
        // delegate checks that the page, the stage and the TARGET location are unchanged before
        // the result is applied. The last delegate replaces a leftover Checking text with a no-op
        // notice.
        CheckOffLoop(target.Path,
            () => paths.Refusal(target.Path) == null && TerminalLocalFacts.IsOrdinaryDirectory(target.Path),
            () => ArchiveEditCurrent(screen) && screen.Stage == ArchiveEditStage.Ready &&
                  Equals(this.Target.Location, target),
            ordinary =>
            {
                if (!ordinary)
                {
                    screen.Problem = "Open an ordinary local folder in the TARGET panel for Save copy.";
                }
                else if (FieldOf(Page.ArchiveEdit) is { } field)
                {
                    // The field is prefilled with the target folder joined with the record's
                    // DisplayName, for example /home/u/out plus notes.txt gives
                    // /home/u/out/notes.txt, with a 4096-character limit.
                    field.Set(Path.Join(target.Path, record.DisplayName), 4096, 0, 0);
                    screen.Stage = ArchiveEditStage.SaveCopy;
                    screen.Problem = null;
                }
            },
            problem => screen.Message.SetEvidence(problem.Shown),
            () =>
            {
                if (screen.Problem == checking)
                    screen.Problem = "Nothing was done: the page changed while the folder was checked.";
            });
    }

    /// <summary>
    /// The typed path must be fully qualified, so a relative name like a.txt is refused even though
    /// GetFullPath would resolve it. It also may not name the working file itself, compared with
    /// PathUtil.SafetyComparer.
    /// </summary>
    private void SaveArchiveEditCopy(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record || screen.Stage != ArchiveEditStage.SaveCopy) return;
        var typed = FieldText;
        var destination = "";
        try { destination = Path.GetFullPath(typed); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            screen.Problem = "The local destination path is invalid.";
            return;
        }

        var parent = Path.GetDirectoryName(destination);
        if (!Path.IsPathFullyQualified(typed) || PathUtil.SafetyComparer.Equals(destination, Path.GetFullPath(record.WorkingPath)))
        {
            screen.Problem = "Choose a new file under an ordinary local folder. Save copy never replaces an existing name.";
            return;
        }

        var paths = this._paths;
        var files = this._jobs.FileOperations;
        var checking = "Checking " + TerminalText.PathEvidence(destination) + "…";
        screen.Message.SetEvidence(checking);
        // Off the loop, a path refusal comes first. After that, the parent must be an ordinary
        // directory and the destination must not exist yet. The result is applied only if the
        // field text still equals what was typed.
        CheckOffLoop(parent,
            () =>
            {
                var problem = paths.Refusal(destination);
                return problem ?? (TerminalLocalFacts.IsOrdinaryDirectory(parent) && files.TryGetInfo(destination) == null
                    ? null
                    : "Choose a new file under an ordinary local folder. Save copy never replaces an existing name.");
            },
            () => ArchiveEditCurrent(screen) && screen.Stage == ArchiveEditStage.SaveCopy &&
                  FieldOf(Page.ArchiveEdit)?.Text == typed,
            problem =>
            {
                if (problem != null)
                {
                    screen.Problem = problem;
                }
                else
                {
                    // SavingCopy blocks F12 and Escape until the save task moves the stage on. The
                    // field is emptied before the task starts.
                    screen.Stage = ArchiveEditStage.SavingCopy;
                    screen.Problem = null;
                    FieldOf(Page.ArchiveEdit)?.Set("", 4096, 0, 0);
                    TrackArchiveEdit(screen, SaveArchiveEditCopyAsync(screen, record, destination, parent!));
                }
            },
            problem => screen.Message.SetEvidence(problem.Shown),
            () =>
            {
                if (screen.Problem == checking)
                    screen.Problem = "Nothing was done: the page changed while the folder was checked.";
            });
    }

    /// <summary>
    /// Discard is refused while any recorded commit still refers to this session. That check is
    /// made under _archiveCommitGate, the same lock the commit-finish step uses.
    /// </summary>
    private void BeginArchiveEditDiscard(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record || screen.Stage != ArchiveEditStage.Ready) return;
        lock (_archiveCommitGate)
        {
            if (_archiveCommits.AnyForSession(record.Id))
            {
                screen.Problem = "A commit still owns this private edit; inspect F12 before discarding.";
                return;
            }
        }

        if (screen.Working is not { } reviewed ||
            !new EditDiscardReview(record, reviewed).CanConfirm)
        {
            screen.Problem = "The working copy cannot be reviewed completely. It is kept for recovery.";
            return;
        }

        screen.Stage = ArchiveEditStage.ConfirmDiscard;
        screen.Problem = null;
        // The confirmation field is limited to 16 characters, which is enough for typing the word
        // discard.
        this._field.Set("", 16, 0, 0);
    }

    /// <summary>
    /// Removal goes ahead only after the word discard is typed. The task gets a fresh review built
    /// from the current record and working copy.
    /// </summary>
    private void DiscardArchiveEdit(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record ||
            screen.Working is not { } working || screen.Stage != ArchiveEditStage.ConfirmDiscard) return;
        if (!Typed(FieldText, "discard"))
        {
            screen.Problem = TypeWordRefusal("discard", "remove this private working copy");
            return;
        }

        screen.Stage = ArchiveEditStage.Discarding;
        screen.Problem = null;
        this._field.Set("", 4096, 0, 0);
        TrackArchiveEdit(screen, DiscardArchiveEditAsync(
            screen, new EditDiscardReview(record, working)));
    }

    /// <summary>
    /// Runs under _admission. It marks the screen closed, cancels its work, and disposes the held
    /// password.
    /// </summary>
    private void CloseArchiveEdit()
    {
        lock (this._admission)
        {
            if (this._archiveEdit is { } screen)
            {
                screen.Closed = true;
                screen.Stop.Cancel();
                screen.Secret?.Dispose();
                screen.Secret = null;
                // WhenAll is itself an observer. Do not wait synchronously on
                // the shutdown/key lock for a slow archive crawl to leave.
                if (screen.Tasks.Count != 0)
                    Task.WhenAll(screen.Tasks).ContinueWith(
                        _ => screen.Stop.Dispose(),
                        TaskScheduler.Default);
                else
                    screen.Stop.Dispose();
            }

            ClearArchiveEditSecret();
            this._archiveEdit = null;
            ClosePage(Page.ArchiveEdit, Page.Panels);
        }
    }

    /// <summary>
    /// Blocks until every tracked archive-edit task has ended. The task set is snapshotted first,
    /// and tasks added later are not waited for.
    /// </summary>
    private void DrainArchiveEditTasks()
    {
        // Its own scan cancels and observes itself. Join these tracked wrappers too, so
        // shutdown cannot race its readback/account work.
        var remaining = this._archiveEditTasks.Keys.ToArray();
        if (remaining.Length != 0) Task.WhenAll(remaining).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The snapshot is taken under _archiveCommitGate but the wait happens outside it, so tasks
    /// that themselves take that lock can still finish.
    /// </summary>
    private void DrainArchiveEditAcknowledgments()
    {
        Task[] remaining;
        lock (_archiveCommitGate) remaining = _archiveAcknowledgments.ToArray();
        if (remaining.Length != 0) Task.WhenAll(remaining).GetAwaiter().GetResult();
    }
}
