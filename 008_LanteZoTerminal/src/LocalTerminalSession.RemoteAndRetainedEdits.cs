/*
 * Runs the remote private-edit discard flow, the retained-edits list, the drawing of the
 * retained-edit and server-edit pages, and the review that opens before a server change.
 * Discarding takes two steps: BeginRemoteEditDiscard moves a Ready screen to ConfirmDiscard, then
 * DiscardRemoteEdit checks the typed word and starts DiscardRemoteEditAsync, which runs the
 * removal on the IO scheduler and posts every outcome back through AppOn. Retained edits are read
 * on the thread pool into a RetainedEditList, and the results are applied only while that exact
 * list is still current. Enter on a row then hands the record to an archive-edit or server-edit
 * screen. Background work is stopped through CancellationTokenSource objects, and each one is
 * disposed only after its pending tasks finish.
 */
using System.IO.Enumeration;
using System.Reflection;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Edits;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Acts only on the current screen when it has a session and is Ready. Building an
    /// EditDiscardReview here only checks CanConfirm. If that check fails, the stage stays Ready
    /// and the working copy is left in place.
    /// </summary>
    private void BeginRemoteEditDiscard(RemoteEditScreen screen)
    {
        if (!RemoteEditCurrent(screen) || screen.Session is null ||
            screen.Stage != RemoteEditStage.Ready)
        {
            return;
        }
        var working = screen.Working;
        if (working is null ||
            !new EditDiscardReview(screen.Session, working).CanConfirm)
        {
            screen.Problem =
                "The working copy cannot be reviewed completely. It is kept for recovery.";
            return;
        }
        // Clearing Problem and the input field leaves the page waiting for the typed confirmation
        // word that DiscardRemoteEdit checks.
        screen.Stage = RemoteEditStage.ConfirmDiscard;
        screen.Problem = null;
        _field.Set("", 16, 0, 0);
    }

    /// <summary>
    /// Second step of the discard. It runs only from ConfirmDiscard, and only when the field holds
    /// the word "discard".
    /// </summary>
    private void DiscardRemoteEdit(RemoteEditScreen screen)
    {
        if (!RemoteEditCurrent(screen) || screen.Session is not { } session ||
            screen.Working is not { } working ||
            screen.Stage != RemoteEditStage.ConfirmDiscard)
        {
            return;
        }
        // On a wrong word the stage stays ConfirmDiscard, so the user can retype without starting
        // over.
        if (!Typed(FieldText, "discard"))
        {
            screen.Problem = TypeWordRefusal(
                "discard", "remove this private working copy");
            return;
        }
        // The review is built again from the current session and working copy, not taken from
        // BeginRemoteEditDiscard, so it describes the state at the moment of confirmation.
        var review = new EditDiscardReview(session, working);
        // Stage moves to Discarding before the task starts. A second Enter then fails the
        // ConfirmDiscard guard and cannot start a second discard.
        screen.Stage = RemoteEditStage.Discarding;
        screen.Problem = null;
        _field.Set("", 4096, 0, 0);
        TrackRemoteEditTask(
            screen,
            DiscardRemoteEditAsync(screen, review));
    }

    /// <summary>
    /// Never throws to its caller. A success, a cancellation or any other failure is each handed to
    /// the app thread through AppOn.
    /// </summary>
    private async Task DiscardRemoteEditAsync(
        RemoteEditScreen screen,
        EditDiscardReview review)
    {
        try
        {
            // The device key comes from the working file's folder. When GetDirectoryName returns
            // null, as for a root path, the working path itself is used.
            var local = Location.FileSystem(Path.GetDirectoryName(review.Record.WorkingPath) ?? review.Record.WorkingPath);
            // Cancellation comes from screen.Stop, which CloseRemoteEdit cancels. That makes the
            // OperationCanceledException branch below the close path.
            var result = await _io.RunOwned(_providers.For(local).GetDeviceKey(local), IoPriority.UserInitiated,
                ct => ExecuteRemoteEditDiscard(review, local, ct), screen.Stop.Token).ConfigureAwait(false);
            // What the result means for the screen is left to RemoteEditDiscardDone, which runs on
            // the app thread.
            AppOn(() => RemoteEditDiscardDone(screen, result));
        }
        catch (OperationCanceledException)
        {
            AppOn(() =>
            {
                // The screen may have been closed or replaced while the discard ran, so a stale
                // screen is left untouched.
                if (!RemoteEditCurrent(screen))
                {
                    return;
                }
                // After a stopped discard the screen returns to Ready, so the user can try again
                // or keep the edit.
                screen.Stage = RemoteEditStage.Ready;
                screen.Problem =
                    "Discard stopped before the private copy was removed.";
            });
        }
        catch
        {
            // Any other failure also returns to Ready, with a message saying the private copy is
            // kept.
            AppOn(() =>
            {
                if (!RemoteEditCurrent(screen))
                {
                    return;
                }
                screen.Stage = RemoteEditStage.Ready;
                screen.Problem =
                    "LanteZo could not remove the reviewed private copy. " +
                    "It is kept for recovery.";
            });
        }
    }

    /// <summary>
    /// Runs under _admission. It marks the screen closed, cancels its work and sends the page back
    /// to Panels.
    /// </summary>
    private void CloseRemoteEdit()
    {
        lock (_admission)
        {
            var screen = _remoteEdit;
            if (screen is not null)
            {
                screen.Closed = true;
                screen.Stop.Cancel();
                // Tasks still running may hold screen.Stop's token, so disposal waits for all of
                // them to finish. With no tasks, the token is disposed at once.
                if (screen.Tasks.Count != 0)
                {
                    _ = Task.WhenAll(screen.Tasks).ContinueWith(
                        _ => screen.Stop.Dispose(),
                        TaskScheduler.Default);
                }
                else
                {
                    screen.Stop.Dispose();
                }
            }
            // Cleared even when no screen was open, so the page change below always runs.
            _remoteEdit = null;
            ClosePage(Page.RemoteEdit, Page.Panels);
        }
    }

    /// <summary>Waits for the tracked remote edit tasks to finish.</summary>
    private void DrainRemoteEditTasks()
    {
        // Takes a snapshot of the keys, so tasks tracked after this line are not waited for.
        var tasks = _remoteEditTasks.Keys.ToArray();
        if (tasks.Length != 0)
        {
            // Blocks the calling thread. GetResult rethrows the first exception from any failed
            // task.
            Task.WhenAll(tasks).GetAwaiter().GetResult();
        }
    }

    private void OpenRetainedEdits()
    {
        // Retained-edit storage is used only on Linux and macOS, so on other systems only a status
        // message appears.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            _status = "Private edit sessions need the Unix edit-storage route in this terminal build.";
            return;
        }
        if (_exitWhenIdle || _foregroundLost)
        {
            _status = "The terminal is closing; retained edits cannot be opened.";
            return;
        }
        // When UnwindTo returns true for a RetainedEdits page, that page is reused and no new list
        // is built.
        if (UnwindTo(static page => page == Page.RetainedEdits))
        {
            return;
        }
        // Any earlier list is cancelled and released before the new one replaces it.
        CloseRetainedEditsModel();
        // The return page is Panels when the visible page is an overlay, so Esc never goes back to
        // an overlay. Otherwise it is the current _page.
        var list = _retainedEditList = new RetainedEditList(
            IsOverlay(VisiblePage) ? Page.Panels : _page);
        ShowPage(Page.RetainedEdits);
        // Pending is set before tracking. CloseRetainedEditsModel reads it to put off disposing
        // Stop until the load ends.
        list.Pending = LoadRetainedEditsAsync(list);
        TrackBackgroundEditTask(list.Pending);
    }

    private async Task LoadRetainedEditsAsync(RetainedEditList list)
    {
        try
        {
            // The list's Stop token is passed to both the read and Task.Run, so closing the list
            // cancels the read whether or not it has started.
            var edits = await Task.Run(() => RetainedEdits(list.Stop.Token), list.Stop.Token)
                .ConfigureAwait(false);
            AppOn(() =>
            {
                // A list that was closed or replaced while loading is ignored. A reference
                // comparison is enough because each open builds a new list.
                if (_retainedEditList != list)
                    return;
                ShowRetainedEdited(list, edits);
                // Selection starts at the first row after every load.
                list.Index = 0;
                list.Problem = null;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Rows stay null, so DrawRetainedEdits shows this problem in alert tone in place of
            // the loading text.
            AppOn(() =>
            {
                if (_retainedEditList != list)
                    return;
                list.Problem =
                    "LanteZo could not safely read retained edit records. " +
                    "They are kept until they can be checked.";
            });
        }
    }

    /// <summary>
    /// Ignores any key with modifiers. Escape is handled before the row check, so the list can be
    /// closed while it is loading or empty.
    /// </summary>
    private void RetainedEditsKey(KeyChord key)
    {
        var list = _retainedEditList;
        if (list is null || key.Mods != KeyMods.None)
            return;
        switch (key.Key)
        {
            case "Escape":
                CloseRetainedEdits();
                return;
            default:
                break;
        }
        var rows = list.Rows;
        if (rows is null || rows.Count == 0)
            return;
        // The index is clamped first because a reload may have left fewer rows than before.
        list.Index = Math.Clamp(list.Index, 0, rows.Count - 1);
        // Page size matches the visible row count in DrawRetainedEdits: height 30 gives 17 rows,
        // and very small heights still give 1.
        var page = Math.Max(1, _height - 13);
        switch (key.Key)
        {
            case "Up":
                list.Index = Math.Max(0, list.Index - 1);
                return;
            case "Down":
                list.Index = Math.Min(rows.Count - 1, list.Index + 1);
                return;
            case "PageUp":
                list.Index = Math.Max(0, list.Index - page);
                return;
            case "PageDown":
                list.Index = Math.Min(rows.Count - 1, list.Index + page);
                return;
            case "Home":
                list.Index = 0;
                return;
            case "End":
                list.Index = rows.Count - 1;
                return;
            case "Enter":
                OpenRetainedEdit(rows[list.Index], list);
                return;
        }
    }

    /// <summary>
    /// Sends a record to one place: unsupported records get a problem message, native archives get
    /// an archive edit screen, other local records are refused, and remote records need a connected
    /// profile.
    /// </summary>
    private void OpenRetainedEdit(EditSessionRecord record, RetainedEditList list)
    {
        if (!record.IsSupported)
        {
            // The record's own reason is shown when it has one, and otherwise a general recovery
            // message.
            list.Problem = record.UnsupportedReason ??
                "This retained edit needs a recovery review before it can be opened.";
            return;
        }
        if (record.IsNativeArchive)
        {
            if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            {
                list.Problem =
                    "This retained archive edit needs Unix private edit storage.";
                return;
            }
            // The list, any remote edit and any archive edit are closed before the new screen is
            // built, so this page stays the only live edit screen.
            CloseRetainedEditsModel();
            CloseRemoteEdit();
            CloseArchiveEdit();
            var archive = new ArchiveEditScreen(
                Location.FileSystem(record.ArchivePath),
                null,
                record.ArchivePath)
            {
                Session = record
            };
            _archiveEdit = archive;
            // Switches the page from RetainedEdits to the new archive edit page, then starts
            // reading its working copy.
            Become(Page.RetainedEdits, Page.ArchiveEdit);
            ReadArchiveEditWorking(archive);
            return;
        }
        if (!record.IsRemote)
        {
            list.Problem = "This older ZIP edit uses a desktop-only route. " +
                "Its private copy is retained for recovery.";
            return;
        }
        // Null when there is no remote host or the record's profile is not among the current
        // connections. The edit cannot resume until the user reconnects.
        var profile = _remote?.Connections.Profile(record.ProfileId);
        if (profile is null)
        {
            list.Problem = "Reconnect to this exact server with Ctrl+L in a " +
                "panel, then reopen E to resume its edit.";
            return;
        }
        // The server location is the folder holding the file, for example "/srv/app" for
        // "/srv/app/config.yml". The code falls back to "/" when Parent returns null.
        var remotePath = RemotePath.Parent(record.RemotePath) ?? "/";
        var serverLocation = SftpProvider.At(profile, remotePath);
        CloseRetainedEditsModel();
        CloseRemoteEdit();
        var screen = new RemoteEditScreen(
            serverLocation, null, record.RemotePath)
        {
            Session = record
        };
        _remoteEdit = screen;
        Become(Page.RetainedEdits, Page.RemoteEdit);
        ReadRemoteEditWorking(screen);
    }

    private void CloseRetainedEdits()
    {
        // The list is captured before the model is closed, so its ReturnPage is still available
        // below.
        var list = _retainedEditList;
        if (list is null)
            return;
        CloseRetainedEditsModel();
        var destination = list.ReturnPage;
        ClosePage(Page.RetainedEdits, destination);
    }

    /// <summary>
    /// Cancels the list's work and clears _retainedEditList. Stop is disposed at once only when no
    /// load is pending. Otherwise it is disposed after the load task ends, so the running read
    /// never sees a disposed token.
    /// </summary>
    private void CloseRetainedEditsModel()
    {
        var list = _retainedEditList;
        if (list is null)
            return;
        list.Stop.Cancel();
        var pending = list.Pending;
        if (pending is null)
        {
            list.Stop.Dispose();
        }
        else
        {
            _ = pending.ContinueWith(
                _ => list.Stop.Dispose(),
                TaskScheduler.Default);
        }
        _retainedEditList = null;
    }

    /// <summary>
    /// Draws one of three states: rows still null (loading or a failed read), an empty list, or a
    /// scrolling window of records around the selection.
    /// </summary>
    private void DrawRetainedEdits(TerminalFrame frame)
    {
        var list = _retainedEditList;
        if (list is null)
            return;
        frame.Put(0, 0, "=^.^=  RETAINED EDITS / PRIVATE WORK", true,
            tone: FrameTone.Accent);
        frame.Put(2, 0, FitKeys(
            _width,
            "A working copy survives navigation and restart. Enter resumes an archive or connected server edit.",
            "Working copies survive restart; Enter resumes an edit."),
            limit: _width, tone: FrameTone.Muted);
        var rows = list.Rows;
        if (rows is null)
        {
            // With no rows, a null Problem means loading is still under way (warning tone), and a
            // set Problem means the read failed (alert tone).
            frame.Put(4, 0, list.Problem is null
                ? "Reading retained edit records…"
                : TerminalText.Evidence(list.Problem),
                limit: _width, tone: list.Problem is null
                    ? FrameTone.Warning : FrameTone.Alert);
        }
        else if (rows.Count == 0)
        {
            frame.Put(4, 0, "No retained edits in this LanteZo state profile.",
                tone: FrameTone.Success);
        }
        else
        {
            // The window is centred on the selection and clamped to the list. With 17 visible rows
            // and 40 records, index 30 gives first 22, and index 38 gives 30, clamped to 23,
            // showing rows 23 to 39.
            var visible = Math.Max(1, _height - 13);
            var first = Math.Clamp(
                list.Index - visible / 2,
                0, Math.Max(0, rows.Count - visible));
            for (var row = 0; row < visible && first + row < rows.Count; row++)
            {
                var record = rows[first + row];
                // Copied into a local so each click handler captures its own row number and not
                // the loop variable.
                var clicked = first + row;
                ClickRow(
                    4 + row,
                    () => list.Index = clicked,
                    () => DispatchPageKey(new KeyChord("Enter"), null));
                // Supported server records show name, server and Unix path. Supported archive
                // records show member and archive path. Unsupported records show their id, or
                // "unreadable record" when the id is null.
                var kind = record.IsSupported
                    ? record.IsRemote
                        ? "server   " + TerminalText.Evidence(record.DisplayName) +
                            "  on " + TerminalText.Evidence(record.ServerDisplay) + ":" +
                            TerminalText.PathEvidence(
                                record.RemotePath,
                                TerminalText.PathStyle.Unix,
                                twin: false)
                        : "archive  " + TerminalText.Evidence(record.MemberDisplay) +
                            "  in " + TerminalText.PathEvidence(record.ArchivePath)
                    : "recovery  " + TerminalText.Evidence(
                        record.Id ?? "unreadable record");
                var prefix = first + row == list.Index ? "> " : "  ";
                frame.Put(4 + row, 0, TerminalText.Cell(prefix + kind, _width),
                    tone: first + row == list.Index
                        ? FrameTone.Focus
                        : record.IsSupported
                            ? FrameTone.Normal
                            : FrameTone.Alert);
            }
            // Clamped because Index is only clamped on key presses and could still be out of range
            // after a reload.
            var selected = rows[Math.Clamp(list.Index, 0, rows.Count - 1)];
            frame.Put(_height - 5, 0, TerminalText.TailCell(
                "COPY  " + TerminalText.PathEvidence(
                    selected.WorkingPath ?? "(unknown)"),
                _width),
                tone: FrameTone.Mark);
            frame.Put(_height - 4, 0, selected.IsSupported
                ? FitKeys(
                    _width,
                    "Record supported; the working file is checked before each action.",
                    "Record supported; the working file is rechecked per action.")
                : "Record needs recovery; its private files are kept.",
                limit: _width,
                tone: selected.IsSupported ? FrameTone.Warning : FrameTone.Alert);
        }
        // Problems are also drawn near the bottom when rows exist, for example a refusal from
        // OpenRetainedEdit.
        var problem = list.Problem;
        if (!string.IsNullOrEmpty(problem))
        {
            frame.Put(_height - 3, 0,
                TerminalText.Cell(TerminalText.Evidence(problem), _width),
                tone: FrameTone.Warning);
        }
        frame.Put(_height - 1, 0,
            "Up/Down Select   PgUp/PgDn Page   Enter Resume   Esc Back",
            tone: FrameTone.Accent);
    }

    /// <summary>
    /// Draws the private server-edit page. The fixed header and path lines come first, then the
    /// session lines, then a middle section chosen by Stage, then any problem message and a footer
    /// of keys for that stage.
    /// </summary>
    private void DrawRemoteEdit(TerminalFrame frame)
    {
        var screen = _remoteEdit;
        if (screen is null)
            return;
        frame.Put(0, 0, "=^.^=  PRIVATE SERVER EDIT", true,
            tone: FrameTone.Accent);
        frame.Put(2, 0, TerminalText.TailCell(
            "SERVER  " + TerminalText.PathEvidence(screen.Path), _width),
            tone: FrameTone.Target);
        frame.Put(3, 0, FitKeys(
            _width,
            "Your editor changes a retained private copy. LanteZo writes to the server only after Commit.",
            "You edit a private copy; only Commit writes to the server."),
            limit: _width, tone: FrameTone.Muted);
        var session = screen.Session;
        if (session is not null)
        {
            frame.Put(5, 0, TerminalText.TailCell(
                "COPY    " + TerminalText.PathEvidence(session.WorkingPath), _width),
                tone: FrameTone.Mark);
            // Only the first 16 characters of the base hash are shown, or fewer when the stored
            // hash is shorter. Alert tone marks a missing working copy.
            frame.Put(6, 0, "Working copy: " +
                (screen.Working?.State.ToString() ?? "checking") +
                "    Base SHA-256 " +
                session.BaseSha256[..Math.Min(16, session.BaseSha256.Length)] + "…",
                limit: _width, tone: screen.Working?.State == EditState.Missing
                    ? FrameTone.Alert : FrameTone.Warning);
        }
        switch (screen.Stage)
        {
            case RemoteEditStage.ConfirmCommit:
                // The confirmation text depends on ServerCheck: Verified allows a plain Enter,
                // Missing needs the word create, and any other result means the server bytes
                // changed and needs overwrite.
                var label = screen.ServerCheck == CommitCheck.Verified
                    ? "Server bytes still match the edit baseline. Enter commits the captured private copy."
                    : screen.ServerCheck == CommitCheck.Missing
                        ? "Server name is missing. Type create, then press Enter, to create it again."
                        : "Server bytes changed. Type overwrite, then press Enter, to replace that exact reviewed version.";
                // Wrapped to one column less than the width and cut to two lines on rows 8 and 9,
                // so it stays clear of the field on row 10.
                foreach (var (line, y) in TerminalText.WordWrap(
                    label, Math.Max(1, _width - 1))
                    .Take(2).Select((line, index) => (line, 8 + index)))
                {
                    frame.Put(y, 0, line, limit: _width,
                        tone: screen.ServerCheck == CommitCheck.Verified
                            ? FrameTone.Success : FrameTone.Alert);
                }
                // A typed-word field is drawn only when the server is not Verified. Its word
                // matches the label above.
                if (screen.ServerCheck != CommitCheck.Verified)
                {
                    PutField(frame, 10, TypeWordLabel(
                        screen.ServerCheck == CommitCheck.Missing
                            ? "create" : "overwrite"),
                        FrameTone.Warning);
                }
                break;
            case RemoteEditStage.SaveCopy:
                frame.Put(8, 0, FitKeys(
                    _width,
                    "Save an independent copy to a new local file; the server and edit session stay as they are.",
                    "Save a copy to a new local file; server and edit stay."),
                    limit: _width, tone: FrameTone.Muted);
                PutField(frame, 10, "New local path > ",
                    FrameTone.Target);
                break;
            case RemoteEditStage.ConfirmDiscard:
                frame.Put(8, 0, FitKeys(
                    _width,
                    "Discard deletes the private working copy. It does not change the server.",
                    "Discard deletes the private copy; the server is unchanged."),
                    limit: _width, tone: FrameTone.Warning);
                PutField(frame, 10, TypeWordLabel("discard"), FrameTone.Warning);
                break;
            // Covers the progress stages, Failed and Ready. Any stage not named in the chain,
            // Ready included, gets the final Enter/editor hint.
            default:
                frame.Put(8, 0, screen.Stage == RemoteEditStage.Preparing
                    ? "Copying server bytes into private edit storage…"
                    : screen.Stage == RemoteEditStage.ReadingWorking
                        ? "Checking the complete private working file…"
                    : screen.Stage == RemoteEditStage.ReadingServer
                        ? "Reading current server bytes and revision…"
                    : screen.Stage == RemoteEditStage.Capturing
                        ? "Sealing a private commit snapshot…"
                    : screen.Stage == RemoteEditStage.Committing
                        ? FitKeys(
                            _width,
                            "Commit job accepted. F12 shows its journal and server outcome.",
                            "Commit job accepted; F12 shows its journal and outcome.")
                    : screen.Stage == RemoteEditStage.SavingCopy
                        ? "Writing a separate local copy…"
                    : screen.Stage == RemoteEditStage.Discarding
                        ? "Removing the reviewed private edit…"
                    : screen.Stage == RemoteEditStage.Failed
                        ? FitKeys(
                            _width,
                            "This edit could not be opened; its retained files remain available for recovery.",
                            "This edit did not open; its files are kept for recovery.")
                        : FitKeys(
                            _width,
                            "Enter opens the editor or reviews a modified copy for commit.",
                            "Enter opens the editor or reviews a changed copy."),
                    limit: _width,
                    tone: screen.Stage == RemoteEditStage.Failed
                        ? FrameTone.Alert : FrameTone.Normal);
                break;
        }
        // The message area is drawn only when Problem is non-empty, though the text drawn is
        // screen.Message.Shown.
        if (!string.IsNullOrEmpty(screen.Problem))
        {
            PutMessage(
                frame, ModeCells, _height - 12, screen.Message.Shown,
                screen.Stage == RemoteEditStage.Failed
                    ? FrameTone.Alert : FrameTone.Warning);
        }
        // Footer keys follow the stage. Committing says Esc leaves the review while the job
        // continues, and stages not listed get the keep-edit and F12 hint.
        frame.Put(_height - 1, 0, screen.Stage switch
        {
            RemoteEditStage.Ready => FitKeys(
                _width,
                "Enter Edit/Review Commit   F4 Editor   F5 Save copy   F8 Discard   Esc Keep edit",
                "Enter Review  F4 Edit  F5 Copy  F8 Discard  Esc Keep"),
            RemoteEditStage.ConfirmCommit =>
                "Enter Commit after review   Esc Keep edit",
            RemoteEditStage.SaveCopy =>
                "Enter Save new copy   Esc Back",
            RemoteEditStage.ConfirmDiscard =>
                "Enter Discard after typing   Esc Back",
            RemoteEditStage.Committing =>
                "F12 Operations   Esc Leave review (job continues)",
            RemoteEditStage.SavingCopy or RemoteEditStage.Discarding =>
                "Wait for outcome   F12 Operations",
            _ => "Esc Keep private edit   F12 Operations"
        }, limit: _width, tone: FrameTone.Accent);
    }

    /// <summary>
    /// Cancels any earlier count, then gives each directory among the sources a counter keyed by
    /// its source index. The dictionary is published before scanning starts, so the review can show
    /// counts in progress. With no directories, no scan runs.
    /// </summary>
    private void CountRemoteDescendants(
        RemoteMutationReview review,
        ResourceProvider provider)
    {
        CancelWork(_remoteDescendantStop);
        var counts = new Dictionary<int, RemoteDescendants>();
        for (var index = 0; index < review.Sources.Length; index++)
        {
            if (review.Sources[index].Kind == EntryKind.Directory)
                counts[index] = new RemoteDescendants();
        }
        _remoteDescendants = counts;
        if (counts.Count == 0)
            return;
        var stop = _remoteDescendantStop = new CancellationTokenSource();
        var told = 0L;
        ScanRemoteDescendants(told, review, counts, provider, stop);
    }

    private string? RemoteDescendantTotal()
    {
        // Null until every counter is Done. An empty dictionary also gives null, so no total line
        // appears.
        if (_remoteDescendants.Count == 0 ||
            _remoteDescendants.Values.Any(count => !count.Done))
        {
            return null;
        }
        // Interlocked.Read is used because the scan may still update Items from another thread.
        var items = _remoteDescendants.Values.Sum(
            count => Interlocked.Read(ref count.Items));
        // "at least " is added when any counter stopped early, so the total is a lower bound.
        return (_remoteDescendants.Values.Any(count => count.Partial)
            ? "at least " : "") + Many(items, "item") + " inside them";
    }

    /// <summary>
    /// Empty for sources with no counter (files). Finished counters show the item count, with "at
    /// least" when partial and any problem. Others show the running count so far.
    /// </summary>
    private string RemoteDescendantText(int index) =>
        !_remoteDescendants.TryGetValue(index, out var count)
            ? ""
            : count.Done
                ? "  (" + (count.Partial ? "at least " : "") +
                    Many(Interlocked.Read(ref count.Items), "item") + " inside" +
                    (count.Problem is null ? "" : ", " + count.Problem) + ")"
                : "  (counting… " + UiCount(Interlocked.Read(
                    ref count.Items)) + ")";

    private bool IsRemote(ListingModel listing) =>
        listing.Location is { } location && _remote?.Owns(location) == true;

    /// <summary>Validates, types-to-confirm, and hands off a server mutation.</summary>
    private void OpenRemoteMutation(RemoteMutationKind kind)
    {
        // Only a listing owned by the remote host can be reviewed, and nothing opens while the
        // terminal is closing.
        if (_exitWhenIdle || _foregroundLost || _remote is null ||
            Active.Location is not { } location || !_remote.Owns(location))
        {
            return;
        }
        if (Active.State == ListingState.Loading || Active.IsRefreshing)
        {
            _status = "Wait for the server listing to finish before reviewing a change.";
            return;
        }
        // A partial or failing listing could hide items, so a complete, issue-free load is
        // required first.
        if (Active.State != ListingState.Loaded || Active.Issues.Count != 0)
        {
            _status = "The server folder must be listed completely before a change. Refresh it with Ctrl+R.";
            return;
        }
        if (Active.MarkedCount > 4_096)
        {
            _status = "Review at most 4,096 marked server items at once. Narrow the marks and retry.";
            return;
        }
        // CreateDirectory keeps an empty source array. Only rename and delete read the selection.
        var sources = Array.Empty<ItemRef>();
        if (kind != RemoteMutationKind.CreateDirectory)
        {
            if (kind == RemoteMutationKind.Rename && Active.MarkedCount != 0)
            {
                _status = "Clear marks and focus one server item before renaming it.";
                return;
            }
            var selection = Active.GetSelection();
            // The pooled selection is released even when copying it throws.
            try { sources = selection.ToArray(); }
            finally { ItemSources.Release(selection); }
            // Every source must be a direct child of this folder and a file or directory. Rename
            // also needs exactly one source, since && binds before ||.
            if (sources.Length == 0 || kind == RemoteMutationKind.Rename && sources.Length != 1 ||
                sources.Any(item => item.Parent != location ||
                    item.Kind is not (EntryKind.File or EntryKind.Directory)))
            {
                _status = kind == RemoteMutationKind.Rename
                    ? "Focus one server file or folder to rename it."
                    : "Mark or focus server files and folders to delete permanently.";
                return;
            }
        }
        // Generation, MarkRevision and the focused index are captured so RemoteMutationCurrent can
        // later detect any change to the listing since this review opened.
        var review = _remoteMutation = new RemoteMutationReview(
            kind, Active, location,
            Active.Generation, Active.MarkRevision, Active.FocusedStoreIndex, sources);
        _remoteMutationProblem = null;
        _remoteLookAlikes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Look-alike names among the sources are computed at once. Look-alikes against the whole
        // folder are found later, for deletes only.
        _remoteTwins = TerminalText.NormalizationTwins(sources.Select(source => source.Name));
        if (kind == RemoteMutationKind.Delete)
        {
            var names = new List<string>(Active.Store.Count);
            for (var index = 0; index < Active.Store.Count; index++)
            {
                // Parent entries are left out, so only real siblings are compared against the
                // names being deleted.
                var peer = Active.Store[index];
                if (peer.Kind != EntryKind.Parent)
                    names.Add(peer.Name);
            }
            FindListedLookAlikes(
                sources.Select(source => source.Name).ToArray(),
                names, flagged =>
                {
                    // The callback may arrive late. It is dropped after disposal or when a newer
                    // review has replaced this one.
                    if (_disposed || !ReferenceEquals(_remoteMutation, review))
                        return;
                    _remoteLookAlikes = flagged;
                    Changed?.Invoke();
                });
            // Counting needs the listing's provider. Without one, deletes are still reviewed, but
            // with no inside-folder counts.
            if (Active.Provider is { } reviewProvider)
                CountRemoteDescendants(review, reviewProvider);
        }
        if (kind == RemoteMutationKind.Rename)
        {
            // Rename starts with the current name in the field. Other kinds start with an empty
            // field and their own length limit.
            SetRenameField(_field, sources[0].Name, sources[0].IsContainer, 255);
        }
        else
        {
            _field.Set("", kind == RemoteMutationKind.Delete ? 16 : 255, 0, 0);
        }
        // The page is set directly, without ShowPage.
        _page = Page.RemoteMutationReview;
    }

    /// <summary>
    /// True only while the listing is the same object, at the same location, generation and mark
    /// revision, and still loaded, complete and not refreshing. For rename and delete with nothing
    /// marked, the focus must also be on the item captured when the review opened.
    /// </summary>
    private bool RemoteMutationCurrent(RemoteMutationReview review) =>
        !_disposed && !_exitWhenIdle && !_foregroundLost &&
        ReferenceEquals(Active, review.Listing) &&
        Active.Location == review.Location &&
        _remote?.Owns(review.Location) == true &&
        Active.Generation == review.Generation &&
        Active.MarkRevision == review.MarkRevision &&
        (review.Kind == RemoteMutationKind.CreateDirectory ||
            Active.MarkedCount != 0 || Active.FocusedStoreIndex == review.FocusedStore) &&
        Active.State == ListingState.Loaded && !Active.IsRefreshing &&
        Active.Issues.Count == 0;
}
