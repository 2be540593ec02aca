/*
 * Headless Avalonia tests that drive the disk-usage window through its controls and check what it
 * shows when tabs open from history or saved analyses instead of a live scan. Each test writes a
 * small tree under its own temporary root, scans it twice with history kept, then opens offline
 * tabs and acts on their grouping, measure and location boxes. Several tests take every analysis
 * native handle by calling AnalysisNativeHandles.Acquire until it throws IOException, act while
 * the pool is empty, and expect the window to keep its previous view and box selection. The
 * finally blocks release the handles and close both windows. Dispose then removes the temporary
 * root.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;
using Xunit;
using static LanteZo.Tests.App.DiskUsageWindowTests;

namespace LanteZo.Tests.App;

/// <summary>
/// In the disk-usage window, headless: a grouping, measure or location change that fails in
/// an offline tab leaves its box on the view still shown, and offline tabs share the profile's
/// private directories; History… with no handles left says why; eight analysis tabs (the limit of
/// open analyses) fit in the native-handle budget; an analysis saved with Folder hierarchy opens
/// from an offline tab on its captured folders.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class DiskUsageOfflineTabTests : IDisposable
{
    /// <summary>
    /// Shared window helper that opens and scans through KeepHistoryAndScanTwiceAsync; it is
    /// disposed before the temporary root is deleted.
    /// </summary>
    private readonly DiskUsageWindowTests _usage = new();
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own fresh root and data
    /// directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-35-").FullName;

    [AvaloniaFact]
    public async Task AFailedGroupingMeasureOrLocationKeepsItsBoxOnTheShownView()
    {
        // Creating tree/a and taking its parent yields the tree folder with one subfolder, a.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        // One file at the top and one inside a give the two file paths that the scan waits for.
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        // The data root is kept apart from the scanned tree so the profile's files are not
        // counted. The call returns after the second scan reports "File paths: 2".
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 2");
        // Collects every acquired handle so that a step in the test and the finally block can both
        // release them.
        var held = new List<IDisposable>();
        try
        {
            // Opens history row 0 as an offline tab; its grouping box starts at No grouping, which
            // the next search relies on.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            // Only the shown tab's box is effectively visible, so this finds the offline tab's box
            // and not a hidden live one.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.SelectedItem?.ToString() == "No grouping");
            // Other analysis tabs hold the whole native-handle budget, so the grouping cannot be built.
            try { while (true) held.Add(AnalysisNativeHandles.Acquire()); }
            catch (IOException) { }
            // Changing the selection asks for a new grouping, which fails because no handle is
            // left.
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
            // The failure is reported by a message that starts with this prefix, and the old view
            // stays on screen.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("The previous view remains displayed. Analysis already holds its limit", StringComparison.Ordinal) == true);
            // The box must return to the grouping still shown, not keep the choice that failed.
            Assert.Equal("No grouping", grouping.SelectedItem?.ToString());
            // The measure and location boxes are then changed while the pool is still empty. Each
            // must settle on the expected text for index 1.
            foreach (var (name, shown) in new[] { ("Measure", "On disk — reported"), ("Captured location", "All locations") })
            {
                // Boxes are found by their automation name because their selected text changes in
                // this loop.
                var box = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && AutomationProperties.GetName(c) == name);
                box.SelectedIndex = 1;
                await DesktopStartTests.Until(() => box.SelectedItem?.ToString() == shown, () => "The box shows " + box.SelectedItem);
            }
            // Releasing the handles lets the same regroup succeed. The visible ".dat" row proves
            // it did.
            held.ForEach(handle => handle.Dispose());
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == ".dat" && t.IsEffectivelyVisible);
        }
        finally { held.ForEach(handle => handle.Dispose()); disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task FolderHierarchyInAnOfflineTabShowsTheCapturedFolders()
    {
        // Only a/two.dat is written, so both scans report one file path.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        // After this call the live tab is shown with File-type family selected, which the next
        // search matches.
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        var held = new List<IDisposable>();
        try
        {
            // Saved from the live tab with Folder hierarchy shown, then opened from a history tab.
            var live = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.SelectedItem?.ToString() == "File-type family");
            live.SelectedItem = live.Items.OfType<object>().Single(item => item.ToString() == "Folder hierarchy");
            // "All locations" appears once the folder hierarchy view has been built.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "All locations" && t.IsEffectivelyVisible);
            // Save… and then Save new inventory write the analysis. The "Saved" status confirms
            // the write finished before the saved analysis is opened.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save new inventory")));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Saved", StringComparison.Ordinal) == true);
            // Opens a history tab first, so the saved analysis is opened from an offline tab.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            // The count of 1 waits for the first "tree (saved)" tab.
            await OpenSavedAsync(disk, 1);
            // The saved tab must open on the grouping it was saved with, Folder hierarchy, and
            // show its captured folders.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.SelectedItem?.ToString() == "Folder hierarchy");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Explore folder" && t.IsEffectivelyVisible);
            // The loop switches back and forth twice, so each grouping has to build again from the
            // saved data every time.
            foreach (var (choice, row) in new[] { ("Filename extension", ".dat"), ("Folder hierarchy", "Explore folder"), ("Filename extension", ".dat"), ("Folder hierarchy", "Explore folder") })
            {
                grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == choice);
                await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == row && t.IsEffectivelyVisible);
                Assert.Equal(choice, grouping.SelectedItem?.ToString());
            }
            // A grouping that cannot be built leaves the box on the folder hierarchy still shown.
            try { while (true) held.Add(AnalysisNativeHandles.Acquire()); }
            catch (IOException) { }
            // With the pool empty, the switch to extensions fails and the box must stay on Folder
            // hierarchy.
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("The previous view remains displayed.", StringComparison.Ordinal) == true);
            Assert.Equal("Folder hierarchy", grouping.SelectedItem?.ToString());
        }
        finally { held.ForEach(handle => handle.Dispose()); disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task TwoOfflineTabsHoldTheProfileDirectoriesOnce()
    {
        // A single top-level file is enough here, because the test counts directory descriptors,
        // not rows.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        string data = Path.Join(_root, "data");
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, data, "File paths: 1");
        try
        {
            // Two offline tabs from history rows 0 and 1 both use the same profile directories.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 1);
            // Profile directories sit under the data root at Default/data.
            string profile = Path.Join(data, "Default", "data");
            // Polls until the snapshots and scratch directories are each held by exactly one open
            // descriptor, so both tabs share one handle per directory. On timeout the message
            // gives both counts.
            await DesktopStartTests.Until(() => Descriptors(Path.Join(profile, "analysis", "snapshots")) == 1 && Descriptors(Path.Join(profile, "scratch", "analysis")) == 1,
                () => Descriptors(Path.Join(profile, "analysis", "snapshots")) + " snapshots, " + Descriptors(Path.Join(profile, "scratch", "analysis")) + " scratch");
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task HistoryWithNoHandlesLeftSaysSo()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 1");
        var held = new List<IDisposable>();
        try
        {
            // One offline tab is opened first. The pool is then emptied, so History… cannot get a
            // handle.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            try { while (true) held.Add(AnalysisNativeHandles.Acquire()); }
            catch (IOException) { }
            // Pressing History… with no handle left must show an explanation rather than open a
            // tab.
            DiskUsageWindowTests.Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "History…") && b.IsEffectivelyVisible));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "History unavailable");
        }
        finally { held.ForEach(handle => handle.Dispose()); disk.ForceClose(); again.Close(); }
    }

    [AvaloniaFact]
    public async Task EightAnalysisTabsOpenTogetherAndStillGroupAndOpenSaved()
    {
        // The sizes 20000 and 10000 total 30000 bytes; 30000 / 1024 ≈ 29.3, so the summary later
        // reads "29.3 KB".
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[20000]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[10000]);
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, Path.Join(_root, "data"), "File paths: 2");
        try
        {
            // Saves once, and every saved tab opened below comes from this one saved analysis.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save new inventory")));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Saved", StringComparison.Ordinal) == true);
            // Two live tabs (the scan and its rescan), two history tabs and three saved ones.
            for (int row = 0; row < 2; row++) await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, row);
            // Each call waits for the running count of "tree (saved)" tabs, from 1 to 3. Together
            // with two live and two history tabs that makes seven.
            for (int saved = 1; saved <= 3; saved++) await OpenSavedAsync(disk, saved);
            // Regroups the third saved tab while seven tabs are open.
            await RegroupAsync(disk);
            // The fourth saved tab is the eighth analysis tab, the limit of open analyses.
            await OpenSavedAsync(disk, 4);
            // The eighth tab must still compute its summary: 2 files and 29.3 KB of file size.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "2 files · 29.3 KB of file size" && t.IsEffectivelyVisible);
            // Regrouping still works with all eight tabs open.
            await RegroupAsync(disk);
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    /// <summary>Open saved… with the saved analysis; waits for the <paramref name="count"/>th saved tab.</summary>
    private static async Task OpenSavedAsync(DiskSpaceWindow disk, int count)
    {
        // Open saved… and then Browse saved analyses lead to the list of saved analyses.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open saved…") && b.IsEffectivelyVisible));
        // The list is awaited until it has items, and its first entry is then selected.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Browse saved analyses")));
        (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Saved analyses" && c.ItemCount > 0)).SelectedIndex = 0;
        // Open observations opens the selection as a new saved tab.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open observations") && b.IsEffectivelyEnabled));
        // Waits until exactly count text blocks start with "tree (saved)", one per saved tab. On
        // timeout the message shows the last 40 non-empty texts.
        await DesktopStartTests.Until(() => disk.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text?.StartsWith("tree (saved)", StringComparison.Ordinal) == true) == count,
            () => string.Join(" / ", disk.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t?.Length > 0).TakeLast(40)));
    }

    /// <summary>The shown saved tab, grouped by file-type family, regrouped by filename extension.</summary>
    private static async Task RegroupAsync(DiskSpaceWindow disk)
    {
        // A new saved tab starts at File-type family, and only the shown tab's box is visible, so
        // this finds the newest tab.
        var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.SelectedItem?.ToString() == "File-type family");
        grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
        // A visible ".dat" row shows that the extension grouping was built.
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == ".dat" && t.IsEffectivelyVisible);
    }

    /// <summary>How many open descriptors of this process name the folder.</summary>
    private static int Descriptors(string folder) => Directory.GetFileSystemEntries("/proc/self/fd").Count(fd =>
    {
        // Each entry under /proc/self/fd is a link to the opened object, and its target is
        // compared to the folder as an exact string. An entry closed while the list is read throws
        // IOException and is not counted.
        try { return new FileInfo(fd).LinkTarget == folder; }
        catch (IOException) { return false; }
    });

    /// <summary>
    /// Disposes the helper's windows and state first, then deletes the root. An IOException from
    /// files still in use is ignored so cleanup cannot fail a test.
    /// </summary>
    public void Dispose()
    {
        _usage.Dispose();
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
