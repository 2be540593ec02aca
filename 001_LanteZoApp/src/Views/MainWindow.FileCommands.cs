/*
 * Registers the copy, move, rename, duplicate, delete and create commands with the view model,
 * each paired with a refusal function that returns the reason the command cannot run, or null when
 * it can. Each run path branches on where the data sits. Server (sftp) work is submitted straight
 * as a job after a confirm or input dialog. Copies out of an archive or a server become an
 * extraction. Local work captures a draft, shows the review dialog and submits the draft's job.
 * Creating a text file waits on FinishedAsync for its job to end before refreshing the listing and
 * opening the editor.
 */
using System.Text;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using LanteZo.Transfers;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// The file commands of the File menu, its keys and the context menu, each through the review,
// draft and job that the terminal program takes for the same command.
public sealed partial class MainWindow
{
    private void RegisterFileMenuCommands()
    {
        var vm = Model;
        vm.Register("file.copy", () => TransferAsync(JobKind.Copy), () => TransferRefusal(JobKind.Copy));
        vm.Register("file.move", () => TransferAsync(JobKind.Move), () => TransferRefusal(JobKind.Move));
        // Rename passes server: true, so a server folder passes the refusal and later takes the
        // RemoteRename path; duplicate works only in a local folder.
        vm.Register("file.rename", () => TransferAsync(JobKind.Move, rename: true), () => OneItemRefusal(server: true));
        vm.Register("file.duplicate", () => TransferAsync(JobKind.Copy, duplicate: true), () => OneItemRefusal());
        vm.Register("file.delete", () => DeleteAsync(permanent: false), () => DeleteRefusal());
        vm.Register("file.deletePermanent", () => DeleteAsync(permanent: true), () => DeleteRefusal());
        // New folder is also allowed in a server folder, where it becomes a RemoteCreateDirectory
        // job; a new text file needs a local folder.
        vm.Register("file.mkdir", () => CreateItemAsync(JobKind.CreateDirectory), () => LocalFolderRefusal(server: true));
        vm.Register("file.editNew", () => CreateItemAsync(JobKind.CreateFile), () => LocalFolderRefusal());
        RegisterOpenCommands();
        RegisterSearchAndArchiveCommands();
        RegisterInspectCommands();
        // At start, as when run from Operations, a failure is reported, not lost.
        Opened += async (_, _) =>
        {
            // Only the four exception types below are turned into a notification; any other type
            // is not caught here and leaves the async handler.
            try { await OfferInterruptedWorkAsync(always: false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            {
                // The message is passed through SafeName before it is shown, as every name and
                // path shown in this file is.
                Model.Notify("Interrupted work: " + Formatters.SafeName(error.Message), true);
            }
        };
    }

    /// <summary>The active tab of the active panel's target panel (the one chosen, else the next): the target of a copy or move.</summary>
    private TabViewModel? OtherTab() => Target()?.ActiveTab;

    /// <param name="server">Whether a connected server folder takes the command too, as the server's own job.</param>
    private string? LocalFolderRefusal(bool server = false) =>
        Model.ActiveTab?.Location is { IsFileSystem: true } || server && Model.ActiveTab?.Location is { Scheme: "sftp" } ? null : "Open a local folder first.";

    /// <summary>
    /// Returns null when a transfer may run. Example: a move from an sftp folder into a local
    /// folder is refused at the first test, because the target's session differs from the source's
    /// and only a copy may leave the server.
    /// </summary>
    private string? TransferRefusal(JobKind kind)
    {
        var target = OtherTab()?.Location;
        if (Model.ActiveTab?.Location is not { } source || !(source.IsFileSystem || ResultSetProvider.IsResultSet(source)
                || (kind == JobKind.Copy && (source.Container is { IsFileSystem: true } || source.Scheme == "sftp"))
                || (source.Scheme == "sftp" && target?.Session == source.Session)))
            return kind == JobKind.Copy ? "Open a local folder, an archive or a result set first." : "Open a local folder or a result set first.";
        if (Selection().Count == 0) return "Mark or focus the items first.";
        // The server's jobs copy from disk or a server into a server folder, and move within one server.
        bool server = target is { Scheme: "sftp" } && (kind == JobKind.Copy ? source.IsFileSystem || source.Scheme == "sftp" : source.Session == target.Session);
        // A local target folder always passes; a server target passes only through the server rule
        // above. So copying out of an archive into a server folder is refused: the source is
        // neither on disk nor on a server.
        if (target is not { IsFileSystem: true } && !server) return "Open a local folder in the other panel to " + (kind == JobKind.Copy ? "copy" : "move") + " into.";
        return null;
    }

    /// <summary>
    /// When LocalFolderRefusal returns null, the active tab exists and has a matching location,
    /// which the null-forgiving ActiveTab below relies on.
    /// </summary>
    private string? OneItemRefusal(bool server = false)
    {
        if (LocalFolderRefusal(server) is { } refusal) return refusal;
        // Rename and duplicate act on the focused item alone, so any mark refuses them rather than
        // being ignored.
        if (Model.ActiveTab!.Listing.HasMarks) return "Clear the marks, and focus the one item.";
        return Focused() is null ? "Focus a file or folder first." : null;
    }

    private string? DeleteRefusal() => LocalFolderRefusal(server: true) ?? (Selection().Count == 0 ? "Mark or focus the items first." : null);

    /// <summary>
    /// One item shows its quoted name, and any other count shows the number with group separators,
    /// e.g. 1234 items become "1,234 items", and an empty list "0 items".
    /// </summary>
    private string SelectionSummary(IReadOnlyList<ItemRef> items) =>
        items.Count == 1 ? "“" + Formatters.SafeName(items[0].Name) + "”" : $"{items.Count:N0} items";

    /// <summary>
    /// Copies or moves the selection into the other panel's folder; rename and duplicate keep the one
    /// focused item in its own folder under the name the user types.
    /// </summary>
    private async Task TransferAsync(JobKind kind, bool rename = false, bool duplicate = false)
    {
        var vm = Model;
        var services = vm.Services;
        if (vm.ActiveTab is not { Location: { } sourceLocation } tab) return;
        bool inPlace = rename || duplicate;
        // Rename and duplicate write into the tab they read from; copy and move write into the
        // other panel's active tab.
        var target = inPlace ? tab : OtherTab();
        if (target?.Location is not { } suggestion) return;
        var items = Selection();
        // A server rename skips the review: the input is prefilled with the current name, and an
        // empty or unchanged answer submits nothing.
        if (rename && sourceLocation.Scheme == "sftp")
        {
            if (Focused() is { } item && await vm.Dialogs.ShowInputAsync("Rename", "Rename “" + Formatters.SafeName(item.Name) + "” on the server to:", item.Name) is { Length: > 0 } newName && newName != item.Name)
                vm.Notify(services.Jobs.Submit(new JobRequest { Kind = JobKind.RemoteRename, Sources = [item], NewName = newName, Description = "Rename " + item.Name + " to " + newName }).Title + " started.");
            return;
        }
        // A copy or move to a server folder runs as the server's job, which checks the target folder itself.
        if (!inPlace && suggestion.Scheme == "sftp")
        {
            // No review dialog runs for a server target; one confirmation submits the job, and
            // ConflictPolicy.Ask leaves name clashes to be decided while it runs.
            string server = services.Providers.Display(suggestion), verb = kind == JobKind.Move ? "Move" : "Copy";
            if (!await vm.Dialogs.ConfirmAsync(verb, verb + " " + SelectionSummary(items) + " to " + Formatters.SafeName(server) + "?", verb)) return;
            var upload = services.Jobs.Submit(new JobRequest
            {
                Kind = kind, Sources = items, Destination = suggestion,
                Options = new TransferOptions { Conflicts = ConflictPolicy.Ask }, Description = verb + " " + SelectionSummary(items) + " to " + server,
            });
            vm.Notify(upload.Title + " started.");
            return;
        }
        // Items inside an archive on disk, or on a server, are copied out by extraction rather
        // than by a draft. Path.GetFullPath(typed, suggestion.Path) keeps an absolute answer and
        // resolves a relative one against the target folder, so "sub" lands in that folder's
        // "sub".
        if (!inPlace && (sourceLocation.Container is { IsFileSystem: true } || sourceLocation.Scheme == "sftp"))
        {
            // The prompt names the archive file itself, or the server's display name when there is
            // no container.
            string archive = sourceLocation.Container is { } container ? Path.GetFileName(container.Path) : services.Providers.Display(sourceLocation);
            if (await vm.Dialogs.ShowInputAsync("Copy", "Copy " + SelectionSummary(items) + " out of “" + Formatters.SafeName(archive) + "” into:", suggestion.Path) is { Length: > 0 } typed)
                await ExtractAsync(items, Path.GetFullPath(typed, suggestion.Path), "Copy " + SelectionSummary(items) + " out of " + archive);
            return;
        }
        string? exactPath = null;
        (int, int)? select = null;
        if (inPlace && Focused() is { } focused)
        {
            // Duplicate tries names until the listing's store has none of that name.
            string name = rename ? focused.Name
                : PathUtil.MakeUniqueName(focused.Name, candidate => tab.Listing.FindStoreIndex(candidate) >= 0, focused.IsContainer);
            exactPath = Path.Join(sourceLocation.Path, name);
            string stem = focused.IsContainer ? name : Path.GetFileNameWithoutExtension(name);
            // select is the start and length of the text to preselect in the path field. Example:
            // "/home/a/report.txt" with name "report.txt" gives start 18 − 10 = 8 and the stem
            // length 6, selecting "report". For ".bashrc" the stem is empty, so all 7 characters
            // are selected. For a folder the whole name is selected.
            select = (exactPath.Length - name.Length, stem.Length == 0 ? name.Length : stem.Length);
        }
        // The destination panel must still be the one chosen, showing the folder it showed.
        bool Current() => ReferenceEquals(target, inPlace ? Model.ActiveTab : OtherTab()) && target.Location == suggestion;
        // The draft takes Current, so its capture can check that the destination tab is still the
        // one chosen and still shows the same folder. A null draft means there was nothing to
        // transfer. The using disposes the draft after submission or cancellation.
        using var draft = await LocalCopyDraft.CaptureAsync(tab.Listing, suggestion, Current, services.Ui, services.Io, services.Jobs.FileOperations);
        if (draft is null) { vm.Notify("Focus or mark an item to transfer.", true); return; }
        var input = new TransferDialogInput(kind, items, SelectionSummary(items), exactPath ?? suggestion.Path,
            rename ? "New name" : "Destination", draft.HiddenRootCount, ResultSetProvider.IsResultSet(sourceLocation))
        {
            BaseLocation = sourceLocation,
            InitialLocation = suggestion,
            LocalDraft = draft,
        };
        // A cancelled dialog, or a result without a local review, ends the command with nothing
        // submitted.
        if (await TransferReviewDialog.ShowAsync(vm.Dialogs, input, rename, select) is not { LocalReview: { } review } result) return;
        // Queue puts the job on QueueMode.Later instead of starting it; the completion callback
        // does nothing.
        var job = draft.Submit(review, result.Queue ? QueueMode.Later : QueueMode.Automatic, services.Jobs, _ => { });
        vm.Notify(job.Title + (result.Queue ? " queued." : " started."));
    }

    /// <summary>Moves the selection to the trash, or deletes it permanently, after the delete review.</summary>
    private async Task DeleteAsync(bool permanent)
    {
        var vm = Model;
        var services = vm.Services;
        // Only a local folder or a server folder can delete; other locations return silently.
        if (vm.ActiveTab is not { Location: { IsFileSystem: true } or { Scheme: "sftp" } } tab) return;
        var items = Selection();
        // The permanent argument is not consulted here: a server delete is always confirmed and
        // submitted as a permanent RemoteDelete.
        if (tab.Location.Scheme == "sftp")
        {
            string server = services.Providers.Display(tab.Location);
            if (await vm.Dialogs.ConfirmAsync("Delete permanently", "Delete " + SelectionSummary(items) + " from " + Formatters.SafeName(server) + " permanently? This cannot be undone.", "Delete permanently", destructive: true))
                vm.Notify(services.Jobs.Submit(new JobRequest { Kind = JobKind.RemoteDelete, Sources = items, Description = "Delete " + SelectionSummary(items) + " from " + server }).Title + " started.");
            return;
        }
        using var draft = await LocalDeleteDraft.CaptureAsync(tab.Listing, services.Ui, services.Io, services.Jobs.FileOperations);
        if (draft is null) { vm.Notify("Focus or mark an item to delete.", true); return; }
        var input = new DeleteDialogInput(items, SelectionSummary(items), permanent, draft.HiddenRootCount, [], false);
        // A null review means the delete dialog was cancelled, and nothing is submitted.
        if (await TransferReviewDialog.ShowDeleteAsync(vm.Dialogs, input, draft) is not { } review) return;
        var job = draft.Submit(review, services.Jobs, _ => { });
        vm.Notify(job.Title + " started.");
    }

    /// <summary>
    /// Creates a folder (F7) or an empty text file (Shift+F4) in the active folder under the name typed;
    /// the new text file then opens in the editor.
    /// </summary>
    private async Task CreateItemAsync(JobKind kind)
    {
        var vm = Model;
        var services = vm.Services;
        // A new text file is never created on a server: only CreateDirectory takes this branch,
        // and the prompt checks names with the server's own rule.
        if (kind == JobKind.CreateDirectory && vm.ActiveTab?.Location is { Scheme: "sftp" } server)
        {
            // The dialog stays open with the server's name rule, as the terminal's review does.
            if (await vm.Dialogs.PromptAsync(new PromptOptions("New folder", "Name of the new folder in " + Formatters.SafeName(services.Providers.Display(server)) + ":")
                    { Validate = LanteZo.Remote.Sftp.RemotePath.ProblemWithName }) is { Text: var typed })
                vm.Notify(services.Jobs.Submit(new JobRequest { Kind = JobKind.RemoteCreateDirectory, Destination = server, NewName = typed, Description = "Create folder " + typed }).Title + " started.");
            return;
        }
        if (vm.ActiveTab is not { Location: { IsFileSystem: true } parent } tab) return;
        bool folder = kind == JobKind.CreateDirectory;
        // The destination evidence is captured on the IO runner keyed by the folder's device
        // before the prompt opens, then handed to the job as ExpectedDestinationPath.
        var evidence = await services.Io.RunOwned(PathUtil.GetDeviceKey(parent.Path), IoPriority.Foreground,
            ct => DestinationPathReview.Capture(parent.Path, services.Jobs.FileOperations, ct.ThrowIfCancellationRequested));
        // A name the rules refuse keeps the dialog open and says why, as the terminal's field does.
        string? name = (await vm.Dialogs.PromptAsync(new PromptOptions(folder ? "New folder" : "New text file",
            (folder ? "Name of the new folder in " : "Name of the new text file in ") + Formatters.SafeName(parent.Path) + ":")
            {
                Text = folder ? "" : "new.txt",
                Validate = typed => PathUtil.ValidateNewName(typed)
                    ?? (Encoding.UTF8.GetByteCount(typed) > 255 ? "A name holds at most 255 UTF-8 bytes." : null),
            }))?.Text;
        // Null means the prompt was cancelled. A name reaching here passed ValidateNewName and the
        // byte limit; 86 characters of three bytes each (258 bytes) would have been refused.
        if (name is null) return;
        // The job is not submitted if the panel left the folder while the prompt was open.
        if (tab.Location != parent) { vm.Notify("The panel now shows another folder. Try again.", true); return; }
        var job = services.Jobs.Submit(new JobRequest
        {
            Kind = kind, Destination = parent, NewName = name, ExpectedDestinationPath = evidence,
            Description = (folder ? "Create folder " : "Create file ") + name,
        });
        vm.Notify(job.Title + " started.");
        // Folders stop after submission. A text file opens only if its job reaches Completed; any
        // other end state returns silently.
        if (folder || await FinishedAsync(job) is not JobState.Completed) return;
        var created = new ItemRef(parent, name, EntryKind.File, 0);
        // The listing is refreshed before the editor opens, so the new file appears in the panel.
        tab.Listing.Refresh();
        await EditAsync(created);
    }

    /// <summary>The state a job ends in.</summary>
    private Task<JobState> FinishedAsync(Job job)
    {
        var jobs = Model.Services.Jobs;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // JobFinished raise.
        var ended = new TaskCompletionSource<JobState>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Finished(Job finished)
        {
            // Every finished job raises the event, so all but the watched one are ignored.
            if (finished != job) return;
            // The handler removes itself after the first match; a second call only repeats a
            // TrySetResult that has no effect.
            jobs.JobFinished -= Finished;
            ended.TrySetResult(job.State);
        }
        // The handler is subscribed before the state is checked, so a job finishing between the
        // two steps is not missed, and a job already finished completes the task at once.
        jobs.JobFinished += Finished;
        if (job.State.IsFinished()) Finished(job);
        return ended.Task;
    }
}
