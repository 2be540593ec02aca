/*
 * Runs the window's file commands as their menu entries or toolbar buttons run them, answers the
 * dialogs they open by finding controls by content, automation name or text, and checks the result
 * on disk, in the job list and in the last notification. OpenAsync creates Left and Right, shows
 * the window over them with data under the temporary root, waits for the named item in the active
 * tab and for every panel to be Ready, and focuses that item. Two tests build the window
 * themselves to leave a job journal in place before it shows, as a run the app did not finish
 * leaves it, and check how the next start offers that work.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// The file commands of the desktop window, each run as its menu entry runs it (MainViewModel.Execute),
/// answered in the window's own dialogs, and checked on disk.
/// </summary>
public sealed class DesktopFileCommandTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-files-").FullName;
    private string Left => Path.Join(_root, "left");
    private string Right => Path.Join(_root, "right");

    /// <summary>
    /// The item to focus must be listed before FocusName is called, so the active tab is awaited
    /// for it by name.
    /// </summary>
    private async Task<MainWindow> OpenAsync(string focus)
    {
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Right));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex(focus) >= 0);
        // The other panels are awaited too, since copy and unpack offer the other panel's folder
        // as their destination.
        foreach (var panel in window.Model.Workspace.Panels)
            await Until(() => panel.ActiveTab!.Listing.State == ListingState.Ready);
        // FocusName's result is asserted, so a test never runs its command on a wrong focus.
        Assert.True(tab.Listing.FocusName(focus));
        return window;
    }

    [AvaloniaFact]
    public async Task CopyReviewsTheOtherPanelsFolderAndCopiesThere()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "report.txt"), "contents");
        var window = await OpenAsync("report.txt");
        try
        {
            window.Model.Execute("file.copy");
            // The Copy button has to be enabled, not only present, before it is clicked.
            var copy = await Find<Button>(window, button => Equals(button.Content, "Copy") && button.IsEffectivelyEnabled);
            // The destination box already holds Right, the other panel's folder.
            await Find<TextBox>(window, box => box.Text == Right);
            copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The last notification is the failure message if the file never appears.
            await Until(() => File.Exists(Path.Join(Right, "report.txt")), () => window.Model.LastNotification?.Message ?? "");
            Assert.Equal("contents", File.ReadAllText(Path.Join(Right, "report.txt")));
            // Copy leaves the source where it was.
            Assert.True(File.Exists(Path.Join(Left, "report.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task AQueuedCopyWaitsUntilOperationsStartsIt()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "report.txt"), "contents");
        var window = await OpenAsync("report.txt");
        try
        {
            // Queue submits the copy without starting it.
            window.Model.Execute("file.copy");
            (await Find<Button>(window, button => Equals(button.Content, "Queue") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The notification ends with " queued." and the single job stays Waiting until
            // Operations starts it.
            await Until(() => window.Model.LastNotification?.Message?.EndsWith(" queued.") == true, () => window.Model.LastNotification?.Message ?? "");
            Assert.Equal(JobState.Waiting, window.Model.Services.Jobs.Jobs.Single().State);
            // app.operations opens the Operations dialog, whose enabled Start button runs the
            // waiting job.
            window.Model.Execute("app.operations");
            (await Find<Button>(window, button => Equals(button.Content, "Start") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => File.Exists(Path.Join(Right, "report.txt")), () => window.Model.LastNotification?.Message ?? "");
            Assert.Equal("contents", File.ReadAllText(Path.Join(Right, "report.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task DeletePermanentlyRemovesTheFocusedFolderAfterItsReview()
    {
        // One folder holding a subfolder with one file, so the review counts 1 item holding 1
        // file.
        Directory.CreateDirectory(Path.Join(Left, "old", "inner"));
        File.WriteAllText(Path.Join(Left, "old", "inner", "a.txt"), "a");
        var window = await OpenAsync("old");
        try
        {
            window.Model.Execute("file.deletePermanent");
            await Find<TextBlock>(window, text => text.Text?.StartsWith("1 item(s) holding 1 file(s)") == true, window.Model);
            var delete = await Find<Button>(window, button => Equals(button.Content, "Delete permanently") && button.IsEffectivelyEnabled);
            delete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The folder leaving the disk is awaited first, then the completion notification.
            await Until(() => !Directory.Exists(Path.Join(Left, "old")));
            // The notification names the kind and the item: "Delete permanent old: Completed."
            await Until(() => window.Model.LastNotification?.Message == "Delete permanent old: Completed.", () => window.Model.LastNotification?.Message ?? "");
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task NewFolderThenRenameKeepTheirFolder()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "draft.txt"), "text");
        var window = await OpenAsync("draft.txt");
        try
        {
            // Opened from the toolbar, the dialog hands the keyboard back to the file list when it closes.
            string title = window.Model.Services.Commands.Get("file.mkdir")!.Title;
            // The toolbar button is found by its automation name, which equals the command's
            // title.
            var toolbarNew = await Find<Button>(window, button => Avalonia.Automation.AutomationProperties.GetName(button) == title);
            // The toolbar button takes focus first, so the check after the dialog shows focus went
            // back to the file list and not to the button.
            toolbarNew.Focus();
            // After the click, the dialog's visible, enabled and empty name box gets "made", and
            // OK is pressed.
            toolbarNew.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            (await Find<TextBox>(window, box => box.IsEffectivelyVisible && box.IsEffectivelyEnabled && box.Text == "")).Text = "made";
            (await Find<Button>(window, button => Equals(button.Content, "OK"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var listing = window.Model.ActiveTab!.Listing;
            // Both the folder on disk and its row in the refreshed listing are awaited.
            await Until(() => Directory.Exists(Path.Join(Left, "made")) && listing.State == ListingState.Ready && listing.FindStoreIndex("made") >= 0);
            Assert.IsType<FileListControl>(window.FocusManager?.GetFocusedElement());
            // Focus goes back to draft.txt for the rename that follows.
            Assert.True(listing.FocusName("draft.txt"));

            // Rename offers the focused item's own path, its stem selected, and renames in place.
            window.Model.Execute("file.rename");
            // The rename box is recognised by the full path it offers, ending in draft.txt.
            var name = await Find<TextBox>(window, box => box.Text?.EndsWith("draft.txt") == true, window.Model);
            // A full path in the same folder renames the file in place.
            name.Text = Path.Join(Left, "final.txt");
            var rename = await Find<Button>(window, button => Equals(button.Content, "Rename") && button.IsEffectivelyEnabled);
            rename.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => File.Exists(Path.Join(Left, "final.txt")));
            // Rename runs as a move job: the notification reads "Move draft.txt to" the full new
            // path, then ": Completed."
            await Until(() => window.Model.LastNotification?.Message == "Move draft.txt to " + Path.Join(Left, "final.txt") + ": Completed.",
                () => window.Model.LastNotification?.Message ?? "");
            // The old name is gone and the content moved with the file.
            Assert.False(File.Exists(Path.Join(Left, "draft.txt")));
            Assert.Equal("text", File.ReadAllText(Path.Join(Left, "final.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ShiftTabStaysInsideTheSettingsDialogThroughItsPageHeadersAndEscapeStillClosesIt()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "draft.txt"), "text");
        var window = await OpenAsync("draft.txt");
        try
        {
            window.Model.Execute("app.settings");
            // The settings dialog first focuses a page header, a TabItem.
            await Until(() => window.FocusManager?.GetFocusedElement() is TabItem);
            // At most six Tab presses reach the page's first CheckBox; the assertion fails if none
            // does.
            for (int i = 0; i < 6 && window.FocusManager?.GetFocusedElement() is not CheckBox; i++)
                window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
            Assert.IsType<CheckBox>(window.FocusManager?.GetFocusedElement());
            var visited = new List<object?>();
            // Twelve Shift+Tab presses are recorded one by one, and each focused element needs a
            // DialogCard ancestor, so focus never leaves the dialog.
            for (int i = 0; i < 12; i++)
            {
                window.KeyPress(Key.Tab, RawInputModifiers.Shift, PhysicalKey.Tab, null);
                visited.Add(window.FocusManager?.GetFocusedElement());
                Assert.NotNull((visited[^1] as Avalonia.Visual)?.FindAncestorOfType<DialogCard>());
            }
            // From the page's first control to a page header (it stayed on the control), and round the card back to it.
            Assert.IsType<TabItem>(visited[0]);
            Assert.Contains(visited, focused => focused is CheckBox);
            // Escape closes the dialog from wherever focus ended up.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await Until(() => !window.Model.Dialogs.IsOpen);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task FindListsMatchesUnderTheFolderAndShowsThemInATab()
    {
        Directory.CreateDirectory(Path.Join(Left, "deep"));
        File.WriteAllText(Path.Join(Left, "deep", "wanted.md"), "x");
        File.WriteAllText(Path.Join(Left, "other.txt"), "x");
        var window = await OpenAsync("deep");
        try
        {
            // The Find dialog's pattern box starts as "*" and is recognised by that text.
            window.Model.Execute("search.find");
            (await Find<TextBox>(window, box => box.Text == "*")).Text = "*.md";
            (await Find<Button>(window, button => Equals(button.Content, "Find"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // other.txt does not match *.md, so deep/wanted.md is the only hit and the dialog
            // reads "1 found."
            await Find<TextBlock>(window, text => text.Text == "1 found.", window.Model);
            (await Find<Button>(window, button => Equals(button.Content, "Show in panel") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Show in panel gives the active tab a listing at the result-set scheme, awaited Ready
            // with at least one row.
            await Until(() => window.Model.ActiveTab!.Listing is { State: ListingState.Ready, TotalCount: > 0 } shown
                && shown.Location?.Scheme == LanteZo.Core.Search.ResultSetProvider.ResultScheme);
            var results = window.Model.ActiveTab!.Listing;
            // The first row of the result listing is the found file.
            Assert.Equal("wanted.md", results.GetItemRef(0).Name);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ReturnOnAFoundItemGoesToItAsGoToItemDoes()
    {
        Directory.CreateDirectory(Path.Join(Left, "deep"));
        File.WriteAllText(Path.Join(Left, "deep", "wanted.md"), "x");
        var window = await OpenAsync("deep");
        try
        {
            // Opened from the toolbar; the search selects the first found row, so Go to item (or Tab to the list and Return) goes to it.
            var toolbarFind = await Find<Button>(window, button => Avalonia.Automation.AutomationProperties.GetName(button) == "Find files");
            toolbarFind.Focus();
            toolbarFind.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            (await Find<TextBox>(window, box => box.Text == "*")).Text = "*.md";
            (await Find<Button>(window, button => Equals(button.Content, "Find"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Find<TextBlock>(window, text => text.Text == "1 found.", window.Model);
            // Go to item being enabled shows the first found row is selected.
            await Find<Button>(window, button => Equals(button.Content, "Go to item") && button.IsEffectivelyEnabled);
            (await Find<CheckBox>(window, box => Equals(box.Content, "Regular expression"))).Focus();
            window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            var tab = window.Model.ActiveTab!;
            // The tab went to the deep folder with wanted.md focused, as Go to item would leave
            // it.
            await Until(() => tab.Path == Path.Join(Left, "deep") && tab.Listing.TryGetFocused(out var row) && row.Name == "wanted.md");
            // The keyboard ends in the file list.
            Assert.IsType<FileListControl>(window.FocusManager?.GetFocusedElement());
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task UnpackCopiesEveryMemberIntoTheOtherPanelsFolder()
    {
        Directory.CreateDirectory(Left);
        // The zip holds top.txt and sub/inner.txt; the slash in the entry name is a folder unpack
        // has to create.
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Join(Left, "pack.zip"), System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("top.txt").Open())) writer.Write("top");
            using (var writer = new StreamWriter(zip.CreateEntry("sub/inner.txt").Open())) writer.Write("inner");
        }
        var window = await OpenAsync("pack.zip");
        try
        {
            window.Model.Execute("file.unpack");
            // The unpack dialog offers Right, the other panel's folder, as its destination.
            await Find<TextBox>(window, box => box.Text == Right);
            (await Find<Button>(window, button => Equals(button.Content, "OK"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Both members are awaited on disk, the nested one under a created sub folder.
            await Until(() => File.Exists(Path.Join(Right, "sub", "inner.txt")) && File.Exists(Path.Join(Right, "top.txt")),
                () => window.Model.LastNotification?.Message ?? "");
            Assert.Equal("inner", File.ReadAllText(Path.Join(Right, "sub", "inner.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task InterruptedCopyIsOfferedAtStartAndContinues()
    {
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        File.WriteAllText(Path.Join(Left, "big.bin"), "whole contents");
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        // The window is created but not shown yet, so the journal below is in its journal
        // directory before start.
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Right));
        // A copy whose run stopped after its journal began, as when the app was killed.
        var request = new LanteZo.Core.Jobs.JobRequest
        {
            Kind = LanteZo.Core.Jobs.JobKind.Copy, Destination = LanteZo.Core.Resources.Location.FileSystem(Right),
            Sources = [LanteZo.Core.Resources.ItemRef.ForFileSystemPath(Path.Join(Left, "big.bin"), LanteZo.Core.Resources.EntryKind.File)],
        };
        // Disposing straight after Create leaves the journal file in JournalDirectory with no job
        // running it.
        LanteZo.Core.Jobs.JobJournal.Create(window.Model.Services.Paths.JournalDirectory, new LanteZo.Core.Jobs.Job(null, request, "Copy big.bin")).Dispose();
        // Shown now, the window finds the journal at start and offers it.
        window.Show();
        try
        {
            // The offer is a list whose automation name is "Interrupted work".
            await Find<ListBox>(window, list => Avalonia.Automation.AutomationProperties.GetName(list) == "Interrupted work");
            (await Find<Button>(window, button => Equals(button.Content, "Continue") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => File.Exists(Path.Join(Right, "big.bin")), () => window.Model.LastNotification?.Message ?? "");
            // The whole contents are awaited, not just the file's presence.
            await Until(() => File.ReadAllText(Path.Join(Right, "big.bin")) == "whole contents");
            // Continued to its end, the interrupted copy is finished and no longer offered.
            await Until(() => window.Model.Services.Jobs.Jobs.All(job => job.State.IsFinished()));
            // A scan of the journal directory finds nothing left to offer.
            Assert.Empty(LanteZo.Core.Jobs.JournalRecovery.Scan(window.Model.Services.Paths.JournalDirectory));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task APasteKilledMidwayLeavesItsPartialFileForCleanup()
    {
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        // 4 << 20 is 4,194,304 random bytes, four times the RateLimit of 1 << 20 below, so the
        // copy is still writing when the journal is read.
        var bytes = new byte[4 << 20];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Join(Left, "big.bin"), bytes);
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Right));
        var journals = window.Model.Services.Paths.JournalDirectory;
        // staging and written are set inside the first try and read after the first window has
        // closed.
        string staging, kept = Path.Join(_root, "kept");
        byte[] written;
        try
        {
            // The request a paste submits, paced so that it is still writing when a kill is taken: the journal as it
            // stands and the partial file it records, which a hard link keeps through the cancel below.
            var job = window.Model.Services.Jobs.Submit(new LanteZo.Core.Jobs.JobRequest
            {
                Kind = LanteZo.Core.Jobs.JobKind.Copy, Destination = LanteZo.Core.Resources.Location.FileSystem(Right),
                Sources = [LanteZo.Core.Resources.ItemRef.ForFileSystemPath(Path.Join(Left, "big.bin"), LanteZo.Core.Resources.EntryKind.File)],
                Options = new LanteZo.Core.Jobs.TransferOptions { RateLimit = 1 << 20 },
            });
            // The pattern needs exactly one journal, and it must already record the copy artifact,
            // so the partial file exists when its bytes are taken.
            await Until(() => Directory.GetFiles(journals, "job-*.fcj") is [var open] && File.ReadAllText(open).Contains("copy-artifact"));
            // The journal's bytes are saved while the copy is running.
            written = File.ReadAllBytes(Directory.GetFiles(journals, "job-*.fcj").Single());
            // The partial file in Right matches .lantezo-*.tmp, and there must be exactly one.
            staging = Directory.GetFiles(Right, ".lantezo-*.tmp").Single();
            // ln without -s makes a hard link, kept, to the same file.
            System.Diagnostics.Process.Start("ln", [staging, kept]).WaitForExit();
            job.Cancel();
            // The cancelled job is awaited to finish before the window closes.
            await Until(() => job.State.IsFinished());
        }
        finally { window.Close(); }
        // The kept bytes go back to the path the saved journal records.
        File.Move(kept, staging);
        // The second window uses a new data root, restarted, so its journal directory holds only
        // the journal restored here.
        window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "restarted"), Left: Left, Right: Right));
        journals = window.Model.Services.Paths.JournalDirectory;
        // The journal directory is created because nothing has written under the new root yet.
        Directory.CreateDirectory(journals);
        // The saved bytes are written as job-restored.fcj, which matches job-*.fcj.
        File.WriteAllBytes(Path.Join(journals, "job-restored.fcj"), written);
        window.Show();
        // On start the window offers Clean up partial files, and Delete confirms it.
        try
        {
            (await Find<Button>(window, button => Equals(button.Content, "Clean up partial files") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            (await Find<Button>(window, button => Equals(button.Content, "Delete") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The cleanup sets the file aside before it removes it: its notification tells it is done.
            await Until(() => window.Model.LastNotification?.Message.Contains("was removed.") == true, () => window.Model.LastNotification?.Message ?? "");
            // The partial file is gone from its staging path.
            Assert.False(File.Exists(staging));
            // Right is empty, so no copy of big.bin remains either.
            Assert.Empty(Directory.GetFileSystemEntries(Right));
            // No journal is left to offer at the next start.
            Assert.Empty(LanteZo.Core.Jobs.JournalRecovery.Scan(journals));
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        // Deletes the temporary root of both windows; an IOException is swallowed and leaves it on
        // disk.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
