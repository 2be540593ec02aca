/*
 * Checks how the viewer decodes text where its encoding guess and its paging meet a character's
 * bytes. ViewAsync writes the bytes to text.txt and opens the main window on that folder with the
 * file focused. It then runs file.view, and a class handler captures the ViewerWindow as it opens.
 * The tests read the viewer's text box. PageSize takes the page length from PagedReader, so the
 * test data follows it.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>The viewer's text where the encoding guess and the pages meet a character's bytes.</summary>
public sealed class DesktopViewerPageTextTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-pagetext-").FullName;

    private async Task<(MainWindow, ViewerWindow)> ViewAsync(byte[] content)
    {
        File.WriteAllBytes(Path.Join(_root, "text.txt"), content);
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: _root, Right: _root));
        window.Show();
        var tab = window.Model.ActiveTab!;
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("text.txt") >= 0);
        Assert.True(tab.Listing.FocusName("text.txt"));
        ViewerWindow? viewer = null;
        // The handler is removed when ViewAsync returns, after it has captured the viewer.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<ViewerWindow>((shown, _) => viewer = shown);
        window.Model.Execute("file.view");
        await Until(() => viewer is not null);
        return (window, viewer!);
    }

    [AvaloniaFact]
    public async Task AWholeLatin1FileEndingInALetterIsShownInLatin1()
    {
        // A lone final 0xE9 is not a complete UTF-8 sequence, so the text can appear as "café"
        // only when decoded as Latin-1.
        var (window, viewer) = await ViewAsync([(byte)'c', (byte)'a', (byte)'f', 0xE9]);
        try { await Find<TextBox>(viewer, box => box.Text == "café"); }
        finally { viewer.Close(); window.Close(); }
    }

    [AvaloniaFact]
    public async Task AUtf8CharacterCutByThePageEndIsShownWholeOnce()
    {
        // "é" takes the last byte of the first 64 KiB page and the first of the second.
        var (window, viewer) = await ViewAsync(Encoding.UTF8.GetBytes(new string('a', PageSize() - 1) + "é" + "bc"));
        try
        {
            // The first page must end with the whole "é".
            var page = await Find<TextBox>(viewer, box => box.Text?.EndsWith("aé", StringComparison.Ordinal) == true);
            (await Find<Button>(viewer, button => Equals(button.Content, "Next page"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The next page must then show only "bc": no repeated or broken character from the
            // second byte.
            await Until(() => page.Text == "bc", () => page.Text ?? "");
        }
        finally { viewer.Close(); window.Close(); }
    }

    private static int PageSize() => LanteZo.Core.Content.PagedReader.PageSize;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
