using Avalonia.Headless.XUnit;
using LanteZo.App.Services;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>An unprotected 7z opened in the desktop window lists again as it now is after it changed.</summary>
public sealed class DesktopArchiveRefreshTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-refresh-").FullName;

    [AvaloniaFact]
    public async Task AnUnprotectedSevenZipOpenedAndChangedListsItsNewMembersOnRefresh()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        File.WriteAllText(Path.Join(_root, "first.txt"), "one");
        File.WriteAllText(Path.Join(_root, "second.txt"), "two");
        string archive = Path.Join(left, "plain.7z");
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a '{archive}' first.txt");
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: left));
        window.Show();
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("plain.7z"));
            window.Model.Execute("file.open");
            await Until(() => tab.Location?.Scheme == "arc" && tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("first.txt") >= 0);
            Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a '{archive}' second.txt");
            window.Model.Execute("nav.refresh");
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("second.txt") >= 0,
                () => tab.Listing.Error ?? tab.Listing.LastRefreshError ?? "");
        }
        finally { window.Close(); }
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
