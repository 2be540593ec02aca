/*
 * Registers the navigation commands and the helpers behind them. Parents, children and display
 * names come from the location providers. Go is the one place a location is shown, and it
 * redirects a locked tab to a new tab. Every list chooser goes through PickAsync, which returns
 * the chosen value or null, and PickLocationAsync sends the choice to a panel. Files viewed in the
 * session are kept in _fileHistory, newest first. Settings and bookmarks are saved with their I/O
 * errors turned into notices.
 */
using Avalonia.Controls;
using Avalonia.Input;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Resources;
using LanteZo.Core.Selection;
using LanteZo.Core.State;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// The navigation commands: parent, root, home, back and forward, the address, and the lists of
// ancestors, visited folders, bookmarks and places a panel can go to.
public sealed partial class MainWindow
{
    private const string NoFolder = "Open a folder first.";

    private void RegisterNavigationCommands()
    {
        var vm = Model;
        // Parent and root are refused when there is no active tab, no location, no provider for
        // its scheme, or no parent reported.
        vm.Register("nav.parent", () => { GoParent(); return Task.CompletedTask; }, () => ParentOf(vm.ActiveTab) is null ? "Already at the top of this location." : null);
        vm.Register("nav.enter", () => { EnterFocused(); return Task.CompletedTask; },
            () => FocusedChild() is null ? "Focus a folder first." : null);
        // The root is reached by climbing parents; the refusal ensures there is at least one step
        // to climb.
        vm.Register("nav.root", () => { Go(vm.ActiveTab!, RootOf(vm.ActiveTab!)); return Task.CompletedTask; },
            () => ParentOf(vm.ActiveTab) is null ? "Already at the top of this location." : null);
        // Step(false) moves back and Step(true) moves forward through the tab's own history.
        vm.Register("nav.back", () => { vm.ActiveTab!.Step(false); return Task.CompletedTask; },
            () => vm.ActiveTab is { BackHistory.Count: > 0 } ? null : "No previous location in this panel.");
        vm.Register("nav.forward", () => { vm.ActiveTab!.Step(true); return Task.CompletedTask; },
            () => vm.ActiveTab is { ForwardHistory.Count: > 0 } ? null : "No next location in this panel.");
        vm.Register("nav.home", () => { Go(vm.ActiveTab!, Location.FileSystem(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))); return Task.CompletedTask; },
            () => vm.ActiveTab is null ? NoFolder : null);
        vm.Register("nav.refresh", () => { vm.ActiveTab!.Listing.Refresh(); return Task.CompletedTask; }, () => vm.ActiveTab?.Location is null ? NoFolder : null);
        // No refusal is given, so showing or hiding hidden items is always available.
        vm.Register("nav.toggleHidden", () => { ToggleHidden(); return Task.CompletedTask; });
        vm.Register("nav.goto", GoToFolderAsync, () => vm.ActiveTab is null ? NoFolder : null);
        vm.Register("nav.ancestors", () => PickLocationAsync("Ancestor folders", Ancestors(vm.ActiveTab!)),
            () => ParentOf(vm.ActiveTab) is null ? "This location has no ancestor folder." : null);
        // Folder history is listed most recently used first.
        vm.Register("nav.folderHistory", () => PickLocationAsync("Folder history",
                vm.Services.History.Folders.OrderByDescending(f => f.LastUsedUtc).Select(f => (Display(f.Location), f.Location)).ToList()),
            () => vm.Services.History.Folders.Count == 0 ? "No folder was visited yet." : null);
        // The refusal rebuilds FileHistory, so a file deleted since it was viewed no longer counts
        // toward enabling the command.
        vm.Register("nav.fileHistory", () => PickLocationAsync("File history", FileHistory(), focusFile: true),
            () => FileHistory().Count == 0 ? "No file was viewed in this session." : null);
        vm.Register("nav.bookmarks", BookmarksAsync, () => vm.ActiveTab is null ? NoFolder : null);
        vm.Register("nav.findFolder", FindFolderAsync, () => vm.ActiveTab?.Location is { IsFileSystem: true } ? null : "Open a local folder to find folders in it.");
        // Panel index 0 is the left panel and 1 is the right; each command is refused when that
        // panel does not exist.
        vm.Register("nav.locationLeft", () => PickLocationAsync("Location of the left panel", Places(), panel: 0),
            () => vm.Workspace.Panels.Count > 0 ? null : "There is no left panel.");
        vm.Register("nav.locationRight", () => PickLocationAsync("Location of the right panel", Places(), panel: 1),
            () => vm.Workspace.Panels.Count > 1 ? null : "There is no right panel.");
    }

    /// <summary>
    /// Falls back to the first panel view when none matches the active panel; the result is null
    /// only when there are no views.
    /// </summary>
    private PanelView? ActiveView() =>
        _panelViews.FirstOrDefault(p => ReferenceEquals(p.Panel, Model.Workspace.ActivePanel)) ?? _panelViews.FirstOrDefault();

    private string Display(Location location) => Formatters.SafeName(Model.Services.Providers.Display(location));

    /// <summary>
    /// Gives null when the tab or its location is null or no provider is registered for the scheme.
    /// </summary>
    private Location? ParentOf(TabViewModel? tab) =>
        tab?.Location is { } location ? Model.Services.Providers.Get(location.Scheme)?.GetParent(location) : null;

    private Location RootOf(TabViewModel tab)
    {
        // The location is taken as non-null; nav.root is only enabled when ParentOf found a
        // parent, which needs a location.
        var location = tab.Location!;
        while (ParentOf(location) is { } parent) location = parent;
        return location;
        // This local function takes a Location and hides the tab-based ParentOf inside this
        // method; it asks the provider directly.
        Location? ParentOf(Location at) => Model.Services.Providers.For(at).GetParent(at);
    }

    private List<(string, Location)> Ancestors(TabViewModel tab)
    {
        var list = new List<(string, Location)>();
        // The list starts at the nearest parent and ends at the root.
        for (var at = ParentOf(tab); at is not null; at = Model.Services.Providers.For(at).GetParent(at)) list.Add((Display(at), at));
        return list;
    }

    /// <summary>Shows a location in a tab; a locked tab opens it in a new tab of its panel instead.</summary>
    private void Go(TabViewModel tab, Location location, string? focus = null)
    {
        // A locked tab only opens a new tab when the location differs; the same location, or a tab
        // not found in any panel, navigates in place.
        if (tab.Locked && !Equals(tab.Location, location) && Model.Workspace.Panels.FirstOrDefault(p => p.Tabs.Contains(tab)) is { } panel)
        {
            var opened = NewTab(panel, location);
            // When a focus name is given, the new tab's listing is loaded with it so that entry
            // gets the cursor.
            if (focus is not null) opened.Listing.Load(location, focus);
            return;
        }
        tab.Navigate(location, focus);
    }

    private void GoParent()
    {
        if (Model.ActiveTab is not { Location: { } location } tab || ParentOf(tab) is not { } parent) return;
        // Passes the name of the folder being left, so the cursor lands on it in the parent.
        Go(tab, parent, Model.Services.Providers.For(location).GetNameInParent(location));
    }

    /// <summary>The location of the focused folder (or container) of the active panel.</summary>
    private Location? FocusedChild()
    {
        // The parent entry is excluded, so entering never goes up a level.
        if (Model.ActiveTab is not { Listing: { IsDisposed: false } listing } || listing.Location is not { } location
            || !listing.TryGetFocused(out var entry) || entry.Kind == EntryKind.Parent) return null;
        return Model.Services.Providers.For(location).GetChildLocation(location, entry);
    }

    private void EnterFocused()
    {
        if (FocusedChild() is { } child) Go(Model.ActiveTab!, child);
    }

    /// <summary>Shows or hides hidden items in every tab, and keeps the choice in the settings.</summary>
    private void ToggleHidden()
    {
        var settings = Model.Services.Settings;
        // The global setting is flipped first and then copied to every tab in every panel, so all
        // listings agree.
        settings.ShowHidden = !settings.ShowHidden;
        foreach (var panel in Model.Workspace.Panels)
            foreach (var tab in panel.Tabs) tab.Listing.ShowHidden = settings.ShowHidden;
        // A failed save is only reported; the new choice stays in effect for the session.
        SaveSettingsQuietly();
        Model.Notify(settings.ShowHidden ? "Hidden files and folders are shown." : "Hidden files and folders are not shown.");
    }

    private void SaveSettingsQuietly()
    {
        try { Model.Services.SaveSettings(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Model.Notify("The settings were not saved: " + Formatters.SafeName(error.Message), true);
        }
    }

    /// <summary>Asks for a folder, suggesting the subfolders of what is typed, and opens it in the active panel.</summary>
    private async Task GoToFolderAsync()
    {
        if (Model.ActiveTab is not { } tab) return;
        var box = new TextBox { Text = tab.Path ?? "", MinWidth = 460 };
        var suggestions = new ListBox { MaxHeight = 240 };
        Avalonia.Automation.AutomationProperties.SetName(box, "Folder");
        Avalonia.Automation.AutomationProperties.SetName(suggestions, "Matching folders");
        // Each keystroke cancels the previous lookup and starts a new one, so a slow, stale lookup
        // cannot overwrite newer suggestions.
        CancellationTokenSource? typing = null;
        box.TextChanged += async (_, _) =>
        {
            typing?.Cancel();
            var current = typing = new CancellationTokenSource();
            string typed = box.Text ?? "";
            // The setting is read on the UI thread before the lookup moves to the thread pool.
            bool hidden = Model.Services.Settings.ShowHidden;
            try
            {
                var found = await Task.Run(() => PathSuggestions.For(typed, hidden, current.Token), current.Token);
                // The cancellation check catches a lookup that finished just after a newer
                // keystroke cancelled it.
                if (!current.IsCancellationRequested) suggestions.ItemsSource = found;
            }
            catch (OperationCanceledException) { }
        };
        suggestions.SelectionChanged += (_, _) =>
        {
            if (suggestions.SelectedItem is not string chosen) return;
            // The chosen folder goes into the box, which keeps the keyboard: Enter opens it, typing goes deeper.
            box.Text = chosen + Path.DirectorySeparatorChar;
            box.Focus();
            box.CaretIndex = box.Text.Length;
        };
        // Puts the caret at the end of the prefilled path when the box appears.
        box.AttachedToVisualTree += (_, _) => { box.CaretIndex = box.Text?.Length ?? 0; };
        var content = new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "Folder to open:" }, box, suggestions } };
        // Only the Go answer (true) continues; Cancel or closing the dialog returns.
        if (await Model.Dialogs.ShowCustomAsync("Go to folder", content,
                new DialogButtonList(new DialogButton("Go", true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)),
                initialFocus: box) is not true) return;
        // Cancels any lookup still running, since its suggestions are no longer shown.
        typing?.Cancel();
        string text = (box.Text ?? "").Trim();
        string path;
        // Expands %VAR% environment variables and resolves a relative path against the tab's path
        // or the current directory, then trims the ending separator. For example, "sub" typed in
        // "/data" becomes "/data/sub".
        try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(text), tab.Path ?? Environment.CurrentDirectory)); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Model.Notify("That is not a folder path: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // Only an existing directory is opened; a file path or a missing path is refused with a
        // notice.
        if (!Directory.Exists(path))
        {
            Model.Notify($"There is no folder “{Formatters.SafeName(path)}”.", true);
            return;
        }
        Go(tab, Location.FileSystem(path));
    }

    /// <summary>The files viewed in this session, the last first.</summary>
    private readonly List<Location> _fileHistory = [];

    private void RememberFile(ItemRef item)
    {
        // Only items with a file-system path are remembered.
        if (item.FileSystemPath is not { } path) return;
        var location = Location.FileSystem(path);
        // Removing before inserting keeps each file once, newest first: with [b, a], viewing a
        // gives [a, b].
        _fileHistory.Remove(location);
        _fileHistory.Insert(0, location);
    }

    /// <summary>
    /// Files missing from disk are left out of the list shown, but stay in the history.
    /// </summary>
    private List<(string, Location)> FileHistory() =>
        _fileHistory.Where(f => File.Exists(f.Path)).Select(f => (Display(f), f)).ToList();

    /// <summary>
    /// Lets the user pick one of the locations; the choice opens in the active panel (or the
    /// given one). A file opens its folder with the file focused.
    /// </summary>
    private async Task PickLocationAsync(string title, IReadOnlyList<(string Label, Location Location)> choices, int panel = -1, bool focusFile = false)
    {
        if (await PickAsync(title, choices) is not { } location) return;
        // Panel -1 means the active panel; an index out of range gives null, and nothing happens.
        var target = panel < 0 ? Model.Workspace.ActivePanel : Model.Workspace.Panels.ElementAtOrDefault(panel);
        if (target?.ActiveTab is not { } tab) return;
        // The target panel becomes active before it navigates, so later commands act on it.
        Model.Workspace.ActivePanel = target;
        // With focusFile, a file-system location opens its folder and focuses the file by name;
        // otherwise the location is opened directly.
        if (focusFile && location.IsFileSystem && Path.GetDirectoryName(location.Path) is { } folder)
            Go(tab, Location.FileSystem(folder), Path.GetFileName(location.Path));
        else Go(tab, location);
        // Keyboard focus goes to the list of the panel that navigated.
        _panelViews.FirstOrDefault(v => ReferenceEquals(v.Panel, target))?.List.Focus();
    }

    /// <summary>A list to choose one entry from; Enter or a double click chooses. Null when cancelled.</summary>
    private async Task<T?> PickAsync<T>(string title, IReadOnlyList<(string Label, T Value)> choices, string? message = null) where T : class
    {
        // An empty list is reported as a notice and gives null without opening a dialog.
        if (choices.Count == 0)
        {
            Model.Notify(title + ": nothing to choose from.");
            return null;
        }
        var list = new ListBox { ItemsSource = choices.Select(c => c.Label).ToList(), SelectedIndex = 0, MinWidth = 420, MaxHeight = 420 };
        Avalonia.Automation.AutomationProperties.SetName(list, title);
        var closer = new DialogCloser();
        list.DoubleTapped += (_, _) => closer.Close(true);
        // Handling already-handled events too catches Enter even when the list item handled it
        // first.
        list.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            closer.Close(true);
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        // The chosen row takes the keyboard (a list box itself takes none), so the arrows and Enter work at once.
        list.Loaded += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => list.ContainerFromIndex(Math.Max(0, list.SelectedIndex))?.Focus(),
            Avalonia.Threading.DispatcherPriority.Background);
        Control content = message is null ? list : new StackPanel { Spacing = 6, Children = { new TextBlock { Text = message }, list } };
        object? answer = await Model.Dialogs.ShowCustomAsync(title, content,
            new DialogButtonList(new DialogButton("Open", true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)),
            closer: closer, canPrimary: () => list.SelectedIndex >= 0);
        // Labels and values share their order, so the selected index picks the value. Cancel, or
        // no selection, gives null.
        return answer is true && list.SelectedIndex >= 0 ? choices[list.SelectedIndex].Value : null;
    }

    /// <summary>The bookmarks: open one, add the active folder, or remove one.</summary>
    private async Task BookmarksAsync()
    {
        var history = Model.Services.History;
        if (Model.ActiveTab is not { } tab) return;
        // The choices mix BookmarkEntry values with these two strings, and string Equals tells the
        // two actions apart from the bookmarks.
        const string add = "\u0001add", remove = "\u0001remove";
        var choices = history.Bookmarks.Select(b => ((b.Name.Length > 0 ? b.Name + " — " : "") + Display(b.Location), (object)b)).ToList();
        // Adding is offered only when the tab has a location that no bookmark already holds.
        if (tab.Location is { } here && history.Bookmarks.All(b => !Equals(b.Location, here)))
            choices.Add(("Add this folder: " + Display(here), add));
        if (history.Bookmarks.Count > 0) choices.Add(("Remove a bookmark…", remove));
        var chosen = await PickAsync("Bookmarks", choices);
        if (chosen is BookmarkEntry bookmark) Go(tab, bookmark.Location);
        else if (Equals(chosen, add) && tab.Location is { } location)
        {
            // The new bookmark takes the tab's title as its name.
            history.Bookmarks.Add(new BookmarkEntry { Name = tab.Title, Location = location });
            SaveHistory("Bookmarked " + Display(location) + ".");
        }
        else if (Equals(chosen, remove)
                 && await PickAsync("Remove a bookmark", history.Bookmarks.Select(b => (Display(b.Location), b)).ToList()) is { } gone)
        {
            history.Bookmarks.Remove(gone);
            SaveHistory("Removed the bookmark of " + Display(gone.Location) + ".");
        }
    }

    private void SaveHistory(string done)
    {
        try
        {
            Model.Services.History.Save();
            // When the history is read-only, the notice says the change lasts for this session
            // only.
            Model.Notify(done + (Model.Services.HistoryReadOnly ? " It is kept for this session only." : ""));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Model.Notify("The bookmarks were not saved: " + Formatters.SafeName(error.Message), true);
        }
    }

    /// <summary>The local volumes, the home folder and the bookmarks a panel can be sent to.</summary>
    private List<(string, Location)> Places()
    {
        var places = new List<(string, Location)>();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        places.Add(("Home — " + home, Location.FileSystem(home)));
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Skips drives that are not ready and RAM, unknown or rootless drives. An I/O or
                // access error while reading a drive skips just that drive.
                if (!drive.IsReady || drive.DriveType is DriveType.Ram or DriveType.Unknown or DriveType.NoRootDirectory) continue;
                // The volume label is shown only when it is non-empty and differs from the drive
                // name.
                string label = drive.VolumeLabel is { Length: > 0 } name && name != drive.Name ? name + " — " + drive.Name : drive.Name;
                places.Add((label + " (" + Formatters.SizeWithUnit(drive.AvailableFreeSpace) + " free)", Location.FileSystem(drive.RootDirectory.FullName)));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        // The bookmarks come after home and the drives.
        foreach (var bookmark in Model.Services.History.Bookmarks) places.Add(("Bookmark: " + Display(bookmark.Location), bookmark.Location));
        return places;
    }

    /// <summary>Finds the folders whose names match under the active folder, then opens the chosen one.</summary>
    private async Task FindFolderAsync()
    {
        if (Model.ActiveTab?.Path is not { } root) return;
        // A cancelled or empty answer returns without searching.
        if (await Model.Dialogs.ShowInputAsync("Find folder", "Folder name or mask (* and ? match any text) under " + Formatters.SafeName(root) + ":") is not { Length: > 0 } typed)
            return;
        if (!Mask.TryParse(typed, true, out var mask, out var problem))
        {
            Model.Notify(problem, true);
            return;
        }
        bool hidden = Model.Services.Settings.ShowHidden;
        var found = await Model.Dialogs.RunAsync("Finding folders…", () =>
        {
            // Inaccessible folders are skipped, and so are hidden and system folders unless hidden
            // items are shown.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = hidden ? 0 : FileAttributes.Hidden | FileAttributes.System };
            // Only the folder's own name is matched, and at most the first 500 matches in
            // enumeration order are kept.
            return Directory.EnumerateDirectories(root, "*", options).Where(path => mask.Shows(Path.GetFileName(path), false)).Take(500).ToList();
        });
        if (found.Count == 0)
        {
            Model.Notify($"No folder under {Formatters.SafeName(root)} matches “{Formatters.SafeName(typed)}”.");
            return;
        }
        // The labels are the full paths, so folders with the same name can be told apart.
        await PickLocationAsync("Find folder", found.Select(path => (Formatters.SafeName(path), Location.FileSystem(path))).ToList());
    }
}
