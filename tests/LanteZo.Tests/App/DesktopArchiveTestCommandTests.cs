/*
 * Runs Test archive and Compare folders through MainViewModel.Execute on files the tests build,
 * and checks the notifications, jobs and marks that follow. OpenAsync shows the window over Left
 * and Right and waits until every panel's listing is Ready, so both folders must exist before it
 * is called. Marks are set straight on the listing store by item name, and the command then reads
 * them.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>Test archive on marked items, and Compare folders' marks, run as their menu entries run them.</summary>
public sealed class DesktopArchiveTestCommandTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-test-").FullName;
    private string Left => Path.Join(_root, "left");
    private string Right => Path.Join(_root, "right");

    private async Task<MainWindow> OpenAsync()
    {
        var window = ((LanteZo.App.App)Avalonia.Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Right));
        window.Show();
        // Each panel is awaited, not only the active tab, before a command runs.
        foreach (var panel in window.Model.Workspace.Panels)
            await Until(() => panel.ActiveTab!.Listing.State == ListingState.Ready);
        return window;
    }

    [AvaloniaFact]
    public async Task TestArchiveRefusesAMarkedTextFileAndTestsTheMarkedArchiveAlone()
    {
        Directory.CreateDirectory(Right);
        // Left is created inside the path expression before good.zip is written; the zip holds one
        // entry, inside.txt.
        using (var zip = ZipFile.Open(Path.Join(Directory.CreateDirectory(Left).FullName, "good.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("inside.txt").Open())) writer.Write("member");
        File.WriteAllText(Path.Join(Left, "b.md"), "# not an archive");
        var window = await OpenAsync();
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            // SetStoreMark takes the store index found by name, and its true result is asserted
            // for each mark.
            Assert.True(listing.SetStoreMark(listing.FindStoreIndex("good.zip"), true));
            Assert.True(listing.SetStoreMark(listing.FindStoreIndex("b.md"), true));
            window.Model.Execute("file.testarchive");
            // With b.md marked, the command refuses with a notification that names it.
            await Until(() => window.Model.LastNotification?.Message.Contains("“b.md” is not an archive") == true);
            // The refusal submits no job at all, not even one for good.zip.
            Assert.Empty(window.Model.Services.Jobs.Jobs);

            listing.SetStoreMark(listing.FindStoreIndex("b.md"), false);
            window.Model.Execute("file.testarchive");
            // Count == 1 makes sure the second run submitted exactly one job, and the wait lasts
            // until it finished.
            await Until(() => window.Model.Services.Jobs.Jobs.Count == 1 && window.Model.Services.Jobs.Jobs[0].FinishedUtc is not null);
            var job = window.Model.Services.Jobs.Jobs[0];
            // One root, good.zip, completed and none failed.
            Assert.Equal((1, 0), (job.CompletedRootCount, job.FailedRootCount));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task CompareFoldersClearsAnEarlierMarkOfAHiddenItemThatMatches()
    {
        // A fixed UTC time written to both copies gives every pair of files equal size and equal
        // time.
        var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        foreach (var folder in new[] { Left, Right })
        {
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "a.txt", ".hidden" })
            {
                File.WriteAllText(Path.Join(folder, name), "same");
                File.SetLastWriteTimeUtc(Path.Join(folder, name), time);
            }
        }
        var window = await OpenAsync();
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            // Hidden items are hidden before .hidden is marked, so the mark sits on an item the
            // list does not show.
            listing.ShowHidden = false;
            Assert.True(listing.SetStoreMark(listing.FindStoreIndex(".hidden"), true));
            window.Model.Execute("compare.dirs");
            // "Size and time" picks the comparison that these matching files pass.
            var quick = await Find<Button>(window, button => Equals(button.Content, "Size and time"));
            quick.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => window.Model.LastNotification?.Message.Contains("What differs is marked") == true);
            // Every pair matches, so nothing is marked and the earlier mark on .hidden is cleared
            // as well.
            Assert.Equal(0, listing.MarkedCount);
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
