/*
 * Registers the main window's file, view and compare commands, then calls every group's
 * registration, RegisterAppCommands among them. The helpers read the active tab's listing: Focused
 * turns the focused entry into an item reference, skipping the parent row, and checks such as
 * FocusedFileRefusal and CompareTargets turn that into a refusal text or null. Handlers pass the
 * resolved items to the viewer launcher, the disk-usage screen, the compare window or the
 * file-list export.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Archives;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// The commands the main window serves, each through the screen or service that does its work.
// A command id the window registers nothing for shows as unavailable.
public sealed partial class MainWindow
{
    private void RegisterCommands()
    {
        var vm = Model;
        vm.Register("tools.diskSpace", () => { vm.OpenDiskSpace(AnalysisRoots(), false); return Task.CompletedTask; });
        vm.Register("file.view", () => ViewFocusedAsync(hex: false, browse: true), () => FocusedFileRefusal());
        vm.Register("file.viewAlternate", () => ViewFocusedAsync(hex: true, browse: false), () => FocusedFileRefusal());
        // The ?? chain returns the first refusal; the picture-name test applies only when a
        // non-folder file is focused.
        vm.Register("view.pictures", () => ViewFocusedAsync(hex: false, browse: true),
            () => FocusedFileRefusal() ?? (Focused() is { } item && !PictureBrowseContext.IsPictureName(item.Name) ? "The focused file is not a picture." : null));
        // The availability check refuses while there is no location, and the null-forgiving
        // ActiveTab depends on that.
        vm.Register("file.permissionsOwnership", () => vm.InspectPermissionsAsync(MainViewModel.CapturePermissionsSelection(vm.ActiveTab!)),
            () => vm.ActiveTab?.Location is null ? "Open a folder first." : null);
        // The availability check refuses when OpenWithTarget yields null, which the null-forgiving
        // call depends on.
        vm.Register("file.openWith", () => vm.OpenWithAsync(MainViewModel.OpenWithTarget(vm.ActiveTab)!),
            () => MainViewModel.OpenWithTarget(vm.ActiveTab) is { } target ? vm.OpenWithAvailability(target).Reason : "Focus a local file first.");
        vm.Register("file.contextMenu", () => { OpenContextMenu(); return Task.CompletedTask; }, () => vm.ActiveTab?.Location is null ? "Open a folder first." : null);
        vm.Register("mark.review", () => MarkedItemsReview.ShowAsync(vm.ActiveTab!, vm.Dialogs),
            () => vm.ActiveTab is not { } tab ? "Open a folder first." : tab.Listing.HasMarks ? null : "No item is marked in this panel.");
        vm.Register("compare.files", CompareFilesAsync, () => CompareTargets().Refusal);
        vm.Register("file.createList", CreateFileListAsync, () => vm.ActiveTab?.Location is null ? "Open a folder first." : null);
        RegisterOperationCommands();
        RegisterFileCommands();
        RegisterToolCommands();
        RegisterFileMenuCommands();
        RegisterNavigationCommands();
        RegisterMarkCommands();
        RegisterPanelCommands();
        RegisterAppCommands();
        RegisterViewCommands();
        RegisterNetworkCommands();
    }

    /// <summary>The marked folders of the active panel, else the folder it shows.</summary>
    private IReadOnlyList<string> AnalysisRoots()
    {
        // Only a tab showing a file-system location is analysed; anything else gives an empty
        // list.
        if (Model.ActiveTab is not { Location: { IsFileSystem: true } location } tab) return [];
        var marked = MarkedFolders(tab);
        // The marked folders are used only when there are any. When only files are marked, the
        // shown folder is analysed instead.
        return marked.Count > 0 && tab.Listing.HasMarks ? marked : [location.Path];
    }

    private static List<string> MarkedFolders(TabViewModel tab) => tab.Listing.GetSelection()
        .Where(item => item.IsContainer && item.FileSystemPath is not null).Select(item => item.FileSystemPath!).ToList();

    /// <summary>The focused entry of the active panel, unless it is the parent row.</summary>
    private ItemRef? Focused()
    {
        // A disposed listing or one without a location yields no focused item.
        if (Model.ActiveTab is not { Listing: { IsDisposed: false } listing } || listing.Location is not { } location) return null;
        // The parent row is not an item, so it counts as nothing focused.
        if (!listing.TryGetFocused(out var entry) || entry.Kind == EntryKind.Parent) return null;
        return Model.Services.Providers.For(location).GetItemRef(location, entry);
    }

    private string? FocusedFileRefusal() => Focused() switch
    {
        null => "Focus a file first.",
        { IsContainer: true } => "The focused item is a folder.",
        _ => null,
    };

    /// <summary>Opens the focused file in the viewer; with browsing, a picture steps through the folder's pictures.</summary>
    private async Task ViewFocusedAsync(bool hex, bool browse)
    {
        if (Focused() is not { } item || Model.ActiveTab is not { } tab) return;
        RememberFile(item);
        // A saved "view" association views a local file in its own program.
        if (!hex && item.FileSystemPath is { } path && await RunAssociationAsync("view", path)) return;
        var services = Model.Services;
        var provider = services.Providers.For(item.Parent);
        string device = provider.GetDeviceKey(item.Parent);
        // A provider that returns no content stream becomes an IOException that names the file in
        // its safe form.
        var source = await ViewerLauncher.ReopenSourceAsync(services, device,
            () => provider.OpenContent(item) ?? throw new IOException($"“{Formatters.SafeName(item.Name)}” cannot be read here."), CancellationToken.None);
        // Passing the tab lets the viewer step through that folder's pictures; null opens the
        // single file.
        await ViewerLauncher.OpenWithBrowsing(services, item, source, hex, browse ? tab : null);
    }

    private void OpenContextMenu()
    {
        // Falls back to the first panel view when none belongs to the active panel, and does
        // nothing when there are no views.
        var view = _panelViews.FirstOrDefault(p => ReferenceEquals(p.Panel, Model.Workspace.ActivePanel)) ?? _panelViews.FirstOrDefault();
        if (view is null) return;
        // A focused local folder and the marked local folders are offered for disk-usage analysis.
        var folder = Focused() is { IsContainer: true, FileSystemPath: { } path } ? path : null;
        var marked = Model.ActiveTab is { Listing.HasMarks: true } tab ? MarkedFolders(tab) : null;
        var menu = ContextMenuFactory.Build(Model, folder, marked);
        menu.Open(view.List);
    }

    /// <summary>
    /// The two local files to compare: two marked files of the active panel, else the focused
    /// file of each panel.
    /// </summary>
    private (string? Left, string? Right, string? Refusal) CompareTargets()
    {
        if (Model.ActiveTab is not { } tab) return (null, null, "Open a folder first.");
        // The marked files go left to right in the order the panel lists them.
        var marked = tab.Listing.HasMarks ? tab.Listing.GetSelection().Where(i => !i.IsContainer)
            .OrderBy(i => tab.Listing.GetVisibleIndex(tab.Listing.FindStoreIndex(i.Name))).ToList() : [];
        // Exactly two marked files are used. Any other count falls back to the focused file of
        // each panel.
        if (marked.Count == 2)
            return marked[0].FileSystemPath is { } a && marked[1].FileSystemPath is { } b ? (a, b, null) : (null, null, "Only local files can be compared.");
        // With more than two panels, the other side is the first panel in the list that is not
        // active.
        var other = Model.Workspace.Panels.FirstOrDefault(p => !ReferenceEquals(p, Model.Workspace.ActivePanel))?.ActiveTab;
        // Only entries of kind File count, so a focused folder or parent row gives no target.
        ItemRef? Pick(TabViewModel? t) => t is { Listing: { IsDisposed: false } l } && l.Location is { } loc && l.TryGetFocused(out var e)
            && e.Kind == EntryKind.File ? ItemRef.FromEntry(loc, e) : null;
        if (Pick(tab) is not { } left || Pick(other) is not { } right)
            return (null, null, "Mark two files, or focus a file in each panel.");
        return left.FileSystemPath is { } leftPath && right.FileSystemPath is { } rightPath ? (leftPath, rightPath, null) : (null, null, "Only local files can be compared.");
    }

    private Task CompareFilesAsync()
    {
        var (left, right, refusal) = CompareTargets();
        // Both paths are checked again so the compare window is never opened with a missing side.
        if (refusal is not null || left is null || right is null)
        {
            Model.Notify(refusal ?? "Nothing to compare.");
            return Task.CompletedTask;
        }
        new CompareView(left, right).Show(this);
        return Task.CompletedTask;
    }

    /// <summary>Builds a file list of the panel as the dialog chose, and sends it where it said.</summary>
    private async Task CreateFileListAsync()
    {
        var vm = Model;
        if (vm.ActiveTab is not { Location: { } location } tab) return;
        if (await FileListDialog.ShowAsync(vm, tab) is not { } choice) return;
        IReadOnlyCollection<ItemRef>? selected = null;
        // "Selected only" means the marked items, else the focused item, else an empty set. When
        // the option is off, the list covers the whole folder.
        if (choice.SelectedOnly)
            selected = tab.Listing.HasMarks ? (IReadOnlyCollection<ItemRef>)tab.Listing.GetSelection() : Focused() is { } focused ? new[] { focused } : Array.Empty<ItemRef>();
        // GenerateAsync is waited on inside the delegate that RunAsync runs while the progress
        // text is shown.
        string text = await vm.Dialogs.RunAsync("Creating the file list…",
            () => FileListExport.GenerateAsync(vm.Services.Providers, location, selected, choice.Rule, CancellationToken.None).GetAwaiter().GetResult());
        switch (choice.Destination)
        {
            case FileListDestination.Clipboard:
                vm.CopyTextToClipboard(text);
                break;
            case FileListDestination.TextFile:
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save the file list", SuggestedFileName = "file-list.txt", DefaultExtension = "txt",
                    SuggestedStartLocation = location.IsFileSystem ? await StorageProvider.TryGetFolderFromPathAsync(location.Path) : null,
                });
                if (file is null) return;
                await using (var stream = await file.OpenWriteAsync())
                await using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                    await writer.WriteAsync(text);
                vm.Notify("Saved the file list to " + Formatters.SafeName(file.TryGetLocalPath() ?? file.Name) + ".");
                // Every panel's listing is refreshed so a list saved into a shown folder appears
                // there.
                foreach (var panel in vm.Workspace.Panels) panel.ActiveTab?.Listing.Refresh();
                break;
            default:
                // The list is viewed from a private copy that goes when the viewer closes.
                string folder = Path.Join(vm.Services.Paths.ListingScratchDirectory, "file-lists");
                Directory.CreateDirectory(folder);
                // The timestamp, to the second, keeps successive lists from overwriting each
                // other.
                string path = Path.Join(folder, "File list " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt");
                await File.WriteAllTextAsync(path, text, new System.Text.UTF8Encoding(false));
                // DeleteOnClose removes the file once this stream closes. FileShare.Delete lets
                // the file stay deletable while it is open.
                var listStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.DeleteOnClose);
                var item = new ItemRef(Location.FileSystem(folder), Path.GetFileName(path), EntryKind.File, listStream.Length);
                // The open stream goes to the viewer inside the content source, and the item's
                // size is taken from the stream's length.
                await ViewerLauncher.Open(vm.Services, item, new StreamContentSource(Path.GetFileName(path), listStream), false);
                break;
        }
    }
}
