/*
 * Wires the window's clipboard, paste, undo and operations-list commands to the job service. Copy
 * and cut turn the current selection into storage items and publish them through a FileClipboard
 * write, bracketed by BeginWrite and EndWrite. Paste reads a snapshot back and reserves a move
 * when the publication was a cut. It then submits a copy or move job, and settles the move and the
 * staging area once that job finishes. Undo, the operations dialog and clear-history all read the
 * job list through ShownOperations, which leaves out the jobs held in _clearedOperations.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.App.Views;

// The clipboard of files, Undo, and the operations list with its history.
public sealed partial class MainWindow
{
    /// <summary>
    /// Shared by copy, cut and paste in this window, so a paste can match the publication it reads
    /// against the cut that made it.
    /// </summary>
    private readonly FileClipboard _fileClipboard = new();

    /// <summary>Finished operations the user cleared from this window's operations list.</summary>
    private readonly HashSet<Job> _clearedOperations = [];

    /// <summary>
    /// Each command gets an action and, optionally, a refusal delegate: the delegate returns a
    /// message when the command cannot run and null when it can.
    /// </summary>
    private void RegisterOperationCommands()
    {
        var vm = Model;
        // Copy and cut share one refusal, so both need a non-empty selection in which every item
        // has a local path.
        vm.Register("clipboard.copy", () => PublishFilesAsync(cut: false), () => LocalSelectionRefusal());
        vm.Register("clipboard.cut", () => PublishFilesAsync(cut: true), () => LocalSelectionRefusal());
        // Matches the guard at the top of PasteFilesAsync: only a file-system location in the
        // active tab can take pasted files.
        vm.Register("clipboard.paste", PasteFilesAsync,
            () => vm.ActiveTab?.Location is { IsFileSystem: true } ? null : "Open a local folder to paste into.");
        // Undo is refused by the same UndoCandidate search that UndoAsync runs, so the command is
        // offered only when the action would find a job.
        vm.Register("file.undo", UndoAsync, () => UndoCandidate() is null ? "No finished operation can be undone." : null);
        vm.Register("app.operations", ShowOperationsAsync);
        vm.Register("app.clearHistory", ClearHistoryAsync,
            () => ShownOperations().Any(j => j.State.IsFinished()) ? null : "No finished operation is listed.");
        WatchDecisions();
    }

    /// <summary>The marked items of the active panel, else its focused item.</summary>
    private IReadOnlyList<ItemRef> Selection()
    {
        // A missing or disposed listing yields an empty selection, which LocalSelectionRefusal
        // turns into the "Mark or focus" message.
        if (Model.ActiveTab is not { Listing: { IsDisposed: false } listing }) return [];
        // When anything is marked, the marks alone form the selection and the focused item is not
        // added.
        if (listing.HasMarks) return listing.GetSelection();
        return Focused() is { } focused ? [focused] : [];
    }

    /// <summary>
    /// The list patterns are tried in order: an empty selection first, then any item without a
    /// local path refuses the whole selection, even when the other items are local.
    /// </summary>
    private string? LocalSelectionRefusal() => Selection() switch
    {
        [] => "Mark or focus the items first.",
        var items when items.Any(i => i.FileSystemPath is null) => "Only local files and folders go on the clipboard this way. Copy others with F5.",
        _ => null,
    };

    /// <summary>Puts the selected local files on the system clipboard, to copy or (cut) move on Paste.</summary>
    private async Task PublishFilesAsync(bool cut)
    {
        if (Clipboard is not { } clipboard) { Model.Notify("The clipboard is not available.", true); return; }
        var selection = Selection();
        // The null-forgiving operator leans on the refusal having rejected items without a local
        // path; paths keeps the selection's order.
        var paths = selection.Select(i => i.FileSystemPath!).ToList();
        var files = new List<IStorageItem>(paths.Count);
        foreach (var item in selection)
        {
            // Containers are resolved as folders and everything else as files, because the storage
            // provider has a separate lookup for each.
            IStorageItem? storage = item.IsContainer
                ? await StorageProvider.TryGetFolderFromPathAsync(item.FileSystemPath!)
                : await StorageProvider.TryGetFileFromPathAsync(item.FileSystemPath!);
            // One unresolved item ends the whole publish before BeginWrite, so nothing is written
            // to the clipboard.
            if (storage is null) { Model.Notify($"“{Formatters.SafeName(item.Name)}” could not be put on the clipboard.", true); return; }
            files.Add(storage);
        }
        // The revision from BeginWrite goes to PublishAsync and EndWrite; the finally runs
        // EndWrite even when publishing throws.
        long revision = _fileClipboard.BeginWrite();
        try
        {
            // Only a true result is reported. One item reads "Copied 1 item to the clipboard.";
            // three cut items read "Cut 3 items to the clipboard."
            if (await _fileClipboard.PublishAsync(clipboard, revision, files, paths, cut) is true)
                Model.Notify($"{(cut ? "Cut" : "Copied")} {paths.Count:N0} item{(paths.Count == 1 ? "" : "s")} to the clipboard.");
        }
        finally { _fileClipboard.EndWrite(revision); }
    }

    /// <summary>Copies (or, after Cut, moves) the clipboard's files into the active folder.</summary>
    private async Task PasteFilesAsync()
    {
        if (Clipboard is not { } clipboard) { Model.Notify("The clipboard is not available.", true); return; }
        if (Model.ActiveTab?.Location is not { IsFileSystem: true } destination) return;
        var services = Model.Services;
        // The snapshot may carry a staging area, and each path below ends it: disposed when no
        // files came back, handed off before submitting, and completed on a failed submit or when
        // the job finishes.
        var snapshot = await _fileClipboard.ReadAsync(clipboard, services.Paths.ListingScratchDirectory, services.Jobs);
        if (snapshot.Files.Count == 0)
        {
            snapshot.Staging?.Dispose();
            Model.Notify("The clipboard holds no files.");
            return;
        }
        // A snapshot with no publication, or one not marked as cut, is pasted as a copy.
        var cut = snapshot.Publication is { Cut: true } publication ? publication : null;
        // TryBeginMove can refuse the move, and its reason is shown before any job is submitted.
        if (cut is not null && !_fileClipboard.TryBeginMove(cut, out var reason)) { Model.Notify(reason, true); return; }
        Job job;
        try
        {
            // HandOff comes before Submit so that the staged files are passed on before the job
            // that reads them exists.
            snapshot.Staging?.HandOff();
            job = services.Jobs.Submit(new JobRequest
            {
                Kind = cut is null ? JobKind.Copy : JobKind.Move,
                Sources = snapshot.Files,
                Destination = destination,
                Description = $"{(cut is null ? "Paste" : "Move")} {snapshot.Files.Count:N0} item(s) into {services.Providers.Display(destination)}",
            });
        }
        catch
        {
            // A failed submit releases the move reservation and completes the staging, then
            // rethrows to the caller.
            if (cut is not null) _fileClipboard.SubmissionFailed(cut);
            snapshot.Staging?.Complete();
            throw;
        }
        // JobFinished is raised for every job, so the handler compares identity and unsubscribes
        // itself after the first match.
        void Finished(Job finished)
        {
            if (finished != job) return;
            services.Jobs.JobFinished -= Finished;
            // Completing the move and the staging is posted to the UI thread rather than run on
            // whichever thread raises JobFinished.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (cut is not null) _fileClipboard.CompleteMove(cut, job);
                snapshot.Staging?.Complete();
            });
        }
        services.Jobs.JobFinished += Finished;
        // A job that finished before the handler was attached would never raise the event for it,
        // so the state is checked once after subscribing.
        if (job.State.IsFinished()) Finished(job);
        Model.Notify(job.Title + " started.");
    }

    /// <summary>The most recent finished operation that can be undone, and whether newer finished ones exist.</summary>
    private (Job Job, bool NewerExist)? UndoCandidate()
    {
        // Finished jobs without a finish time are left out; the rest are ordered newest first.
        var finished = ShownOperations().Where(j => j.State.IsFinished() && j.FinishedUtc is not null)
            .OrderByDescending(j => j.FinishedUtc).ToList();
        // The first undoable job in newest-first order wins. For finished [C cannot undo, B can, A
        // can], B is chosen at index 1, so NewerExist is true.
        int index = finished.FindIndex(j => j.CanUndo);
        return index < 0 ? null : (finished[index], index > 0);
    }

    private async Task UndoAsync()
    {
        if (UndoCandidate() is not { } candidate) return;
        // The plan is snapshotted before the dialog. The reservation is taken only after the user
        // confirms, and that can still fail if the job changed while the dialog was open.
        var plan = candidate.Job.SnapshotUndo();
        if (!await UndoReviewDialog.ShowAsync(Model, plan, true, candidate.NewerExist)) return;
        if (candidate.Job.TryReserveUndo() is not { } reservation)
        {
            Model.Notify("This operation can no longer be undone.", true);
            return;
        }
        var undo = Model.Services.Jobs.SubmitUndo(reservation);
        Model.Notify(undo.Title + " started.");
    }

    private IEnumerable<Job> ShownOperations() => Model.Services.Jobs.Jobs.Where(j => !_clearedOperations.Contains(j));

    /// <summary>
    /// Lists this session's operations with their state; an operation with problems opens its
    /// problem and report view.
    /// </summary>
    private async Task ShowOperationsAsync()
    {
        // Materialized once so that the list rows and jobs share indexes, and SelectedIndex
        // indexes jobs directly.
        var jobs = ShownOperations().ToList();
        var list = new ListBox
        {
            // An info line (a save back's read-back SHA-256, say) tells what was done; warnings and errors are the problems.
            ItemsSource = jobs.Select(j => $"{Formatters.SafeName(j.Title)} — {j.State.Describe()}"
                + (j.IssueTotals is { Warning: var warnings, Error: var errors } && warnings + errors > 0 ? $" — {warnings + errors:N0} problem(s)" : "")).ToList(),
            SelectedIndex = 0, MinWidth = 520, MinHeight = 120, MaxHeight = 360,
        };
        Avalonia.Automation.AutomationProperties.SetName(list, "Operations");
        var content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = jobs.Count == 0 ? "No operation ran in this session." : "Choose an operation with problems to review them." }, list } };
        // Review is available only for a job with issues, so job.Issues[0] exists when that answer
        // comes back; Review answers true and Close answers false.
        var buttons = new DialogButtonList(
            new DialogButton("Review problems", true, IsDefault: true) { IsAvailable = () => list.SelectedIndex >= 0 && jobs[list.SelectedIndex].Issues.Count > 0 },
            // A job queued by a review's Queue waits, paused, until it is started here.
            new DialogButton("Start", "start") { IsAvailable = () => list.SelectedIndex >= 0 && jobs[list.SelectedIndex] is { IsPaused: true, State: JobState.Waiting } },
            new DialogButton("Interrupted work…", "interrupted"), new DialogButton("Close", false, IsCancel: true));
        var closer = new DialogCloser();
        // Requery re-evaluates each button's IsAvailable when the selected row changes.
        list.SelectionChanged += (_, _) => closer.Requery();
        var answer = await Model.Dialogs.ShowCustomAsync("Operations", content, buttons, initialFocus: jobs.Count > 0 ? list : null, closer: closer);
        if (answer is "interrupted") await OfferInterruptedWorkAsync(always: true);
        if (answer is "start") { jobs[list.SelectedIndex].Resume(); Model.Notify(jobs[list.SelectedIndex].Title + " started."); }
        // Only the Review button's true answer goes on to the issue dialog, opened at the job's
        // first issue.
        if (answer is not true) return;
        var job = jobs[list.SelectedIndex];
        await OperationIssueDialog.ShowAsync(Model, job, job.Issues[0]);
    }

    /// <summary>Removes the finished operations from the list, after confirming what that discards.</summary>
    private async Task ClearHistoryAsync()
    {
        // The retirement is built from the shown operations; an empty Jobs list ends the command
        // silently.
        var retirement = new OperationHistoryRetirement(ShownOperations());
        if (retirement.Jobs.Count == 0) return;
        // The user is asked only when the retirement says it needs confirmation, and a cancelled
        // dialog leaves the list as it was.
        if (retirement.NeedsConfirmation && !await retirement.ConfirmAsync(Model, "Clear")) return;
        Model.Services.Jobs.Retire(retirement.Jobs);
        Model.Notify($"Cleared {retirement.Jobs.Count:N0} finished operation{(retirement.Jobs.Count == 1 ? "" : "s")} from the list.");
    }
}
