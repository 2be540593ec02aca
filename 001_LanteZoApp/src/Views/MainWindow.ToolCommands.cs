using Avalonia.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// Find files, archives (unpack and test) and checksums of the selection.
public sealed partial class MainWindow
{
    private void RegisterSearchAndArchiveCommands()
    {
        var vm = Model;
        vm.Register("search.find", FindFilesAsync, () => LocalFolderRefusal());
        vm.Register("file.unpack", UnpackAsync, () => ArchiveRefusal() ?? (OtherTab()?.Location is { IsFileSystem: true } ? null : "Open a local folder in the other panel to unpack into."));
        vm.Register("file.testarchive", TestArchivesAsync, () => Selection() switch
        {
            [] => "Mark or focus the archives first.",
            var items when items.Any(i => i.IsContainer || i.FileSystemPath is null) => "Only local archive files can be tested.",
            _ => null,
        });
        vm.Register("file.checksum", ChecksumsAsync, () => LocalFolderRefusal() ?? Selection() switch
        {
            [] => "Mark or focus the files first.",
            var items when items.Any(i => i.IsContainer || i.FileSystemPath is null) => "Checksums are calculated for local files only.",
            _ => null,
        });
    }

    /// <summary>Finds files under the active folder; the results open in a new tab, or the panel goes to the one chosen.</summary>
    private async Task FindFilesAsync()
    {
        var vm = Model;
        if (vm.ActiveTab?.Path is not { } folder || vm.Workspace.ActivePanel is not { } panel) return;
        var result = await SearchDialog.ShowAsync(vm.Dialogs, folder, vm.Services.Io);
        switch (result)
        {
            case { Outcome: SearchDialogOutcome.ShowResults, Set: { } set }:
                Results().Adopt(set);
                panel.ActiveTab = vm.OpenTab(panel, ResultSetProvider.LocationOf(set));
                break;
            case { Outcome: SearchDialogOutcome.GoToItem, Item: { } item }:
                vm.ActiveTab?.Navigate(item.Parent, item.Name);
                // The list takes the keyboard, whatever held it when Find files opened (a toolbar button).
                FocusActive();
                break;
        }
    }

    /// <summary>The focused archive file as the location its provider lists, or why there is none.</summary>
    private string? ArchiveRefusal() => Focused() switch
    {
        null => "Focus an archive first.",
        { IsContainer: true } => "The focused item is a folder.",
        var item when ArchiveRoot(item) is null => "The focused file is not an archive LanteZo can open.",
        _ => null,
    };

    /// <summary>
    /// The root of a local archive file as a location: a ZIP through the ZIP provider, which can change
    /// it, any other archive through the read-only archive reader. Null for anything else.
    /// </summary>
    private static Location? ArchiveRoot(ItemRef item)
    {
        if (item.IsContainer || item.FileSystemPath is not { } path || !LanteZo.Archives.ArchiveRegistry.IsArchive(path)) return null;
        Span<byte> head = stackalloc byte[4];
        bool zip;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            zip = stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4 && (head.SequenceEqual("PK\x03\x04"u8) || head.SequenceEqual("PK\x05\x06"u8));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
        return new Location(zip ? "zip" : "arc", "", Location.FileSystem(path));
    }

    /// <summary>
    /// Opens a local archive file as Open, Unpack and every step of a tab into it reach it. One that can carry a password
    /// (ZIP, 7z, RAR) is first opened through the archive reader's read view, as the terminal opens it: an encrypted one asks
    /// for its password (the one an open view of it holds is tried first), again after a wrong one. Returns where to list
    /// it (inside the reader when a view opened) and the view, which keeps the password while it is held; null when the
    /// question was cancelled or the password opened nothing. An unprotected archive holds no view, so it lists again as it changes.
    /// The question's button names the command that asks (Open, or Test for Test archive).
    /// </summary>
    private async Task<(Location At, IDisposable? View)?> OpenArchiveViewAsync(Location at, string confirm = "Open")
    {
        var reader = new Location("arc", "", at.Container!);
        if (Model.Services.Providers.For(reader) is not LanteZo.Archives.ArchiveProvider archives || !archives.HasPasswordPreparation(reader))
            return (at, null);
        string name = "“" + Formatters.SafeName(Model.Services.Providers.For(at.Container!).GetDisplayPath(at.Container!)) + "”";
        ArchiveJobPassword? password = archives.CopyViewPassword(reader);
        string? problem = null;
        while (true)
        {
            try
            {
                var view = await Model.Services.Io.RunOwned(archives.GetDeviceKey(reader), IoPriority.Interactive,
                    ct => archives.OpenReadView(reader, password, ct, false));
                if (password is null) { view.Dispose(); return (at, null); }
                return (new Location("arc", at.Path, at.Container), view);
            }
            catch (ArchiveReadPasswordRequiredException) when (password is null) { }
            catch (InvalidDataException) when (password is not null)
            {
                password.Dispose();
                problem = "That password is wrong. ";
            }
            catch (OperationCanceledException) { password?.Dispose(); throw; }
            catch (Exception error)
            {
                // Without a password the archive is listed as before, which shows why it cannot be read.
                if (password is null) return (at, null);
                password.Dispose();
                Model.Notify(name + " could not be read: " + Formatters.SafeName(error.Message), true);
                return null;
            }
            password = null;
            if (await AskSecretAsync(Model.Dialogs, "Archive password", problem + "Password of " + name + ":", confirm) is not { } typed) return null;
            try { password = new ArchiveJobPassword(typed); problem = null; }
            catch (ArchiveWriteException error) { problem = "That password cannot be used: " + error.Message + " "; }
        }
    }

    /// <summary>
    /// Follows a shown tab into a local archive however it got there (Back, Forward, folder history, a bookmark, a new or
    /// restored tab), as the terminal follows each step: an archive location the tab holds no read view of, or a ZIP that
    /// cannot be listed without its password, goes the way Open goes, and is listed again through the view that opens;
    /// Cancel takes the tab back where it came from.
    /// </summary>
    internal async void FollowArchive(TabViewModel tab)
    {
        var listing = tab.Listing;
        if (listing is not { IsDisposed: false, Location: { Container: { IsFileSystem: true } archive } at }) return;
        bool locked = !listing.IsRefreshing && listing.Error == new ArchiveReadPasswordRequiredException().Message;
        if (at.Scheme != "arc" && !(at.Scheme == "zip" && locked) || tab.ArchiveViews.ContainsKey(archive))
            return;
        tab.ArchiveViews[archive] = null;
        try
        {
            var opened = await OpenArchiveViewAsync(at);
            if (listing.IsDisposed || !tab.Inside(archive) || !tab.ArchiveViews.TryGetValue(archive, out var placed) || placed is not null)
                opened?.View?.Dispose();
            else if (opened is (var inside, var view))
            {
                tab.ArchiveViews[archive] = view;
                if (view is not null || inside != at) listing.Load(inside);
            }
            else if (listing.Location == at && !tab.Step(false)) tab.Navigate(Location.FileSystem(Path.GetDirectoryName(archive.Path)!), Path.GetFileName(archive.Path));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Unpacks every member of the focused archive into a folder (the other panel's at first), as a copy out of the archive.</summary>
    private async Task UnpackAsync()
    {
        var vm = Model;
        var services = vm.Services;
        if (Focused() is not { } archive || ArchiveRoot(archive) is not { } root
            || OtherTab()?.Path is not { } suggestion) return;
        string? typed = (await vm.Dialogs.PromptAsync(new PromptOptions("Unpack", $"Unpack every member of “{Formatters.SafeName(archive.Name)}” into:")
            { Text = suggestion, Validate = folder => string.IsNullOrWhiteSpace(folder) ? "Enter the folder to unpack into." : null }))?.Text;
        if (typed is null || await OpenArchiveViewAsync(root) is not (var inside, var view)) return;
        // The archive is listed as a panel lists it, and its top-level members are copied out.
        using var listing = (vm.NewListing ?? throw new InvalidOperationException("No listing can be made now."))();
        var listed = new TaskCompletionSource();
        void Changed(object? sender, ListingChange change)
        {
            if (listing.State is ListingState.Ready or ListingState.Complete or ListingState.Failed) listed.TrySetResult();
        }
        listing.Changed += Changed;
        listing.Load(inside);
        Changed(null, default!);
        await listed.Task;
        listing.Changed -= Changed;
        if (listing.State is ListingState.Failed)
        {
            view?.Dispose();
            vm.Notify($"“{Formatters.SafeName(archive.Name)}” could not be read: " + Formatters.SafeName(listing.Error ?? "unknown error"), true);
            return;
        }
        var members = Enumerable.Range(0, listing.Store.Count).Where(i => listing.Store[i].Kind != EntryKind.Parent)
            .Select(listing.GetItemRef).ToList();
        if (members.Count == 0) { view?.Dispose(); vm.Notify($"“{Formatters.SafeName(archive.Name)}” holds nothing to unpack."); return; }
        Job job;
        try { job = await ExtractAsync(members, Path.GetFullPath(typed, suggestion), $"Extract {members.Count:N0} member(s) of {archive.Name}"); }
        catch { view?.Dispose(); throw; }
        // The job reads the members through the read view, which is held until it ends.
        if (view is null) return;
        services.Jobs.JobFinished += Release;
        if (job.FinishedUtc is not null) Release(job);
        void Release(Job finished)
        {
            if (finished != job) return;
            services.Jobs.JobFinished -= Release;
            view.Dispose();
        }
    }

    /// <summary>Copies archive members out into a local folder (made when missing), as a job whose conflicts are asked.</summary>
    private async Task<Job> ExtractAsync(IReadOnlyList<ItemRef> members, string target, string description)
    {
        var services = Model.Services;
        Directory.CreateDirectory(target);
        var evidence = await services.Io.RunOwned(PathUtil.GetDeviceKey(target), IoPriority.Foreground,
            ct => DestinationPathReview.Capture(target, services.Jobs.FileOperations, ct.ThrowIfCancellationRequested));
        var job = services.Jobs.Submit(new JobRequest
        {
            Kind = JobKind.Copy, Sources = members, Destination = Location.FileSystem(target), ExpectedDestinationPath = evidence,
            Options = new TransferOptions { Conflicts = ConflictPolicy.Ask }, Description = description,
        });
        Model.Notify(job.Title + " started.");
        return job;
    }

    /// <summary>Tests the selected archives: each member is decoded and checked; Operations and the status line tell the outcome.</summary>
    private async Task TestArchivesAsync()
    {
        var items = Selection();
        // Marked files that are not archives are not tested: the ZIP tester would report each as a damaged ZIP.
        if (await Task.Run(() => items.FirstOrDefault(i => !LanteZo.Archives.ArchiveRegistry.IsArchive(i.FileSystemPath!))) is { } other)
        {
            Model.Notify($"“{Formatters.SafeName(other.Name)}” is not an archive LanteZo can test. Only local archive files can be tested.", true);
            return;
        }
        // An archive that carries a password is opened first as Unpack opens it, asking for the password (again after a
        // wrong one); the archive reader then tests it, reading its encrypted members with the password its view holds.
        var views = new List<IDisposable>();
        Job job;
        try
        {
            foreach (var item in items)
            {
                if (ArchiveRoot(item) is not { } root) continue;
                if (await OpenArchiveViewAsync(root, "Test") is not (_, var view)) { views.ForEach(held => held.Dispose()); return; }
                if (view is not null) views.Add(view);
            }
            job = Model.Services.Jobs.Submit(new JobRequest
            {
                Kind = JobKind.ArchiveTest, Sources = items, Description = "Test " + SelectionSummary(items),
                ArchiveTestProviderScheme = views.Count > 0 ? "arc" : null,
            });
        }
        catch { views.ForEach(held => held.Dispose()); throw; }
        Model.Notify(job.Title + " started.");
        // The views are held until the job ends.
        if (views.Count == 0) return;
        Model.Services.Jobs.JobFinished += Release;
        if (job.FinishedUtc is not null) Release(job);
        void Release(Job finished)
        {
            if (finished != job) return;
            Model.Services.Jobs.JobFinished -= Release;
            views.ForEach(held => held.Dispose());
        }
    }

    /// <summary>Calculates a checksum of each selected file and shows them, to copy or save as a checksum file beside them.</summary>
    private async Task ChecksumsAsync()
    {
        var vm = Model;
        var files = Selection();
        if (vm.ActiveTab?.Path is not { } folder || files.Count == 0) return;
        var kinds = new[] { ChecksumKind.Sha256, ChecksumKind.Md5, ChecksumKind.Sha1, ChecksumKind.Sha512, ChecksumKind.Crc32 };
        string? chosen = await vm.Dialogs.ChooseAsync("Calculate checksums", "Checksum of " + SelectionSummary(files) + ":",
            kinds.Select(Checksums.Name).Append("Cancel").ToList());
        if (kinds.FirstOrDefault(k => Checksums.Name(k) == chosen) is var kind && chosen is null or "Cancel") return;
        string text = await vm.Dialogs.RunAsync("Calculating checksums…", () => string.Join("\n", files.Select(file =>
        {
            using var stream = new FileStream(file.FileSystemPath!, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 16);
            return Checksums.Compute(kind, stream, null, CancellationToken.None) + "  " + file.Name;
        })) + "\n");
        // A kind no checksum file is named after (CRC32) goes into CHECKSUMS, which Verify reads by each line's length.
        string named = Checksums.Name(kind).Replace("-", "") + "SUMS";
        string manifest = Path.Join(folder, ChecksumManifests.IsManifestName(named) ? named : "CHECKSUMS");
        var shown = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, FontFamily = new Avalonia.Media.FontFamily("monospace"), MaxHeight = 320, MinWidth = 520 };
        var answer = await vm.Dialogs.ShowCustomAsync("Checksums (" + Checksums.Name(kind) + ")", shown,
            new DialogButtonList(new DialogButton("Copy", "copy", IsDefault: true), new DialogButton("Save " + Path.GetFileName(manifest), "save"),
                new DialogButton("Close", null, IsCancel: true)), resizable: true);
        if (answer is "copy") vm.CopyTextToClipboard(text);
        else if (answer is "save")
        {
            if (File.Exists(manifest) && !await vm.Dialogs.ConfirmAsync("Save checksums", Path.GetFileName(manifest) + " exists. Replace it?", "Replace", destructive: true)) return;
            await File.WriteAllTextAsync(manifest, text);
            vm.Notify("Saved the checksums to " + Formatters.SafeName(manifest) + ".");
            foreach (var panel in vm.Workspace.Panels) panel.ActiveTab?.Listing.Refresh();
        }
    }
}
