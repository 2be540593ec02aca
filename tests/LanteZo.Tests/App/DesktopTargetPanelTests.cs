/*
 * Drives the desktop window headlessly against a fresh temporary folder, in which the left panel
 * shows report.txt and the right panel shows an empty folder. Each test runs commands by name
 * through the window's model, awaits controls matched by a predicate, and clicks buttons by
 * raising their click event. The tests cover copying to a chosen target panel, dialogs that stay
 * open and say why a name or time is refused, setting a modified time on a read-only file, the
 * gesture shown beside Rename, and Escape closing Settings. Each test closes its window in a
 * finally block, and Dispose deletes the folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.Tests.App;

/// <summary>
/// In the desktop window: copy to the chosen target panel, the dialogs that say why they
/// refuse a name or a time, a time set on a read-only file, the key shown beside Rename, and Escape in Settings.
/// </summary>
public sealed class DesktopTargetPanelTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own unique root, and Left and Right are derived from it, so
    /// tests never share files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-target-").FullName;
    private string Left => Path.Join(_root, "left");
    private string Right => Path.Join(_root, "right");

    private async Task<MainWindow> OpenAsync(string focus)
    {
        // The folders and report.txt are created before the window exists, so its first listing
        // already holds the file.
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        File.WriteAllText(Path.Join(Left, "report.txt"), "contents");
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Right));
        window.Show();
        var tab = window.Model.ActiveTab!;
        // Waiting for the file to be in the store as well as Ready lets FocusName succeed; the
        // assert fails fast if it does not.
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex(focus) >= 0);
        Assert.True(tab.Listing.FocusName(focus));
        return window;
    }

    /// <summary>
    /// Only an effectively enabled button matches, so a disabled button with the same label is
    /// skipped. Raising ClickEvent skips pointer hit-testing.
    /// </summary>
    private static async Task Press(MainWindow window, string text) =>
        (await Find<Button>(window, button => Equals(button.Content, text) && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task CopyGoesToTheChosenTargetPanel()
    {
        string third = Directory.CreateDirectory(Path.Join(_root, "third")).FullName;
        var window = await OpenAsync("report.txt");
        try
        {
            var vm = window.Model;
            var left = vm.Workspace.ActivePanel!;
            vm.Execute("panel.add");
            vm.ActiveTab!.Navigate(Location.FileSystem(third));
            // The left panel is made active again, so the target is chosen from it and not from
            // the new panel.
            vm.Workspace.ActivePanel = left;
            vm.Execute("panel.chooseTarget");
            var list = await Find<ListBox>(window, box => box.ItemCount == 2);
            // The chooser list is the one holding two panels; index 1 is the panel navigated to
            // third, as the awaited notification naming Panel 3 confirms.
            list.SelectedIndex = 1;
            await Press(window, "Open");
            await Until(() => vm.LastNotification?.Message.StartsWith("Copy and move now go to Panel 3") == true);

            vm.Execute("file.copy");
            // The review's own box (the panels' address boxes are of their own class).
            await Find<TextBox>(window, box => box.GetType() == typeof(TextBox) && box.Text == third);
            await Press(window, "Copy");
            await Until(() => File.Exists(Path.Join(third, "report.txt")), () => vm.LastNotification?.Message ?? "");
            Assert.Equal("contents", File.ReadAllText(Path.Join(third, "report.txt")));
            // An empty right folder shows the copy did not go to the default opposite panel.
            Assert.Empty(Directory.GetFileSystemEntries(Right));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AnEmptyFolderNameKeepsTheDialogOpenAndSaysWhy()
    {
        var window = await OpenAsync("report.txt");
        try
        {
            window.Model.Execute("file.mkdir");
            // The empty text box is the new folder's name box, so OK is pressed with no name.
            await Find<TextBox>(window, box => box.Text == "");
            await Press(window, "OK");
            await Find<TextBlock>(window, text => text.Text == "Enter a name." && text.IsVisible);
            Assert.True(window.Model.Dialogs.IsOpen);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AModifiedTimeThatIsNoDateKeepsTheAttributesOpenAndChangesNothing()
    {
        var window = await OpenAsync("report.txt");
        var before = File.GetLastWriteTimeUtc(Path.Join(Left, "report.txt"));
        try
        {
            window.Model.Execute("file.attributes");
            // The time box is picked by its 19-character text, the length of a yyyy-MM-dd HH:mm:ss
            // value.
            var time = await Find<TextBox>(window, box => box.Text?.Length == 19);
            time.Text = "notadate";
            await Press(window, "Apply");
            await Find<TextBlock>(window, text => text.Text?.StartsWith("“Modified” is not a date and time") == true && text.IsVisible);
            Assert.True(window.Model.Dialogs.IsOpen);
            // No job was queued and the file's time is unchanged, so the refused value changed
            // nothing.
            Assert.Empty(window.Model.Services.Jobs.Jobs);
            Assert.Equal(before, File.GetLastWriteTimeUtc(Path.Join(Left, "report.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AModifiedTimeIsSetOnAReadOnlyFileThatKeepsItsAttributes()
    {
        var window = await OpenAsync("report.txt");
        string path = Path.Join(Left, "report.txt");
        // The file is made read-only before the attributes dialog opens.
        new FileInfo(path).IsReadOnly = true;
        try
        {
            window.Model.Execute("file.attributes");
            var time = await Find<TextBox>(window, box => box.Text?.Length == 19);
            time.Text = "2020-05-06 07:08:09";
            await Press(window, "Apply");
            // The list pattern waits until there is exactly one job and it has finished.
            await Until(() => window.Model.Services.Jobs.Jobs is [{ FinishedUtc: not null }], () => window.Model.LastNotification?.Message ?? "");
            Assert.Equal(JobState.Succeeded, window.Model.Services.Jobs.Jobs[0].State);
            // The entered time is compared as local time, because GetLastWriteTime returns local
            // time.
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), File.GetLastWriteTime(path));
            Assert.True(new FileInfo(path).IsReadOnly);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task TheRowMenuShowsTheKeyThatRunsRenameAndEscapeClosesSettings()
    {
        var window = await OpenAsync("report.txt");
        ContextMenu? opened = null;
        // The class handler records whichever context menu opens; the using removes the handler
        // when the test ends.
        using var watch = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        try
        {
            var vm = window.Model;
            var listing = vm.ActiveTab!.Listing;
            var list = await Find<FileListControl>(window, l => l.Tab == vm.ActiveTab);
            int row = listing.GetVisibleIndex(listing.FindStoreIndex("report.txt"));
            // The point is 20 pixels in and halfway down the row; for row 0 with a RowHeight of
            // 24, y is 12. It is then translated into window coordinates.
            var point = list.TranslatePoint(new Point(20, list.RowHeight * (row + 0.5)), window)!.Value;
            window.MouseDown(point, MouseButton.Right);
            window.MouseUp(point, MouseButton.Right);
            await Until(() => opened is not null);
            var rename = opened!.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Rename"));
            Assert.Equal("Shift+F6", rename.InputGesture?.ToString());
            opened.Close();

            vm.Execute("app.settings");
            await Find<TabControl>(window, _ => true);
            // Waiting for a focused TabItem ensures Escape reaches the Settings dialog.
            await Until(() => window.FocusManager?.GetFocusedElement() is TabItem);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await Until(() => !vm.Dialogs.IsOpen);
        }
        finally { opened?.Close(); window.Close(); }
    }

    public void Dispose()
    {
        // An IOException is ignored, so a locked file can leave the folder behind without failing
        // the test.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
