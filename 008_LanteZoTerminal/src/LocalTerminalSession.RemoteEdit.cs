/*
 * Runs the remote-edit page of the terminal session. It opens a private local working copy of a
 * focused SFTP server file, hands that copy to an external editor, and reviews and commits the
 * edit back to the server. It can also save a local copy of the edit and acknowledges commit jobs
 * once they finish. OpenRemoteEdit creates a RemoteEditScreen, and RemoteEditKey then moves the
 * screen's Stage between Ready and the confirm or working stages, starting async tasks tracked per
 * screen. Each step rechecks RemoteEditCurrent, so a late result for a closed or replaced screen,
 * a disposed session or a lost server does nothing. Commit acknowledgment runs off the UI loop
 * under _remoteCommitGate and posts its outcome back through _owner.TryPost.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Edits;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Creates the edit session store on first use and caches it in _editStore. The lock makes
    /// concurrent first calls from the UI loop and background tasks share one instance. Windows
    /// paths build their own store; otherwise the store uses two folders beside the journals
    /// directory.
    /// </summary>
    private EditSessionStore EditStore()
    {
        lock (_editStoreGate)
        {
            if (_editStore != null) return _editStore;
            if (_paths is WindowsTerminalPaths windows)
                return _editStore = windows.CreateEditStore(_jobs.FileOperations);
            // The state directory is the parent of the journals path. If that parent is null, this
            // throws instead of putting edit state somewhere else.
            var state = Path.GetDirectoryName(_paths.Journals) ?? throw new IOException("No private edit state directory exists.");
            return _editStore = EditSessionStore.OpenProductionUnix(Path.Join(state, "edit-sessions"),
                Path.Join(state, "edit-sessions-native"), _jobs.FileOperations);
        }
    }

    /// <summary>
    /// Opens the edit page only for the focused entry of an sftp listing owned by the current
    /// remote connection. The entry must be a plain file, not flagged broken or special, served by
    /// an SftpProvider.
    /// </summary>
    private void OpenRemoteEdit()
    {
        var remote = _remote;
        if (remote == null || Active.Location is not { Scheme: "sftp" } location
            || !Active.TryGetFocused(out var entry) || entry.Kind != EntryKind.File
            || entry.Has(EntryFlags.Broken | EntryFlags.SpecialFile)
            || Active.Provider is not SftpProvider provider || !remote.Owns(location)) { _status = "Focus an available ordinary server file for F4."; return; }
        if (!CanHandOff(out var refusal)) { _status = refusal; return; }
        // Requires a settled listing with no issues, so the item reference taken below matches
        // what the user sees.
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        { _status = "Wait for a complete server listing, then review F4 again."; return; }
        var reference = provider.GetItemRef(location, entry);
        var path = provider.PathOf(reference);
        // Any earlier edit screen is closed before the new one is stored. Results still arriving
        // for the old screen then fail RemoteEditCurrent and are dropped.
        CloseRemoteEdit();
        var screen = _remoteEdit = new RemoteEditScreen(location, reference, path);
        _page = Page.RemoteEdit;
        TrackRemoteEditTask(screen, PrepareRemoteEditAsync(screen, provider));
    }

    /// <summary>
    /// Builds user-facing text from evidence placed in an exception's Data. A four-element array is
    /// preferred: parts 0 to 2 render as evidence, path and evidence, and part 3 picks the closing
    /// hint. For example, {"a","/p","b","copy"} ends with the "yours to delete" sentence. Otherwise
    /// a single raw string is used; null means the exception carries no retained-edit evidence.
    /// </summary>
    internal static string? RetainedEditEvidence(Exception error)
    {
        if (error.Data["LanteZo.Edit.RetainedCreationParts"] is string[]
            {
                Length: 4
            } parts)
        {
            // Any action word other than the three known ones falls back to the plain hint.
            var action = parts[3] switch
            {
                "maybe" => " If it was, E lists retained edits.",
                "review" => " E lists retained edits; review it there.",
                "copy" => " E lists retained edits; the copy there is yours to delete once you no longer need it.",
                _ => " E lists retained edits.",
            };
            return TerminalText.Evidence(parts[0]) + TerminalText.PathEvidence(parts[1]) + TerminalText.Evidence(parts[2]) + action;
        }
        return error.Data["LanteZo.Edit.RetainedCreation"] is string raw ? TerminalText.Evidence(raw) : null;
    }

    /// <summary>
    /// The guard used before and after every asynchronous step. It requires the session to be
    /// undisposed, this exact screen to still be the open one, and the remote connection to still
    /// own the screen's folder.
    /// </summary>
    private bool RemoteEditCurrent(RemoteEditScreen screen) =>
        !_disposed && !screen.Closed && ReferenceEquals(_remoteEdit, screen) && _remote?.Owns(screen.Folder) == true;

    private void ReadRemoteEditWorking(RemoteEditScreen screen)
    {
        if (!RemoteEditCurrent(screen) || screen.Session is not { } record) return;
        // Clears any earlier problem so the page reflects only the outcome of this new read.
        screen.Stage = RemoteEditStage.ReadingWorking; screen.Problem = null;
        TrackRemoteEditTask(screen, ReadRemoteEditWorkingAsync(screen, record));
    }

    /// <summary>
    /// Hands the working file to the external editor. The checks run in order: handoff allowed,
    /// editor command resolved, working file readable. Each failure is reported through
    /// screen.Problem while the stage stays Ready.
    /// </summary>
    private void StartRemoteEditor(RemoteEditScreen screen)
    {
        if (!RemoteEditCurrent(screen) || screen.Session is not { } record || screen.Stage != RemoteEditStage.Ready) return;
        if (!CanHandOff(out var refusal)) { screen.Problem = refusal; return; }
        if (TerminalHandoff.EditorCommand(out var problem) is not { } editor) { screen.Problem = problem; return; }
        if (screen.Working?.State is EditState.Missing or EditState.Unstable)
        {
            screen.Problem = "The retained working file is unavailable. Reopen F4 after checking the edit session.";
            return;
        }
        // EditorOpen is set before the handoff so AfterRemoteEditor can recognize the matching
        // return.
        screen.EditorOpen = true;
        // The editor's own arguments come first and the working path is appended last. The editor
        // starts in the working file's folder, and the banner tells the user that saving only
        // changes the private copy.
        _handoff = new TerminalHandoff(editor.Item1, [.. editor.Item2, record.WorkingPath], Path.GetDirectoryName(record.WorkingPath)!,
            $"lantezo-tui: private edit of {TerminalText.NameEvidence(record.DisplayName)} from {TerminalText.PathEvidence(record.ServerDisplay, style: TerminalText.PathStyle.Unix)}. Saving in the editor changes only the private copy; return to LanteZo to review Commit.",
            record.WorkingPath);
        HandoffRequested?.Invoke();
    }

    private void AfterRemoteEditor(TerminalHandoff handoff)
    {
        // Ignores a handoff that returns for another path, or when no editor was open for the
        // current screen's session.
        if (_remoteEdit is not { EditorOpen: true } screen || screen.Session is not { } record
            || handoff.EditedPath != record.WorkingPath) return;
        screen.EditorOpen = false;
        // Re-reading the working file after the editor exits is what detects whether it became
        // Edited.
        ReadRemoteEditWorking(screen);
    }

    private void BeginRemoteCommitReview(RemoteEditScreen screen)
    {
        // Commit review needs an Edited working file and the Ready stage; the server state is then
        // read asynchronously.
        if (!RemoteEditCurrent(screen) || screen.Session is not { } record || screen.Working is not { State: EditState.Edited } ||
            screen.Stage != RemoteEditStage.Ready) return;
        screen.Stage = RemoteEditStage.ReadingServer; screen.Problem = null;
        TrackRemoteEditTask(screen, ReviewRemoteEditServerAsync(screen, record));
    }

    private void RemoteEditKey(KeyChord key, string text)
    {
        if (_remoteEdit is not { } screen) return;
        // F12 and Escape are refused while a copy is being saved or discarded; otherwise F12
        // closes the page and opens Operations.
        if (key == new KeyChord("F12")) { if (screen.Stage is RemoteEditStage.SavingCopy or RemoteEditStage.Discarding) screen.Problem = "Wait for this private-file operation to finish before leaving its review."; else { CloseRemoteEdit(); OpenOperations(); } return; }
        if (key == new KeyChord("Escape"))
        {
            if (screen.Stage is RemoteEditStage.SavingCopy or RemoteEditStage.Discarding) screen.Problem = "Wait for this private-file operation to finish before leaving its review.";
            else if (screen.Stage == RemoteEditStage.Committing) { CloseRemoteEdit(); _status = "The commit job continues in Operations (F12); its private edit is retained."; }
            else if (screen.Stage is RemoteEditStage.ConfirmCommit or RemoteEditStage.SaveCopy or RemoteEditStage.ConfirmDiscard) { screen.Stage = RemoteEditStage.Ready; _field.Set("", 4096, 0, 0); }
            else if (screen.Stage == RemoteEditStage.Capturing) { CloseRemoteEdit(); _status = "Left the commit review while it was sealed; nothing more is submitted. F12 shows a commit already accepted."; }
            else CloseRemoteEdit();
            return;
        }
        // F3 shows the full screen message, but only when one is shown and non-empty.
        if (key == new KeyChord("F3") && screen.Message.Shown is { Length: > 0 } message) { OpenFullMessage("PRIVATE SERVER EDIT", message); return; }
        if (screen.Stage == RemoteEditStage.Ready)
        {
            // In Ready, any key with modifiers is ignored.
            if (key.Mods != KeyMods.None) return;
            switch (key.Key)
            {
                case "F4": StartRemoteEditor(screen); return;
                case "F5": BeginRemoteEditSaveCopy(screen); return;
                case "F8": BeginRemoteEditDiscard(screen); return;
                // Enter reviews a commit when the working file is Edited and otherwise opens the
                // editor.
                case "Enter":
                    if (screen.Working is { State: EditState.Edited }) BeginRemoteCommitReview(screen);
                    else StartRemoteEditor(screen);
                    return;
            }
        }
        else if (screen.Stage == RemoteEditStage.ConfirmCommit)
        {
            // When the server still matches the baseline no word is required, so text keys are not
            // fed to the field.
            if (key == new KeyChord("Enter")) ConfirmRemoteEditCommit(screen);
            else if (screen.ServerCheck != CommitCheck.Match) Edit(key, text);
        }
        else if (screen.Stage == RemoteEditStage.SaveCopy)
        {
            if (key == new KeyChord("Enter")) SaveRemoteEditCopy(screen);
            else Edit(key, text);
        }
        else if (screen.Stage == RemoteEditStage.ConfirmDiscard)
        {
            if (key == new KeyChord("Enter")) DiscardRemoteEdit(screen);
            else Edit(key, text);
        }
    }

    private void PasteRemoteEdit(string value)
    {
        // Paste is accepted only where the field is in use: Save copy, discard confirmation, or a
        // commit confirmation that needs a typed word. Because && binds tighter than ||, this
        // returns when there is no screen or when neither condition holds.
        if (_remoteEdit is not { } screen || screen.Stage is not (RemoteEditStage.SaveCopy or RemoteEditStage.ConfirmDiscard)
            && !(screen.Stage == RemoteEditStage.ConfirmCommit && screen.ServerCheck != CommitCheck.Match)) return;
        var rejected = _field.PasteLine(value);
        // A rejected paste leaves its reason as the problem, and an accepted one clears it.
        if (rejected != null) screen.Problem = rejected; else screen.Problem = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The server check decides the word the user must type: none on Match, "create" when the file
    /// is missing, and "overwrite" for any other result.
    /// </summary>
    private void ConfirmRemoteEditCommit(RemoteEditScreen screen)
    {
        if (!RemoteEditCurrent(screen) || screen.Session is not { } record || screen.Stage != RemoteEditStage.ConfirmCommit ||
            screen.Working is not { State: EditState.Edited }) return;
        var typed = screen.ServerCheck switch { CommitCheck.Match => "", CommitCheck.CreateMissing => "create", _ => "overwrite" };
        if (typed.Length > 0 && !Typed(FieldText, typed))
        { screen.Problem = TypeWordRefusal(typed, typed == "create" ? "create the server file again from this edit" : "replace the server's changed file with this edit"); return; }
        // When creating, no expected revision or digest is passed because no server file exists.
        // Otherwise the revision and SHA-256 read during review become the commit's expectations.
        var expected = screen.ServerCheck == CommitCheck.CreateMissing ? null : screen.ServerRevision;
        var expectedDigest = screen.ServerCheck == CommitCheck.CreateMissing ? null : screen.ServerSha256;
        screen.Stage = RemoteEditStage.Capturing; screen.Problem = null;
        // The field is cleared before capture starts, so the confirmation word is not reused.
        _field.Set("", 4096, 0, 0);
        TrackRemoteEditTask(screen, CaptureRemoteEditCommitAsync(screen, record, expected, expectedDigest));
    }

    /// <summary>
    /// Starts acknowledging a finished commit job. TryBeginFinish under the gate lets only the call
    /// it accepts proceed; the others return. The pump task is recorded so
    /// DrainRemoteEditAcknowledgments can wait for it. Its continuation posts Update when
    /// _exitWhenIdle is set, so shutdown can recheck idleness.
    /// </summary>
    private void BeginRemoteEditAcknowledgment(Job job)
    {
        EditCommitCustody<Job, EditCommitCopy, IDisposable>.Pending pending;
        lock (_remoteCommitGate)
        {
            if (!_remoteCommits.TryBeginFinish(job, job.State, out pending)) return;
            var pump = Task.Run(() => FinishRemoteEditCommitAsync(job, pending));
            _remoteAcknowledgments.Add(pump);
            pump.ContinueWith(_ => { if (System.Threading.Volatile.Read(in _exitWhenIdle)) _owner.TryPost(Update, null); },
                System.Threading.CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Verifies a finished commit and moves the private edit's baseline. First it checks that the
    /// job state allows acknowledgment. Then it re-reads the server file and compares it with the
    /// sealed copy, and only on a match records the new revision in the edit store. The listed
    /// failures become the result message, and the sealed copy's release is attempted either way.
    /// </summary>
    private async Task FinishRemoteEditCommitAsync(Job job, EditCommitCustody<Job, EditCommitCopy, IDisposable>.Pending pending)
    {
        string result; var acknowledged = false; EditSessionRecord? updated = null;
        try
        {
            if (!EditCommitCustody<Job, EditCommitCopy, IDisposable>.CanAcknowledge(pending.Session, job.State))
            {
                result = "The commit was not confirmed. Your private edit and its previous baseline are kept; inspect F12.";
            }
            else
            {
                var folder = job.Request.Destination ?? throw new IOException("The committed server folder is unavailable.");
                var committed = await _io.RunOwned(_remote.Provider.GetDeviceKey(folder), IoPriority.UserInitiated,
                    ct => RemoteEditRevision.Read(_remote.Provider, folder, pending.Session.RemotePath, ct, cooperate: null), System.Threading.CancellationToken.None)
                    .ConfigureAwait(false);
                // Verification requires a revision whose length equals the sealed copy's length
                // and a SHA-256 equal to it, ignoring case. Any mismatch throws and keeps the old
                // baseline.
                if (committed.Revision is not { } revision || revision.Length != pending.Copy.Length ||
                    !string.Equals(committed.Sha256, pending.Copy.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The committed server bytes could not be verified; the previous edit baseline is kept.");
                using (_jobs.BeginDirectMutation())
                {
                    var retained = LanteZo.Core.Resources.Location.FileSystem(pending.Session.WorkingPath);
                    // The store update runs on the device queue of the local working file, inside
                    // a direct mutation scope.
                    updated = await _io.RunOwned(_providers.For(retained).GetDeviceKey(retained), IoPriority.UserInitiated,
                        _ => EditStore().CommittedRemote(pending.Session, pending.Copy.Sha256, revision), System.Threading.CancellationToken.None).ConfigureAwait(false);
                    acknowledged = true;
                    result = "Committed and verified " + TerminalText.NameEvidence(pending.Session.DisplayName) +
                             " on " + TerminalText.PathEvidence(pending.Session.ServerDisplay, style: TerminalText.PathStyle.Unix) + ". The private edit stays open.";
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException
            or InvalidOperationException or OperationCanceledException)
        {
            result = "Commit finished, but its saved result was not acknowledged: " + TerminalText.Evidence(ex.Message) + " The private edit is kept.";
        }
        try
        {
            // Release is attempted whether or not acknowledgment succeeded.
            using (_jobs.BeginDirectMutation())
                pending.Release(job.State);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            result += " The sealed commit copy could not be retired: " + TerminalText.Evidence(ex.Message);
        }
        finally
        {
            // CompleteFinish runs only if the release happened; otherwise the job's finish stays
            // open in _remoteCommits.
            if (pending.IsReleased)
                lock (_remoteCommitGate) _remoteCommits.CompleteFinish(job, job.State);
        }
        // The outcome is applied on the UI loop and dropped if the session was disposed by then. A
        // screen for the same session returns to Ready; if acknowledged, it takes the updated
        // record and rereads its working file.
        _owner.TryPost(() => { if (_disposed) return; StatusEvidence(result);
            if (_remoteEdit is { } screen)
            {
                if (screen.Session?.Id == pending.Session.Id)
                {
                    screen.Stage = RemoteEditStage.Ready; screen.Message.SetEvidence(result);
                    if (acknowledged) { screen.Session = updated!; ReadRemoteEditWorking(screen); }
                }
            }
            // A retained-edits list open meanwhile resumes the edit from its new baseline too.
            if (acknowledged && _retainedEditList is { Rows: { } rows } list)
                list.Rows = rows.Select(row => row.Id == updated!.Id ? updated! : row).ToArray();
            Changed?.Invoke();
        }, null);
    }

    /// <summary>
    /// Blocks until every acknowledgment task recorded so far completes. The snapshot is taken
    /// under the gate, so tasks added afterwards are not awaited. GetResult rethrows a faulted
    /// task's exception.
    /// </summary>
    private void DrainRemoteEditAcknowledgments()
    {
        Task[] pending;
        lock (_remoteCommitGate) pending = _remoteAcknowledgments.ToArray();
        if (pending.Length != 0) Task.WhenAll(pending).GetAwaiter().GetResult();
    }

    private void BeginRemoteEditSaveCopy(RemoteEditScreen screen)
    {
        // Save copy has two phases. This phase needs a readable working file and a file-system
        // TARGET folder. It checks the folder off the UI loop and then prefills the field with the
        // folder joined to the display name.
        if (!RemoteEditCurrent(screen) || screen.Session is not { } record || screen.Stage != RemoteEditStage.Ready) return;
        if (screen.Working?.State is EditState.Missing or EditState.Unstable)
        { screen.Problem = "The private file is unavailable; save a copy after it can be read completely."; return; }
        var target = Target.Location;
        if (target is not { IsFileSystem: true }) { screen.Problem = "Open an ordinary local folder in the TARGET panel for Save copy."; return; }
        var paths = _paths; var checking = "Checking " + TerminalText.PathEvidence(target.Path) + "…"; screen.Message.SetEvidence(checking);
        // The currency test drops the result if the screen left Ready or the TARGET location
        // changed while the check ran.
        CheckOffLoop(target.Path, () => paths.Refusal(target.Path) == null && TerminalLocalFacts.IsOrdinaryDirectory(target.Path),
            () => RemoteEditCurrent(screen) && screen.Stage == RemoteEditStage.Ready && Equals(Target.Location, target), ordinary =>
        {
            if (!ordinary) { screen.Problem = "Open an ordinary local folder in the TARGET panel for Save copy."; return; }
            var field = FieldOf(Page.RemoteEdit); if (field == null) return;
            field.Set(Path.Join(target.Path, record.DisplayName), 4096, 0, 0);
            screen.Stage = RemoteEditStage.SaveCopy;
            // A display name that fails the control-name check is still prefilled, but the user is
            // told to type another name.
            screen.Problem = TerminalText.ControlNameProblem(record.DisplayName) is { } problem
                ? problem + " Type another name for the copy." : null;
        }, problem => screen.Message.SetEvidence(problem.Shown), () =>
        {
            if (screen.Problem == checking) screen.Problem = "Nothing was done: the page changed while the folder was checked.";
        });
    }

    private void SaveRemoteEditCopy(RemoteEditScreen screen)
    {
        // The second phase validates the typed destination and then checks it off the loop before
        // the actual save starts.
        if (!RemoteEditCurrent(screen) || screen.Session is not { } record || screen.Stage != RemoteEditStage.SaveCopy) return;
        var typed = FieldText; string destination;
        // GetFullPath normalizes the path, for example turning C:\a\..\b.txt into C:\b.txt, before
        // comparison. Malformed input throws and is reported as invalid.
        try { destination = Path.GetFullPath(typed); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { screen.Problem = "The local destination path is invalid."; return; }
        var parent = Path.GetDirectoryName(destination);
        // Relative input such as notes.txt is refused, because GetFullPath would resolve it
        // against the process directory. The destination must also differ from the working file
        // itself.
        if (!Path.IsPathFullyQualified(typed) || PathUtil.SafetyComparer.Equals(destination, Path.GetFullPath(record.WorkingPath)))
        { screen.Problem = "Choose a new file under an ordinary local folder. Existing names are never replaced by Save copy."; return; }
        var name = Path.GetFileName(destination); if (TerminalText.ControlNameProblem(name) is { } problem) { screen.Problem = problem + " Type another name for the copy."; return; }
        var paths = _paths; var files = _jobs.FileOperations; var checking = "Checking " + TerminalText.PathEvidence(destination) + "…"; screen.Message.SetEvidence(checking);
        CheckOffLoop(parent, () =>
        {
            var refusal = paths.Refusal(destination);
            if (refusal != null) return refusal;
            // A null from TryGetInfo means nothing exists at the destination, so an existing file
            // is never replaced.
            return TerminalLocalFacts.IsOrdinaryDirectory(parent) && files.TryGetInfo(destination) == null
                ? null : "Choose a new file under an ordinary local folder. Existing names are never replaced by Save copy.";
        }, () => RemoteEditCurrent(screen) && screen.Stage == RemoteEditStage.SaveCopy && FieldOf(Page.RemoteEdit)?.Text == typed,
        problem =>
        {
            if (problem != null) { screen.Problem = problem; return; }
            // The field is cleared when saving starts, and SavingCopy blocks leaving the page
            // until the save finishes.
            screen.Stage = RemoteEditStage.SavingCopy; screen.Problem = null; FieldOf(Page.RemoteEdit)?.Set("", 4096, 0, 0);
            TrackRemoteEditTask(screen, SaveRemoteEditCopyAsync(screen, record, destination, parent));
        }, problem => screen.Message.SetEvidence(problem.Shown), () =>
        {
            if (screen.Problem == checking) screen.Problem = "Nothing was done: the page changed while the folder was checked.";
        });
    }
}
