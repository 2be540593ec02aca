/*
 * Headless Avalonia tests that use the disk-usage window the way a user would: they find buttons,
 * boxes and lists by content or automation name, act on them, and wait for the texts the window
 * shows. Each test scans a small tree, either live through the shared helper or through a
 * private-index scan opened as a recorded result by OpenRecordedResultAsync. They cover marks
 * under Folder hierarchy, candidate recipes, refused hashing and cleanup, rescans, and the
 * inspector's alias pages. Refusal texts are compared with what a fresh AnalysisCapabilities
 * reports for the verb, so the tests follow that type's reasons. PreviewRecipeAsync runs a recipe
 * preview that several tests reuse.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;
using Xunit;
using static LanteZo.Tests.App.DiskUsageWindowTests;

namespace LanteZo.Tests.App;

/// <summary>
/// In the disk-usage window, headless, as a user meets them: marks under Folder hierarchy,
/// the recipes that read markers or allocation, the reasons shown for refused file actions, and
/// Rescan all from a recorded tab keeping its folder and focus, and the inspector paging a file's aliases.
/// </summary>
public sealed class DiskUsageRecordedResultTests : IDisposable
{
    /// <summary>
    /// Helper that opens and scans windows, disposed before this class deletes its root.
    /// </summary>
    private readonly DiskUsageWindowTests _usage = new();
    /// <summary>
    /// xUnit creates an instance for each test, so every test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-23-").FullName;

    [AvaloniaFact]
    public async Task FolderHierarchyCountsFilteredMarksInTheirScope()
    {
        // Three files, two of them .dat (one in a, one at the top) and one .bin, give three file
        // paths.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "big.bin"), new byte[65536]);
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 3");
        try
        {
            // Finds the grouping box by the option it offers, because its current selection is not
            // fixed here.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.Items.OfType<object>().Any(item => item.ToString() == "Folder hierarchy"));
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Folder hierarchy");
            // "All locations" shows that the folder hierarchy view has been built.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "All locations");
            // Marks through the shared helper with the query ext:dat and expects two marks, the
            // two .dat files.
            await MarkAsync(disk, "ext:dat", 2);
            // The status must count both marks inside the current scope and report that no marked
            // item is hidden by filters.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("2 marked", StringComparison.Ordinal) == true
                && t.Text.Contains("2 in this scope", StringComparison.Ordinal) && t.Text.Contains("0 marked items hidden by filters", StringComparison.Ordinal));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task RecipesThatReadMarkersOrAllocationFindTheirCandidates()
    {
        // Creating tree/proj/obj and going up twice yields the tree folder.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "proj", "obj")).Parent!.Parent!.FullName;
        // A project file with an obj folder holding restore files gives three paths. The restore
        // recipe finds two candidates, the two obj files.
        File.WriteAllText(Path.Join(tree, "proj", "proj.csproj"), "<Project/>");
        File.WriteAllText(Path.Join(tree, "proj", "obj", "project.assets.json"), "{}");
        File.WriteAllText(Path.Join(tree, "proj", "obj", "project.nuget.cache"), "{}");
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 3");
        try
        {
            // The preview of ".NET restore output" must report exactly two candidates and none
            // uncertain.
            await PreviewRecipeAsync(disk, ".NET restore output");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("2 candidates · 0 uncertain", StringComparison.Ordinal) == true);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Close preview")));
            // The allocation recipe reads measured size differences. Only the wording is checked,
            // because the count depends on how the file system allocates.
            await PreviewRecipeAsync(disk, "Logical and allocated size differences");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains("file paths with measured differences · 0 uncertain", StringComparison.Ordinal) == true);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Close preview")));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task RefusedContentReadsAndCleanupShowTheirCapabilityReasons()
    {
        // one.dat and two.dat share a size, while lone.dat's 100 bytes match no other file.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "two.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "lone.dat"), new byte[100]);
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 3");
        try
        {
            // All three files are marked, so the duplicate review sees them all.
            await MarkAsync(disk, "ext:dat", 3);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review duplicate candidates…") && b.IsEffectivelyEnabled));
            // lone.dat is ruled out because no other marked file has its size.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("lone.dat · No separate marked object with this size", StringComparison.Ordinal) == true);
            var capabilities = new AnalysisCapabilities();
            // The two same-size files would need hashing. The window must show the reason
            // AnalysisCapabilities gives for refusing StableHash.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == capabilities.For(AnalysisVerb.StableHash).Reason);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Close review")));
            // Cleanup review must show the refusal reason for Recycle, and is then left with
            // Cancel / Keep files.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review cleanup") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == capabilities.For(AnalysisVerb.Recycle).Reason);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Cancel / Keep files")));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task ARescanTabKeepsItsNumberWhileItsViewChanges()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 1");
        try
        {
            // Two rescans in a row. The second tab gets the suffix " (2)", so both tab titles stay
            // distinct.
            for (int rescan = 0; rescan < 2; rescan++)
            {
                Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Rescan all") && b.IsEffectivelyEnabled));
                await DesktopStartTests.Find<TabItem>(disk, t => Equals(t.Header, rescan == 0 ? "tree (rescan)" : "tree (rescan) (2)") && t.IsSelected);
                // Each rescan must finish before the next one, or the grouping change, starts.
                await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Finished." && t.IsEffectivelyVisible);
            }
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.Items.OfType<object>().Any(item => item.ToString() == "Folder hierarchy"));
            // The view is changed on the second rescan's tab.
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Folder hierarchy");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "All locations" && t.IsEffectivelyVisible);
            // The tab must keep its numbered title after the view changes.
            Assert.Contains(disk.GetVisualDescendants().OfType<TabItem>(), t => Equals(t.Header, "tree (rescan) (2)"));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task APrivateIndexScanOpensItsFinishedRecordedResult()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        // The recorded result opens from a finished private-index scan with No grouping selected.
        var (main, disk) = await OpenRecordedResultAsync(tree);
        try
        {
            // The volume capacity button appears once the recorded result has loaded.
            await DesktopStartTests.Find<Button>(disk, b => b.IsEffectivelyVisible && (b.Content as TextBlock)?.Text?.StartsWith("Volume capacity · ", StringComparison.Ordinal) == true);
            // The recorded result of a finished scan is finished too: its cleanup review gives the capability's reason.
            var mark = await DesktopStartTests.Find<CheckBox>(disk, c => AutomationProperties.GetName(c) is "Mark tree" or "Mark one.dat" && c.IsEffectivelyVisible);
            // The first visible mark box, for the folder or the file, is checked so that Review
            // cleanup is enabled.
            mark.IsChecked = true;
            Click(mark);
            // A recorded result of a finished scan still refuses Recycle, and shows that
            // capability's reason.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review cleanup") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == new AnalysisCapabilities().For(AnalysisVerb.Recycle).Reason);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Cancel / Keep files")));
            // Its duplicate and basket-action buttons open their own reviews.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review duplicate candidates") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            // Its duplicate review shows the StableHash refusal reason.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == new AnalysisCapabilities().For(AnalysisVerb.StableHash).Reason);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Close review")));
            // Adds the marked item to the review basket, then opens the basket's action review.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Add to review basket") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Review basket actions…") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            // The Cleanup action box must offer exactly four actions.
            Assert.Equal(4, (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Cleanup action")).ItemCount);
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Cancel / Keep files")));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task ALiveScansRecipeCandidateIsAddedToTheReviewBasket()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        // A single 100-byte file is the only captured path, so it is the only row the recipe
        // preview can list.
        File.WriteAllBytes(Path.Join(tree, "small.dat"), new byte[100]);
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 1");
        try
        {
            // The allocation recipe runs on this live scan.
            await PreviewRecipeAsync(disk, "Logical and allocated size differences");
            (await DesktopStartTests.Find<ListBox>(disk, l => AutomationProperties.GetName(l) == "Captured recipe candidates")).SelectedIndex = 0;
            // Selecting the first candidate, including it and adding the included ones must add
            // exactly one captured reference.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Include selected candidate") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Add included to review basket") && b.IsEffectivelyEnabled));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Added 1 captured reference to the review basket.");
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task ARecordedResultGroupedByExtensionMarksItsMatchingFiles()
    {
        // Two .dat files and one .bin file: three paths in all, two of them in the .dat group.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "big.bin"), new byte[65536]);
        var (main, disk) = await OpenRecordedResultAsync(tree);
        try
        {
            // The recorded result starts at No grouping and is switched to Filename extension.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.Items.OfType<object>().Any(item => item.ToString() == "Filename extension"));
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
            // The list is found once it holds a group whose label contains "dat".
            var list = await DesktopStartTests.Find<ListBox>(disk, l => l.IsEffectivelyVisible && l.Items.OfType<AnalysisDatasetGroup>().Any(g => g.Definition.Label.Contains("dat", StringComparison.Ordinal)));
            // At All groups every captured file matches; inside the .dat group only its two files.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Mark matching files in this scope") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            // At the all-groups scope all three captured files match.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Marked 3 matching file paths", StringComparison.Ordinal) == true);
            // Marks are cleared so the next count starts from zero.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Clear marks") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            // Selects the .dat group and explores it, which replaces the list items with that
            // group's rows.
            list.SelectedItem = list.Items.OfType<AnalysisDatasetGroup>().First(g => g.Definition.Label.Contains("dat", StringComparison.Ordinal));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Explore group") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            // The .dat group must hold exactly two rows.
            await DesktopStartTests.Until(() => list.Items.OfType<AnalysisDatasetGroupRow>().Count() == 2);
            // Inside the group only its two files match, so the status reads "Marked 2".
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Mark matching files in this scope") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("Marked 2 matching file paths", StringComparison.Ordinal) == true);
            // The rows' mark boxes show the captured marks.
            Assert.True((await DesktopStartTests.Find<CheckBox>(disk, c => AutomationProperties.GetName(c) == "Mark two.dat")).IsChecked);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task RescanAllOpensTheRefreshedResultInTheSameFolderWithTheSameFocus()
    {
        // Folder a holds the 8192-byte two.dat and the 65536-byte big.bin, so two.dat is the
        // smaller file there.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "big.bin"), new byte[65536]);
        var (main, disk) = await OpenRecordedResultAsync(tree);
        try
        {
            // The recorded result opens with hierarchy rows, and this is its list.
            var list = await DesktopStartTests.Find<ListBox>(disk, l => l.IsEffectivelyVisible && l.Items.OfType<AnalysisHierarchyRow>().Any());
            // Into a, where two.dat, the smaller file, is focused.
            foreach (var name in new[] { "a", "two.dat" })
            {
                // Each name is awaited first, because the rows of a newly explored folder appear
                // asynchronously.
                await DesktopStartTests.Until(() => list.Items.OfType<AnalysisHierarchyRow>().Any(r => r.Path.Name == name));
                list.SelectedItem = list.Items.OfType<AnalysisHierarchyRow>().Single(r => r.Path.Name == name);
                // Only the folder a is explored. two.dat is just selected, which gives the focus
                // that the rescan must keep.
                if (name != "two.dat") Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Explore folder") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            }
            // A file added after the recorded scan must appear only in the refreshed result.
            File.WriteAllBytes(Path.Join(tree, "a", "added.bin"), new byte[4096]);
            // Rescan all opens a new tab with its own list.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Rescan all") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
            // The refreshed tab opens in a, with two.dat focused and the added file listed beside it.
            var refreshed = await DesktopStartTests.Find<ListBox>(disk, l => l != list && l.IsEffectivelyVisible && l.SelectedItem is AnalysisHierarchyRow { Path.Name: "two.dat" });
            // The refreshed list, opened in a with two.dat selected, must also contain added.bin.
            Assert.Contains(refreshed.Items.OfType<AnalysisHierarchyRow>(), r => r.Path.Name == "added.bin");
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    [AvaloniaFact]
    public async Task TheInspectorReadsASelectedFileAndPagesItsAliases()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        // The file is named "a", so the inspector has a single obvious row to select.
        File.WriteAllBytes(Path.Join(tree, "a"), new byte[8192]);
        // 33 hard links made by ln, together with the original, give the file 34 names.
        for (var link = 0; link < 33; link++)
            System.Diagnostics.Process.Start("ln", [Path.Join(tree, "a"), Path.Join(tree, "l" + link)])!.WaitForExit();
        var (main, disk) = await OpenRecordedResultAsync(tree);
        try
        {
            // The list is awaited until it contains the row for "a", which is then selected to
            // fill the inspector.
            var list = await DesktopStartTests.Find<ListBox>(disk, l => l.IsEffectivelyVisible && l.Items.OfType<AnalysisHierarchyRow>().Any(r => r.Path.Name == "a"));
            list.SelectedItem = list.Items.OfType<AnalysisHierarchyRow>().Single(r => r.Path.Name == "a");
            // Its details are read with the first 32 of its 34 aliases, and its evidence actions are offered.
            var details = await DesktopStartTests.Find<TextBox>(disk, t => t.Text?.Contains("Aliases 0–32 of 34:") == true);
            // Each evidence action must be enabled for the selected file.
            foreach (var action in new[] { "Copy path", "Copy details", "Show in captured folder", "More aliases" })
                await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, action) && b.IsEffectivelyEnabled);
            // More aliases moves to the next page: names 32 to 34 of 34, the last two.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "More aliases")));
            await DesktopStartTests.Until(() => details.Text?.Contains("Aliases 32–34 of 34:") == true);
            // On the last page, First aliases is offered to return to the start.
            await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "First aliases") && b.IsEffectivelyEnabled);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>A private-index scan of the tree, then Open recorded result with No grouping; the recorded tab is selected.</summary>
    internal async Task<(MainWindow Main, DiskSpaceWindow Disk)> OpenRecordedResultAsync(string tree)
    {
        // Builds a main window whose panes both point at the tree and whose data root is under
        // this test's root.
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var main = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: tree, Right: tree));
        main.Show();
        // Opens the disk-usage window for the tree. The window it opened is then read back from
        // the same service.
        main.Model.Services.Windows.Open([tree], null);
        var disk = main.Model.Services.Windows.Window!;
        (await DesktopStartTests.Find<Expander>(disk, e => Equals(e.Header, "Options"))).IsExpanded = true;
        (await DesktopStartTests.Find<CheckBox>(disk, c => AutomationProperties.GetName(c) == "Use a private index for standard analysis")).IsChecked = true;
        // A private index is chosen in Options before analysis starts, so the scan leaves a
        // recorded result.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Start analysis") && b.IsEffectivelyEnabled));
        var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.Items.OfType<object>().Any(item => item.ToString() == "No grouping"));
        // No grouping is selected before the recorded result is opened, so that tab also starts
        // with No grouping.
        grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "No grouping");
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open recorded result") && b.IsEffectivelyEnabled && b.IsEffectivelyVisible));
        // Returns only once the "tree (recorded)" tab exists and is selected.
        await DesktopStartTests.Find<TabItem>(disk, t => Equals(t.Header, "tree (recorded)") && t.IsSelected);
        return (main, disk);
    }

    /// <summary>Actions > Candidate recipes…, the named recipe over every captured location, then View candidates.</summary>
    private static async Task PreviewRecipeAsync(DiskSpaceWindow disk, string title)
    {
        // Candidate recipes… is looked up among the buttons of the visible actions panel.
        var actions = await DesktopStartTests.Find<AnalysisActions>(disk, m => m.IsEffectivelyVisible);
        Click(actions.Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "Candidate recipes…")));
        (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Candidate recipe")).SelectedItem = title;
        (await DesktopStartTests.Find<ListBox>(disk, l => AutomationProperties.GetName(l) == "Locations for candidate preview")).SelectAll();
        // The recipe and all preview locations are chosen before View candidates is pressed.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "View candidates") && b.IsEffectivelyEnabled));
    }

    /// <summary>
    /// Disposes the shared helper first, then deletes the temporary root. An IOException is ignored
    /// so leftover files cannot fail a test.
    /// </summary>
    public void Dispose()
    {
        _usage.Dispose();
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
