/*
 * Tests the disk-usage window by opening it through a fresh main window's window service, scanning
 * a small tree at once, and pressing its buttons by raising Click events and running the
 * dispatcher. OpenAndScanAsync and KeepHistoryAndScanTwiceAsync return the main and disk windows,
 * which every test closes in finally. KeepHistoryAndScanTwiceAsync first turns history on in
 * Settings, then scans and rescans until two history files exist. MarkAsync, HoldProfileDiskAsync,
 * Click and the two open helpers are internal so DiskUsageHistoryExportTests reuses them, and
 * Dispose deletes the temp root that also holds the default app data.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;
using Xunit;

namespace LanteZo.Tests.App;

/// <summary>
/// The disk-usage window as Tools > Disk usage opens it from the desktop app, headless, on a tree
/// of known sizes: its buttons and dialogs are pressed as a user presses them.
/// </summary>
public sealed class DiskUsageWindowTests : IDisposable
{
    /// <summary>
    /// Holds the tree and, unless a caller passes another, the app's data root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-app-").FullName;

    /// <summary>
    /// Save, change the tree, rescan and compare, then check the comparison memory is freed when
    /// its tab closes.
    /// </summary>
    [AvaloniaFact]
    public async Task ACompareAfterAChangeShowsTheGrowthAndClosingItFreesTheComparison()
    {
        // Four files: three 8192-byte .dat files and big.bin.
        var tree = Tree();
        var (main, disk) = await OpenAndScanAsync(tree, "File paths: 4");
        try
        {
            // Save new inventory writes a .fcdsa file; this saved analysis is the Previous side of
            // every comparison below.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save new inventory")));
            // The status text names the saved .fcdsa file.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("Saved", StringComparison.Ordinal) == true && t.Text.Contains(".fcdsa", StringComparison.Ordinal));
            // 40960 bytes is 40 × 1024, the '+40 KB' checked below; the rescan then counts five
            // file paths.
            File.WriteAllBytes(Path.Join(tree, "a", "added.bin"), new byte[40960]);
            // Rescan all opens the rescan that the comparison is made against.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Rescan all") && b.IsEffectivelyEnabled));
            // Five file paths confirm the rescan saw added.bin.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("File paths: 5", StringComparison.Ordinal) == true);

            // Maps the saved root to the current one and compares.
            await CompareWithSavedAsync(disk);
            // The leading newline matches the net change as its own line within a longer text.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("\nObserved net change: +40 KB", StringComparison.Ordinal) == true);
            // One row is added and the others show no change.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "+ Added · observed change");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "No observed metadata change · observed change");
            // File size counts the added bytes exactly.
            (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Comparison metric" && c.IsEffectivelyEnabled)).SelectedIndex = 0;
            // The header confirms metric index 0 is File size before the net change is checked
            // again.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Compare observations · File size");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("\nObserved net change: +40 KB", StringComparison.Ordinal) == true);

            // While it is open the rescan's tab refuses another comparison; the line goes once one is shown.
            (await DesktopStartTests.Find<TabItem>(disk, t => Equals(t.Header, "tree (rescan)"))).IsSelected = true;
            // A second comparison from the rescan tab is refused while the first comparison tab is
            // still open.
            await CompareWithSavedAsync(disk);
            // The refusal names the bounded comparison memory budget.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Comparison unavailable: The bounded comparison memory budget", StringComparison.Ordinal) == true);
            // The comparison's memory is given back when its tab closes, so another comparison starts.
            Click(await DesktopStartTests.Find<Button>(disk, b => AutomationProperties.GetName(b)?.StartsWith("Close tree (comparison)", StringComparison.Ordinal) == true));
            // Closing the comparison tab brings up Discard comparison, which is pressed to drop
            // it.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Discard comparison")));
            // Back on a five-path view before comparing again.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("File paths: 5", StringComparison.Ordinal) == true);
            // With the first comparison gone, the same comparison now succeeds.
            await CompareWithSavedAsync(disk);
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("\nObserved net change: +40 KB", StringComparison.Ordinal) == true);
            (await DesktopStartTests.Find<TabItem>(disk, t => Equals(t.Header, "tree (rescan)"))).IsSelected = true;
            // Reselecting the rescan tab shows its own five-path text.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("File paths: 5", StringComparison.Ordinal) == true && t.IsEffectivelyVisible);
            // No 'Comparison unavailable' text is left anywhere in the window, hidden or not.
            Assert.DoesNotContain(disk.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Comparison unavailable", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// A failed open followed by a successful open of the saved inventory.
    /// </summary>
    [AvaloniaFact]
    public async Task AFailedOpenLineGoesOnceASavedAnalysisOpens()
    {
        // Scans the four-file tree under the default data root.
        var (main, disk) = await OpenAndScanAsync(Tree(), "File paths: 4");
        try
        {
            // The inventory saved here is the file the second open finds.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save new inventory")));
            // Waits for the saved .fcdsa name in the status.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains(".fcdsa", StringComparison.Ordinal) == true);
            // A missing name fails; the saved name, prefilled next time, opens.
            var open = (await DesktopStartTests.Find<AnalysisActions>(disk, m => m.IsEffectivelyVisible)).Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "Open saved…"));
            // The first open is given missing.fcdsa and fails with the not-opened line.
            Click(open);
            (await DesktopStartTests.Find<TextBox>(disk, t => AutomationProperties.GetName(t) == "Saved inventory filename")).Text = "missing.fcdsa";
            // Open observations tries the typed name.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open observations") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Inventory was not opened: ", StringComparison.Ordinal) == true);
            // The second open types nothing and relies on the name already in the box.
            Click(open);
            // A success shows up as a 'tree (imported)' tab.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open observations") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TabItem>(disk, t => Equals(t.Header, "tree (imported)"));
            (await DesktopStartTests.Find<TabItem>(disk, t => Equals(t.Header, "tree"))).IsSelected = true;
            // Back on the first tab, its own four-path text is visible.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("File paths: 4", StringComparison.Ordinal) == true && t.IsEffectivelyVisible);
            // The failure line is absent from every text block, not just hidden.
            Assert.DoesNotContain(disk.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Inventory was not opened", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// Settings turn history on with a maximum of two, then two scans fill it.
    /// </summary>
    [AvaloniaFact]
    public async Task HistoryTurnedOnInSettingsIsKeptAndListsEachFinishedScan()
    {
        var tree = Tree();
        string data = Path.Join(_root, "data");
        // Passing 2 sets the maximum through the Settings number box before the two scans.
        var (again, disk) = await KeepHistoryAndScanTwiceAsync(tree, data, "File paths: 4", 2);
        try
        {
            // The settings file under the data root's Default profile records the chosen maximum.
            Assert.Contains("\"MaximumEntries\": 2", File.ReadAllText(Path.Join(data, "Default", "settings", "settings.json")));
            var actions = await DesktopStartTests.Find<AnalysisActions>(disk, m => m.IsEffectivelyVisible);
            // History… is taken from the visible actions menu.
            Click(actions.Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "History…")));
            // Both kept entries fit on the first page.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Rows 1-2 of 2.", StringComparison.Ordinal) == true);
            // The empty page past the end is counted from the page's offset, clamped to the row count.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Next page")));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Rows 2-2 of 2.", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    /// <summary>
    /// Folder hierarchy versus no grouping on the same captured tree.
    /// </summary>
    [AvaloniaFact]
    public async Task FolderHierarchyGroupingShowsTheCapturedFolders()
    {
        var tree = Tree();
        var (main, disk) = await OpenAndScanAsync(tree, "File paths: 4");
        try
        {
            // The grouping combo is found by having a Folder hierarchy item.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.Items.OfType<object>().Any(item => item.ToString() == "Folder hierarchy"));
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Folder hierarchy");
            // 'All locations' is the root row of the folder hierarchy.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "All locations");
            // The folder tree is no grouped view: at its top, the one location's row, no "Show in
            // captured folder" leads out of it.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "100.0 %" && t.IsEffectivelyVisible);
            // Only visible buttons count here.
            Assert.DoesNotContain(disk.GetVisualDescendants().OfType<Button>(), b => Equals(b.Content, "Show in captured folder") && b.IsEffectivelyVisible);
            // Without grouping the table is that folder tree too, so the folder shown refreshes as a branch.
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "No grouping");
            // big.bin, the largest file, shows as a row of the plain folder table.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "big.bin" && t.IsEffectivelyVisible);
            // The branch refresh button is enabled for this folder tree.
            await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Refresh branch") && b.IsEffectivelyEnabled);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// Mouse and keyboard marking in the no-grouping table.
    /// </summary>
    [AvaloniaFact]
    public async Task CtrlAndShiftClicksAndShiftArrowsMarkTableRows()
    {
        // Four-file tree: big.bin and one.dat at the top, two .dat files in a.
        var (main, disk) = await OpenAndScanAsync(Tree(), "File paths: 4");
        try
        {
            // No grouping makes the table the folder tree, whose rows are AnalysisTreeItem
            // entries.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.Items.OfType<object>().Any(item => item.ToString() == "No grouping"));
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "No grouping");
            // Marks are counted from the check boxes inside this visible table.
            var table = await DesktopStartTests.Find<AnalysisTreeTable>(disk, t => t.IsEffectivelyVisible);
            // Waits for one.dat so every row Press needs is laid out.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "one.dat" && t.IsEffectivelyVisible);
            // Counts checked boxes among the table's visual descendants.
            int Marked() => table.GetVisualDescendants().OfType<CheckBox>().Count(c => c.IsChecked == true);
            // Presses two pixels inside a row's name text, translated to window coordinates, with
            // the given modifiers, then runs queued UI jobs so the click takes effect before the
            // next check.
            void Press(string name, RawInputModifiers modifiers)
            {
                var point = table.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == name).TranslatePoint(new Point(2, 2), disk)!.Value;
                disk.MouseDown(point, MouseButton.Left, modifiers);
                disk.MouseUp(point, MouseButton.Left, modifiers);
                Dispatcher.UIThread.RunJobs();
            }
            // Rows by size: big.bin, a, one.dat. A click focuses big.bin and marks nothing; a
            // Shift-click on one.dat marks the three rows from big.bin to it.
            Press("big.bin", RawInputModifiers.None);
            // A plain click focuses without marking.
            Assert.Equal(0, Marked());
            Press("one.dat", RawInputModifiers.Shift);
            // The status text confirms three marks before the check boxes are counted.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Marked rows: 3.", StringComparison.Ordinal) == true);
            Assert.Equal(3, Marked());
            // Ctrl-click takes big.bin's mark away; Shift+Down from it marks big.bin and a.
            Press("big.bin", RawInputModifiers.Control);
            // a and one.dat keep their marks after big.bin's is removed.
            Assert.Equal(2, Marked());
            // Shift+Down from the focused big.bin extends the range to a.
            disk.KeyPress(Key.Down, RawInputModifiers.Shift, PhysicalKey.ArrowDown, null);
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Marked rows: 2.", StringComparison.Ordinal) == true);
            // Three boxes are checked afterwards: a and one.dat from before plus big.bin again.
            Assert.Equal(3, Marked());
            // A plain Down goes on from a to one.dat and marks nothing.
            disk.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            // RunJobs applies the key press before the focused item is read.
            Dispatcher.UIThread.RunJobs();
            // The focused item moves on to one.dat.
            Assert.Equal("one.dat", (table.SelectedItem as AnalysisTreeItem)?.Name);
            // Marks are unchanged by a plain Down.
            Assert.Equal(3, Marked());
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// In a history view, marking from a focused group member marks the whole group.
    /// </summary>
    [AvaloniaFact]
    public async Task MarkCurrentMembersMarksTheWholeGroupWhileAMemberIsFocused()
    {
        // Two kept scans, so OpenHistoryAsync finds the two-row history list.
        var (main, disk) = await KeepHistoryAndScanTwiceAsync(Tree(), Path.Join(_root, "data"), "File paths: 4");
        try
        {
            // A history entry opens in an indexed tab; there the .dat group is explored and one.dat focused.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            // The history tab's visible grouping combo starts at No grouping.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.SelectedItem?.ToString() == "No grouping");
            // Filename extension puts the three .dat files under a '.dat' group.
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
            // The visible list of captured entries shows the groups.
            var list = await DesktopStartTests.Find<ListBox>(disk, l => AutomationProperties.GetName(l) == "Captured entries" && l.IsEffectivelyVisible);
            // Waits until the .dat group has been listed.
            await DesktopStartTests.Until(() => list.Items.OfType<AnalysisDatasetGroup>().Any(g => g.Definition.Label == ".dat"));
            list.SelectedItem = list.Items.OfType<AnalysisDatasetGroup>().Single(g => g.Definition.Label == ".dat");
            // Explore group replaces the groups with the group's members.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Explore group") && b.IsEffectivelyEnabled));
            // Three rows: one.dat, two.dat and other.dat.
            await DesktopStartTests.Until(() => list.Items.OfType<AnalysisDatasetGroupRow>().Count() == 3);
            // Focuses the first member only.
            list.SelectedItem = list.Items.OfType<AnalysisDatasetGroupRow>().First();
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Mark current members") && b.IsEffectivelyEnabled));
            // The button marks the group's three members, not just the focused one.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Captured 3 real group members.", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// A Shift press and release mark a range; after release a pointer move marks nothing.
    /// </summary>
    [AvaloniaFact]
    public async Task AShiftDragRangeEndsWithItsPointerCapture()
    {
        // Two kept scans, so the history entry can be opened.
        var (main, disk) = await KeepHistoryAndScanTwiceAsync(Tree(), Path.Join(_root, "data"), "File paths: 4");
        try
        {
            // A history entry opens in an indexed tab; its captured folder lists big.bin, a and one.dat.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            // The visible list of captured entries in the history tab.
            var list = await DesktopStartTests.Find<ListBox>(disk, l => AutomationProperties.GetName(l) == "Captured entries" && l.IsEffectivelyVisible);
            // The list first shows a single row, the captured root.
            await DesktopStartTests.Until(() => list.ItemCount == 1);
            list.SelectedIndex = 0;
            // Explore folder lists the root's three top entries.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Explore folder") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Until(() => list.ItemCount == 3);
            // Brings the list into view so its rows are laid out and can be located by position.
            list.BringIntoView();
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "one.dat" && t.IsEffectivelyVisible);
            // Marked counts checked boxes in the list; At gives a window point two pixels inside a
            // row's name text.
            int Marked() => list.GetVisualDescendants().OfType<CheckBox>().Count(c => c.IsChecked == true);
            Point At(string name) => list.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == name).TranslatePoint(new Point(2, 2), disk)!.Value;
            // A Shift press at the list's top released on one.dat marks the three rows; the release ends the capture.
            disk.MouseDown(list.TranslatePoint(new Point(20, 5), disk)!.Value, MouseButton.Left, RawInputModifiers.Shift);
            // The release on one.dat ends the Shift range started at the list's top.
            disk.MouseUp(At("one.dat"), MouseButton.Left, RawInputModifiers.Shift);
            await DesktopStartTests.Until(() => Marked() == 3);
            // Clearing the marks means any mark seen later would come from the move alone.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Clear marks") && b.IsEffectivelyEnabled));
            // The range is over: the pointer passing over one.dat again marks nothing.
            disk.MouseMove(At("one.dat"), RawInputModifiers.None);
            // Fifty rounds of running jobs with 20 ms delays, about a second, give a still-active
            // range time to mark one.dat.
            for (int i = 0; i < 50; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
            // No mark came from passing over one.dat.
            Assert.Equal(0, Marked());
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// Cancelling a duplicate estimate that waits for a busy disk opens no review.
    /// </summary>
    [AvaloniaFact]
    public async Task CancelingTheDuplicateEstimateOfAHistoryViewOpensNoReview()
    {
        // Two kept scans, so a history entry can be opened.
        var (main, disk) = await KeepHistoryAndScanTwiceAsync(Tree(), Path.Join(_root, "data"), "File paths: 4");
        // busy gates the held disk turn; using disposes it after finally has set it and awaited
        // the hold.
        using var busy = new ManualResetEventSlim();
        // held stays null until the disk turn is taken, so finally awaits it only when it exists.
        Task? held = null;
        try
        {
            // Opens the first history entry in its own tab.
            await DiskUsageHistoryExportTests.OpenHistoryAsync(disk, 0);
            // Marks every file in the scope, four file paths, so duplicate review has candidates.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Mark matching files in this scope") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Marked 4 matching file paths", StringComparison.Ordinal) == true);
            // The profile's disk is busy with other analysis work, so the estimate waits; Cancel stops it.
            held = await HoldProfileDiskAsync(main, busy);
            // Review starts the estimate, which has to wait while the disk turn is held.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review duplicate candidates") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled));
            // The waiting text shows that the estimate has started.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Estimating duplicate content reads");
            // The button text includes its access-key underscore.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "_Cancel") && b.IsEffectivelyVisible));
            // Releasing the hold and awaiting it ends the other work before the checks below.
            busy.Set();
            await held;
            // No review opens, and the view takes the next command.
            await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review duplicate candidates") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);
            // No 'Duplicate review' text appears after the cancel.
            Assert.DoesNotContain(disk.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Duplicate review");
        }
        finally { busy.Set(); if (held is not null) await held; disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// The three same-size .dat files are reviewed as duplicate candidates.
    /// </summary>
    [AvaloniaFact]
    public async Task MarkedSameSizeFilesAreReviewedAsDuplicateCandidates()
    {
        var tree = Tree();
        var (main, disk) = await OpenAndScanAsync(tree, "File paths: 4");
        try
        {
            // ext:dat matches and marks the three 8192-byte .dat files.
            await MarkAsync(disk, "ext:dat", 3);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review duplicate candidates…") && b.IsEffectivelyEnabled));
            // All three marks come from the one captured location.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Marked entries · 3 across 1 captured locations");
            // 3 × 8192 = 24,576 bytes: one read for each of the three candidates, including the
            // two identical files.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Estimated primary-content reads · 24,576 B for 3 distinct candidate objects.");
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// Marked files put into the basket open its cleanup review.
    /// </summary>
    [AvaloniaFact]
    public async Task BasketActionsOpenTheCleanupReviewOfTheBasket()
    {
        var tree = Tree();
        var (main, disk) = await OpenAndScanAsync(tree, "File paths: 4");
        try
        {
            // Marks the three .dat files.
            await MarkAsync(disk, "ext:dat", 3);
            // The marks go into the review basket, whose actions open Review cleanup.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Add to review basket") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review basket actions…") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Review cleanup");
            var action = await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Cleanup action");
            // Four cleanup actions are offered, and the first is preselected.
            Assert.Equal(4, action.ItemCount);
            Assert.Equal(0, action.SelectedIndex);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>Three same-size .dat files (two of them identical) and a larger file, in two folders.</summary>
    private string Tree()
    {
        // Builds the tree under _root/tree with its subfolder a.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        Directory.CreateDirectory(Path.Join(tree, "a"));
        // Random seeded with 7 gives the same bytes every run; one.dat and two.dat share them.
        var same = new byte[8192];
        new Random(7).NextBytes(same);
        File.WriteAllBytes(Path.Join(tree, "one.dat"), same);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), same);
        // other.dat has the same size but is all zero bytes, so its content differs.
        File.WriteAllBytes(Path.Join(tree, "a", "other.dat"), new byte[8192]);
        // big.bin, at 65536 bytes, is the largest row and sorts first by size.
        File.WriteAllBytes(Path.Join(tree, "big.bin"), new byte[65536]);
        return tree;
    }

    /// <summary>Turns rolling history on in Settings (keeping <paramref name="maximum"/> entries, if given), then
    /// opens the tree's analysis and rescans it, so that two history entries are kept.</summary>
    internal async Task<(MainWindow Main, DiskSpaceWindow Disk)> KeepHistoryAndScanTwiceAsync(string tree, string data, string finished, int? maximum = null)
    {
        // The running headless app builds the main windows.
        var app = (LanteZo.App.App)Application.Current!;
        // This first main window on the data root is only for Settings and is closed before the
        // scan window opens.
        var main = app.CreateMainWindow(new DesktopStartOptions(DataRoot: data, Left: tree, Right: tree));
        main.Show();
        try
        {
            // The app.settings command opens the settings view.
            main.Model.Execute("app.settings");
            (await DesktopStartTests.Find<TabItem>(main, t => Equals(t.Header, "Disk usage history"))).IsSelected = true;
            (await DesktopStartTests.Find<CheckBox>(main, c => Equals(c.Content, "Keep rolling disk-space analysis history"))).IsChecked = true;
            // The number box is found by showing 10, so the change relies on that value being
            // shown first.
            if (maximum is { } entries) (await DesktopStartTests.Find<NumericUpDown>(main, n => n.Value == 10)).Value = entries;
            // RunJobs applies the checkbox and number changes before Save.
            Dispatcher.UIThread.RunJobs();
            Click(await DesktopStartTests.Find<Button>(main, b => Equals(b.Content, "Save")));
            // After Save, the Enable history and pruning button confirms the change.
            Click(await DesktopStartTests.Find<Button>(main, b => Equals(b.Content, "Enable history and pruning")));
            // Waits for the settings file to show Enabled true, so the next window sees history
            // on.
            await DesktopStartTests.Until(() => File.ReadAllText(Path.Join(data, "Default", "settings", "settings.json")).Contains("\"Enabled\": true", StringComparison.Ordinal));
        }
        finally { main.Close(); }
        // A second main window on the same data root opens and scans the tree.
        var (again, disk) = await OpenAndScanAsync(tree, finished, data);
        // Rescan all adds the second history entry.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Rescan all") && b.IsEffectivelyEnabled));
        // Waits for exactly two history-* files under the Default profile's analysis history
        // folder.
        await DesktopStartTests.Until(() => Directory.GetFiles(Path.Join(data, "Default", "data", "analysis", "history"), "history-*").Length == 2);
        return (again, disk);
    }

    /// <summary>As Tools > Disk usage with the scan started at once; waits for the finished result.</summary>
    internal async Task<(MainWindow Main, DiskSpaceWindow Disk)> OpenAndScanAsync(string tree, string finished, string? data = null)
    {
        // The running headless app builds the main window.
        var app = (LanteZo.App.App)Application.Current!;
        // Both panes point at the tree, with the data root under _root unless one is given.
        var main = app.CreateMainWindow(new DesktopStartOptions(DataRoot: data ?? Path.Join(_root, "data"), Left: tree, Right: tree));
        main.Show();
        // startAtOnce starts the scan of the single tree as the window opens.
        main.Model.Services.Windows.Open([tree], null, startAtOnce: true);
        // The ! asserts the service now holds the disk-usage window just opened.
        var disk = main.Model.Services.Windows.Window!;
        // Both the caller's count text and 'Finished.' must appear, so later steps see a completed
        // scan.
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains(finished, StringComparison.Ordinal) == true);
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Finished.");
        return (main, disk);
    }

    /// <summary>
    /// Searches for the query, waits for its match count, then marks every file in the scope.
    /// </summary>
    internal static async Task MarkAsync(DiskSpaceWindow disk, string query, int matches)
    {
        // The search box is found by its watermark prefix.
        var search = await DesktopStartTests.Find<TextBox>(disk, t => t.Watermark?.ToString()?.StartsWith("Search within observations", StringComparison.Ordinal) == true);
        search.Text = query;
        // Enter runs the query.
        search.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
        // The match count is checked as the suffix of a status text.
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.EndsWith("File paths: " + matches, StringComparison.Ordinal) == true);
        // The Mark… menu holds the marking command.
        var mark = await DesktopStartTests.Find<AnalysisCommandMenu>(disk, m => Equals(m.Content, "Mark…"));
        // Waits until the command shows enabled, since it may lag behind the search result.
        await DesktopStartTests.Until(() => mark.Commands.Children.OfType<Button>().Any(b => Equals(b.Content, "Mark matching files in this scope") && b.IsEnabled));
        Click(mark.Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "Mark matching files in this scope")));
        // Callers go on only after a 'Marked ' status appears.
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Marked ", StringComparison.Ordinal) == true);
    }

    /// <summary>Takes the profile disk's turn for analysis work, as other analysis work does, and keeps it until
    /// <paramref name="busy"/> is set; returns once the turn is held.</summary>
    internal static async Task<Task> HoldProfileDiskAsync(MainWindow main, ManualResetEventSlim busy)
    {
        // The main window's services give the I/O scheduler and the profile paths.
        var services = main.Model.Services;
        var started = new ManualResetEventSlim();
        // Runs work through AnalysisIo keyed by the device of the analysis snapshots directory;
        // the work sets started, then blocks until busy is set or 30 seconds pass.
        var held = AnalysisIo.Run(services.Io, new AnalysisIoDevices(LanteZo.Core.FileSystem.PathUtil.GetDeviceKey(services.Paths.AnalysisSnapshotsDirectory)),
            _ => { started.Set(); return busy.Wait(30_000); });
        // Returns only once started is set, that is while the turn is held.
        await DesktopStartTests.Until(() => started.IsSet);
        return held;
    }

    /// <summary>Compare… with the saved analysis as Previous, its one root mapped to the current root.</summary>
    private static async Task CompareWithSavedAsync(DiskSpaceWindow disk)
    {
        // Compare… is pressed only when enabled.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Compare…") && b.IsEffectivelyEnabled));
        // Browse saved analyses lists the saved inventories.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Browse saved analyses")));
        (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Saved analyses" && c.ItemCount > 0)).SelectedIndex = 0;
        // Compare observations then asks for a root mapping.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Compare observations") && b.IsEffectivelyEnabled));
        // The mapping combo is the one whose first item is Leave unmapped; index 1 picks the first
        // real target.
        var map = await DesktopStartTests.Find<ComboBox>(disk, c => c.Items.OfType<object>().FirstOrDefault()?.ToString() == "Leave unmapped");
        map.SelectedIndex = 1;
        // The mapped comparison starts.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Compare mapped observations") && b.IsEffectivelyEnabled));
    }

    /// <summary>
    /// Presses a button by raising its Click event rather than a pointer press.
    /// </summary>
    internal static void Click(Button button)
    {
        // Raises the routed Click event on the button itself.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs queued dispatcher jobs so the click's handlers finish before the next lookup.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Deletes the temp root.
    /// </summary>
    public void Dispose()
    {
        // It holds any trees and default data roots; an IOException from files still held open is
        // ignored.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
