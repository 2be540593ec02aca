/*
 * Drives the disk-usage window headlessly through history, export, report and grouping flows,
 * borrowing a DiskUsageWindowTests instance to open and scan windows and its static helpers to
 * click and mark. Each test builds a small tree under a per-instance temp root and scans it. It
 * presses buttons found by content or automation name, then checks text blocks or written CSV
 * lines. ExportAsync installs a FolderPicker proxy as the window's storage provider before the
 * export dialog opens, waits for exactly one written file, reads it and deletes it, so the next
 * export again finds a single file.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.Views;
using Xunit;
using static LanteZo.Tests.App.DiskUsageWindowTests;

namespace LanteZo.Tests.App;

/// <summary>
/// In the disk-usage window, headless: a rolling-history entry opens read-only, each
/// export scope writes the rows it names, and a comparison report is written in the chosen format.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class DiskUsageHistoryExportTests : IDisposable
{
    /// <summary>
    /// Helper instance with its own temp root: OpenAndScanAsync puts the app data root there unless
    /// a data path is passed, while trees live under _root; Dispose removes both.
    /// </summary>
    private readonly DiskUsageWindowTests _usage = new();
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh directory for its tree, output
    /// folder and any history data root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-30-").FullName;

    /// <summary>
    /// Two kept scans are needed because OpenHistoryRowAsync waits for a history list of exactly
    /// two rows.
    /// </summary>
    [AvaloniaFact]
    public async Task AHistoryEntryOpensReadOnly()
    {
        // Creating tree/a and taking its parent gives the tree folder with its subfolder in place;
        // one file at the top and one in a make the two file paths the scan waits for.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "a")).Parent!.FullName;
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        File.WriteAllBytes(Path.Join(tree, "a", "two.dat"), new byte[8192]);
        string data = Path.Join(_root, "data");
        // The data root is passed explicitly, so settings and history files land under this
        // class's _root rather than the helper's.
        var (again, disk) = await _usage.KeepHistoryAndScanTwiceAsync(tree, data, "File paths: 2");
        try
        {
            // Each open view holds one unit of the profile's capacity: the second view takes the next one.
            for (int row = 0; row < 2; row++) await OpenHistoryAsync(disk, row);
        }
        finally { disk.ForceClose(); again.Close(); }
    }

    /// <summary>History…, then the row's entry opened read-only; waits for its (row + 1)th history tab.</summary>
    internal static async Task OpenHistoryAsync(DiskSpaceWindow disk, int row)
    {
        // Opens History… and selects the given row of the two kept entries.
        await OpenHistoryRowAsync(disk, row);
        // Only a visible button with this text is pressed, so the dialog's shown button is the one
        // clicked.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Open selected read-only") && b.IsVisible));
        // Earlier history tabs stay open, so row 0 expects one 'tree (history)' heading and row 1
        // two; the second lambda gathers the last 40 non-empty texts of the window for Until.
        await DesktopStartTests.Until(() => disk.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text?.StartsWith("tree (history)", StringComparison.Ordinal) == true) == row + 1,
            () => string.Join(" / ", disk.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t?.Length > 0).TakeLast(40)));
    }

    /// <summary>
    /// Marked scope versus filtered-folder scope, at the top and inside docs.
    /// </summary>
    [AvaloniaFact]
    public async Task EachExportScopeWritesTheRowsItNames()
    {
        // Six rows at the top, two in docs; three .bin files are marked.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "docs")).Parent!.FullName;
        // src gets main.c below, so it is a top-level folder row while its file sits one level
        // down.
        Directory.CreateDirectory(Path.Join(tree, "src"));
        // Seven files match 'File paths: 7'; extra.bin in docs plus big.bin and small.bin at the
        // top are the three that ext:bin marks.
        foreach (var (name, size) in new[] { ("docs/manual.pdf", 20000), ("docs/extra.bin", 12000), ("src/main.c", 4000), ("big.bin", 10000), ("small.bin", 3000), ("notes.txt", 500), ("readme.md", 700) })
            File.WriteAllBytes(Path.Join(tree, name), new byte[size]);
        // ExportAsync deletes each written file, so this folder holds at most one export at a
        // time.
        string output = Directory.CreateDirectory(Path.Join(_root, "out")).FullName;
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 7");
        try
        {
            // No grouping shows the folder tree, so the docs row appears and Go to… can open docs
            // later.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.Items.OfType<object>().Any(item => item.ToString() == "No grouping"));
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "No grouping");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "docs");
            // The search narrows to three file paths and marks all three.
            await MarkAsync(disk, "ext:bin", 3);
            // The marked scope writes exactly the three marked files from both folders; Names
            // sorts them ordinally.
            Assert.Equal(["big.bin", "extra.bin", "small.bin"], Names(await ExportAsync(disk, output, "Marked real paths (3)")));
            var search = await DesktopStartTests.Find<TextBox>(disk, t => t.Watermark?.ToString()?.StartsWith("Search within observations", StringComparison.Ordinal) == true);
            // Clearing the search and pressing Enter drops the ext:bin filter, so the folder scope
            // sees every row again.
            search.Text = "";
            search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            // Waits for the count to be back at seven before exporting.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.EndsWith("File paths: 7", StringComparison.Ordinal) == true);
            // At the top the filtered-folder scope writes six item rows: docs, src and the four
            // top-level files.
            Assert.Equal(6, Names(await ExportAsync(disk, output, "Captured filtered folder")).Length);
            // After Go to… into docs the same scope writes only the folder's two files.
            await GoToDocsAsync(disk, tree);
            // extra.bin sorts before manual.pdf under ordinal comparison.
            Assert.Equal(["extra.bin", "manual.pdf"], Names(await ExportAsync(disk, output, "Captured filtered folder")));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// The metadata on line index 1 of the CSV names which view the rows came from.
    /// </summary>
    [AvaloniaFact]
    public async Task AReportNamesTheViewItsRowsComeFrom()
    {
        // A single 500-byte .txt file puts one row into the Text file-type group.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        File.WriteAllBytes(Path.Join(tree, "notes.txt"), new byte[500]);
        string output = Directory.CreateDirectory(Path.Join(_root, "out")).FullName;
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 1");
        try
        {
            // The file-type groups, then the folder tree: the metadata row names each view.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "Text");
            // The accounting groups are the view shown first, so the first export names them.
            Assert.Contains("Captured view: Accounting groups.", (await ExportAsync(disk, output, "Captured accounting groups"))[1]);
            // Only the visible grouping combo that currently shows File-type family is changed.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.IsEffectivelyVisible && c.SelectedItem?.ToString() == "File-type family");
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Folder hierarchy");
            // 'All locations' is the root row of the folder hierarchy, so the export below runs on
            // that view.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "All locations");
            Assert.Contains("Captured view: Folder hierarchy.", (await ExportAsync(disk, output, "Captured filtered folder"))[1]);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// Comparison report in CSV: a comparison is set up against a saved inventory of the same tree.
    /// </summary>
    [AvaloniaFact]
    public async Task AComparisonReportIsWrittenInTheChosenFormat()
    {
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree")).FullName;
        // One 8192-byte file, so the comparison has a single item row to look for.
        File.WriteAllBytes(Path.Join(tree, "one.dat"), new byte[8192]);
        string output = Directory.CreateDirectory(Path.Join(_root, "out")).FullName;
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 1");
        try
        {
            // Saving first gives Compare… a saved analysis to browse.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save…") && b.IsEffectivelyEnabled));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Save new inventory")));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Compare…") && b.IsEffectivelyEnabled));
            // The first saved analysis is selected; unlike CompareWithSavedAsync, no root mapping
            // step follows.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Browse saved analyses")));
            (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Saved analyses" && c.ItemCount > 0)).SelectedIndex = 0;
            // Compare observations runs the comparison whose report is exported next.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Compare observations") && b.IsEffectivelyEnabled));
            // The report button asks for a format: as CSV with paths, the file holds the comparison's rows, not a bundle.
            FolderPicker.Answer(disk, output);
            // The picker is installed before this click so Choose destination… resolves to output.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Export comparison report…") && b.IsEffectivelyEnabled));
            (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Report format")).SelectedIndex = 2;
            (await DesktopStartTests.Find<CheckBox>(disk, c => Equals(c.Content, "Omit names, paths and source identifiers"))).IsChecked = false;
            // Choose destination… takes the output folder from the proxy; OK then writes the
            // report.
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Choose destination…")));
            Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "OK") && b.IsEffectivelyVisible));
            // written keeps the last directory listing Until saw, which holds the single report.
            string[] written = [];
            // Waits until exactly one file is in output.
            await DesktopStartTests.Until(() => (written = Directory.GetFiles(output)).Length == 1);
            // The file extension confirms the CSV choice at index 2.
            Assert.EndsWith(".csv", written[0], StringComparison.Ordinal);
            // An item row naming one.dat shows paths were kept because the omit box was unchecked.
            Assert.Contains(File.ReadAllLines(written[0]), line => line.StartsWith("\"item\",", StringComparison.Ordinal) && line.Contains("one.dat", StringComparison.Ordinal));
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>
    /// A grouping chosen after navigating into docs.
    /// </summary>
    [AvaloniaFact]
    public async Task AGroupingPickedInsideAFolderStartsAtItsGroups()
    {
        // Creating tree/docs and taking its parent gives the tree folder with docs in place.
        string tree = Directory.CreateDirectory(Path.Join(_root, "tree", "docs")).Parent!.FullName;
        // manual.pdf (20000 B) in docs and big.bin (10000 B) at the top.
        File.WriteAllBytes(Path.Join(tree, "docs", "manual.pdf"), new byte[20000]);
        File.WriteAllBytes(Path.Join(tree, "big.bin"), new byte[10000]);
        var (main, disk) = await _usage.OpenAndScanAsync(tree, "File paths: 2");
        try
        {
            // No grouping makes docs a folder row that Go to… can reach.
            var grouping = await DesktopStartTests.Find<ComboBox>(disk, c => c.Items.OfType<object>().Any(item => item.ToString() == "No grouping"));
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "No grouping");
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "docs");
            // Navigates into docs before the grouping changes.
            await GoToDocsAsync(disk, tree);
            // Filename extension is picked while docs is the folder shown.
            grouping.SelectedItem = grouping.Items.OfType<object>().Single(item => item.ToString() == "Filename extension");
            // The .pdf group of docs' only file appears.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == ".pdf");
            // 29.3 KB matches 20000 + 10000 = 30000 bytes at 1024 per KB, both files together
            // rather than docs' 20000 bytes alone (19.5 KB); only the prefix is matched.
            await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.StartsWith("File size: 29.3 KB", StringComparison.Ordinal) == true);
        }
        finally { disk.ForceClose(); main.Close(); }
    }

    /// <summary>History… with the row of the two kept entries selected.</summary>
    internal static async Task OpenHistoryRowAsync(DiskSpaceWindow disk, int row)
    {
        // The history view shows History… among its buttons; a live scan keeps it under Actions.
        Click(disk.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => Equals(b.Content, "History…") && b.IsEffectivelyVisible)
            ?? (await DesktopStartTests.Find<AnalysisActions>(disk, m => m.IsEffectivelyVisible)).Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "History…")));
        (await DesktopStartTests.Find<ListBox>(disk, l => l.Items.OfType<AnalysisHistoryRow>().Count() == 2)).SelectedIndex = row;
    }

    /// <summary>Go to… the tree's docs folder; waits for its manual.pdf row.</summary>
    private static async Task GoToDocsAsync(DiskSpaceWindow disk, string tree)
    {
        // Only the visible Go to… button is pressed.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Go to…") && b.IsEffectivelyVisible));
        // The location box is found by its automation name and must be visible to take input.
        var location = await DesktopStartTests.Find<TextBox>(disk, t => AutomationProperties.GetName(t) == "Captured location to go to" && t.IsEffectivelyVisible);
        // The full docs path under the tree is typed.
        location.Text = Path.Join(tree, "docs");
        // Enter in the box submits the typed path.
        location.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Callers go on only once docs' manual.pdf row shows.
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text == "manual.pdf");
    }

    /// <summary>Export report… as CSV with names, into the output folder; returns the written file's lines.</summary>
    private static async Task<string[]> ExportAsync(DiskSpaceWindow disk, string output, string scope)
    {
        // Must run before the dialog opens: the proxy replaces the window's storage provider, and
        // Choose destination… asks it for a folder.
        FolderPicker.Answer(disk, output);
        // Export report… is taken from the command panel of the visible actions menu.
        var actions = await DesktopStartTests.Find<AnalysisActions>(disk, m => m.IsEffectivelyVisible);
        Click(actions.Commands.Children.OfType<Button>().Single(b => Equals(b.Content, "Export report…")));
        (await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Report format")).SelectedIndex = 2;
        // The scope is chosen by its exact label; Single throws when the label is missing or
        // listed twice, failing the test.
        var scopes = await DesktopStartTests.Find<ComboBox>(disk, c => AutomationProperties.GetName(c) == "Report scope");
        scopes.SelectedItem = scopes.Items.OfType<string>().Single(label => label == scope);
        (await DesktopStartTests.Find<CheckBox>(disk, c => Equals(c.Content, "Omit names, locations and source identifiers"))).IsChecked = false;
        // Choose destination… asks the proxy, then OK writes the export.
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "Choose destination…")));
        Click(await DesktopStartTests.Find<Button>(disk, b => Equals(b.Content, "OK") && b.IsEffectivelyVisible));
        // Waits for exactly one file, which holds only while output starts empty; the File.Delete
        // below keeps it so between exports.
        string[] written = [];
        await DesktopStartTests.Until(() => (written = Directory.GetFiles(output)).Length == 1);
        // Waits for a status text naming the written file before the file is read and deleted.
        await DesktopStartTests.Find<TextBlock>(disk, t => t.Text?.Contains(Path.GetFileName(written[0]), StringComparison.Ordinal) == true);
        // The lines are read before the file is deleted.
        string[] lines = File.ReadAllLines(written[0]);
        // Deleting the file keeps output empty for the next ExportAsync.
        File.Delete(written[0]);
        return lines;
    }

    /// <summary>The item column of the CSV's item rows, sorted.</summary>
    private static string[] Names(string[] lines) =>
        lines.Where(line => line.StartsWith("\"item\",", StringComparison.Ordinal)).Select(line => line.Split(',')[4].Trim('"')).Order(StringComparer.Ordinal).ToArray();

    /// <summary>The folder picker the disk-usage window asks, answered with the chosen folder.</summary>
    private class FolderPicker : DispatchProxy
    {
        /// <summary>
        /// The folder this proxy answers with: the picker's result, and the Path and Name of each
        /// folder item it returns.
        /// </summary>
        private string _folder = "";

        /// <summary>
        /// Builds an IStorageProvider proxy and writes it into TopLevel's private _storageProvider
        /// field by reflection, so the window's storage requests reach Invoke.
        /// </summary>
        internal static void Answer(TopLevel window, string folder)
        {
            // The proxy is created as a FolderPicker, so the cast to set _folder succeeds.
            var picker = DispatchProxy.Create<IStorageProvider, FolderPicker>();
            ((FolderPicker)(object)picker)._folder = folder;
            // The ! throws when the field is not found, failing the test at once.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, picker);
        }

        /// <summary>
        /// Each picked folder is another FolderPicker proxy, this one implementing IStorageFolder,
        /// carrying the same path.
        /// </summary>
        private static IStorageFolder Item(string folder)
        {
            // Create is the inherited DispatchProxy factory.
            var item = Create<IStorageFolder, FolderPicker>();
            ((FolderPicker)(object)item)._folder = folder;
            // The returned item answers Path and Name through Invoke from its own _folder.
            return item;
        }

        /// <summary>
        /// Answers by member name: OpenFolderPickerAsync returns one folder item, the Path and Name
        /// getters come from _folder, Dispose does nothing, and anything else throws
        /// NotSupportedException, so an unexpected call surfaces in the test; new Uri needs an
        /// absolute path, which FullName-based folders give.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Item(_folder)]),
            "get_Path" => new Uri(_folder),
            "get_Name" => Path.GetFileName(_folder),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name)
        };
    }

    /// <summary>
    /// Both temp roots go.
    /// </summary>
    public void Dispose()
    {
        // Disposing the helper first deletes its own temp root, where the app data of plain scans
        // lives.
        _usage.Dispose();
        // An IOException from files still held open is swallowed, so cleanup never fails the test.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
