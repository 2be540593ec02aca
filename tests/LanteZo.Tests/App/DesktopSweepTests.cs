/*
 * Runs desktop commands end to end on real temporary folders. Each test opens a main window over
 * its left and right folders and runs commands through MainViewModel.Execute. It answers the
 * dialogs that appear by finding their controls in the visual tree. It then checks the outcome on
 * disk, in the listings, or in the settings and workspace files the app writes. Settings tests
 * seed JSON under the data root before the window opens, so the app reads it at start. The SFTP
 * tests need the test server's environment variables and a server home folder that is also
 * reachable as a local path, since they check remote changes with local file calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using System.Reflection;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// Desktop jobs run as a user runs them (MainViewModel.Execute, the window's own dialogs) on real
/// folders, each checked on disk or on the screen it changes.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class DesktopSweepTests : IDisposable
{
    /// <summary>
    /// A separate temporary root per test instance holds both panel folders and the app's data
    /// root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-sweep-").FullName;
    private readonly string _left;
    private readonly string _right;

    public DesktopSweepTests()
    {
        // Both folders exist before any window opens, so each panel can start on its own.
        _left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        _right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
    }

    /// <summary>
    /// Opens the window on _left and _right and returns only when every panel has a Ready listing.
    /// It also waits until the active tab lists the item named by ready, so files written
    /// beforehand are known to be loaded. The caller must close the window.
    /// </summary>
    private async Task<MainWindow> OpenAsync(string ready)
    {
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: _left, Right: _right));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex(ready) >= 0);
        // The inactive panel loads as well, and tests that switch panels or count items there
        // depend on it being Ready.
        foreach (var panel in window.Model.Workspace.Panels)
            await Until(() => panel.ActiveTab!.Listing.State == ListingState.Ready);
        return window;
    }

    [AvaloniaFact]
    public async Task ThePanelCountsTheItemsItShowsNotHiddenOnesNorTheParentRow()
    {
        // A dot file, which the listing hides by default.
        File.WriteAllText(Path.Join(_left, ".secret"), "s");
        var window = await OpenAsync(".secret");
        try
        {
            var panel = window.PanelViews[0];
            // Both panels show a count; IsVisualAncestorOf limits the search to the first panel's
            // text. "0 items" proves that neither the hidden file nor the parent row is counted.
            await Find<TextBlock>(window, text => text.Text == "0 items" && panel.IsVisualAncestorOf(text));
            window.Model.Execute("nav.toggleHidden");
            // Once hidden items are shown the count is 1, with the singular wording.
            await Find<TextBlock>(window, text => text.Text == "1 item" && panel.IsVisualAncestorOf(text));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AMoveToANewNameRunsOnceUseExactNameIsChosen()
    {
        File.WriteAllText(Path.Join(_left, "draft.txt"), "text");
        var window = await OpenAsync("draft.txt");
        try
        {
            Assert.True(window.Model.ActiveTab!.Listing.FocusName("draft.txt"));
            window.Model.Execute("file.move");
            // The destination box is found by its automation name, since its text is prefilled.
            var destination = await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box) == "Destination");
            // A path that does not exist yet, which leaves the destination ambiguous between a
            // folder and a file name.
            destination.Text = Path.Join(_right, "final.txt");
            // The hint appears only after the new path is typed, so waiting for it shows the
            // dialog has seen the text.
            await Find<TextBlock>(window, text => text.Text == "Choose Into folder or Use exact name for this new path.");
            (await Find<ComboBox>(window, box => box.ItemCount == 3)).SelectedIndex = 2;
            var move = await Find<Button>(window, button => Equals(button.Content, "Move") && button.IsEffectivelyEnabled);
            move.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => File.Exists(Path.Join(_right, "final.txt")));
            Assert.Equal("text", File.ReadAllText(Path.Join(_right, "final.txt")));
            Assert.False(File.Exists(Path.Join(_left, "draft.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task FlatViewListsEveryFileUnderTheFolderWithItsSize()
    {
        Directory.CreateDirectory(Path.Join(_left, "sub", "deep"));
        File.WriteAllText(Path.Join(_left, "top.txt"), "1");
        File.WriteAllText(Path.Join(_left, "sub", "deep", "low.txt"), "12345");
        var window = await OpenAsync("top.txt");
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            window.Model.Execute("view.flat");
            // Flat view reloads the listing; a Ready state alone could be the old one, so the
            // nested file must be present too.
            await Until(() => listing.State == ListingState.Ready && listing.FindStoreIndex("low.txt") >= 0);
            // Flat view lists only files: top.txt and sub/deep/low.txt, and no folder rows.
            Assert.Equal(2, listing.TotalCount);
            // "12345" is 5 bytes.
            Assert.Equal(5, listing.Store[listing.FindStoreIndex("low.txt")].Size);
            // The same command switches flat view off; sub reappears once the normal listing is
            // back.
            window.Model.Execute("view.flat");
            await Until(() => listing.State == ListingState.Ready && listing.FindStoreIndex("sub") >= 0);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AWorkingSetOpensInANewTabNamedAfterTheSet()
    {
        File.WriteAllText(Path.Join(_left, "keep.txt"), "k");
        var window = await OpenAsync("keep.txt");
        try
        {
            var vm = window.Model;
            Assert.True(vm.ActiveTab!.Listing.FocusName("keep.txt"));
            // Adds the focused file to a working set through a dialog whose name box starts with
            // "Set".
            vm.Execute("file.addToWorkingSet");
            (await Find<TextBox>(window, box => box.Text == "Set")).Text = "Reading";
            await Click(window, "OK");
            // The notification naming the set shows that the add finished before the sets are
            // listed.
            await Until(() => vm.LastNotification?.Message.Contains("Reading") == true);
            vm.Execute("navigate.workingSets");
            await Click(window, "Reading");
            // The set opens as a tab whose location is not on the file system but still lists the
            // file.
            await Until(() => vm.ActiveTab!.Location is { IsFileSystem: false } && vm.ActiveTab.Listing.FindStoreIndex("keep.txt") >= 0);
            // The original tab plus the one the set opened.
            Assert.Equal(2, vm.Workspace.ActivePanel!.Tabs.Count);
            Assert.Equal("Reading", vm.ActiveTab!.Title);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task SavedChecksumsMatchTheFileAndShowInEveryPanelOfTheFolder()
    {
        File.WriteAllText(Path.Join(_left, "data.bin"), "abc");
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: _left, Right: _left));
        window.Show();
        try
        {
            var vm = window.Model;
            var other = vm.Workspace.Panels.First(panel => panel != vm.Workspace.ActivePanel).ActiveTab!.Listing;
            // FocusName is retried inside Until because it fails until the listing has loaded
            // data.bin.
            await Until(() => vm.ActiveTab!.Listing.FocusName("data.bin") && other.State == ListingState.Ready);
            vm.Execute("file.checksum");
            await Click(window, "MD5");
            await Click(window, "Save MD5SUMS");
            // The MD5SUMS file is written into the folder by the app, and the other panel is
            // polled until its listing picks it up.
            await Until(() => other.State == ListingState.Ready && other.FindStoreIndex("MD5SUMS") >= 0);
            // The md5sum line format: hex digest, two spaces, file name, and a "\n" line end.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72  data.bin\n", File.ReadAllText(Path.Join(_left, "MD5SUMS")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ChecksumsOfAFlatViewAreRefusedWithTheReason()
    {
        Directory.CreateDirectory(Path.Join(_left, "sub"));
        File.WriteAllText(Path.Join(_left, "sub", "low.txt"), "1");
        var window = await OpenAsync("sub");
        try
        {
            var vm = window.Model;
            vm.Execute("view.flat");
            // In flat view the focused item is a file from a subfolder, sub/low.txt.
            await Until(() => vm.ActiveTab!.Listing.FocusName("low.txt"));
            // GetAvailability gives the reason shown for a command that cannot run; flat view does
            // not count as a local folder for checksums.
            Assert.Equal("Open a local folder first.", vm.GetAvailability("file.checksum").Reason);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AFileListSavedIntoTheFolderShowsInItsPanel()
    {
        File.WriteAllText(Path.Join(_left, "a.txt"), "a");
        var window = await OpenAsync("a.txt");
        try
        {
            // Replaces the window's non-public storage provider with a proxy, so the save dialog
            // returns list.txt in _left without a real picker.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, SavePicker.Answering<IStorageProvider>(Path.Join(_left, "list.txt")));
            window.Model.Execute("file.createList");
            (await Find<ComboBox>(window, box => box.ItemCount == 3 && box.Items.Contains("Save as text file…"))).SelectedIndex = 2;
            await Click(window, "Create list");
            // The list written into the panel's own folder must show up in that panel's listing.
            await Until(() => window.Model.ActiveTab!.Listing.FindStoreIndex("list.txt") >= 0);
            Assert.Contains("a.txt", File.ReadAllText(Path.Join(_left, "list.txt")));
        }
        finally { window.Close(); }
    }

    /// <summary>The save picker and the file it answers with, a file at Path.</summary>
    private class SavePicker : DispatchProxy
    {
        /// <summary>
        /// The path every proxy made by Answering returns. It is set after creation, because
        /// DispatchProxy.Create calls the parameterless constructor.
        /// </summary>
        private string Path = "";

        /// <summary>
        /// Create builds an object that implements T and forwards every call to Invoke. The cast
        /// goes through object because the compiler cannot relate T to SavePicker. One proxy class
        /// serves both the storage provider and the file it hands back.
        /// </summary>
        internal static T Answering<T>(string path) where T : class
        {
            var proxy = Create<T, SavePicker>();
            ((SavePicker)(object)proxy).Path = path;
            return proxy;
        }

        /// <summary>
        /// Calls are matched by member name, and property getters arrive as get_Name and get_Path.
        /// The save picker answers with a file proxy for the same path. TryGetFolderFromPathAsync
        /// finds no folder. OpenWriteAsync creates or truncates the real file at Path. Any other
        /// member throws, so a call the test does not expect fails it.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Answering<IStorageFile>(Path)),
            "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(Path)),
            "get_Path" => new Uri(Path),
            "get_Name" => System.IO.Path.GetFileName(Path),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>
    /// Names of the visible rows, leaving out row 0, the parent row. With VisibleCount 4 it reads
    /// rows 1 to 3.
    /// </summary>
    private static string[] Shown(ListingModel listing) =>
        Enumerable.Range(1, listing.VisibleCount - 1).Select(row => listing.GetVisible(row).Name).ToArray();

    [AvaloniaFact]
    public async Task TheNaturalSortAndFoldersFirstSettingsOrderTheList()
    {
        Directory.CreateDirectory(Path.Join(_left, "zdir"));
        File.WriteAllText(Path.Join(_left, "file10.txt"), "");
        File.WriteAllText(Path.Join(_left, "file2.txt"), "");
        // Written before the window opens, so these settings are what the app starts with.
        string settings = Directory.CreateDirectory(Path.Join(_root, "data", "Default", "settings")).FullName;
        File.WriteAllText(Path.Join(settings, "settings.json"), """{ "NaturalSort": false, "DirectoriesFirst": false }""");
        var window = await OpenAsync("zdir");
        // With natural sort and folders first both off, names compare character by character.
        // "file10" sorts before "file2" because '1' < '2', and zdir comes last.
        try { Assert.Equal(["file10.txt", "file2.txt", "zdir"], Shown(window.Model.ActiveTab!.Listing)); }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ASettingsSaveKeepsFieldsThisVersionDoesNotKnow()
    {
        // The settings folder is created with user-only access before the app sees it.
        string settings = Path.Join(Directory.CreateDirectory(Path.Join(_root, "data", "Default", "settings"),
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName, "settings.json");
        File.WriteAllText(settings, """{ "NaturalSort": false, "FromANewerVersion": 7 }""");
        File.WriteAllText(Path.Join(_left, "a.txt"), "");
        var window = await OpenAsync("a.txt");
        try
        {
            // Toggling hidden files saves the settings. The file is read straight after Execute
            // with no wait, so the save must be done when Execute returns.
            window.Model.Execute("nav.toggleHidden");
            var saved = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settings))!;
            Assert.True((bool)saved["ShowHidden"]!);
            // A field this version does not model must come back unchanged in the rewritten file.
            Assert.Equal(7, (int)saved["FromANewerVersion"]!);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ASettingsSaveAfterARecoveryFromTheBackupReplacesTheDamagedFile()
    {
        string settings = Path.Join(Directory.CreateDirectory(Path.Join(_root, "data", "Default", "settings"),
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName, "settings.json");
        // The main file cannot be parsed, and the .bak next to it is valid.
        File.WriteAllText(settings, "{ damaged");
        File.WriteAllText(settings + ".bak", """{ "NaturalSort": false }""");
        File.WriteAllText(Path.Join(_left, "a.txt"), "");
        var window = await OpenAsync("a.txt");
        try
        {
            window.Model.Execute("nav.toggleHidden");
            var saved = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settings))!;
            Assert.True((bool)saved["ShowHidden"]!);
            // NaturalSort false could only have come from the backup. Finding it in the new main
            // file shows the save rebuilt it from the recovered settings.
            Assert.False((bool)saved["NaturalSort"]!);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ACommandDuplicatedBeforeSavingKeepsTheArgumentsTypedBeforeIt()
    {
        File.WriteAllText(Path.Join(_left, "a.txt"), "");
        var window = await OpenAsync("a.txt");
        try
        {
            var vm = window.Model;
            // One user command is seeded in memory, with a single argument.
            vm.Services.Tools.State.UserCommands = [new LanteZo.Core.State.ToolDefinition { Name = "Show", Executable = "/bin/ls", Arguments = ["{file}"] }];
            vm.Execute("app.userMenu");
            await Click(window, "Edit user commands…");
            (await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box) == "Selected command arguments")).Text = "-l {file}";
            // RunJobs applies the edit to the command before the duplicate is made from it.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Click(window, "Duplicate command or menu");
            await Click(window, "Save");
            await Until(() => vm.LastNotification?.Message == "Settings saved.", () => vm.LastNotification?.Message ?? "");
            var saved = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Join(vm.Services.Paths.SettingsDirectory, "tools.json")))!["UserCommands"]!.AsArray();
            // The copy is saved after the original, with " copy" added to its name.
            Assert.Equal(["Show", "Show copy"], saved.Select(tool => (string)tool!["Name"]!));
            // Both saved commands hold the typed text split into two arguments, so the duplicate
            // carried the edit made just before it.
            Assert.All(saved, tool => Assert.Equal(["-l", "{file}"], tool!["Arguments"]!.AsArray().Select(argument => (string)argument!)));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ASavedWorkspaceKeepsEachTabsSortOrder()
    {
        File.WriteAllText(Path.Join(_left, "big.txt"), "0123456789");
        File.WriteAllText(Path.Join(_left, "small.txt"), "0");
        var window = await OpenAsync("small.txt");
        try
        {
            var vm = window.Model;
            // Sorting by size puts big.txt (10 bytes) before small.txt (1 byte).
            vm.Execute("sort.size");
            Assert.Equal(["big.txt", "small.txt"], Shown(vm.ActiveTab!.Listing));
            vm.Execute("app.saveWorkspace");
            (await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box) == "Name of the workspace:")).Text = "sized";
            await Click(window, "OK");
            // The save is done once the name is listed among the saved workspaces.
            await Until(() => vm.NamedWorkspaces().Contains("sized"));
            // Sorting by name first makes sure the size order seen after loading comes from the
            // workspace.
            vm.Execute("sort.name");
            vm.Execute("app.loadWorkspace");
            // The load dialog is ready once its list has "sized" selected.
            await Find<ListBox>(window, list => list.SelectedItem as string == "sized");
            await Click(window, "Open");
            // Loading rebuilds the tabs; the wait lasts until the new tab is Ready and sorted by
            // size.
            await Until(() => vm.ActiveTab!.Listing.State == ListingState.Ready && vm.ActiveTab.Listing.Sort.Field == SortField.Size);
            Assert.Equal(["big.txt", "small.txt"], Shown(vm.ActiveTab!.Listing));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AWorkspaceKeepsEachTabsHistoryFilterAndFocus()
    {
        var sub = Directory.CreateDirectory(Path.Join(_left, "sub")).FullName;
        foreach (var name in new[] { "a.txt", "b.txt", "c.md" }) File.WriteAllText(Path.Join(sub, name), name);
        var window = await OpenAsync("sub");
        try
        {
            var vm = window.Model;
            // Navigating into sub puts _left in the tab's back history.
            vm.ActiveTab!.Navigate(LanteZo.Core.Resources.Location.FileSystem(sub));
            await Until(() => vm.ActiveTab.Listing.State == ListingState.Ready && vm.ActiveTab.Listing.FocusName("b.txt"));
            // ParseFilter builds the listing filter from the same text a user types; "*.txt" hides
            // c.md.
            vm.ActiveTab.Listing.Filter = MainWindow.ParseFilter(vm.Services, "*.txt", out _);
            // Capture and apply round-trip the workspace in memory, without writing a file.
            vm.ApplyWorkspace(vm.CaptureWorkspace());
            // Applying builds a new tab, so ActiveTab is read again after it.
            var tab = vm.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.TryGetFocused(out var focused) && focused.Name == "b.txt");
            Assert.Equal(["a.txt", "b.txt"], Shown(tab.Listing));
            // The back history survives with its one entry, the folder the tab came from.
            Assert.Equal([_left], tab.BackHistory.Select(location => location.Path));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AWorkspaceSavedWithAServerTabOpensAfterARestart()
    {
        File.WriteAllText(Path.Join(_left, "kept.txt"), "k");
        var window = await OpenAsync("kept.txt");
        try
        {
            // Saved while a server folder was open; this run has connected to no server.
            var vm = window.Model;
            // Starts from the current layout so the saved workspace has both panels.
            var state = vm.CaptureWorkspace("remote");
            state.ActivePanelId = state.Panels[1].Id;
            // The second panel's tab points at an SFTP path on a session that was never opened in
            // this run.
            state.Panels[1].Tabs[0].Location = new LanteZo.Core.Resources.Location("sftp", "/home/lztest", session: "desktop-gone");
            Directory.CreateDirectory(vm.Services.Paths.WorkspacesDirectory);
            // Written to the workspaces folder with the app's own JSON context, so the load dialog
            // lists it as "remote".
            LanteZo.Core.State.JsonFileStore.Save(Path.Join(vm.Services.Paths.WorkspacesDirectory, "remote.json"), state, LanteZo.App.ViewModels.AppWorkspaceJsonContext.Default.WorkspaceState);
            vm.Execute("app.loadWorkspace");
            await Find<ListBox>(window, list => list.SelectedItem as string == "remote");
            await Click(window, "Open");
            await Until(() => vm.LastNotification?.Message == "Opened the workspace “remote”.", () => vm.LastNotification?.Message ?? "");
            // Every panel view on screen must show a panel of the loaded workspace.
            Assert.All(window.PanelViews, view => Assert.Contains(view.Panel, vm.Workspace.Panels));
            // The local tab keeps its folder, and the server tab keeps its path even with no
            // connection.
            Assert.Equal([_left, "/home/lztest"], vm.Workspace.Panels.SelectMany(panel => panel.Tabs).Select(tab => tab.Location!.Path));
            // The unconnected server tab is active, and going up from it is refused with this
            // reason.
            Assert.Equal("Already at the top of this location.", vm.GetAvailability("nav.parent").Reason);
        }
        finally { window.Close(); }
    }

    /// <summary>The test servers' settings; a missing one fails the test (eval "$(bash .ci/servers.sh)" first).</summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
        ? value : throw new InvalidOperationException(name + " is not set: eval \"$(bash .ci/servers.sh)\" first.");

    /// <summary>Connects the active panel to the test server's files folder, as a user answers the connect, trust and password dialogs.</summary>
    private static async Task<LanteZo.App.ViewModels.TabViewModel> ConnectAsync(MainWindow window, string folder = "files", bool again = false)
    {
        // Connecting changes the active tab's location in place, so the same tab object is
        // returned and polled.
        var remote = window.Model.ActiveTab!;
        window.Model.Execute("net.sftpConnect");
        (await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box)?.StartsWith("Address:") == true)).Text =
            $"sftp://{Env("LANTEZO_TEST_USER")}@{Env("LANTEZO_TEST_HOST")}:{Env("LANTEZO_SFTP_PORT")}/~/" + folder;
        await Click(window, "OK");
        // Only the first connection in a test answers the host trust and password dialogs; a
        // second connect in the same test passes again to skip them.
        if (!again)
        {
            await Click(window, "Trust until exit");
            (await Find<TextBox>(window, box => box.PasswordChar != default)).Text = Env("LANTEZO_TEST_PASSWORD");
            await Click(window, "Sign in");
        }
        // Ready alone could be the local listing; the sftp scheme shows the tab is now on the
        // server.
        await Until(() => remote.Listing.State == ListingState.Ready && remote.Location?.Scheme == "sftp");
        return remote;
    }

    /// <summary>
    /// Finds a button by its exact label and raises Click on it, without checking that it is
    /// enabled.
    /// </summary>
    private static async Task Click(MainWindow window, string label) =>
        (await Find<Button>(window, button => Equals(button.Content, label))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task F7F6ShiftF6AndF8CreateMoveRenameAndDeleteOnTheConnectedSftpServer()
    {
        // Eight hex characters of a GUID keep names apart between runs on the shared server.
        string name = "desktop-" + Guid.NewGuid().ToString("N")[..8];
        // The server's home is also reachable locally, so the test seeds and checks server files
        // with local file calls.
        string files = Path.Join(Env("LANTEZO_TEST_HOME"), "files");
        File.WriteAllText(Path.Join(files, name + ".txt"), "moved");
        File.WriteAllText(Path.Join(_left, "local.txt"), "");
        var window = await OpenAsync("local.txt");
        try
        {
            var vm = window.Model;
            var remote = await ConnectAsync(window);
            vm.Execute("file.mkdir");
            (await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box)?.StartsWith("Name of the new folder") == true)).Text = name;
            await Click(window, "OK");
            // The new folder must exist on the server and be listed and focused in the remote tab.
            await Until(() => Directory.Exists(Path.Join(files, name)) && remote.Listing.FocusName(name));

            vm.Execute("panel.switch");
            await Until(() => vm.ActiveTab != remote);
            // The other panel connects to the new folder, which becomes the move's destination;
            // the remote tab is not the active one at this point.
            await ConnectAsync(window, "files/" + name, again: true);
            // Connecting may change which panel is active, so the panels are switched back to the
            // remote tab if needed.
            if (vm.ActiveTab != remote) vm.Execute("panel.switch");
            await Until(() => vm.ActiveTab == remote);
            Assert.True(remote.Listing.FocusName(name + ".txt"));
            vm.Execute("file.move");
            await Click(window, "Move");
            // The file is now inside the new folder, and the remote tab is polled until it lists
            // the folder again.
            await Until(() => File.Exists(Path.Join(files, name, name + ".txt")) && remote.Listing.FocusName(name));
            Assert.False(File.Exists(Path.Join(files, name + ".txt")));

            vm.Execute("file.rename");
            (await Find<TextBox>(window, box => box.Text == name)).Text = name + "-renamed";
            await Click(window, "OK");
            // The diagnostic shows the latest notification if the rename never lands.
            await Until(() => Directory.Exists(Path.Join(files, name + "-renamed")) && remote.Listing.FocusName(name + "-renamed"),
                () => vm.LastNotification?.Message ?? "");
            Assert.False(Directory.Exists(Path.Join(files, name)));

            vm.Execute("file.delete");
            await Click(window, "Delete permanently");
            await Until(() => !Directory.Exists(Path.Join(files, name + "-renamed")));
        }
        finally
        {
            window.Close();
            // Removes whatever is left of the test folder, under its first name or its renamed
            // one, and the file if it was never moved.
            foreach (var left in Directory.EnumerateDirectories(files, name + "*")) Directory.Delete(left, recursive: true);
            File.Delete(Path.Join(files, name + ".txt"));
        }
    }

    [AvaloniaFact]
    public async Task F5CopiesALocalFileToTheConnectedSftpFolderAndBack()
    {
        string name = "desktop-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        string onServer = Path.Join(Env("LANTEZO_TEST_HOME"), "files", name);
        // The file starts in the right panel's folder, which takes the copy back after it is
        // deleted there.
        File.WriteAllText(Path.Join(_right, name), "up and down");
        File.WriteAllText(Path.Join(_left, "local.txt"), "");
        var window = await OpenAsync("local.txt");
        try
        {
            var vm = window.Model;
            // The active left panel goes to the server, so the two panels show the right folder
            // and the server.
            var remote = await ConnectAsync(window);

            vm.Execute("panel.switch");
            Assert.True(vm.ActiveTab!.Listing.FocusName(name));
            vm.Execute("file.copy");
            await Click(window, "Copy");
            // The content is checked too, since the file can exist before the copy has finished
            // writing it.
            await Until(() => File.Exists(onServer) && File.ReadAllText(onServer) == "up and down");

            // Removing the local file lets the copy back run without a name conflict.
            File.Delete(Path.Join(_right, name));
            vm.Execute("panel.switch");
            await Until(() => remote.Listing.FocusName(name));
            vm.Execute("file.copy");
            // The copy from the server is confirmed with OK.
            await Click(window, "OK");
            await Until(() => File.Exists(Path.Join(_right, name)));
            Assert.Equal("up and down", File.ReadAllText(Path.Join(_right, name)));
        }
        finally
        {
            window.Close();
            File.Delete(onServer);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
