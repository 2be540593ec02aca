/*
 * Runs two terminal screens that change archives. The removal screen goes from the password prompt
 * through review, a typed confirmation and submission. The edit screen prepares a private working
 * copy of one member, hands it to an external editor, re-reads it, then reviews and captures a
 * commit. Key and paste input are routed by the screen's Stage. Each step sets Stage and Problem
 * on the screen object and starts async work through a Track method, so the work can be drained or
 * awaited later. A replaced or closed screen is ignored by every step, and closing releases shared
 * resources only after its tracked tasks finish.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Does nothing for a screen that ArchiveDeleteCurrent rejects. Any earlier secret is wiped
    /// first, so a retry starts from an empty field. The retry flag picks both this message and the
    /// retry line shown by the draw code.
    /// </summary>
    private void ShowArchiveDeletePassword(ArchiveDeleteScreen screen, bool retry)
    {
        if (!ArchiveDeleteCurrent(screen)) return;
        ClearArchiveDeleteSecret();
        screen.PasswordRetry = retry;
        screen.Stage = ArchiveDeleteStage.Password;
        screen.Problem = retry
            ? "That password did not unlock a verifiable archive. Try again or Esc to keep it."
            : "Enter this archive's existing password for a complete native review.";
        Changed?.Invoke();
    }
    private void AcceptArchiveDeletePassword(ArchiveDeleteScreen screen)
    {
        // Acts only in the Password stage. An empty secret leaves the stage as it is and only
        // shows a prompt.
        if (!ArchiveDeleteCurrent(screen) || screen.Stage != ArchiveDeleteStage.Password) return;
        if (_archiveDeleteSecret.Length == 0)
        {
            screen.Problem = "Enter the existing archive password or Esc to keep it.";
            return;
        }
        ArchiveJobPassword secret;
        // The constructor can refuse the input with ArgumentException. Its message is shown as the
        // problem, and the typed secret is kept so the user can correct it.
        try { secret = new ArchiveJobPassword(_archiveDeleteSecret.Span); }
        catch (ArgumentException exception)
        {
            screen.Problem = exception.Message;
            return;
        }

        // The plain secret buffer is wiped only after the password object has been built. From
        // here on, only that object is passed to PrepareArchiveDeleteAsync.
        ClearArchiveDeleteSecret();
        screen.Stage = ArchiveDeleteStage.Preparing;
        screen.Problem = null;
        TrackArchiveDelete(screen, PrepareArchiveDeleteAsync(screen, secret));
    }
    private void AppendArchiveDeleteSecret(ArchiveDeleteScreen screen, string value)
    {
        // A false return means the text was refused. The problem line then repeats the length and
        // single-line rule instead of clearing.
        if (!_archiveDeleteSecret.Append(value))
        {
            screen.Problem = "Password input must be one line of at most 1,024 characters.";
            return;
        }
        screen.Problem = null;
    }
    private void ClearArchiveDeleteSecret() => _archiveDeleteSecret.Clear();
    private void ReplanArchiveDelete(ArchiveDeleteScreen screen)
    {
        // Replanning needs a finished Review. Deletion is nulled so the scope row shows the
        // reviewing text until the new plan arrives.
        if (!ArchiveDeleteCurrent(screen) || screen.Review is not { } review) return;
        screen.Stage = ArchiveDeleteStage.Preparing;
        screen.Deletion = null;
        screen.Problem = null;
        // Clears the typed confirmation, so a changed scope has to be confirmed again.
        _field.Set("", 16, 0, 0);
        // The effective count is read now, with the current hidden setting, before the async
        // replan starts.
        int count = screen.EffectiveCount;
        TrackArchiveDelete(screen, ReplanArchiveDeleteAsync(screen, review, count));
    }
    private void ArchiveDeleteKey(KeyChord key, string text)
    {
        if (_archiveDelete is not { } screen) return;
        // Escape closes the screen in every stage. If a submission was in flight, the status
        // points to F12, because a job may already be registered.
        if (key == new KeyChord("Escape"))
        {
            bool submitting = screen.Stage == ArchiveDeleteStage.Submitting;
            CloseArchiveDelete();
            _status = submitting
                ? "Submission closed; check F12 for a registered archive job."
                : "Archive unchanged.";
            return;
        }
        // F3 only does something when there is a problem text to expand. Otherwise it falls
        // through to the stage handling below.
        if (key == new KeyChord("F3") && screen.Problem is { Length: > 0 } message)
        {
            OpenFullMessage("REMOVE ARCHIVE MEMBERS", TerminalText.Evidence(message));
            return;
        }
        // In the Password stage, every key other than Escape, F3 and Enter goes to the secret
        // field, so the arrow and page keys do not scroll. Outcomes other than Changed and Refused
        // leave the screen as it is.
        if (screen.Stage == ArchiveDeleteStage.Password)
        {
            if (key == new KeyChord("Enter"))
            {
                AcceptArchiveDeletePassword(screen);
                return;
            }
            switch (_archiveDeleteSecret.Key(key, text))
            {
                case TerminalSecretField.Outcome.Changed:
                    screen.Problem = null;
                    return;
                case TerminalSecretField.Outcome.Refused:
                    screen.Problem = "Password input must be one line of at most 1,024 characters.";
                    return;
            }
            return;
        }
        if (key == new KeyChord("Up"))
        {
            // Up and PageUp stop at zero. Down and PageDown are not bounded here; the offset is
            // passed by ref to PutRootList when the screen is drawn.
            screen.Offset = Math.Max(0, screen.Offset - 1);
            return;
        }
        if (key == new KeyChord("Down"))
        {
            screen.Offset++;
            return;
        }
        if (key == new KeyChord("PageUp"))
        {
            screen.Offset = Math.Max(0, screen.Offset - screen.PageRows);
            return;
        }
        if (key == new KeyChord("PageDown"))
        {
            screen.Offset += screen.PageRows;
            return;
        }
        // The keys below work only once a plan is Ready.
        if (screen.Stage != ArchiveDeleteStage.Ready) return;
        if (key == new KeyChord("F4"))
        {
            // F4 only toggles when some roots lie beyond VisibleRoots. For example, with 5 roots
            // and 3 visible, including hidden marks widens the effective set, so the offset resets
            // and the plan is rebuilt.
            if (screen.Roots.Count > screen.VisibleRoots)
            {
                screen.IncludeHidden = !screen.IncludeHidden;
                screen.Offset = 0;
                ReplanArchiveDelete(screen);
            }
            return;
        }
        if (key == new KeyChord("Enter"))
        {
            // The order of checks is: the size approval gate, then a non-null deletion plan, then
            // the typed word. Only after all three does the stage become Submitting.
            if (!CanAccept)
            {
                _sizeBlockedApproval = true;
                return;
            }
            if (screen.Deletion is null)
            {
                screen.Problem = "No effective member roots are selected.";
                return;
            }
            if (!Typed(FieldText, PermanentConfirmation))
            {
                screen.Problem = TypeWordRefusal(PermanentConfirmation, "remove these archive members permanently");
                return;
            }
            screen.Stage = ArchiveDeleteStage.Submitting;
            screen.Problem = null;
            TrackArchiveDelete(screen, SubmitArchiveDeleteAsync(screen));
            return;
        }
        // Any other key edits the confirmation field. The problem is cleared only when the text
        // really changed, so keys that alter nothing leave the message in place.
        string before = FieldText;
        Edit(key, text);
        if (FieldText != before) screen.Problem = null;
    }
    private void PasteArchiveDelete(string value)
    {
        if (_archiveDelete is not { } screen) return;
        if (screen.Stage == ArchiveDeleteStage.Password)
        {
            // Trailing CR and LF are trimmed, so a copied line that ends in a newline still fits
            // the one-line secret rule.
            AppendArchiveDeleteSecret(screen, value.TrimEnd('\r', '\n'));
            return;
        }
        // In Ready, the paste result from PasteLine becomes the problem text. Pastes in any other
        // stage are ignored.
        if (screen.Stage == ArchiveDeleteStage.Ready)
            screen.Problem = _field.PasteLine(value);
    }

    private void CloseArchiveDelete()
    {
        // Runs under _admission. Closed is set and Stop is cancelled before anything is released,
        // so in-flight work can see both.
        lock (_admission)
        {
            if (_archiveDelete is { } screen)
            {
                screen.Closed = true;
                screen.Stop.Cancel();
                screen.Review?.Dispose();
                screen.Review = null;
                // Roots and the cancellation source are released only after every tracked task has
                // finished, because those tasks may still use them. With no tasks, they are
                // released at once.
                if (screen.Tasks.Count != 0)
                {
                    Task.WhenAll(screen.Tasks).ContinueWith(_ =>
                    {
                        screen.Roots.Release();
                        screen.Stop.Dispose();
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                else
                {
                    screen.Roots.Release();
                    screen.Stop.Dispose();
                }
            }
            ClearArchiveDeleteSecret();
            _archiveDelete = null;
            ClosePage(Page.ArchiveDelete, Page.Panels);
            // The shared input field is reset to an empty value with a 4096 argument after the
            // screen is dropped.
            _field.Set("", 4096, 0, 0);
        }
    }
    private void DrainArchiveDeleteTasks()
    {
        // Takes a snapshot of the tracked tasks and blocks the caller until all of them complete.
        // Tasks added after the snapshot are not waited for.
        Task[] pending = _archiveDeleteTasks.Keys.ToArray();
        if (pending.Length != 0) Task.WhenAll(pending).GetAwaiter().GetResult();
    }
    private void DrawArchiveDelete(TerminalFrame frame)
    {
        if (_archiveDelete is not { } screen) return;
        frame.Put(0, 0, "=^.^=  REMOVE ARCHIVE MEMBERS", true, null, FrameTone.Warning);
        frame.Put(2, 0, TerminalText.TailCell("ARCHIVE  " +
            TerminalText.PathEvidence(screen.Folder.Container?.Path ?? ""),
            _width), false, null, FrameTone.Target);
        // An empty folder path means the archive root and is shown as "/".
        frame.Put(3, 0, TerminalText.TailCell("INSIDE   " +
            TerminalText.PathEvidence(screen.Folder.Path.Length == 0
                ? "/"
                : screen.Folder.Path + "/"), _width), false, null, FrameTone.Target);
        frame.Put(5, 0, $"ROOTS {UiCount(screen.EffectiveCount)} of {UiCount(screen.Roots.Count)}   " +
            $"HIDDEN {(screen.IncludeHidden ? "INCLUDED" : "EXCLUDED")}   F4 toggles hidden marks",
            false, _width, screen.IncludeHidden ? FrameTone.Warning : FrameTone.Muted);
        if (screen.Deletion is { } deletion)
        {
            frame.Put(6, 0, $"EXACT SCOPE  {UiCount(deletion.PhysicalEntries)} stored entries   " +
                $"{UiCount(deletion.LogicalBytes)} logical bytes", false, _width, FrameTone.Warning);
        }
        else
        {
            frame.Put(6, 0, "EXACT SCOPE  reviewing complete native catalog…", false, _width,
                FrameTone.Muted);
        }

        int bottom = _height - 5;
        // With height 30, bottom is 25. The list then ends at row 23 in the Password stage and at
        // row 24 otherwise, leaving room for the extra prompt line.
        int decisionRow = bottom - (screen.Stage == ArchiveDeleteStage.Password ? 2 : 1);
        // PutRootList returns the number of rows it drew. Storing that in PageRows makes PageUp
        // and PageDown move by exactly one visible page. Only the first EffectiveCount roots are
        // listed.
        screen.PageRows = PutRootList(frame, 9, decisionRow, screen.EffectiveCount,
            ref screen.Offset,
            index =>
            {
                ItemRef item = screen.Roots[index];
                string name = item.Kind == EntryKind.Directory
                    ? item.Name + "/"
                    : item.Name;
                // A non-zero ordinal is shown one-based. For example, ordinal 1 is displayed as
                // "#2", which tells apart members with the same name.
                if (item.Ordinal != 0) name += " #" + (item.Ordinal + 1);
                return ($" {UiCount(index + 1),4}  " + TerminalText.Evidence(name), FrameTone.Default);
            });

        if (screen.Stage == ArchiveDeleteStage.Password)
        {
            frame.Put(bottom - 1, 0, screen.PasswordRetry
                    ? "Wrong password or archive changed. Try again or Esc."
                    : FitKeys(_width, "Existing archive password; held only for this reviewed command.",
                        "Archive password; held only for this reviewed command."),
                false, _width, FrameTone.Warning);
            frame.Put(_height - 2, 0, TerminalText.PadCell("Password > ", _width), true, null,
                FrameTone.Target);
            // Draws one bullet per secret character, capped to the free width. For example, a
            // width of 40 gives 40 - 11 - 2 = 27 bullets at most. The cursor sits after the
            // bullets and never past the last column.
            int width = Math.Min(_archiveDeleteSecret.Length, Math.Max(0, _width - "Password > ".Length - 2));
            frame.Put(_height - 2, "Password > ".Length, new string('•', width), true, null, FrameTone.Target);
            frame.Cursor = (Math.Min(_width - 1, "Password > ".Length + width), _height - 2);
        }
        else if (screen.Stage == ArchiveDeleteStage.Ready)
            PutField(frame, _height - 2, TypeWordLabel(PermanentConfirmation), FrameTone.Target);
        else
            PutIdleField(frame, _height - 2, TypeWordLabel(PermanentConfirmation), FrameTone.Target);

        // The default arm covers the Failed stage, and the Ready and Failed texts are drawn in the
        // warning tone.
        frame.Put(bottom, 0, screen.Stage switch
        {
            ArchiveDeleteStage.Preparing => FitKeys(_width, "Checking the complete archive and its selected member scopes…",
                "Checking the whole archive and the selected members…"),
            ArchiveDeleteStage.Password => FitKeys(_width, "Password is masked and never stored in the workspace or journal.",
                "The password is masked; no workspace or journal keeps it."),
            ArchiveDeleteStage.Ready => FitKeys(_width, "Permanent removal. There is no Trash for members inside an archive.",
                "Permanent removal: archive members have no Trash."),
            ArchiveDeleteStage.Submitting => "Checking the native worker and submitting this exact scope…",
            _ => FitKeys(_width, "This archive command was refused; the archive remains available for reading and extraction.",
                "This command was refused; the archive stays readable.")
        }, false, _width,
            screen.Stage is ArchiveDeleteStage.Ready or ArchiveDeleteStage.Failed
                ? FrameTone.Warning : FrameTone.Muted);
        string? problem = screen.Problem;
        if (problem is { Length: > 0 })
            PutMessage(frame, _height - 4, 2, TerminalText.Evidence(problem),
                screen.Stage == ArchiveDeleteStage.Failed ? FrameTone.Warning : FrameTone.Muted);
        frame.Put(_height - 1, 0, screen.Stage switch
        {
            ArchiveDeleteStage.Password => "Enter Unlock   Backspace Erase   Ctrl+U Clear   Esc Cancel",
            ArchiveDeleteStage.Preparing => "Checking the archive…   Esc Keep archive unchanged",
            ArchiveDeleteStage.Submitting => "Submitting…   Esc Close",
            ArchiveDeleteStage.Failed => "Archive removal refused   Esc Back",
            _ => FitKeys(_width, "F4 Hidden marks   PgUp/PgDn Roots   Type delete, then Enter   Esc Keep archive unchanged",
                "F4 Hidden marks   Type delete, then Enter   Esc Keep archive unchanged",
                "F4 Hidden  Type delete, then Enter  Esc Keep")
        }, false, null, FrameTone.Accent);
    }
    private LanteZo.Archives.Writing.ArchiveEditHost ArchiveEdits()
        => new(_jobs, EditStore(), _zip ?? throw new IOException("ZIP reader is unavailable."),
            _archives ?? throw new IOException("Archive reader is unavailable."));
    private bool ArchiveEditWorkActive
    {
        get
        {
            // Reports true while any edit task is tracked or any acknowledgment task is
            // unfinished. The acknowledgment list is read under the same gate that
            // BeginArchiveEditAcknowledgment adds to it under.
            if (!_archiveEditTasks.IsEmpty) return true;
            lock (_archiveCommitGate)
                return _archiveAcknowledgments.Any(task => !task.IsCompleted);
        }
    }
    private void TrackArchiveEdit(ArchiveEditScreen screen, Task task)
    {
        // The task is recorded both on the screen and in the session-wide dictionary, whose value
        // is unused. Its continuation removes the task and, when an exit-when-idle was requested,
        // posts Update so the owner can check idleness again.
        screen.Tasks.Add(task);
        _archiveEditTasks.TryAdd(task, 0);
        task.ContinueWith(finished =>
        {
            _archiveEditTasks.TryRemove(finished, out _);
            if (Volatile.Read(ref _exitWhenIdle)) _owner.TryPost(Update);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
    private bool ArchiveEditCurrent(ArchiveEditScreen screen)
        => !_disposed && !screen.Closed && ReferenceEquals(_archiveEdit, screen);
    private void OpenArchiveEdit()
        => OpenArchiveEdit(false);
    private void OpenArchiveEdit(bool pathChecked)
    {
        if (!CanHandOff(out string guard))
        {
            _status = guard;
            return;
        }
        // Needs exactly one focused file member that is neither Unavailable nor Ghost, inside an
        // archive location, with a provider.
        if (!Active.TryGetFocused(out EntryData data) || data.Kind != EntryKind.File
            || data.Has(EntryFlags.Unavailable | EntryFlags.Ghost)
            || Active.Location is not { } location
            || !InArchiveLocation(location) || Active.Provider is null)
        {
            _status = "Focus one ordinary archive file member for F4.";
            return;
        }
        if (Active.State != LanteZo.Core.Listing.ListingState.Ready
            || Active.IsRefreshing || Active.Issues.Count != 0)
        {
            _status = "Wait for a complete archive listing, then review F4 again.";
            return;
        }
        // The first pass asks WhenLocationAllowed and stops there. The callback re-enters with
        // pathChecked true, and that second pass repeats the focus and listing checks, since they
        // may have changed while waiting.
        if (!pathChecked)
        {
            WhenLocationAllowed(location, PanelAsNow(),
                () => OpenArchiveEdit(true));
            return;
        }

        ItemRef item = Active.Provider.GetItemRef(location, in data);
        // A null revision means the listing offers no writable revision. The member's own problem
        // text is shown when it has one.
        if (item.ArchiveRevision is null)
        {
            _status = item.ArchiveMutationProblem
                ?? "This member needs a fresh writable archive listing.";
            return;
        }
        // Any existing edit screen is closed before the new one takes _archiveEdit and the page
        // switches. Preparation starts without a password.
        CloseArchiveEdit();
        string folderPath = location.Container?.Path ?? "";
        ArchiveEditScreen screen = _archiveEdit = new(location, item, folderPath);
        _page = Page.ArchiveEdit;
        TrackArchiveEdit(screen, PrepareArchiveEditAsync(screen, null));
    }
    internal Func<Exception>? ArchiveEditFailureForTests { get; set; }
    private void ReadArchiveEditWorking(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record) return;
        screen.Stage = ArchiveEditStage.ReadingWorking;
        screen.Problem = null;
        TrackArchiveEdit(screen, ReadArchiveEditWorkingAsync(screen, record));
    }
    private void StartArchiveEditor(ArchiveEditScreen screen)
    {
        // The editor can start only from the Ready stage with a prepared session, and only when
        // handoff is allowed.
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record
            || screen.Stage != ArchiveEditStage.Ready)
        {
            return;
        }
        if (!CanHandOff(out string blocked))
        {
            screen.Problem = blocked;
            return;
        }
        // A Missing or Unreadable working file is refused, because the editor would open nothing
        // useful.
        if (screen.Working?.State is LanteZo.Core.Edit.EditState.Missing
            or LanteZo.Core.Edit.EditState.Unreadable)
        {
            screen.Problem = "The retained working file is unavailable; reopen F4 after checking it.";
            return;
        }
        if (TerminalHandoff.EditorCommand(out string handoffProblem)
            is not { } command)
        {
            screen.Problem = handoffProblem;
            return;
        }
        screen.EditorOpen = true;
        // The working path is added after the editor's own arguments, and the editor runs in the
        // working file's folder. The last argument becomes EditedPath, which AfterArchiveEditor
        // compares against.
        _handoff = new TerminalHandoff(
            command.Executable,
            [.. command.Arguments, record.WorkingPath],
            Path.GetDirectoryName(record.WorkingPath)!,
            "lantezo-tui: private edit of " +
            TerminalText.PathEvidence(record.MemberDisplay, TerminalText.PathStyle.Unix, false) +
            " in " + TerminalText.PathEvidence(record.ArchivePath) +
            ". Saving in the editor changes only the private copy; return to LanteZo to review Commit.",
            record.WorkingPath);
        HandoffRequested?.Invoke();
    }
    private void AfterArchiveEditor(TerminalHandoff handoff)
    {
        // Ignores handoffs that came from elsewhere, returns after the editor was not opened from
        // this screen, and edits of a different path. Otherwise it re-reads the working copy.
        if (_archiveEdit is not { } screen || !screen.EditorOpen
            || screen.Session is not { } record
            || handoff.EditedPath != record.WorkingPath) return;
        screen.EditorOpen = false;
        ReadArchiveEditWorking(screen);
    }
    private void BeginArchiveCommitReview(ArchiveEditScreen screen)
    {
        // Commit review needs a working copy in AwaitingReview. The async step receives a clone of
        // the screen's password, not the stored object.
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record
            || screen.Stage != ArchiveEditStage.Ready
            || screen.Working?.State != LanteZo.Core.Edit.EditState.AwaitingReview)
        {
            return;
        }
        screen.Stage = ArchiveEditStage.ReadingArchive;
        screen.Problem = null;
        TrackArchiveEdit(screen,
            ReviewArchiveEditCommitAsync(
                screen, record, CloneArchivePassword(screen.Secret)));
    }
    private void ConfirmArchiveEditCommit(ArchiveEditScreen screen)
    {
        if (!ArchiveEditCurrent(screen) || screen.Session is not { } record
            || screen.Stage != ArchiveEditStage.ConfirmCommit
            || screen.Working?.State != LanteZo.Core.Edit.EditState.AwaitingReview)
        {
            return;
        }
        // An archive that changed but is still compatible needs the word "rebase" typed first.
        // Every other check result goes straight to capture.
        if (screen.ArchiveCheck == LanteZo.Core.Edit.CommitCheck.ChangedCompatible
            && !Typed(FieldText, "rebase"))
        {
            screen.Problem = TypeWordRefusal("rebase",
                "apply this edit to the reviewed changed archive");
            return;
        }
        screen.Stage = ArchiveEditStage.Capturing;
        screen.Problem = null;
        // The confirmation text is cleared before capture begins, so it cannot carry over into a
        // later review.
        _field.Set("", 4096, 0, 0);
        TrackArchiveEdit(screen,
            CaptureArchiveEditCommitAsync(
                screen, record, CloneArchivePassword(screen.Secret)));
    }
    private void BeginArchiveEditAcknowledgment(Job job)
    {
        lock (_archiveCommitGate)
        {
            // When TryBeginFinish returns false, nothing is started. Otherwise the pending custody
            // goes to a task running on the thread pool.
            if (!_archiveCommits.TryBeginFinish(job, job.State, out LanteZo.Edits.EditCommitCustody<Job, LanteZo.Core.Edit.EditCommitCopy, ArchiveJobPassword>.Pending pending))
                return;
            Task detached = Task.Run(() => FinishArchiveEditCommitAsync(job, pending));
            // The task is added under the same gate that ArchiveEditWorkActive reads under. Its
            // continuation posts Update when an exit-when-idle is waiting.
            _archiveAcknowledgments.Add(detached);
            detached.ContinueWith(_ =>
            {
                if (Volatile.Read(ref _exitWhenIdle)) _owner.TryPost(Update);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
