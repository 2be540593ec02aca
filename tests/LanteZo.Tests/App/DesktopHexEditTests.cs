/*
 * Runs hex editing and hex recovery through the main window's commands on a temporary folder, then
 * checks the bytes on disk. OpenAsync builds a window over a left folder holding data.bin and an
 * empty right folder. It waits for both panels to finish listing and focuses data.bin, so the hex
 * commands act on that file. The edit test stages, undoes, redoes and saves a change. The recovery
 * test breaks off a journalled save directly, then rolls it back from the window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Content;
using LanteZo.Core.Listing;
using LanteZo.Platform.Windows;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>Edit as hex and Hex recovery, run as their menu entries run them and checked on disk.</summary>
public sealed class DesktopHexEditTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, which Dispose deletes with everything under
    /// it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-hex-").FullName;
    private string Left => Path.Join(_root, "left");
    private string File1 => Path.Join(Left, "data.bin");

    private async Task<MainWindow> OpenAsync()
    {
        var window = ((LanteZo.App.App)Avalonia.Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Directory.CreateDirectory(Path.Join(_root, "right")).FullName));
        window.Show();
        foreach (var panel in window.Model.Workspace.Panels)
            await Until(() => panel.ActiveTab!.Listing.State == ListingState.Ready);
        Assert.True(window.Model.ActiveTab!.Listing.FocusName("data.bin"));
        return window;
    }

    private static void Press(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The caption must match exactly and the button must be enabled. The not argument skips a
    /// button already pressed, so a second button with the same caption can be found.
    /// </summary>
    private static Task<Button> ButtonAsync(MainWindow window, string text, Button? not = null) =>
        Find<Button>(window, b => Equals(b.Content, text) && b.IsEffectivelyEnabled && b != not, window.Model);

    [AvaloniaFact]
    public async Task EditAsHexStagesUndoesRedoesAndSavesInPlace()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllText(File1, "Hello, world");
        var window = await OpenAsync();
        try
        {
            window.Model.Execute("hex.edit");
            var offset = await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box) == "Offset (hex)");
            var value = await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box) == "New bytes (hex)");
            // Offset 7 is the w of Hello, world, because indices 0 to 6 hold Hello, and a space.
            // Writing 57 4F therefore replaces wo (77 6F) with WO, as the staged line checked
            // below shows.
            offset.Text = "7";
            value.Text = "57 4F";
            Press(await ButtonAsync(window, "Stage"));
            await Find<TextBlock>(window, t => t.Text?.Contains("0x7: 776F → 574F") == true, window.Model);
            Press(await ButtonAsync(window, "Undo"));
            await Find<TextBlock>(window, t => t.Text == "Nothing is staged.", window.Model);
            Press(await ButtonAsync(window, "Redo"));
            // After Redo the change is staged again but the file is untouched; only Save writes
            // it.
            Assert.Equal("Hello, world", File.ReadAllText(File1));
            Press(await ButtonAsync(window, "Save"));
            await Until(() => File.ReadAllText(File1) == "Hello, WOrld", () => File.ReadAllText(File1));
            await Find<TextBlock>(window, t => t.Text?.StartsWith("Saved 2 changed bytes") == true, window.Model);
            // A save that completes leaves no pending journal in the recovery directory.
            Assert.Empty(HexSaveJournal.Pending(window.Model.Services.Paths.HexRecoveryDirectory));
            Press(await ButtonAsync(window, "Close"));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task HexRecoveryRollsBackASaveThatStoppedAfterItsFirstRange()
    {
        Directory.CreateDirectory(Left);
        File.WriteAllBytes(File1, [1, 2, 3, 4, 5, 6]);
        var window = await OpenAsync();
        try
        {
            string journals = window.Model.Services.Paths.HexRecoveryDirectory;
            // The save runs here without the window, on a held file. Leaving the using block
            // disposes it before the file is read and before recovery runs.
            using (var held = new ProtectedHexFile(File1))
            {
                var overlay = new HexPatchOverlay(held);
                // Offsets 0 and 4 are not adjacent, so the overlay holds two separate ranges.
                overlay.Write(0, [9]);
                overlay.Write(4, [8]);
                // The callback throws when it is handed range 1. The write at offset 0 reaches the
                // file and the one at offset 4 does not, so the file reads 9 first and still 5 in
                // the fifth byte.
                Assert.Throws<HexSaveInterruptedException>(() =>
                    HexSaveJournal.Save(held, overlay, journals, range => { if (range == 1) throw new IOException("stopped"); }));
            }
            Assert.Equal(new byte[] { 9, 2, 3, 4, 5, 6 }, File.ReadAllBytes(File1));

            window.Model.Execute("hex.recovery");
            // The half-done save is counted per range: offset 0 replaced, offset 4 still original,
            // and none mixed.
            await Find<TextBlock>(window, t => t.Text?.Contains("1 original, 1 replaced, 0 mixed") == true, window.Model);
            var listed = await ButtonAsync(window, "Roll back");
            Press(listed);
            // The first Roll back picks the listed save; passing it as not finds the other,
            // enabled Roll back button.
            Press(await ButtonAsync(window, "Roll back", listed));
            await Until(() => HexSaveJournal.Pending(journals).Count == 0, () => window.Model.LastNotification?.Message ?? "");
            // Rolling back puts the overwritten 1 back at offset 0 and clears the pending journal.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(File1));
            Assert.Contains("Original bytes restored", window.Model.LastNotification?.Message);
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        // An IOException on delete is ignored so that cleanup cannot fail a test.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
