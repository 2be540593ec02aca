/*
 * Right-clicks rows of the active panel's list through the headless mouse and reads the headers of
 * each context menu that opens. A class handler on MenuBase.OpenedEvent records every opened
 * ContextMenu. The local RightClick closes the last menu and clears it before each click, so the
 * wait that follows sees only the new one. The checks tie a row's menu to the item it focuses: a
 * file gets View but not disk-usage analysis, and a folder gets the analysis. Empty space below
 * the rows and row 0 both give folder commands such as New folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>The right button on a panel's list: a row's menu holds its item's commands, empty space and ".." the folder's.</summary>
public sealed class DesktopRowMenuTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-rowmenu-").FullName;

    [AvaloniaFact]
    public async Task ARightClickedRowOpensTheMenuOfItsItem()
    {
        string folder = Directory.CreateDirectory(Path.Join(_root, "files")).FullName;
        Directory.CreateDirectory(Path.Join(folder, "sub"));
        File.WriteAllText(Path.Join(folder, "note.txt"), "a");
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: folder, Right: folder));
        window.Show();
        ContextMenu? opened = null;
        // The handler fires for any ContextMenu in the shared application. Disposing the returned
        // token at the end of the method removes it, so it cannot record menus from later tests.
        using var watch = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        try
        {
            var vm = window.Model;
            var listing = vm.ActiveTab!.Listing;
            // The listing loads in the background; row indexes mean nothing until it is Ready and
            // holds the file.
            await Until(() => listing.State == ListingState.Ready && listing.FindStoreIndex("note.txt") >= 0);
            var list = await Find<FileListControl>(window, l => l.Tab == vm.ActiveTab);
            async Task<string[]> RightClick(int row)
            {
                opened?.Close();
                opened = null;
                // Aims 20 px into the list and at the middle of the row. For row 2 with a
                // RowHeight of 20 that is y = 50. The point is translated to window coordinates
                // because the mouse is driven on the window.
                var point = list.TranslatePoint(new Point(20, list.RowHeight * (row + 0.5)), window)!.Value;
                window.MouseDown(point, MouseButton.Right);
                window.MouseUp(point, MouseButton.Right);
                await Until(() => opened is not null);
                // The menu's popup must be anchored to this list, which shows it was opened from
                // the list and not from another control.
                Assert.Same(list, (opened!.Parent as Avalonia.Controls.Primitives.Popup)?.PlacementTarget);
                // Headers that are not strings count as empty text, so separators and other items
                // cannot break the Contains checks.
                return opened.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "").ToArray();
            }

            // Store order and visible order differ (sorting, parent row), so store indexes are
            // mapped to the rows the mouse hits.
            int file = listing.GetVisibleIndex(listing.FindStoreIndex("note.txt")), sub = listing.GetVisibleIndex(listing.FindStoreIndex("sub"));
            var fileMenu = await RightClick(file);
            Assert.Equal(file, listing.FocusedIndex);
            Assert.Contains("View", fileMenu);
            Assert.DoesNotContain("Analyze disk usage…", fileMenu);
            Assert.Contains("Analyze disk usage…", await RightClick(sub));
            Assert.Equal(sub, listing.FocusedIndex);
            // VisibleCount + 2 lies below the last row, in the list's empty space.
            Assert.Contains("New folder", await RightClick(listing.VisibleCount + 2));
            Assert.Contains("New folder", await RightClick(0));
        }
        finally { opened?.Close(); window.Close(); }
    }

    public void Dispose()
    {
        // A handle still open on the folder raises IOException; the folder is then left behind
        // rather than failing the test.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
