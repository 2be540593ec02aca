using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Edits;
using LanteZo.Remote.Sftp;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// Server files edited as the terminal edits them: F4 keeps a private copy of the file in an edit
// session of the profile and opens it in the editor; the server file changes only when the user saves
// the copy back, over exactly the server version that was reviewed. Edit sessions lists the kept
// sessions, to edit again, save back or discard.
public sealed partial class MainWindow
{
    private EditSessionStore? _editStore;
    /// <summary>The sessions a save back (until its job ended and was read back) or a discard runs for.</summary>
    private readonly HashSet<string> _editsBusy = [];

    /// <summary>The profile's edit sessions, opened once (native storage where its route is qualified, as in the terminal).</summary>
    private EditSessionStore EditStore()
    {
        if (_editStore is not null) return _editStore;
        var paths = Model.Services.Paths;
        var files = Model.Services.Jobs.FileOperations;
        return _editStore = OperatingSystem.IsWindows()
            ? NativeEditStorage.Compose(NativeEditStorage.Qualified, LanteZo.Core.Archives.ArchiveHostRouteFacts.RuntimeIdentifier(),
                paths.EditSessionsDirectory, paths.NativeEditSessionsDirectory, files, LanteZo.Core.Archives.ArchiveHostRouteFacts.FileSystemOf,
                LanteZo.Platform.Windows.Archives.WindowsEditDirectoryLease.OpenRoot, LanteZo.Platform.Windows.Archives.WindowsEditSaveCopyDestination.Open)
            : EditSessionStore.OpenProductionUnix(paths.EditSessionsDirectory, paths.NativeEditSessionsDirectory, files);
    }

    /// <summary>F4 edits a local file, or an ordinary file of a connected server through an edit session.</summary>
    private string? EditRefusal() => Focused() is { FileSystemPath: null, Parent.Scheme: "sftp" } item && _remote is not null
        ? item.Kind == EntryKind.File && (item.Flags & (EntryFlags.Broken | EntryFlags.SpecialFile)) == 0
            ? null : "Focus an ordinary server file to edit it."
        : LocalFileRefusal();

    /// <summary>
    /// F4 on a server file: resumes the kept edit of that file or copies the file into a new one (only while it
    /// still is as the panel listed it), opens the private copy in the editor, then reviews the edit.
    /// </summary>
    private async Task EditServerFileAsync(ItemRef item)
    {
        var remote = _remote!;
        var folder = item.Parent;
        string id = folder.Session ?? throw new IOException("The server connection was lost.");
        string path = remote.PathOf(item);
        var store = EditStore();
        var jobs = Model.Services.Jobs;
        string server = remote.Connections.Profile(id)?.Display ?? "server";
        var prepared = await Model.Services.Io.RunOwned(remote.GetDeviceKey(folder), IoPriority.UserInitiated, ct =>
            EditSessionPreparation.Prepare(remote, () => store.FindRemote(id, path), (provider, stop) =>
            {
                if (!remote.MatchesSelectedSources([item], stop))
                    throw new IOException("The server file changed since its listing. Refresh the panel and press F4 again.");
                return store.CreateRemoteFrom(id, server, path, provider, item, remote.GetOriginMark(folder), stop);
            }, () => jobs.BeginDirectMutation(), ct.ThrowIfCancellationRequested, ct));
        await OpenEditorAsync(prepared.Session);
        await ServerEditAsync(prepared.Session);
    }

    /// <summary>Opens the private copy in the program of the "edit" association, else in the system's editor.</summary>
    private async Task OpenEditorAsync(EditSessionRecord record)
    {
        string working = record.WorkingPath;
        try
        {
            if (!await RunAssociationAsync("edit", working)) await Task.Run(() => Model.Services.Shell.Edit(working));
        }
        catch (IOException error)
        {
            Model.Notify("The editor did not start: " + Formatters.SafeName(error.Message) + " The private copy is " + Formatters.SafeName(working) + ".", true);
        }
    }

    /// <summary>
    /// The review of one kept server edit, as the terminal's edit page offers it: edit the private copy again,
    /// save it back to the server, discard it, or keep it for later.
    /// </summary>
    private async Task ServerEditAsync(EditSessionRecord record)
    {
        var vm = Model;
        string name = "“" + Formatters.SafeName(record.DisplayName) + "”";
        while (true)
        {
            var text = new TextBlock
            {
                Text = $"Your editor changes a private copy of {name} from {Formatters.SafeName(record.DisplayContainer)}:\n{Formatters.SafeName(record.WorkingPath)}\n\n"
                    + "Save it in the editor, then choose Save back: only then does LanteZo write the server file. Keep for later keeps the copy; Edit sessions lists it.",
                TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
            };
            var answer = await vm.Dialogs.ShowCustomAsync("Edit on the server", text,
                new DialogButtonList(new DialogButton("Save back", "save", IsDefault: true), new DialogButton("Edit again", "edit"),
                    new DialogButton("Discard…", "discard", IsDanger: true), new DialogButton("Keep for later", null, IsCancel: true)));
            switch (answer)
            {
                case "edit":
                    await OpenEditorAsync(record);
                    break;
                case "save":
                    if (await OneAtATimeAsync(record, SaveBackAsync)) return;
                    break;
                case "discard":
                    if (await OneAtATimeAsync(record, DiscardEditAsync)) return;
                    break;
                default:
                    vm.Notify("Kept the private edit of " + name + "; Edit sessions lists it.");
                    return;
            }
        }
    }

    /// <summary>
    /// Saves a kept server edit back as the terminal commits one: the private copy must hold a change; the server
    /// file is read as it is now, and one that changed or went away since it was copied is replaced or made again
    /// only when the user says so. The sealed copy is uploaded over exactly the reviewed version, and once the job
    /// succeeded and the server's bytes read back as the sealed ones, they become the edit's new base. False when
    /// nothing was submitted.
    /// </summary>
    private async Task<bool> SaveBackAsync(EditSessionRecord record)
    {
        var vm = Model;
        var services = vm.Services;
        string name = "“" + Formatters.SafeName(record.DisplayName) + "”";
        if (_remote is not { } remote || remote.Connections.Profile(record.ProfileId) is not { } profile)
        {
            vm.Notify("Connect to " + Formatters.SafeName(record.ServerDisplay) + " again, then save " + name + " back.", true);
            return false;
        }
        var folder = SftpProvider.At(profile, RemotePath.Parent(record.RemotePath) ?? "/");
        var store = EditStore();
        var working = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        var local = services.Providers.For(working);
        var review = await services.Io.RunOwned(local.GetDeviceKey(working), IoPriority.UserInitiated,
            ct => store.ReviewWorking(record, local, ct.ThrowIfCancellationRequested));
        if (review.State != EditState.Edited)
        {
            vm.Notify(review.State == EditState.Unchanged
                ? "The private copy of " + name + " holds no change to save back. Save it in the editor first."
                : "The private copy of " + name + " cannot be read completely (" + review.State + "); nothing was saved back.", true);
            return false;
        }
        var (revision, sha256) = await services.Io.RunOwned(remote.GetDeviceKey(folder), IoPriority.UserInitiated,
            ct => RemoteEditRevision.Read(remote, folder, record.RemotePath!, ct, null));
        var check = EditSessionStore.CheckRemote(record, revision);
        // Other bytes under the same size and time are a changed file too.
        if (check == CommitCheck.Current && !string.Equals(sha256, record.BaseSha256, StringComparison.OrdinalIgnoreCase)) check = CommitCheck.Changed;
        if (check == CommitCheck.Changed && !await vm.Dialogs.ConfirmAsync("Save back",
                name + " changed on the server since it was copied for editing. Replace the server's version with your edit?", "Replace", destructive: true)
            || check == CommitCheck.CreateMissing && !await vm.Dialogs.ConfirmAsync("Save back",
                name + " is no longer on the server. Create it again from your edit?", "Create"))
            return false;
        var expected = check == CommitCheck.CreateMissing ? null : revision;
        var copy = await services.Io.RunOwned(local.GetDeviceKey(working), IoPriority.UserInitiated,
            ct => store.PrepareCommit(record, services.Paths.ListingScratchDirectory, ct, () => { }));
        try
        {
            var job = services.Jobs.Submit(new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [ItemRef.ForFileSystemPath(copy.Path, EntryKind.File)],
                Destination = folder,
                NewName = record.DisplayName,
                ExpectedTarget = expected,
                ExpectedTargetSha256 = expected is null ? null : sha256,
                RequireRemoteDestinationDirectory = true,
                Description = "Save back the edit of " + record.DisplayName,
                Options = new TransferOptions
                {
                    Conflicts = expected is null ? ConflictPolicy.Skip : ConflictPolicy.Replace,
                    Verify = VerifyMode.ServerReported,
                },
            });
            vm.Notify(job.Title + " started.");
            var finished = new TaskCompletionSource();
            void Finished(Job done) { if (done == job) finished.TrySetResult(); }
            services.Jobs.JobFinished += Finished;
            if (job.FinishedUtc is not null) finished.TrySetResult();
            await finished.Task;
            services.Jobs.JobFinished -= Finished;
            if (job.State != JobState.Succeeded)
            {
                vm.Notify(name + " was not saved back (" + job.State + "); Operations tells why. The private edit is kept.", true);
                return true;
            }
            var committed = await services.Io.RunOwned(remote.GetDeviceKey(folder), IoPriority.UserInitiated,
                ct => RemoteEditRevision.Read(remote, folder, record.RemotePath!, ct, null));
            if (committed.Revision is not { } now || now.Length != copy.Length
                || !string.Equals(committed.Sha256, copy.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The server's bytes of " + name + " are not the saved ones; the private edit keeps its earlier base.");
            await services.Io.RunOwned(local.GetDeviceKey(working), IoPriority.UserInitiated, _ =>
            {
                using (services.Jobs.BeginDirectMutation()) return store.CommittedRemote(record, copy.Sha256, now);
            });
        }
        finally { copy.Dispose(); }
        vm.Notify("Saved " + name + " back to " + Formatters.SafeName(record.DisplayContainer)
            + " and read it back there. The private copy stays kept; Edit sessions discards it.");
        return true;
    }

    /// <summary>
    /// Refuses a save back or discard of a session while another one of it still runs, as the terminal does; the work
    /// gets the record as it is now (a save back that ended since the record was read gave the edit a new base).
    /// </summary>
    private async Task<bool> OneAtATimeAsync(EditSessionRecord record, Func<EditSessionRecord, Task<bool>> work)
    {
        if (!_editsBusy.Add(record.Id))
        {
            Model.Notify("The edit of “" + Formatters.SafeName(record.DisplayName) + "” is still being saved back or discarded; Operations shows its job. Try again once it ended.", true);
            return false;
        }
        try
        {
            var store = EditStore();
            return await work(await Task.Run(() => store.LoadAll().FirstOrDefault(current => current.Id == record.Id)) ?? record);
        }
        finally { _editsBusy.Remove(record.Id); }
    }

    /// <summary>
    /// Discards a kept edit as the terminal does: the private copy is read completely first and removed, with its
    /// session, only while it still reads the same. The server file is not touched. True when it is gone.
    /// </summary>
    private async Task<bool> DiscardEditAsync(EditSessionRecord record)
    {
        var vm = Model;
        var store = EditStore();
        string name = "“" + Formatters.SafeName(record.DisplayName) + "”";
        var working = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        var local = vm.Services.Providers.For(working);
        var state = await vm.Services.Io.RunOwned(local.GetDeviceKey(working), IoPriority.UserInitiated,
            ct => store.ReviewWorking(record, local, ct.ThrowIfCancellationRequested));
        var review = new EditDiscardReview(record, state);
        if (!review.CanConfirm)
        {
            vm.Notify("The private copy of " + name + " cannot be read completely; it is kept for recovery.", true);
            return false;
        }
        if (!await vm.Dialogs.ConfirmAsync("Discard edit", (state.State == EditState.Edited ? "The private copy of " + name + " holds changes that were not saved back. " : "")
                + "Delete the private copy of " + name + "? " + Formatters.SafeName(record.DisplayContainer) + " is not changed.", "Discard", destructive: true))
            return false;
        var result = await vm.Services.Io.RunOwned(local.GetDeviceKey(working), IoPriority.UserInitiated,
            ct => review.Execute(store, local, ct.ThrowIfCancellationRequested, ct));
        if (result?.Complete == true)
        {
            vm.Notify("Discarded the private copy of " + name + ". " + Formatters.SafeName(record.DisplayContainer) + " was not changed.");
            return true;
        }
        vm.Notify(result is null ? "The private copy of " + name + " changed after it was reviewed; nothing was deleted."
            : Formatters.SafeName(result.Issue ?? "Discard did not finish; the remaining files are kept for recovery."), true);
        return false;
    }

    /// <summary>Lists the kept edit sessions (server files and archive members being edited); a server edit opens its review.</summary>
    private async Task EditSessionsAsync()
    {
        var vm = Model;
        var store = EditStore();
        var records = await Task.Run(() => EditSessionStore.Active(store.LoadAll()).OrderByDescending(record => record.CreatedUtc).ToList());
        if (records.Count == 0)
        {
            await vm.Dialogs.ShowInformationAsync("Edit sessions", "No edit session is kept: nothing edited from an archive or a server waits to be saved back.");
            return;
        }
        var list = new ListBox
        {
            ItemsSource = records.Select(record => new TextBlock
            {
                Text = (record.IsRemote ? "Server: " : "Archive: ") + Formatters.SafeName(record.DisplayName) + " — "
                    + Formatters.SafeName(record.DisplayContainer) + ", since " + record.CreatedUtc.ToLocalTime().ToString("g"),
                TextWrapping = TextWrapping.Wrap,
            }).ToList(),
            SelectedIndex = 0, MinWidth = 520, MaxWidth = 560, MaxHeight = 300,
        };
        Avalonia.Automation.AutomationProperties.SetName(list, "Kept edit sessions");
        var closer = new DialogCloser();
        list.SelectionChanged += (_, _) => closer.Requery();
        var answer = await vm.Dialogs.ShowCustomAsync("Edit sessions",
            new StackPanel { Spacing = 8, Children = { new TextBlock { Text = $"{records.Count:N0} edit session(s) are kept. Open one to edit it again, save it back or discard it.",
                TextWrapping = TextWrapping.Wrap, MaxWidth = 560 }, list } },
            new DialogButtonList(new DialogButton("Open", "open", IsDefault: true) { IsAvailable = () => list.SelectedIndex >= 0 },
                new DialogButton("Discard…", "discard", IsDanger: true) { IsAvailable = () => list.SelectedIndex >= 0 },
                new DialogButton("Show the private copy", "reveal") { IsAvailable = () => list.SelectedIndex >= 0 }, new DialogButton("Close", null, IsCancel: true)),
            initialFocus: list, closer: closer);
        if (list.SelectedIndex < 0) return;
        var chosen = records[list.SelectedIndex];
        if (answer is "reveal") await Task.Run(() => vm.Services.Shell.Reveal(chosen.WorkingPath));
        else if (answer is "discard") await OneAtATimeAsync(chosen, DiscardEditAsync);
        else if (answer is "open" && chosen.IsRemote) await ServerEditAsync(chosen);
        else if (answer is "open")
            await vm.Dialogs.ShowInformationAsync("Edit sessions", "An edit of an archive member is saved back into its archive by archive writing, which this window does not run. Show the private copy to take it, or discard it.");
    }
}
