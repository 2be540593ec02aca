/*
 * Runs the desktop's tools through their MainViewModel.Execute command ids and answers each dialog
 * by clicking a found button. Results are checked on disk, in Services.Jobs or in the window.
 * OpenAsync creates the left folder and writes the focus file with its own name as content unless
 * the file already exists. It then waits for the listing to show that file, and both panels use
 * the same folder. The checksum tests save or write a checksum file, run a verify job and read its
 * VerificationReport. The remaining tests cover the settings dialog's saved size, theme cycling,
 * viewer reloads and the flat view's status message.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using LanteZo.Core.Verification;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// The desktop's viewers, settings and tools as their menu entries run them (MainViewModel.Execute),
/// answered in the window's own dialogs, and checked on disk.
/// </summary>
public sealed class DesktopViewerSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-tools-").FullName;
    private string Left => Path.Join(_root, "left");
    private string Data => Path.Join(_root, "data");

    /// <summary>The window on the left folder, with the named file there and focused.</summary>
    private async Task<MainWindow> OpenAsync(string focus)
    {
        Directory.CreateDirectory(Left);
        // Content equal to the name gives a known length: notes.txt holds "notes.txt", 9 bytes. A
        // file written earlier by the test keeps its own content.
        if (!File.Exists(Path.Join(Left, focus))) File.WriteAllText(Path.Join(Left, focus), focus);
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Data, Left: Left, Right: Left));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex(focus) >= 0);
        Assert.True(tab.Listing.FocusName(focus));
        return window;
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task ACrc32ChecksumFileSavedByCalculateChecksumsIsVerified()
    {
        // data.txt is written before OpenAsync so it keeps these contents rather than its name.
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "data.txt"), "checked contents");
        var window = await OpenAsync("data.txt");
        try
        {
            window.Model.Execute("file.checksum");
            Click(await Find<Button>(window, button => Equals(button.Content, "CRC32")));
            // After CRC32, the save button is matched by its caption prefix "Save ".
            Click(await Find<Button>(window, button => button.Content is string text && text.StartsWith("Save ")));
            string saved = Path.Join(Left, "CHECKSUMS");
            await Until(() => File.Exists(saved));
            var tab = window.Model.ActiveTab!;
            // FocusName needs the new entry, so the test waits for the listing to pick up
            // CHECKSUMS first.
            await Until(() => tab.Listing.FindStoreIndex("CHECKSUMS") >= 0);
            Assert.True(tab.Listing.FocusName("CHECKSUMS"));

            // With CHECKSUMS focused, the verify job checks data.txt against it and must find it
            // Good.
            window.Model.Execute("file.verifyChecksums");
            // A job counts as done only with both a report and a finish time; Single then asserts
            // that exactly one job carries a report.
            await Until(() => window.Model.Services.Jobs.Jobs.Any(job => job.VerificationReport is not null && job.FinishedUtc is not null));
            var report = window.Model.Services.Jobs.Jobs.Single(job => job.VerificationReport is not null).VerificationReport!;
            Assert.Equal(Path.Join(Left, "data.txt"), Assert.Single(report.Files).Path);
            Assert.Equal(VerifiedOutcome.Good, report.Files[0].Outcome);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task VerifyChecksumsVerifiesTheMarkedFilesThoughAChecksumFileIsFocused()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "x.txt"), "x");
        File.WriteAllText(Path.Join(Left, "y.txt"), "y");
        // Only x.txt is listed, as a digest, two spaces and the name; y.txt has no line.
        File.WriteAllText(Path.Join(Left, "SHA256SUMS"), "2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881  x.txt\n");
        var window = await OpenAsync("SHA256SUMS");
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            // Marking x.txt and y.txt while SHA256SUMS stays focused tests that the marks, not the
            // focus, decide what gets verified.
            Assert.True(listing.SetStoreMark(listing.FindStoreIndex("x.txt"), true));
            Assert.True(listing.SetStoreMark(listing.FindStoreIndex("y.txt"), true));
            window.Model.Execute("file.verifyChecksums");
            await Until(() => window.Model.Services.Jobs.Jobs.Any(job => job.VerificationReport is not null && job.FinishedUtc is not null));
            var report = window.Model.Services.Jobs.Jobs.Single(job => job.VerificationReport is not null).VerificationReport!;
            // Order() sorts the paths, so the assertion does not depend on the order of the
            // report's files.
            Assert.Equal([Path.Join(Left, "x.txt"), Path.Join(Left, "y.txt")], report.Files.Select(file => file.Path).Order());
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task TheSettingsDialogKeepsTheSizeItWasGiven()
    {
        var window = await OpenAsync("a.txt");
        try
        {
            window.Model.Execute("app.settings");
            // The grip is found by name; its DialogCard ancestor is the frame whose width is
            // checked.
            var grip = await Find<Thumb>(window, thumb => thumb.Name == "DialogResizeGrip");
            var card = grip.FindAncestorOfType<LanteZo.App.Controls.DialogCard>()!;
            // Waiting for a width over 400 lets the card lay out before the resize key is sent.
            await Until(() => card.Width > 400);
            // Left on the grip resizes by keyboard. Even after Cancel, the size must be saved as a
            // "settings" key in the Default profile's settings.json.
            grip.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Left });
            Click(await Find<Button>(window, button => Equals(button.Content, "Cancel")));
            string settings = Path.Join(Data, "Default", "settings", "settings.json");
            await Until(() => File.Exists(settings) && File.ReadAllText(settings).Contains("\"Key\": \"settings\""));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task TheNextThemePaintsTheWindowInItsColours()
    {
        var window = await OpenAsync("a.txt");
        try
        {
            // System is the first theme, Light the next.
            window.Model.Execute("app.themeCycle");
            Assert.Equal("Light", window.Model.Services.Settings.Theme);
            Assert.Equal(Avalonia.Media.Color.Parse("#F3F4F6"), Assert.IsType<Avalonia.Media.SolidColorBrush>(window.Background).Color);
            Assert.Equal(Avalonia.Media.Color.Parse("#1F2328"), Assert.IsType<Avalonia.Media.SolidColorBrush>(window.Foreground).Color);
        }
        finally
        {
            // Stepping back one theme undoes the cycle before the window closes, even if an
            // assertion failed.
            window.Model.Execute("app.themePrevious");
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task ViewShowsTheFileAndReloadTellsWhetherItChanged()
    {
        var window = await OpenAsync("notes.txt");
        ViewerWindow? viewer = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler<ViewerWindow>((shown, _) => viewer = shown);
        try
        {
            window.Model.Execute("file.view");
            await Until(() => viewer is not null);
            // The first page holds the file's whole text, which is its own name.
            var page = await Find<TextBox>(viewer!, box => box.Text == "notes.txt");
            var reload = await Find<Button>(viewer!, button => Equals(button.Content, "Reload"));
            Click(reload);
            // Worked example: "notes.txt" is 9 bytes, so a reload with no change reports bytes 1–9
            // of 9.
            await Find<TextBlock>(viewer!, text => text.Text?.StartsWith("The content is unchanged. Bytes 1–9 of 9.") == true);
            // Appending " and more" adds 9 bytes, making 18. The next reload must report the
            // change and show the new text.
            File.AppendAllText(Path.Join(Left, "notes.txt"), " and more");
            Click(reload);
            await Find<TextBlock>(viewer!, text => text.Text?.StartsWith("The content changed and was read again. Bytes 1–18 of 18.") == true);
            Assert.Equal("notes.txt and more", page.Text);
            // A third reload with no write goes back to "unchanged", now at the new length.
            Click(reload);
            await Find<TextBlock>(viewer!, text => text.Text?.StartsWith("The content is unchanged. Bytes 1–18 of 18.") == true);
        }
        finally
        {
            viewer?.Close();
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task TheFlatViewMessageLeavesTheStatusLineWhenTheFlatViewEnds()
    {
        var window = await OpenAsync("a.txt");
        try
        {
            // The first view.flat enters the flat view and puts its message in the status line.
            window.Model.Execute("view.flat");
            var status = await Find<TextBlock>(window, text => text.Text?.EndsWith("Flat view again goes back.") == true);
            // The second view.flat leaves the flat view, which must clear the status and return
            // the tab to Left.
            window.Model.Execute("view.flat");
            await Until(() => status.Text == "" && window.Model.ActiveTab!.Path == Left);
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
