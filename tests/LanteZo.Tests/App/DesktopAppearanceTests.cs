/*
 * Opens the desktop window over a temporary data root whose settings file is written first, then
 * checks what those settings change on screen: the list's row height and the toolbar row at start,
 * and the folder where Create link puts its link. OpenAsync builds the left and right folders, one
 * file and the settings file, and returns only once the active tab lists report.txt and has
 * focused it. Each test closes its window in finally, and Dispose removes the temporary root.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// The appearance settings the window shows (list font size, row density, classic toolbar), and
/// Create link where no administrator window is needed.
/// </summary>
public sealed class DesktopAppearanceTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary root, since xUnit makes a new instance of the class per
    /// test, and Dispose deletes it afterwards.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-appearance-").FullName;
    /// <summary>
    /// Left and Right only name paths; OpenAsync is what creates the folders.
    /// </summary>
    private string Left => Path.Join(_root, "left");
    private string Right => Path.Join(_root, "right");

    private async Task<MainWindow> OpenAsync(string settings)
    {
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        File.WriteAllText(Path.Join(Left, "report.txt"), "contents");
        Directory.CreateDirectory(Path.Join(_root, "data", "Default", "settings"));
        // The settings file is written under data/Default/settings before the window is created,
        // so it is already in place when the window starts.
        File.WriteAllText(Path.Join(_root, "data", "Default", "settings", "settings.json"), settings);
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Right));
        window.Show();
        var tab = window.Model.ActiveTab!;
        // FocusName needs the row to be in the listing, so the wait covers both the Ready state
        // and report.txt being found; FocusName's result is then asserted.
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("report.txt") >= 0);
        Assert.True(tab.Listing.FocusName("report.txt"));
        return window;
    }

    [AvaloniaFact]
    public async Task SavedListFontDensityAndClassicToolbarAreShownAtStart()
    {
        var window = await OpenAsync("""{ "FontSize": 20, "RowDensity": "Compact", "ClassicToolbar": true }""");
        try
        {
            // Compact rows of the 20-point list font; the classic row holds Swap panels, the default one does not.
            Assert.Equal(Math.Ceiling(20 * 1.4), window.PanelViews[0].List.RowHeight);
            string swap = window.Model.Services.Commands.Get("panel.swap")!.Title;
            // The awaited find is itself the check: a toolbar button whose automation name is the
            // Swap panels title has to exist.
            await Find<Button>(window, button => Avalonia.Automation.AutomationProperties.GetName(button) == swap);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task CreateLinkMakesASymbolicLinkInTheTargetPanel()
    {
        // On Windows the test returns at once and passes without making a link.
        if (OperatingSystem.IsWindows()) return;
        var window = await OpenAsync("{}");
        try
        {
            // A third panel is the chosen target, as a copy's; the right panel is not.
            string third = Directory.CreateDirectory(Path.Join(_root, "third")).FullName;
            var vm = window.Model;
            var left = vm.Workspace.ActivePanel!;
            // The lines after panel.add take the active panel and tab to be the new one: they
            // navigate it to the third folder and read its Id before the left panel is made active
            // again.
            vm.Execute("panel.add");
            vm.ActiveTab!.Navigate(LanteZo.Core.Resources.Location.FileSystem(third));
            left.TargetPanelId = vm.Workspace.ActivePanel!.Id;
            vm.Workspace.ActivePanel = left;
            vm.Execute("file.createLink");
            (await Find<Button>(window, button => Equals(button.Content, "Create"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            string link = Path.Join(third, "report.txt");
            await Until(() => File.Exists(link), () => window.Model.LastNotification?.Message ?? "");
            // The link points at the absolute path of the source file in Left.
            Assert.Equal(Path.Join(Left, "report.txt"), new FileInfo(link).LinkTarget);
            // An empty Right shows the link was not made in the opposite panel.
            Assert.Empty(Directory.GetFileSystemEntries(Right));
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        // An IOException from the delete is swallowed, which leaves the temporary root on disk.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
