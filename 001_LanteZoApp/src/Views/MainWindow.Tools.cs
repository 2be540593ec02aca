/*
 * Registers the settings, checksum verification, folder analysis, link and storage commands, each
 * with a check that gives the reason it cannot run now. Disk-usage results reach the panels
 * through three hooks set on the services, and each analysis folder they publish is held until the
 * window closes. Verification builds a job request from the selection, submits it, waits on
 * JobFinished for that job, then shows the report and can list the failing files in a new tab. On
 * Windows, links and the change journal go to an administrator window started on a worker thread;
 * elsewhere links are made by a job directly.
 */
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Verification;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// Settings, checksum verification, folder analysis, and the Windows-only commands
// that hand their work to NTFS, EFS or an administrator window.
public sealed partial class MainWindow
{
    /// <summary>
    /// Folders published by ShowAnalysisPanelFolder; each one is disposed when the window closes.
    /// </summary>
    private readonly List<IDisposable> _analysisFolders = [];

    private void RegisterToolCommands()
    {
        var vm = Model;
        var services = vm.Services;
        vm.Register("app.settings", () => SettingsDialog.ShowAsync(vm));
        vm.Register("file.verifyChecksums", VerifyChecksumsAsync, () => VerifyRequest() is null ? "Focus a checksum file (SHA256SUMS, *.sha256, *.md5, *.sfv…), or mark files that have checksum files beside them." : null);
        vm.Register("view.analyze", () =>
        {
            var focused = Focused();
            // A focused folder is analyzed itself; otherwise the active tab's folder is analyzed.
            string? folder = focused is { IsContainer: true, FileSystemPath: { } path } ? path : vm.ActiveTab?.Path;
            if (folder is not null) vm.OpenDiskSpace([folder], true);
            return Task.CompletedTask;
        }, () => vm.ActiveTab?.Location is { IsFileSystem: true } ? null : "Open a local folder to analyze it.");

        // Disk-usage results reach the panels through these hooks.
        var provider = new AnalysisPanelFolderProvider();
        // The provider is registered only when no provider has its scheme yet.
        if (!services.Providers.IsRegistered(provider.Scheme)) services.Providers.Register(provider);
        // Returns false when no panel is active, so the caller knows nothing was shown.
        services.ShowAnalysisPanelFolder = folder =>
        {
            if (vm.Workspace.ActivePanel is not { } panel) return false;
            var prepared = provider.Publish(folder);
            _analysisFolders.Add(prepared);
            panel.ActiveTab = vm.OpenTab(panel, prepared.Location);
            return true;
        };
        // Goes to the item's parent folder, with the item focused by its name.
        services.ShowAnalysisPanelTarget = item =>
        {
            if (vm.ActiveTab is not { } tab) return false;
            tab.Navigate(item.Parent, item.Name);
            return true;
        };
        services.SelectAnalysisPanelTarget = item =>
        {
            // Goes into the item itself, through the child location its parent's provider gives;
            // false when that provider gives none.
            if (vm.ActiveTab is not { } tab || services.Providers.For(item.Parent).GetChildLocation(item) is not { } location) return false;
            tab.Navigate(location);
            return true;
        };
        Closed += (_, _) => { foreach (var folder in _analysisFolders) folder.Dispose(); };

        if (OperatingSystem.IsWindows())
        {
            // Task.Run keeps the start of the process off the UI thread.
            vm.Register("tools.openAdministratorWindow", () => Task.Run(() => AdministratorWindow.Start(AdministratorWindow.CreateStartInfo(), false)));
            vm.Register("tools.changeJournal", () =>
            {
                // The availability check below enables this command only while the active tab's
                // path lies on a local volume.
                string root = Path.GetPathRoot(vm.ActiveTab!.Path!)!;
                // The journal location is the volume root, carrying the local volume found for it.
                var journal = new Location("fs", root, null, AdministratorWindow.LocalVolume(root));
                return Task.Run(() => AdministratorWindow.Start(AdministratorWindow.CreateStartInfo(journal), false));
            }, () => vm.ActiveTab?.Path is { } path && AdministratorWindow.LocalVolume(path) is not null ? null : "Open a folder on a local drive first.");
            // On Windows links are reviewed and made in an administrator window; elsewhere a job
            // makes them directly.
            vm.Register("file.createLink", CreateLinkInAdministratorWindowAsync, () => LocalSelectionRefusal());
        }
        else vm.Register("file.createLink", CreateLinkAsync, () => LocalSelectionRefusal());
        // On every system: without qualified storage transforms these end in the platform's own refusal.
        vm.Register("file.storageAttributes", () => ChangeStorageAsync(efs: false), () => LocalSelectionRefusal());
        // The efs flag picks EFS protection; the command above passes false for the storage
        // attributes.
        vm.Register("file.efsProtection", () => ChangeStorageAsync(efs: true), () => LocalSelectionRefusal());
        vm.Register("file.efsFileBackup", BackUpEfsKeyAsync, () => LocalSelectionRefusal());
    }

    /// <summary>
    /// The verification the panel asks for: the files a checksum file lists when it alone is marked
    /// (or, with no mark, focused), else the marked (or focused) files against the checksum files beside them.
    /// </summary>
    private JobRequest? VerifyRequest()
    {
        if (Model.ActiveTab is not { Location: { IsFileSystem: true } } tab) return null;
        // A single non-folder whose name is a checksum file name, such as SHA256SUMS marked alone,
        // verifies the files it lists.
        if (Selection() is [{ IsContainer: false } focused] && ChecksumManifests.IsManifestName(focused.Name))
            return new JobRequest { Kind = JobKind.Verify, Sources = [focused], Description = "Verify the files listed in " + focused.Name };
        // Otherwise the tab must report checksum files beside its files; null disables the command
        // with its reason.
        if (!tab.HasSidecars) return null;
        var files = Selection().Where(i => !i.IsContainer).ToList();
        return files.Count == 0 ? null
            : new JobRequest { Kind = JobKind.VerifyBeside, Sources = files, Description = $"Verify {files.Count:N0} file(s) against the checksums beside them" };
    }

    /// <summary>Runs the verification as a job and shows its results when it ends.</summary>
    private async Task VerifyChecksumsAsync()
    {
        // The request is built again from the current selection; null means there is nothing to
        // verify.
        if (VerifyRequest() is not { } request) return;
        var jobs = Model.Services.Jobs;
        var ended = new TaskCompletionSource();
        Job? job = null;
        void Finished(Job finished)
        {
            if (finished == job) ended.TrySetResult();
        }
        // Subscribed before submitting, and removed in the finally whether the wait ends or
        // throws.
        jobs.JobFinished += Finished;
        try
        {
            job = jobs.Submit(request);
            Model.Notify(job.Title + " started.");
            // JobFinished can fire before job is assigned, when Finished compares against null and
            // ignores it; a job already finished at this point completes the wait directly.
            if (job.State.IsFinished()) ended.TrySetResult();
            await ended.Task;
        }
        finally { jobs.JobFinished -= Finished; }
        // Without a report, the job's state and its first issue are told as an error instead.
        if (job.VerificationReport is not { } report)
        {
            Model.Notify(job.Title + ": " + job.State + (job.Issues.Count > 0 ? " — " + job.Issues[0].Message : "."), true);
            return;
        }
        // Only failed, missing and unreadable files are passed on; other outcomes are left out of
        // the list.
        var failing = report.Files.Where(f => f.Outcome is VerifiedOutcome.Failed or VerifiedOutcome.Missing or VerifiedOutcome.Unreadable).ToList();
        // Only the dialog's ShowFailed answer goes on to list them.
        if (!Equals(await VerificationResultsDialog.ShowAsync(Model, [job], report, failing), VerificationResultsDialog.ShowFailed)) return;
        // The files with problems are listed as a result set in a new tab of the active panel.
        var services = Model.Services;
        if (Model.Workspace.ActivePanel is not { } panel) return;
        // The result-set provider is registered the first time it is needed.
        if (services.Providers.Get(ResultSetProvider.ResultScheme) is not ResultSetProvider results)
            services.Providers.Register(results = new ResultSetProvider());
        // A new id without dashes names the set, so each run gets a location of its own.
        var set = new ResultSet(Guid.NewGuid().ToString("N"), "Failed verification", job.Title);
        foreach (var file in failing) set.Add(ItemRef.ForFileSystemPath(file.Path, EntryKind.File), file.Path);
        set.Complete();
        results.Adopt(set);
        panel.ActiveTab = Model.OpenTab(panel, ResultSetProvider.LocationOf(set));
    }

    /// <summary>Shows which selected items NTFS compression or EFS would refuse, before any change.</summary>
    private async Task ReviewStorageSelectionAsync(bool efs)
    {
        var sources = Selection();
        if (sources.Count > 64) { Model.Notify("Choose at most 64 items for a storage change.", true); return; }
        var hidden = sources.Select(item => item.FileSystemPath is { } path && File.GetAttributes(path).HasFlag(FileAttributes.Hidden)).ToList();
        if (!await StorageRejectedSelectionDialog.ShowIfRejectedAsync(Model.Dialogs, sources, hidden, efs))
            Model.Notify((efs ? "EFS protection" : "NTFS compression") + " accepts every selected item.");
    }

    /// <summary>
    /// Where no administrator window is needed for them, creates symbolic links to the selected
    /// items in the target panel's folder (where a copy goes), once confirmed.
    /// </summary>
    private async Task CreateLinkAsync()
    {
        var items = Selection();
        // Links go into the other panel's folder; with none open, the user is told and nothing is
        // submitted.
        if (OtherTab()?.Path is not { } folder)
        {
            Model.Notify("Open the local folder the links go in in the target panel first.", true);
            return;
        }
        var destination = Location.FileSystem(folder);
        if (!await Model.Dialogs.ConfirmAsync("Create link", $"Create symbolic links to {SelectionSummary(items)} in {Display(destination)}?", "Create"))
            return;
        // Only the start is told here; the window's JobFinished handler tells the end and
        // refreshes the panels.
        Model.Notify(Model.Services.Jobs.Submit(new JobRequest { Kind = JobKind.CreateLink, Sources = items, Destination = destination, Link = new LinkOptions(LinkKind.Symbolic, false),
            Description = "Create links to " + SelectionSummary(items) }).Title + " started.");
    }

    /// <summary>Hands the selected items to an administrator window, which reviews and creates their symbolic links.</summary>
    private Task CreateLinkInAdministratorWindowAsync()
    {
        // The target is the active tab of the first panel that is not the active one, else the
        // active tab's own folder; with neither, the command throws.
        var target = Model.Workspace.Panels.FirstOrDefault(p => !ReferenceEquals(p, Model.Workspace.ActivePanel))?.ActiveTab?.Path
            ?? Model.ActiveTab?.Path ?? throw new InvalidOperationException("Open a local folder first.");
        // The draft asks for absolute symbolic links; once staged in the elevation exchange
        // folder, the administrator window receives the plan's path and its hash.
        var draft = AdministratorLinkDraft.Capture(Selection(), target, relative: false, LinkKind.Symbolic);
        var exchange = draft.Stage(Model.Services.Paths.ElevationExchangeDirectory);
        return Task.Run(() => AdministratorWindow.Start(AdministratorWindow.CreateStartInfo(linkReview: (exchange.VolumePlanPath, exchange.Hash)), false));
    }
}
