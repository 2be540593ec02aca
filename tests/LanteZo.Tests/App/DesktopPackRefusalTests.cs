/*
 * Checks that the window's pack command shows exactly the refusal the archive jobs service gives
 * for a new ZIP with the worker profile, and that no archive is created. Both panels point at one
 * folder holding notes.txt, which is focused before the command runs.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanteZo.App.Services;
using LanteZo.Core.Archives;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// Alt+F5 (file.pack) in the desktop window asks the archive route for a new ZIP with the same
/// profile the terminal's pack review uses, so it shows that route's own refusal.
/// </summary>
public sealed class DesktopPackRefusalTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-pack-").FullName;

    [AvaloniaFact]
    public async Task PackingIntoANewZipShowsTheZipRoutesOwnRefusal()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        File.WriteAllText(Path.Join(left, "notes.txt"), "kept");
        var window = ((LanteZo.App.App)Avalonia.Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: left));
        window.Show();
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("notes.txt"));
            // The expected reason comes from the service itself, for notes.zip with optimal
            // compression. It must exist and differ from the generic Unqualified reason, so a
            // generic message cannot pass the check.
            string? route = window.Model.Services.Jobs.ArchiveAvailability(new ArchivePlan(Path.Join(left, "notes.zip"), null, [],
                CompressionLevel.Optimal, false, ZipProvider.WorkerProfile)).Reason;
            Assert.NotNull(route);
            Assert.NotEqual(ArchiveJobAvailability.Unqualified.Reason, route);

            window.Model.Execute("file.pack");
            // The same text must appear in the window, with the Create button present but
            // disabled.
            await Find<TextBlock>(window, text => text.Text == route);
            await Find<Button>(window, button => Equals(button.Content, "Create") && !button.IsEffectivelyEnabled);
            // Because the refusal stops the job, notes.zip is never written.
            Assert.False(File.Exists(Path.Join(left, "notes.zip")));
        }
        finally { window.Close(); }
    }

    public void Dispose() => Directory.Delete(_root, true);
}
