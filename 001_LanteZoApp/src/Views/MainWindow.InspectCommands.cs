/*
 * Registers the inspection commands, each with a refusal giving the reason it cannot run, and
 * implements them. Properties and hidden data are read off the UI thread. Attribute changes are
 * submitted as a job, and comparing folders marks differences in both panels. The NTFS record,
 * disk-image recovery tab, working sets and hex edit recovery are here too. On systems other than
 * Windows, the file-record and registry commands are registered as no-ops whose refusal explains
 * they need Windows. Working sets are loaded on first use into _workingSets and disposed when the
 * window closes, and the result-set provider is registered when first needed.
 */
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;
using LanteZo.Core.HiddenData;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Recovery;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// Properties, attributes and hidden data of an item, working sets, the hex view, comparing the
// two panels' folders, deleted items in a disk image, and the Windows-only registry and NTFS commands.
public sealed partial class MainWindow
{
    /// <summary>
    /// Shared refusal text for all six registry commands registered on systems other than Windows.
    /// </summary>
    private const string RegistryWindowsOnly = "Registry locations exist on Windows only.";
    /// <summary>
    /// Null until WorkingSetStore first runs; the Closed handler disposes it only if it was
    /// created.
    /// </summary>
    private WorkingSets? _workingSets;

    private void RegisterInspectCommands()
    {
        var vm = Model;
        vm.Register("file.properties", PropertiesAsync, () => Focused() is { FileSystemPath: not null } ? null : "Focus a local file or folder first.");
        vm.Register("file.attributes", AttributesAsync, () => LocalSelectionRefusal());
        vm.Register("file.hiddenData", HiddenDataAsync, () => Focused() is { FileSystemPath: not null } ? null : "Focus a local file or folder first.");
        // file.fileRecord is registered on every platform, so the command id exists everywhere;
        // elsewhere it does nothing and is always refused.
        if (OperatingSystem.IsWindows())
            vm.Register("file.fileRecord", FileRecordAsync, () => Focused() is { FileSystemPath: not null } ? null : "Focus a local file or folder first.");
        else
            vm.Register("file.fileRecord", () => Task.CompletedTask, () => "LanteZo reads file-system records on Windows only.");
        // The run lambda checks the focus again and does nothing if the focused item has no local
        // path.
        vm.Register("hex.edit", () => Focused() is { FileSystemPath: { } path } item ? HexEditDialog.EditAsync(vm, item, path) : Task.CompletedTask,
            () => FocusedFileRefusal() ?? (Focused() is { FileSystemPath: null } ? "Only a local file's bytes can be edited." : null));
        // The refusal reads the recovery directory's pending journals each time it is evaluated,
        // so the command becomes available only while an unsaved hex edit remains.
        vm.Register("hex.recovery", HexRecoveryAsync, () => LanteZo.Platform.Windows.HexSaveJournal.Pending(vm.Services.Paths.HexRecoveryDirectory).Count > 0
            ? null : "No hex edit was left unsaved.");
        vm.Register("compare.dirs", CompareFoldersAsync, () => vm.ActiveTab?.Location is { IsFileSystem: true } && OtherTab()?.Location is { IsFileSystem: true }
            ? null : "Open a local folder in each panel.");
        // Any focused non-container local file is accepted; the refusal does not check whether it
        // really is a disk image.
        vm.Register("tools.findDeleted", FindDeletedAsync, () => Focused() is { IsContainer: false, FileSystemPath: not null }
            ? null : "Focus a disk image file (such as an .img or .dd copy of a drive) to look for deleted items in it.");
        vm.Register("file.addToWorkingSet", AddToWorkingSetAsync, () => Selection().Count == 0 ? "Mark or focus the items first."
            : WorkingSetStore().IsReadOnly ? "The working sets of this profile are read-only." : null);
        vm.Register("file.removeFromSet", RemoveFromWorkingSetAsync, () => vm.ActiveTab?.Location is not { } here || WorkingSetStore().Get(here) is null
            ? "Open a working set first." : Selection().Count == 0 ? "Mark or focus the items first." : null);
        vm.Register("navigate.workingSets", OpenWorkingSetAsync, () => WorkingSetStore().All.Count == 0 ? "No working set is saved yet. Add items with Add to working set." : null);
        vm.Register("file.editsessions", EditSessionsAsync);
        // On Windows only registry.view is registered here.
        if (!OperatingSystem.IsWindows())
            foreach (var id in new[] { "registry.export", "registry.import", "registry.savedata", "registry.loaddata", "registry.writable", "registry.view" })
                vm.Register(id, () => Task.CompletedTask, () => RegistryWindowsOnly);
        else
            vm.Register("registry.view", () =>
            {
                // The registry provider is registered on first use, so a second call reuses it.
                if (!vm.Services.Providers.IsRegistered("reg")) vm.Services.Providers.Register(new LanteZo.Platform.Windows.WindowsRegistryProvider());
                // Opens the registry at its root, the "reg" scheme with an empty path, as a new
                // tab of the active panel.
                if (vm.Workspace.ActivePanel is { } panel) panel.ActiveTab = vm.OpenTab(panel, new Location("reg", ""));
                return Task.CompletedTask;
            });
        Closed += (_, _) => _workingSets?.Dispose();
    }

    /// <summary>The profile's working sets, read once, each also listed as a result set the panels can open.</summary>
    private WorkingSets WorkingSetStore()
    {
        // The store is read once; later calls return the same instance. Its error callback is
        // posted to the UI thread, so a save failure can be reported from any thread.
        if (_workingSets is not null) return _workingSets;
        _workingSets = new WorkingSets(Model.Services.Paths.WorkingSetsFile,
            error => Avalonia.Threading.Dispatcher.UIThread.Post(() => Model.Notify("The working sets could not be saved: " + Formatters.SafeName(error.Message), true)));
        return _workingSets;
    }

    private ResultSetProvider Results()
    {
        // Returns the provider registered under the result scheme, registering a new one when none
        // is there or when the one found is not a ResultSetProvider.
        if (Model.Services.Providers.Get(ResultSetProvider.ResultScheme) is not ResultSetProvider results)
            Model.Services.Providers.Register(results = new ResultSetProvider());
        return results;
    }

    /// <summary>What the system says of the focused item: kind, size, times, owner's mode and how much hidden data it carries.</summary>
    private async Task PropertiesAsync()
    {
        if (Focused() is not { FileSystemPath: { } path } item) return;
        // The file-system reads run on the thread pool, and only the finished text comes back for
        // the dialog.
        string text = await Task.Run(() =>
        {
            // A path that is not an existing directory is read as a file, including one that no
            // longer exists.
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            var lines = new List<string>
            {
                "Name: " + Formatters.SafeName(item.Name),
                "Folder: " + Formatters.SafeName(Path.GetDirectoryName(path) ?? ""),
                "Kind: " + (info.LinkTarget is { } target ? "link to " + Formatters.SafeName(target) : info is DirectoryInfo ? "folder" : "file"),
            };
            // Only files report a size, shown both with a unit and as an exact byte count.
            if (info is FileInfo file) lines.Add($"Size: {Formatters.SizeWithUnit(file.Length)} ({file.Length:N0} bytes)");
            lines.Add("Modified: " + Formatters.Date(info.LastWriteTime));
            lines.Add("Created: " + Formatters.Date(info.CreationTime));
            lines.Add("Accessed: " + Formatters.Date(info.LastAccessTime));
            lines.Add("Attributes: " + info.Attributes);
            // Unix mode bits are shown only off Windows, where the Attributes line alone carries
            // the flags.
            if (!OperatingSystem.IsWindows()) lines.Add("Mode: " + UnixPermissions.Format(info.UnixFileMode));
            var hidden = HiddenStore();
            if (hidden.IsSupported) lines.Add($"Hidden data: {hidden.List(path).Count:N0} item(s)");
            return string.Join(Environment.NewLine, lines);
        });
        await Model.Dialogs.ShowInformationAsync("Properties", text);
    }

    private static IHiddenData HiddenStore() =>
        OperatingSystem.IsWindows() ? new LanteZo.Platform.Windows.WindowsHiddenData() : new UnixHiddenData();

    /// <summary>Sets or clears the attributes (on Windows) and the modified time of the selection, as a job; permission bits have their own review.</summary>
    private async Task AttributesAsync()
    {
        var vm = Model;
        var items = Selection();
        // The dialog's boxes and time reflect the first selected item only, even when several are
        // selected.
        if (items.Count == 0 || items[0].FileSystemPath is not { } first) return;
        bool windows = OperatingSystem.IsWindows();
        // Off Windows no flag boxes are shown, so set and clear both stay zero and only the time
        // and recursion can change.
        var flags = windows
            ? new[] { ("Read-only", FileAttributes.ReadOnly), ("Hidden", FileAttributes.Hidden), ("System", FileAttributes.System), ("Archive", FileAttributes.Archive) }
            : [];
        var current = File.GetAttributes(first);
        var boxes = flags.Select(flag => new CheckBox
        {
            Content = flag.Item1,
            IsChecked = current.HasFlag(flag.Item2),
        }).ToList();
        // The shown time has whole seconds, and TimeRead compares the box text with this string to
        // tell whether the user edited it.
        string shownTime = File.GetLastWriteTime(first).ToString("yyyy-MM-dd HH:mm:ss");
        var modified = new TextBox { Text = shownTime, MinWidth = 200 };
        var recursive = new CheckBox { Content = "Also everything inside the selected folders", IsVisible = items.Any(i => i.IsContainer) };
        var grid = new WrapPanel { MaxWidth = 520 };
        foreach (var box in boxes) grid.Children.Add(box);
        var content = new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = "Attributes of " + SelectionSummary(items) + " (as the first one has them now):" }, grid,
                new TextBlock { Text = "Permission bits are changed in Permissions and ownership.", IsVisible = !windows },
                new TextBlock { Text = "Modified (local time)" }, modified, recursive },
        };
        // Only a time the user edited is applied: the box shows whole seconds. One that does not read as a time keeps the dialog open.
        DateTime? modifiedUtc = null;
        var problem = new TextBlock { Text = "“Modified” is not a date and time: type it as yyyy-MM-dd HH:mm:ss.", IsVisible = false, TextWrapping = TextWrapping.Wrap };
        problem.Classes.Add("error");
        content.Children.Add(problem);
        bool TimeRead()
        {
            // Unchanged text leaves modifiedUtc null, so no time is applied. Edited text that does
            // not parse, such as "yesterday", makes Validate return false, so the dialog stays
            // open with the problem shown. A parsed time is taken as local and converted to UTC.
            modifiedUtc = modified.Text != shownTime && DateTime.TryParse(modified.Text, out var typed) ? typed.ToUniversalTime() : null;
            problem.IsVisible = modified.Text != shownTime && modifiedUtc is null;
            return !problem.IsVisible;
        }
        if (await vm.Dialogs.ShowCustomAsync("Attributes", content,
                new DialogButtonList(new DialogButton("Apply", true, IsDefault: true) { Validate = TimeRead }, new DialogButton("Cancel", false, IsCancel: true))) is not true) return;
        // Every shown flag ends up in set or clear. Example: only Read-only checked gives set =
        // ReadOnly and clear = Hidden | System | Archive.
        FileAttributes set = 0, clear = 0;
        for (int i = 0; i < flags.Length; i++)
        {
            bool on = boxes[i].IsChecked == true;
            if (on) set |= flags[i].Item2;
            else clear |= flags[i].Item2;
        }
        // Expected carries the four flags as the first item had them when the dialog opened; other
        // attribute bits are masked off.
        var job = vm.Services.Jobs.Submit(new JobRequest
        {
            Kind = JobKind.Attributes, Sources = items,
            Attributes = new AttributeChangeSet(set, clear, modifiedUtc, null, recursive.IsChecked == true)
                { Expected = current & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive) },
            Description = "Change attributes of " + SelectionSummary(items),
        });
        vm.Notify(job.Title + " started.");
    }

    /// <summary>Lists the hidden data (extended attributes, alternate streams) of the focused item, and deletes the one chosen.</summary>
    private async Task HiddenDataAsync()
    {
        var vm = Model;
        if (Focused() is not { FileSystemPath: { } path } item) return;
        var hidden = HiddenStore();
        // When the platform store has no support, the command stops with a notification before
        // anything is listed.
        if (!hidden.IsSupported) { vm.Notify("This system keeps no hidden data LanteZo can read.", true); return; }
        // Listing runs on the thread pool; an empty list shows a plain message instead of the
        // chooser.
        var found = await Task.Run(() => hidden.List(path));
        if (found.Count == 0)
        {
            await vm.Dialogs.ShowInformationAsync("Hidden data", $"“{Formatters.SafeName(item.Name)}” carries no hidden data.");
            return;
        }
        var list = new ListBox
        {
            ItemsSource = found.Select(h => $"{Formatters.SafeName(h.Name)} — {h.KindText}, {Formatters.SizeWithUnit(h.Size)}").ToList(),
            MinWidth = 480, MaxHeight = 300,
        };
        Avalonia.Automation.AutomationProperties.SetName(list, "Hidden data");
        var closer = new DialogCloser();
        // Each selection change makes the closer recheck the buttons, so Delete becomes available
        // once an item is chosen.
        list.SelectionChanged += (_, _) => closer.Requery();
        var answer = await vm.Dialogs.ShowCustomAsync("Hidden data of " + Formatters.SafeName(item.Name), list,
            new DialogButtonList(new DialogButton("Delete…", "delete", IsDanger: true) { IsAvailable = () => list.SelectedIndex >= 0 },
                new DialogButton("Close", null, IsCancel: true)), initialFocus: list, closer: closer);
        // Only the "delete" answer with a selected row proceeds; Close or dismissing the dialog
        // returns.
        if (answer is not "delete" || list.SelectedIndex < 0) return;
        // The list rows were built from found in the same order, so the selected index points at
        // the matching entry.
        var chosen = found[list.SelectedIndex];
        if (!await vm.Dialogs.ConfirmAsync("Hidden data", $"Delete “{Formatters.SafeName(chosen.Name)}” from “{Formatters.SafeName(item.Name)}”? Undo cannot restore it.", "Delete", destructive: true)) return;
        // Deletion runs on the thread pool after a second, destructive confirmation.
        await Task.Run(() => hidden.Delete(path, chosen));
        vm.Notify($"Deleted “{Formatters.SafeName(chosen.Name)}”.");
    }

    /// <summary>Compares the two panels' folders by name, size and time (and, when asked, content) and marks what differs on each side.</summary>
    private async Task CompareFoldersAsync()
    {
        var vm = Model;
        // Both panels must show local folders; otherwise nothing happens.
        if (vm.ActiveTab is not { Location: { IsFileSystem: true } } active || OtherTab() is not { Location: { IsFileSystem: true } } other) return;
        // Left is the tab of the workspace's first panel, whichever panel is active, so the marks
        // land on the correct sides.
        var left = vm.Workspace.Panels.IndexOf(vm.Workspace.ActivePanel!) == 0 ? active : other;
        var right = ReferenceEquals(left, active) ? other : active;
        const string quick = "Size and time", thorough = "Size, time and content";
        string? chosen = await vm.Dialogs.ChooseAsync("Compare folders", "Compare the two panels' folders by:", [quick, thorough, "Cancel"]);
        // Cancel, or closing the chooser, returns without touching any marks.
        if (chosen is not (quick or thorough)) return;
        var criteria = CompareCriteria.Size | CompareCriteria.Time | (chosen == thorough ? CompareCriteria.Content : CompareCriteria.None);
        // Takes every stored entry except the parent entry, so hidden entries are compared too.
        static List<EntryData> Entries(ListingModel listing)
        {
            var entries = new List<EntryData>(listing.Store.Count);
            for (int i = 0; i < listing.Store.Count; i++)
                if (listing.Store[i].Kind != EntryKind.Parent) entries.Add(listing.Store[i]);
            return entries;
        }
        string leftPath = left.Path!, rightPath = right.Path!;
        var (leftEntries, rightEntries) = (Entries(left.Listing), Entries(right.Listing));
        var files = vm.Services.Jobs.FileOperations;
        // The time tolerance is the largest of one second and the two volumes' timestamp
        // precisions; if one volume reports two seconds, times up to two seconds apart count as
        // equal.
        var tolerance = new[] { TimeSpan.FromSeconds(1), files.GetVolumeInfo(leftPath).TimestampPrecision, files.GetVolumeInfo(rightPath).TimestampPrecision }.Max();
        // The content check opens both files by joining each folder path with the entry name; a
        // file that cannot be opened or read yields null, counted as undecided.
        var result = await vm.Dialogs.RunAsync("Comparing the folders…", () => DirectoryCompare.CompareAsync(leftEntries, rightEntries, criteria, tolerance,
            (l, r) => Task.FromResult<bool?>(ContentEqual(Path.Join(leftPath, l), Path.Join(rightPath, r))), CancellationToken.None).GetAwaiter().GetResult());
        // Every entry read was compared, hidden ones too, so the previous marks are all cleared, hidden ones too, as the terminal clears them.
        left.Listing.UnmarkEverything();
        right.Listing.UnmarkEverything();
        // Only names in each side's mark list are marked, after all earlier marks were cleared.
        left.Listing.MarkNames(result.LeftMarks, true);
        right.Listing.MarkNames(result.RightMarks, true);
        // The undecided count is shown only when at least one pair could not be decided.
        vm.Notify($"{result.Same:N0} the same, {result.Different:N0} different, {result.LeftOnly:N0} only left, {result.RightOnly:N0} only right"
            + (result.Unknown > 0 ? $", {result.Unknown:N0} undecided" : "") + ". What differs is marked.");

        // Returns null instead of throwing on IO or access errors, so one unreadable pair does not
        // end the whole comparison.
        static bool? ContentEqual(string leftFile, string rightFile)
        {
            try
            {
                using var a = HeldContentSource.Open(leftFile);
                using var b = HeldContentSource.Open(rightFile);
                return DirectoryCompare.ContentEqual(a, b, CancellationToken.None);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>Shows what the file system records of the focused item (its NTFS file record), as Windows reads it.</summary>
    private async Task FileRecordAsync()
    {
        if (Focused() is not { FileSystemPath: { } path } item) return;
        // The record is read on the IO runner keyed by the file's device, at foreground priority,
        // with the runner's cancellation token.
        var report = await Model.Services.Io.RunOwned(PathUtil.GetDeviceKey(path), LanteZo.Core.Threading.IoPriority.Foreground,
            ct => new LanteZo.Platform.Windows.WindowsFileRecords().ReadMetadata(path, ct));
        // The report is shown read-only in a monospace, multi-line box inside a resizable dialog.
        var text = new TextBox { Text = report.Technical.ToText(), IsReadOnly = true, AcceptsReturn = true, MaxHeight = 420, MinWidth = 560,
            FontFamily = new FontFamily("monospace") };
        await Model.Dialogs.ShowCustomAsync("File record of " + Formatters.SafeName(item.Name), text,
            new DialogButtonList(new DialogButton("Close", null, IsDefault: true, IsCancel: true)), resizable: true);
    }

    /// <summary>Opens the focused disk image in a new tab as its volumes, where deleted items are listed.</summary>
    private Task FindDeletedAsync()
    {
        if (Focused() is not { FileSystemPath: { } image } || Model.Workspace.ActivePanel is not { } panel) return Task.CompletedTask;
        // The image path becomes a recovery location opened in a new tab of the active panel; the
        // second argument is passed as null.
        panel.ActiveTab = Model.OpenTab(panel, RecoveryProvider.ForImage(image, null));
        return Task.CompletedTask;
    }

    /// <summary>Adds the selection to a working set the user picks or names.</summary>
    private async Task AddToWorkingSetAsync()
    {
        var vm = Model;
        var store = WorkingSetStore();
        var items = Selection();
        const string create = "New working set…";
        // The choices are every set's title, then the create entry, then Cancel.
        var names = store.All.Select(set => set.Title).Append(create).Append("Cancel").ToList();
        // With no saved sets only create and Cancel remain, so the chooser is skipped and the name
        // prompt opens directly.
        string? chosen = names.Count == 2 ? create : await vm.Dialogs.ChooseAsync("Add to working set", "Add " + SelectionSummary(items) + " to:", names);
        if (chosen is null or "Cancel") return;
        // FirstOrDefault takes the first set whose title matches the choice.
        var set = store.All.FirstOrDefault(s => s.Title == chosen);
        if (chosen == create)
        {
            // A name the store refuses keeps the dialog open and says why.
            string? name = (await vm.Dialogs.PromptAsync(new PromptOptions("New working set", "Name of the new working set:")
                { Text = store.SuggestName("Set"), Validate = typed => store.ValidateName(typed, null) }))?.Text;
            // A null name means the prompt was cancelled; nothing is created.
            if (name is null) return;
            set = store.Create(name);
        }
        if (set is null) return;
        // The notification reports the count Add returns, not the size of the selection.
        int added = store.Add(set, items);
        vm.Notify($"Added {added:N0} item(s) to the working set “{Formatters.SafeName(set.Title)}”.");
    }

    /// <summary>Takes the selection out of the working set the active tab shows.</summary>
    private Task RemoveFromWorkingSetAsync()
    {
        // The active tab's location must map to a saved set, otherwise nothing happens.
        if (Model.ActiveTab is not { Location: { } here } tab || WorkingSetStore().Get(here) is not { } set) return Task.CompletedTask;
        int removed = set.Remove(Selection());
        // The listing is refreshed so the removed items leave the open working set at once.
        tab.Listing.Refresh();
        Model.Notify($"Removed {removed:N0} item(s) from the working set “{Formatters.SafeName(set.Title)}”.");
        return Task.CompletedTask;
    }

    /// <summary>Opens a working set the user picks in a new tab of the active panel.</summary>
    private async Task OpenWorkingSetAsync()
    {
        var vm = Model;
        var store = WorkingSetStore();
        var names = store.All.Select(set => set.Title).Append("Cancel").ToList();
        // Cancel, or closing the chooser, matches no set and returns below.
        string? chosen = await vm.Dialogs.ChooseAsync("Working sets", "Open the working set:", names);
        if (store.All.FirstOrDefault(s => s.Title == chosen) is not { } set || vm.Workspace.ActivePanel is not { } panel) return;
        // The chosen set is adopted by the result-set provider before the tab opens at its
        // location.
        Results().Adopt(set);
        panel.ActiveTab = vm.OpenTab(panel, ResultSetProvider.LocationOf(set));
    }

    /// <summary>Offers the interrupted hex saves an earlier run left, to finish or roll back through their journals.</summary>
    private Task HexRecoveryAsync() => HexEditDialog.RecoveryAsync(Model);
}
