/*
 * Opens the main window on one written file, focuses it, and checks what three menu commands show.
 * file.view must show the text in the right encoding, Permissions must show the owner's name, and
 * Properties must show the mode as text. OpenAsync points both panels at the same left folder. The
 * platform checks return early where a test does not apply: owner names are checked only on Linux,
 * and Unix modes everywhere but Windows.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>The viewer's text encoding, the Permissions dialog's account names and the Properties mode, as the menu entries open them.</summary>
public sealed class DesktopViewerPermissionNamesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-names-").FullName;

    private async Task<MainWindow> OpenAsync(string name, byte[] content)
    {
        string left = Path.Join(_root, "left");
        Directory.CreateDirectory(left);
        File.WriteAllBytes(Path.Join(left, name), content);
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: left));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex(name) >= 0);
        Assert.True(tab.Listing.FocusName(name));
        return window;
    }

    [AvaloniaFact]
    public async Task ALatin1FileIsShownInLatin1()
    {
        // The bytes are "caf", 0xE9, a space and 0xA9, expected to read "café ©" once decoded as
        // Latin-1.
        var window = await OpenAsync("latin1.txt", [(byte)'c', (byte)'a', (byte)'f', 0xE9, (byte)' ', 0xA9]);
        ViewerWindow? viewer = null;
        // The class handler captures the viewer that file.view opens; the using removes it at the
        // end of the test.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<ViewerWindow>((shown, _) => viewer = shown);
        try
        {
            window.Model.Execute("file.view");
            await Until(() => viewer is not null);
            await Find<TextBox>(viewer!, box => box.Text == "café ©");
        }
        finally
        {
            viewer?.Close();
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task PermissionsNameTheOwner()
    {
        // On other systems the test returns without asserting, so it passes there without checking
        // anything.
        if (!OperatingSystem.IsLinux()) return;
        var window = await OpenAsync("mine.txt", [1]);
        try
        {
            window.Model.Execute("file.permissionsOwnership");
            // The Owner field is found by its automation name. The test process created the file,
            // so the field must show the current user's name.
            await Find<SelectableTextBlock>(window, text => AutomationProperties.GetName(text) == "Owner" && text.Text == Environment.UserName, window.Model);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task PropertiesShowTheModeAsPermissionText()
    {
        if (OperatingSystem.IsWindows()) return;
        var window = await OpenAsync("mode.txt", [1]);
        try
        {
            // Worked example: 0b110_100_000 is rw- for the owner, r-- for the group and --- for
            // others, that is octal 640. The mode is set after the listing loads and before
            // Properties reads it.
            File.SetUnixFileMode(Path.Join(_root, "left", "mode.txt"), (UnixFileMode)0b110_100_000);
            window.Model.Execute("file.properties");
            // The leading newline anchors the match to the start of the Mode line.
            await Find<TextBlock>(window, text => text.Text?.Contains("\nMode: rw-r----- (640)") == true, window.Model);
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
