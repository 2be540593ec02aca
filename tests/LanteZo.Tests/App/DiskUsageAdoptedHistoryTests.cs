/*
 * Has DiskUsageWindowTests keep history and scan a small tree twice. It then walks the disk-usage
 * window through adopting the first history entry as a saved named copy and opening that copy
 * again from the history tab. Every step is a click on a button found by caption, and each Find
 * waits for its control, so every click follows the one before. The final size line shows that the
 * saved copy keeps the scan's totals. The collection attribute groups the class with
 * FileSystemTests, so xUnit runs them one after another, not in parallel.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static LanteZo.Tests.App.DiskUsageWindowTests;

namespace LanteZo.Tests.App;

/// <summary>
/// In the disk-usage window, headless: a history entry adopted into saved analyses opens
/// from an offline tab with its sizes.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class DiskUsageAdoptedHistoryTests : IDisposable
{
    /// <summary>
    /// The helper owns its own temporary state and is disposed in Dispose before this root is
    /// deleted.
    /// </summary>
    private readonly DiskUsageWindowTests _usage = new();
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-35-").FullName;

    [AvaloniaFact]
    public async Task AnAdoptedHistoryCopyOpensFromAHistoryTab()
    {
        // Creating tree/a and taking its Parent yields the tree folder. It holds one.dat and
        // a/two.dat.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[20000]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[10000]);
        // Both scans must reach the status "File paths: 2"; the two returned windows are closed in
        // finally.
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 2");
        try
        {
            // Row 0 of the two kept entries is selected in History….
            await DiskUsageHistoryExportTests.OpenHistoryRowAsync(disk, 0);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Adopt selected into saved analyses…") && b.IsVisible));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save new named copy")));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Named copy saved");
            // Continue is matched by effective visibility, so a copy hidden under a collapsed
            // ancestor is skipped.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Continue") && b.IsEffectivelyVisible));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open selected read-only") && b.IsVisible));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("tree (history)", StringComparison.Ordinal) == true);

            // Open saved… from the history tab opens the adopted copy in a saved tab.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open saved…") && b.IsEffectivelyVisible));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Browse saved analyses")));
            (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Saved analyses" && c.ItemCount > 0)).SelectedIndex = 0;
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open observations") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("tree (saved)", StringComparison.Ordinal) == true);
            // Worked example: 20000 + 10000 bytes = 30000, and 30000 / 1024 ≈ 29.3 KB, so the copy
            // holds both files' sizes.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "2 files · 29.3 KB of file size");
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
