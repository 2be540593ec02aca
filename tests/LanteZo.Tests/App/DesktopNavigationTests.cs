/*
 * Runs the main window's own commands through MainViewModel.Execute on real temporary folders and
 * checks the model, the listings and the panel views. The constructor creates left, holding a
 * folder sub and three files, and an empty right. OpenAsync shows a window over both and waits
 * until the left listing is ready and contains c.md. Each test closes its window in finally, and
 * Dispose removes the root. The last test reopens the window over the same data root to check that
 * panel locations are saved on close.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// The main window's own commands, run as its menu entries run them (MainViewModel.Execute) on
/// real folders: navigation, marks, tabs and panels, sorting and quitting.
/// </summary>
public sealed class DesktopNavigationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-nav-").FullName;
    private readonly string _left;
    private readonly string _right;

    public DesktopNavigationTests()
    {
        // The files are 1, 4 and 2 bytes long (a.txt, b.txt, c.md), which the size sort relies on;
        // sub is the only folder.
        _left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        _right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
        Directory.CreateDirectory(Path.Join(_left, "sub"));
        File.WriteAllText(Path.Join(_left, "a.txt"), "a");
        File.WriteAllText(Path.Join(_left, "b.txt"), "bbbb");
        File.WriteAllText(Path.Join(_left, "c.md"), "cc");
    }

    private async Task<MainWindow> OpenAsync()
    {
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: _left, Right: _right));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("c.md") >= 0);
        return window;
    }

    [AvaloniaFact]
    public async Task EnterParentBackAndForwardMoveTheActiveTab()
    {
        var window = await OpenAsync();
        try
        {
            var vm = window.Model;
            var tab = vm.ActiveTab!;
            // A new tab has no history yet, so back is refused with this reason.
            Assert.Equal("No previous location in this panel.", vm.GetAvailability("nav.back").Reason);
            Assert.True(tab.Listing.FocusName("sub"));
            vm.Execute("nav.enter");
            Assert.Equal(Path.Join(_left, "sub"), tab.Path);
            vm.Execute("nav.parent");
            Assert.Equal(_left, tab.Path);
            // After going to the parent, the test waits until the listing is ready and focus is
            // back on sub before the next command.
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.TryGetFocused(out var e) && e.Name == "sub");
            // The history is left, then sub, then left, so back returns to sub and forward to
            // left.
            vm.Execute("nav.back");
            Assert.Equal(Path.Join(_left, "sub"), tab.Path);
            vm.Execute("nav.forward");
            Assert.Equal(_left, tab.Path);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task MarkCommandsMarkFilesByExtensionAllAndInverted()
    {
        var window = await OpenAsync();
        try
        {
            var vm = window.Model;
            var listing = vm.ActiveTab!.Listing;
            Assert.True(listing.FocusName("a.txt"));
            vm.Execute("mark.sameExt");
            // Marking by a.txt's extension marks both .txt files. The names are sorted so that
            // only membership is compared, not order.
            Assert.Equal(["a.txt", "b.txt"], listing.GetSelection().Select(i => i.Name).Order());
            vm.Execute("mark.invert");
            // Inversion leaves only c.md marked; the folder sub stays unmarked.
            Assert.Equal(["c.md"], listing.GetSelection().Select(i => i.Name));
            vm.Execute("mark.allComplete");
            // The four marks are the folder sub plus the three files.
            Assert.Equal(4, listing.MarkedCount);
            vm.Execute("mark.none");
            Assert.False(listing.HasMarks);
            Assert.Equal("No item is marked in this panel.", vm.GetAvailability("mark.none").Reason);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task SpaceInTheListTogglesTheMarkAndMovesDown()
    {
        var window = await OpenAsync();
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            (await Find<FileListControl>(window, l => l.Tab == window.Model.ActiveTab)).Focus();
            Assert.True(listing.FocusName("a.txt"));
            window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
            Assert.Equal(["a.txt"], listing.GetSelection().Select(i => i.Name));
            // Space marked a.txt and moved focus down one row to b.txt.
            Assert.True(listing.TryGetFocused(out var focused) && focused.Name == "b.txt");
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task TabsOpenCloseReopenAndPanelsAddSwapAndClose()
    {
        var window = await OpenAsync();
        try
        {
            var vm = window.Model;
            var left = vm.Workspace.ActivePanel!;
            Assert.True(vm.ActiveTab!.Listing.FocusName("sub"));
            // The focused folder sub opens in a second tab in the same panel, and that tab becomes
            // active.
            vm.Execute("tab.openFolderInNewTab");
            Assert.Equal(2, left.Tabs.Count);
            Assert.Equal(Path.Join(_left, "sub"), vm.ActiveTab!.Path);
            vm.Execute("tab.close");
            Assert.Single(left.Tabs);
            // Reopening brings back the tab just closed, at sub.
            vm.Execute("tab.reopen");
            Assert.Equal(Path.Join(_left, "sub"), vm.ActiveTab!.Path);

            // Swapping exchanges the panels' locations, so the left panel now shows the right
            // folder.
            vm.Execute("panel.swap");
            Assert.Equal(_right, left.ActiveTab!.Path);
            vm.Execute("panel.add");
            Assert.Equal(3, vm.Workspace.Panels.Count);
            Assert.Equal(3, window.PanelViews.Count);
            Assert.Equal(_right, vm.ActiveTab!.Path);
            // Two closes leave a single panel view, and closing that last panel is refused with
            // the reason checked below.
            vm.Execute("panel.close");
            Assert.Equal(2, window.PanelViews.Count);
            vm.Execute("panel.close");
            Assert.Single(window.PanelViews);
            Assert.Equal("There is only one panel.", vm.GetAvailability("panel.close").Reason);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ALockedTabOpensAFolderInANewTabAndKeepsItsOwn()
    {
        var window = await OpenAsync();
        try
        {
            var vm = window.Model;
            var panel = vm.Workspace.ActivePanel!;
            // While the tab is locked, entering sub opens a new tab, and the locked first tab
            // stays at the left folder.
            vm.Execute("tab.lock");
            Assert.True(vm.ActiveTab!.Listing.FocusName("sub"));
            vm.Execute("nav.enter");
            Assert.Equal(2, panel.Tabs.Count);
            Assert.Equal(_left, panel.Tabs[0].Path);
            Assert.Equal(Path.Join(_left, "sub"), vm.ActiveTab!.Path);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task SortBySizeTwiceTurnsTheOrderAround()
    {
        var window = await OpenAsync();
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            // Only files are compared, so where the folder sub lands in the sort does not affect
            // the check.
            string[] Files() => Enumerable.Range(0, listing.VisibleCount).Select(listing.GetVisible)
                .Where(e => e.Kind == EntryKind.File).Select(e => e.Name).ToArray();
            window.Model.Execute("sort.size");
            // The test waits until the applied view version catches up with the requested one
            // before reading the order.
            await Until(() => listing.AppliedViewSpecVersion == listing.ViewSpecVersion);
            // With sizes b.txt 4, c.md 2 and a.txt 1, the first size sort lists the largest first,
            // and the second reverses that.
            Assert.Equal(["b.txt", "c.md", "a.txt"], Files());
            window.Model.Execute("sort.size");
            await Until(() => listing.AppliedViewSpecVersion == listing.ViewSpecVersion);
            Assert.Equal(["a.txt", "c.md", "b.txt"], Files());
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ExitClosesTheWindow()
    {
        var window = await OpenAsync();
        bool closed = false;
        // The flag is set by the window's Closed event, which app.exit must raise.
        window.Closed += (_, _) => closed = true;
        window.Model.Execute("app.exit");
        await Until(() => closed);
    }

    [AvaloniaFact]
    public async Task PanelsLeftAtCloseOpenAtTheNextStartWithoutFolders()
    {
        var window = await OpenAsync();
        Assert.True(window.Model.ActiveTab!.Listing.FocusName("sub"));
        window.Model.Execute("nav.enter");
        window.Close();
        // The second window gets only the shared data root. The panel locations therefore come
        // from what the first window left on close: the left panel inside sub and the right panel
        // at the right folder.
        window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data")));
        try { Assert.Equal([Path.Join(_left, "sub"), _right], window.Model.Workspace.Panels.Select(panel => panel.ActiveTab!.Path)); }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        // An IOException on delete is ignored so that cleanup cannot fail a test.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
