using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.Views;
using Xunit;
using static LanteZo.Tests.App.DiskUsageWindowTests;

namespace LanteZo.Tests.App;

/// <summary>
/// Issue 30 in the disk-usage window, headless: a rolling-history entry opens read-only, and each
/// export scope writes the rows it names.
/// </summary>
public sealed class DiskUsageIssue30Tests : IDisposable
{
    private readonly DiskUsageWindowTests _usage = new();
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-30-").FullName;

    [AvaloniaFact]
    public async Task AHistoryEntryOpensReadOnly()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        string data = Path.Join(_root, "data");
        var app = (LanteZo.App.App)Application.Current!;
        var main = app.CreateMainWindow(new DesktopStartOptions(DataRoot: data, Left: tree, Right: tree));
        main.Show();
        try
        {
            main.Model.Execute("app.settings");
            (await DesktopStartTests.Find<TabItem>(main, t => Equals(t.Header, "Disk usage history"))).IsSelected = true;
            (await DesktopStartTests.Find<CheckBox>(main, c => Equals(c.Content, "Keep rolling disk-space analysis history"))).IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            Click(await DesktopStartTests.Find<Button>(main, b => Equals(b.Content, "Save")));
            Click(await DesktopStartTests.Find<Button>(main, b => Equals(b.Content, "Enable history and pruning")));
            await DesktopStartTests.Until(() => File.ReadAllText(Path.Join(data, "Default", "settings", "settings.json")).Contains("\"Enabled\": true", StringComparison.Ordinal));
        }
        finally { main.Close(); }

        var (again, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 2", data);
        try
        {
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Rescan all") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Until(() => Directory.GetFiles(Path.Join(data, "Default", "data", "analysis", "history"), "history-*").Length == 2);
            // Each open view holds one unit of the profile's capacity: the second view takes the next one.
            for (int row = 0; row < 2; row++)
            {
                // The history view shows History… among its buttons; a live scan keeps it under Actions.
                Click(disk.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => Equals(b.Content, "History…") && b.IsEffectivelyVisible)
                    ?? (await DesktopStartTests.Find<AnalysisActions>(disk, m => m.IsEffectivelyVisible)).Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "History…")));
                (await DesktopStartTests.Find<ListBox>(disk, l => l.Items.OfType<AnalysisHistoryRow>().Count() == 2)).SelectedIndex = row;
                Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open selected read-only") && b.IsVisible));
                await DesktopStartTests.Until(() => disk.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text?.StartsWith("tree (history)", StringComparison.Ordinal) == true) == row + 1,
                    () => string.Join(" / ", disk.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t?.Length > 0).TakeLast(40)));
            }
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    public void Dispose()
    {
        _usage.Dispose();
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
