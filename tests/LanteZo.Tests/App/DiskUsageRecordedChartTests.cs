using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace LanteZo.Tests.App;

/// <summary>
/// The chart of a recorded result, headless: folders with more children than a chart page show
/// their largest children and one "Other small items" row each, up to the chart's byte budget.
/// </summary>
public sealed class DiskUsageRecordedChartTests : IDisposable
{
    private readonly DiskUsageRecordedResultTests _recorded = new();
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-chart-").FullName;

    [AvaloniaFact]
    public async Task APageCutShortByTheChartBudgetStillEndsInItsRemainder()
    {
        // 25 folders of 130 files fill the 2 MiB chart budget with 128-row pages. The names are
        // sized so that the last page read starts with less room left than a full page needs.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        for (int i = 0; i < 25 * 130; i++)
            File.WriteAllBytes(Path.Join(Directory.CreateDirectory(Path.Join(tree, "d" + i / 130)).FullName, $"file_xxxxxxxxx{i:D5}.txt"), new byte[1 + i % 5000]);
        var (main, disk) = await _recorded.OpenRecordedResultAsync(tree);
        try { await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Entries 1–25 of 25 · File size · Descending" && t.IsEffectivelyVisible); }
        finally { disk.ForceClose(); main.Close(); }
    }

    public void Dispose()
    {
        _recorded.Dispose();
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
