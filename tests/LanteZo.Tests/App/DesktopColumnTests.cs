/*
 * Writes a settings file with two column profiles, Details at index 0 and Types at index 1, opens
 * the window on a folder holding a.txt, and reads the file list's columns before and after
 * view.columns1 chooses Types. It also checks the availability reason given for a profile number
 * the settings do not define.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>The column profiles of the settings file, chosen by their view.columns commands, in the file list.</summary>
public sealed class DesktopColumnTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-columns-").FullName;

    [AvaloniaFact]
    public async Task AProfileChosenByItsCommandChangesTheListsColumns()
    {
        string folder = Directory.CreateDirectory(Path.Join(_root, "files")).FullName;
        File.WriteAllText(Path.Join(folder, "a.txt"), "a");
        // The settings folder must exist under the data root before the window is created.
        string settings = Directory.CreateDirectory(Path.Join(_root, "data", "Default", "settings")).FullName;
        File.WriteAllText(Path.Join(settings, "settings.json"), """
            { "ColumnProfiles": [
                { "Name": "Details", "Columns": [ { "Field": "name", "Width": 200 }, { "Field": "size", "Width": 110 }, { "Field": "modified", "Width": 150 } ] },
                { "Name": "Types", "Columns": [ { "Field": "name", "Width": 200 }, { "Field": "ext", "Width": 80 }, { "Field": "version", "Width": 100 }, { "Field": "attributes", "Width": 90 } ] } ] }
            """);
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: folder, Right: folder));
        window.Show();
        try
        {
            var vm = window.Model;
            var listing = vm.ActiveTab!.Listing;
            await Until(() => listing.State == ListingState.Ready && listing.FindStoreIndex("a.txt") >= 0);
            // The FileListControl is picked as the one showing the active tab.
            var list = await Find<FileListControl>(window, l => l.Tab == vm.ActiveTab);
            // Profile 0, Details, gives the columns shown at start.
            Assert.Equal(["Name", "Size", "Modified"], list.Columns().Select(c => c.Choice.Title));
            // view.columns2 asks for index 2, but two profiles give indices 0 and 1 only, as the
            // reason text says.
            Assert.Equal("Column profile 2 is not defined: the settings define 2 (from 0).", vm.GetAvailability("view.columns2").Reason);

            vm.Execute("view.columns1");
            var columns = list.Columns();
            // The expected titles hold three of the four fields that Types lists.
            Assert.Equal(["Name", "Extension", "Attributes"], columns.Select(c => c.Choice.Title));
            // The Extension cell of a.txt reads "txt", without the dot.
            Assert.Equal("txt", FileListControl.CellText(columns[1].Choice, listing.Store[listing.FindStoreIndex("a.txt")]));
            // The width is the 80 that Types gives the ext field.
            Assert.Equal(80, columns[1].Width);
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
