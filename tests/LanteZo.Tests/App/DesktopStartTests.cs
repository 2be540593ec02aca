/*
 * Drives the desktop app headlessly from end to end. Each test builds a main window over temporary
 * folders and waits for its listings to load. It then starts commands or answers dialogs the way a
 * user would and checks the result on disk. Until and Find are shared with the other desktop test
 * classes through a static import. Until pumps the UI dispatcher while it polls a condition, and
 * Find polls the window's visual tree for a matching control. Each test closes its window in a
 * finally block because all tests share one application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.Core.Listing;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LanteZo.Tests.App.DesktopStartTests))]
// One application and UI dispatcher for the whole run, as the program has one for its life: a per-test reset
// raced the worker threads of earlier tests' windows (listing loads, job-finished handlers) that still post to
// Dispatcher.UIThread, and a post during the next test's setup left that test a dispatcher without a loop.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace LanteZo.Tests.App;

/// <summary>
/// The desktop app as its start builds it (App, the profile's services, MainWindow with two
/// panels), headless: a command run through MainViewModel.Execute does its job on real files.
/// </summary>
public sealed class DesktopStartTests : IDisposable
{
    /// <summary>
    /// A fresh temporary root per test instance, removed in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-").FullName;

    /// <summary>The app as Program builds it, on Avalonia's headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<LanteZo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task BulkRenameFromTheMenuCommandRenamesTheFocusedFile()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        string right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
        File.WriteAllText(Path.Join(left, "notes.txt"), "kept contents");
        var app = (LanteZo.App.App)Application.Current!;
        // DataRoot points under the temporary root, so profile settings, tools and workspaces are
        // read from and written there.
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: right));
        window.Show();
        try
        {
            // The main window always builds one PanelView per side.
            Assert.Equal(2, window.PanelViews.Count);
            var tab = window.Model.ActiveTab!;
            // Listings load off the UI thread; polling until the file is in the store keeps
            // FocusName from running on an empty listing.
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("notes.txt") >= 0);
            // FocusName reports whether the item was found; bulk rename works on the focused file
            // when nothing is marked.
            Assert.True(tab.Listing.FocusName("notes.txt"));

            // Execute only opens the dialog; Find then waits for the mask box, which starts out
            // holding "[N]".
            window.Model.Execute("file.bulkRename");
            var mask = await Find<TextBox>(window, box => box.Text == "[N]");
            mask.Text = "[N]-renamed";
            // Waiting for IsEffectivelyEnabled as well as the label means the click is raised only
            // once the dialog offers it.
            var rename = await Find<Button>(window, button => Equals(button.Content, "Rename") && button.IsEffectivelyEnabled);
            rename.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // The mask applies to the name without its extension: "notes" + "-renamed" keeps
            // ".txt", giving notes-renamed.txt.
            string renamed = Path.Join(left, "notes-renamed.txt");
            // The rename runs as a job, so the file appears some time after the click.
            await Until(() => File.Exists(renamed));
            Assert.False(File.Exists(Path.Join(left, "notes.txt")));
            Assert.Equal("kept contents", File.ReadAllText(renamed));
            // The completion notice comes after the file change; waiting for it lets the job
            // finish before the window closes.
            await Until(() => window.Model.LastNotification?.Message.Contains("Completed") == true);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task BulkRenameNumbersTheMarkedItemsInThePanelsOrder()
    {
        // Both panels open on the same folder, so the active panel holds the two files that get
        // marked.
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        File.WriteAllText(Path.Join(left, "a.txt"), "a");
        File.WriteAllText(Path.Join(left, "b.txt"), "b");
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: left));
        window.Show();
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            // Both files must be in the listing before marking, or mark.all would mark fewer than
            // two.
            await Until(() => listing.State == ListingState.Ready && listing.TotalCount == 2);
            // The panel shows the one read first last.
            string read = listing.GetItemRef(0).Name;
            // GetItemRef(0) is the store's first item. If it is a.txt, descending order shows
            // b.txt first and a.txt last. If it is b.txt, ascending order shows a.txt first and
            // b.txt last. Either way the item read first is shown last.
            listing.Sort = new SortSpec(Descending: read == "a.txt");
            window.Model.Execute("mark.all");
            window.Model.Execute("file.bulkRename");
            (await Find<TextBox>(window, box => box.Text == "[N]")).Text = "[C]";
            (await Find<Button>(window, button => Equals(button.Content, "Rename") && button.IsEffectivelyEnabled)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => File.Exists(Path.Join(left, "1.txt")) && File.Exists(Path.Join(left, "2.txt")));
            // Each file's contents are the first letter of its name, so 2.txt holding read[..1]
            // proves the counter followed display order and not store order.
            Assert.Equal(read[..1], File.ReadAllText(Path.Join(left, "2.txt")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task UserCommandTypedInSettingsIsSavedWhenSavePressed()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        string data = Path.Join(_root, "data");
        var app = (LanteZo.App.App)Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: data, Left: left, Right: left));
        window.Show();
        try
        {
            // Opens the user-command editor.
            window.Model.Execute("app.userMenu");
            var add = await Find<Button>(window, button => Equals(button.Content, "Add command"));
            add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // RunJobs lets the dialog add the new command's row before its fields are searched
            // for.
            Dispatcher.UIThread.RunJobs();
            // Typing a name rebuilds the command list; the dialog must not read its pages meanwhile.
            var name = await Find<TextBox>(window, box => box.Watermark == "New command" && box.IsEffectivelyEnabled);
            name.Text = "Say hello";
            Dispatcher.UIThread.RunJobs();
            // The Program label and its text box share a panel; Single() fails the test if that
            // layout ever holds more than one box.
            var label = await Find<TextBlock>(window, text => text.Text == "Program");
            ((Panel)label.Parent!).Children.OfType<TextBox>().Single().Text = "/bin/echo";
            Dispatcher.UIThread.RunJobs();
            var save = await Find<Button>(window, button => Equals(button.Content, "Save"));
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Settings are kept per profile, here Default, under the data root's settings folder.
            string tools = Path.Join(data, "Default", "settings", "tools.json");
            // Saving happens after the click, so the file is polled until it holds the new
            // command's name.
            await Until(() => File.Exists(tools) && File.ReadAllText(tools).Contains("Say hello"));
            Assert.Contains("/bin/echo", File.ReadAllText(tools));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ACopyOntoAnExistingFileAsksAndReplacesWhenReplaceIsChosen()
    {
        // The same file name exists on both sides with different contents, so the copy hits a name
        // conflict.
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        string right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
        File.WriteAllText(Path.Join(left, "same.txt"), "incoming");
        File.WriteAllText(Path.Join(right, "same.txt"), "existing");
        var app = (LanteZo.App.App)Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: right));
        window.Show();
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("same.txt") >= 0);
            // A copy onto an existing file, as Paste submits it.
            var other = window.Model.Workspace.Panels.First(panel => panel != window.Model.Workspace.ActivePanel).ActiveTab!;
            // The job is submitted straight to the job service, skipping the copy dialog, so the
            // only dialog that appears is the conflict question.
            window.Model.Services.Jobs.Submit(new LanteZo.Core.Jobs.JobRequest
            {
                Kind = LanteZo.Core.Jobs.JobKind.Copy, Sources = [tab.Listing.GetItemRef(tab.Listing.FindStoreIndex("same.txt"))],
                Destination = other.Location, Description = "Copy same.txt"
            });
            // The job waits on its conflict question until the window's answer reaches it.
            var replace = await Find<Button>(window, button => Equals(button.Content, "Replace") && button.IsEffectivelyEnabled);
            // Before the answer the destination still has its old contents, which shows the job
            // has not written anything yet.
            Assert.Equal("existing", File.ReadAllText(Path.Join(right, "same.txt")));
            replace.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // FinishedUtc is set on every job only once all of them are done, including the copy
            // that was waiting.
            await Until(() => window.Model.Services.Jobs.Jobs.All(job => job.FinishedUtc is not null));
            Assert.Equal("incoming", File.ReadAllText(Path.Join(right, "same.txt")));
        }
        finally { window.Close(); }
    }

    internal static async Task<T> Find<T>(Window window, Func<T, bool> match, LanteZo.App.ViewModels.MainViewModel? model = null) where T : Control
    {
        T? found = null;
        // The predicate stores the match in found as it tests, so the control the loop stopped on
        // is returned. The diagnostic text joins the latest notification (empty when no model is
        // given) with the last eight non-empty TextBlock texts. It is built on every pass and
        // shows in the message when the deadline is reached.
        await Until(() => (found = window.GetVisualDescendants().OfType<T>().FirstOrDefault(match)) is not null,
            () => model?.LastNotification?.Message + " | " + string.Join(" / ", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t?.Length > 0).TakeLast(8)));
        return found!;
    }

    /// <summary>Runs the UI thread's work until the condition holds; fails after 20 seconds.</summary>
    internal static async Task Until(Func<bool> condition, Func<string>? shown = null)
    {
        // The deadline is fixed once, so the loop tries for 20 seconds in all, about 1000 passes
        // at 20 ms each.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // A condition that already holds returns at once, without pumping the dispatcher.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The window did not get there in 20 seconds. " + shown?.Invoke());
            // Tests run on the UI thread, so work posted to it by listing loads, jobs and dialogs
            // runs only here. The delay then gives background threads time to move on.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        // Files still held open make Delete throw IOException; cleanup is then skipped.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
