/*
 * Checks two window paths that act on the active listing: marking by a typed mask, and running a
 * user command through the hotkey stored with it. OpenAsync seeds the left folder with report.txt
 * and notes.md, waits until report.txt is listed and focuses it. The shortcut's command therefore
 * runs on report.txt. The class shares the FileSystemTests collection, so xUnit does not run it in
 * parallel with those tests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using LanteZo.Core.State;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>In the desktop window: Mark by mask, and a user command run by its saved shortcut.</summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class DesktopMaskAndShortcutTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-mask-shortcut-").FullName;
    private string Left => Path.Join(_root, "left");

    private async Task<MainWindow> OpenAsync()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(Path.Join(Left, "report.txt"), "contents");
        File.WriteAllText(Path.Join(Left, "notes.md"), "notes");
        var window = ((LanteZo.App.App)Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Directory.CreateDirectory(Path.Join(_root, "right")).FullName));
        window.Show();
        var tab = window.Model.ActiveTab!;
        // Waiting for report.txt as well as Ready ensures the seeded files are listed before
        // focusing.
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("report.txt") >= 0);
        Assert.True(tab.Listing.FocusName("report.txt"));
        return window;
    }

    [AvaloniaFact]
    public async Task MarkByMaskMarksTheFilesTheTypedMaskMatches()
    {
        var window = await OpenAsync();
        try
        {
            var listing = window.Model.ActiveTab!.Listing;
            // The mask dialog's text box is found by its starting text, *, changed to *.md, and
            // confirmed with OK.
            window.Model.Execute("mark.select");
            (await Find<TextBox>(window, box => box.Text == "*")).Text = "*.md";
            (await Find<Button>(window, button => Equals(button.Content, "OK"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => listing.HasMarks, () => window.Model.LastNotification?.Message ?? "");
            // Only notes.md ends in .md, so exactly one mark is expected and it must be on
            // notes.md.
            Assert.Equal(1, listing.MarkedCount);
            Assert.True(listing.IsMarked(listing.FindStoreIndex("notes.md")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task ASavedShortcutRunsItsUserCommandOnTheSelection()
    {
        var window = await OpenAsync();
        try
        {
            // With report.txt focused, {file} expands so that cp copies report.txt to
            // report.txt.copy.
            window.Model.Services.Tools.State.UserCommands =
                [new ToolDefinition { Name = "Copy aside", Executable = "/bin/cp", Arguments = ["{file}", "{file}.copy"], Hotkey = "Ctrl+Alt+J" }];
            // Ctrl+Alt+J matches the Hotkey just stored, so the command runs from the key press
            // alone.
            window.KeyPress(Key.J, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.J, "j");
            string copy = Path.Join(Left, "report.txt.copy");
            // The wait ends when the copy exists with the original contents; the notification text
            // describes a failure.
            await Until(() => File.Exists(copy) && File.ReadAllText(copy) == "contents", () => window.Model.LastNotification?.Message ?? "");
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
