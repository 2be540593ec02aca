using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// Desktop jobs run as a user runs them (MainViewModel.Execute, the window's own dialogs) on real
/// folders, each checked on disk or on the screen it changes.
/// </summary>
public sealed class DesktopSweepTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-sweep-").FullName;
    private readonly string _left;
    private readonly string _right;

    public DesktopSweepTests()
    {
        _left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        _right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
    }

    private async Task<MainWindow> OpenAsync(string ready)
    {
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: _left, Right: _right));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex(ready) >= 0);
        return window;
    }

    [AvaloniaFact]
    public async Task ThePanelCountsTheItemsItShowsNotHiddenOnesNorTheParentRow()
    {
        File.WriteAllText(Path.Join(_left, ".secret"), "s");
        var window = await OpenAsync(".secret");
        try
        {
            var panel = window.PanelViews[0];
            await Find<TextBlock>(window, text => text.Text == "0 items" && panel.IsVisualAncestorOf(text));
            window.Model.Execute("nav.toggleHidden");
            await Find<TextBlock>(window, text => text.Text == "1 items" && panel.IsVisualAncestorOf(text));
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
