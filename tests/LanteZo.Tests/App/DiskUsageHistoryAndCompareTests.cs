using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using LanteZo.App.ViewModels;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// The disk-usage window, headless: a button of the history browser pressed and released in place
/// does its action, an offline tab's comparison names each change in words and pairs the files of a
/// root mapped under another name, still lists a removed file after its metric changes, lists the rows
/// a query cannot decide when uncertain rows are shown, saved by name
/// opens again as the saved copy, a scan's tab saves again after a saved comparison was refused, and its Compare… comes
/// back when one of eight analyses closes; a tab opened from a saved analysis compares with another.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class DiskUsageHistoryAndCompareTests : IDisposable
{
    private readonly DiskUsageWindowTests _usage = new();
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-hc-").FullName;

    [AvaloniaFact]
    public async Task AHistoryButtonPressedAndReleasedInPlaceDoesItsAction()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        try
        {
            await DiskUsageHistoryExportTests.OpenHistoryRowAsync(disk, 0);
            var first = await Find<Button>(disk, b => Equals(b.Content, "Adopt selected into saved analyses…") && b.IsVisible);
            // Refreshed, the browser opens with the row chosen and every action of a saved copy shown.
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Refresh")));
            var adopt = await Find<Button>(disk, b => Equals(b.Content, "Adopt selected into saved analyses…") && b.IsVisible && b != first);
            await Task.Delay(200);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var point = adopt.TranslatePoint(new Point(10, 10), disk)!.Value;
            disk.MouseDown(point, MouseButton.Left);
            disk.MouseUp(point, MouseButton.Left);
            await Find<TextBlock>(disk, t => t.Text == "Save private history copy as a named analysis");
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task AMappedComparisonPairsTheFilesOfARootThatMoved()
    {
        string old = Directory.CreateDirectory(Path.Join(_root, "old")).FullName, data = Path.Join(_root, "data");
        File.WriteAllBytes(Path.Join(old, "a.bin"), new byte[8192]);
        var (main, live) = await _usage.OpenAndScanAsync(old, "File paths: 1", data);
        try { await SaveAsync(live); }
        finally { live.ForceClose(); main.Close(); }
        // Moved, the folder's root is named tree in the history and old in the saved analysis.
        Directory.Move(old, Path.Join(_root, "tree"));
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(Path.Join(_root, "tree"), data, "File paths: 1");
        try
        {
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            await CompareWithSavedAsync(disk);
            await Find<TextBlock>(disk, t => t.Text?.StartsWith("No observed metadata change · a.bin", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task AComparisonSavedByNameOpensAgain()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        try
        {
            (await Find<TabItem>(disk, t => Equals(t.Header, "tree"))).IsSelected = true;
            await SaveAsync(disk);
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            int open = disk.SessionCount;
            // The rescan's root does not match the saved first scan's at once, so the mapping review
            // opens unasked; mapped, the comparison is shown.
            await CompareWithSavedAsync(disk);
            await Find<TextBlock>(disk, t => t.Text?.StartsWith("No observed metadata change · ", StringComparison.Ordinal) == true);
            await SaveCloseAndBrowseComparisonAsync(disk, open);
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Open comparison observations") && b.IsEffectivelyEnabled));
            await Until(() => disk.SessionCount == open + 1, () => disk.SessionCount + " analyses");
            // Opened again, it is still the saved copy: its tab closes without asking to discard it.
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => AutomationProperties.GetName(b) == "Close tree (comparison)"));
            await Until(() => disk.SessionCount == open, () => disk.SessionCount + " analyses");
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task CancelingTheCheckOfASavedComparisonKeepsIt()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        using var busy = new ManualResetEventSlim();
        Task? held = null;
        try
        {
            (await Find<TabItem>(disk, t => Equals(t.Header, "tree"))).IsSelected = true;
            await SaveAsync(disk);
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            int open = disk.SessionCount;
            await CompareWithSavedAsync(disk);
            await SaveCloseAndBrowseComparisonAsync(disk, open);
            // The profile's disk is busy with other analysis work, so the check waits; Cancel stops it.
            held = await DiskUsageWindowTests.HoldProfileDiskAsync(again, busy);
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Delete selected comparison…") && b.IsEffectivelyEnabled));
            await Find<TextBlock>(disk, t => t.Text == "Checking saved comparison");
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "_Cancel") && b.IsEffectivelyVisible));
            busy.Set();
            await held;
            // Nothing was reviewed or deleted, and the tab takes the next command.
            await Find<Button>(disk, b => Equals(b.Content, "Open comparison…") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);
            Assert.DoesNotContain(disk.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Delete saved comparison");
            Assert.True(File.Exists(Path.Join(again.Model.Services.Paths.AnalysisSnapshotsDirectory, "kept.fcdsc")));
        }
        finally { busy.Set(); if (held is not null) await held; disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task ALiveTabSavesAgainAfterASavedComparisonWasNotOpened()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (main, live) = await _usage.OpenAndScanAsync(tree, "File paths: 1", Path.Join(_root, "data"));
        try
        {
            await SaveAsync(live);
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Compare…") && b.IsEffectivelyEnabled));
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Browse saved analyses")));
            (await Find<ComboBox>(live, c => AutomationProperties.GetName(c) == "Saved analyses" && c.ItemCount > 0)).SelectedIndex = 0;
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Compare observations") && b.IsEffectivelyEnabled));
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Save comparison…") && b.IsEffectivelyEnabled));
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Save") && b.IsEffectivelyEnabled));
            await Find<TextBlock>(live, t => t.Text?.Contains("comparison.fcdsc", StringComparison.Ordinal) == true && t.Text.Contains("Saved", StringComparison.Ordinal));
            // The open comparison holds the comparison budget, so opening the saved one from the scan's tab is refused.
            (await Find<TabItem>(live, t => Equals(t.Header, "tree"))).IsSelected = true;
            DiskUsageWindowTests.Click((await Find<LanteZo.App.Controls.DiskSpace.AnalysisActions>(live, m => m.IsEffectivelyVisible)).Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "Open comparison…")));
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Browse saved comparisons")));
            (await Find<ComboBox>(live, c => AutomationProperties.GetName(c) == "Saved comparisons" && c.ItemCount > 0)).SelectedIndex = 0;
            DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Open comparison") && b.IsEffectivelyEnabled));
            await Find<TextBlock>(live, t => t.Text?.StartsWith("Could not open this comparison privately", StringComparison.Ordinal) == true);
            await Find<Button>(live, b => Equals(b.Content, "Save…") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);
        }
        finally { live.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task AComparisonSwitchedToFileSizeStillListsARemovedFile()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "gone.txt"), new byte[4096]);
        var (main, live) = await _usage.OpenAndScanAsync(tree, "File paths: 2", Path.Join(_root, "data"));
        try { await SaveAsync(live); }
        finally { live.ForceClose(); main.Close(); }
        File.Delete(Path.Join(tree, "gone.txt"));
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        try
        {
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            await CompareWithSavedAsync(disk);
            await Find<TextBlock>(disk, t => t.Text?.StartsWith("− Removed · gone.txt", StringComparison.Ordinal) == true);
            // The side box shows the side the applied view reads.
            Assert.Equal("Current; Previous for removed rows", (await Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Query side")).SelectedItem);
            // The metric's view keeps the side that reads a removed row's previous side.
            (await Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Comparison metric" && c.IsEffectivelyEnabled)).SelectedIndex = 0;
            await Find<TextBlock>(disk, t => t.Text?.Contains("\n3 definite accounting rows · 0 uncertain", StringComparison.Ordinal) == true);
            await Find<TextBlock>(disk, t => t.Text?.StartsWith("− Removed · gone.txt", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task ShowUncertainListsTheRowsTheQueryCannotDecide()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        try
        {
            (await Find<TabItem>(disk, t => Equals(t.Header, "tree"))).IsSelected = true;
            await SaveAsync(disk);
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            await CompareWithSavedAsync(disk);
            // A folder has no file size, so size>1 cannot decide its row: shown uncertain, the folder is listed, not one.dat.
            (await Find<TextBox>(disk, t => AutomationProperties.GetName(t) == "Comparison query")).Text = "size>1";
            (await Find<CheckBox>(disk, c => Equals(c.Content, "Show uncertain"))).IsChecked = true;
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Apply view") && b.IsEffectivelyEnabled));
            await Find<TextBlock>(disk, t => t.Text?.EndsWith("showing uncertain rows", StringComparison.Ordinal) == true);
            await Find<TextBlock>(disk, t => t.Text?.StartsWith("Previously unknown · tree", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task CompareComesBackInAnOfflineTabWhenOneOfEightAnalysesCloses()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        try
        {
            // Two scans, a history view and unstarted analyses up to the eight that LanteZo holds.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            var compare = await Find<Button>(disk, b => Equals(b.Content, "Compare…") && b.IsEffectivelyVisible && b.IsEnabled);
            while (disk.CanAddSession) again.Model.Services.Windows.Open([]);
            await Until(() => !compare.IsEnabled);
            DiskUsageWindowTests.Click(await Find<Button>(disk, b => AutomationProperties.GetName(b) == "Close New analysis"));
            await Until(() => compare.IsEnabled, () => disk.SessionCount + " analyses");
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task ATabOpenedFromASavedAnalysisComparesWithAnother()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName, data = Path.Join(_root, "data");
        foreach (var (name, size) in new[] { ("before.fcdsa", 8192), ("after.fcdsa", 16384) })
        {
            File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[size]);
            var (main, live) = await _usage.OpenAndScanAsync(tree, "File paths: 1", data);
            try
            {
                DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
                (await Find<TextBox>(live, t => AutomationProperties.GetName(t) == "Inventory filename")).Text = name;
                DiskUsageWindowTests.Click(await Find<Button>(live, b => Equals(b.Content, "Save new inventory")));
                await Find<TextBlock>(live, t => t.Text?.StartsWith("Saved " + name, StringComparison.Ordinal) == true);
                if (size == 8192) continue;
                // Opened as Open saved… opens it, the tab's model compares with the earlier analysis.
                using var shell = new DiskSpaceViewModel(main.Model.Services);
                using var opened = await shell.OpenSavedAsync(name);
                Assert.True(opened.CanCompare);
                using var revision = opened.CaptureDisplayedRevision();
                using var inputs = await opened.PrepareComparisonAsync("before.fcdsa", null, revision, opened.Metric, default);
                // The two scans' roots do not pair by themselves: mapped as the review maps them.
                using var compared = await inputs.BuildAsync(new Dictionary<string, string> { [inputs.PreviousRoots[0].Id] = inputs.CurrentRoots[0].Id }, default);
                Assert.Contains(compared.Comparison!.Rows, row => row.Change == AnalysisChange.Growing && row.Current!.Paths.Single().EndsWith("one.dat", StringComparison.Ordinal));
            }
            finally { live.ForceClose(); main.Close(); }
        }
    }

    // The fresh comparison's applied view has its metric, and the typed name is read before the save leaves the UI thread.
    // Closed, the saved comparison is chosen again by its name in the browse list.
    private static async Task SaveCloseAndBrowseComparisonAsync(DiskSpaceWindow disk, int open)
    {
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Save named comparison…") && b.IsEffectivelyEnabled));
        (await Find<TextBox>(disk, t => AutomationProperties.GetName(t) == "Comparison filename")).Text = "kept.fcdsc";
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Save new comparison") && b.IsEffectivelyEnabled));
        await Find<TextBlock>(disk, t => t.Text?.StartsWith("Saved kept.fcdsc", StringComparison.Ordinal) == true);
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => AutomationProperties.GetName(b) == "Close tree (comparison)"));
        await Until(() => disk.SessionCount == open, () => disk.SessionCount + " analyses");
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Open comparison…") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled));
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Browse saved comparisons")));
        (await Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Saved comparisons" && c.ItemCount > 0)).SelectedIndex = 0;
    }

    private static async Task SaveAsync(DiskSpaceWindow disk)
    {
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Save new inventory")));
        await Find<TextBlock>(disk, t => t.Text?.Contains("Saved", StringComparison.Ordinal) == true && t.Text.Contains(".fcdsa", StringComparison.Ordinal));
    }

    /// <summary>Compare… in the offline tab with the saved analysis as Previous, its root mapped to the current root in the review.</summary>
    private static async Task CompareWithSavedAsync(DiskSpaceWindow disk)
    {
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Compare…") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled));
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Browse saved analyses")));
        (await Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Saved analyses" && c.ItemCount > 0)).SelectedIndex = 0;
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Compare observations") && b.IsEffectivelyEnabled));
        (await Find<ComboBox>(disk, c => c.Items.OfType<object>().FirstOrDefault()?.ToString() == "Leave unmapped")).SelectedIndex = 1;
        DiskUsageWindowTests.Click(await Find<Button>(disk, b => Equals(b.Content, "Compare mapped observations") && b.IsEffectivelyEnabled));
    }

    public void Dispose()
    {
        _usage.Dispose();
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
