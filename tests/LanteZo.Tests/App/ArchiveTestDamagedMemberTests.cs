using System.IO.Compression;
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LanteZo.App.Services;
using LanteZo.Core.Archives;
using LanteZo.Core.Listing;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>Test archive on damaged members: the right password of a damaged encrypted ZIP member, and a damaged deflate member.</summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class ArchiveTestDamagedMemberTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-archive-test-").FullName;

    /// <summary>The password is proved by the member's check value, not by decoding it, so the damaged member is tested and named.</summary>
    [AvaloniaFact]
    public async Task TheRightPasswordOfAZipWhoseEncryptedMemberIsDamagedTestsItAndNamesTheMember()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        File.WriteAllText(Path.Join(_root, "small.txt"), "small member content");
        File.WriteAllBytes(Path.Join(_root, "large.bin"), new byte[30_000]);
        string archive = Path.Join(left, "locked.zip");
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a -tzip -mem=AES256 -mx0 -pright '{archive}' small.txt large.bin");
        var bytes = File.ReadAllBytes(archive);
        int name = bytes.AsSpan().IndexOf("small.txt"u8);
        // Past the local header's name and extra field, the AES salt (16 bytes) and the password verifier (2).
        bytes[name + "small.txt".Length + BitConverter.ToUInt16(bytes, name - 2) + 20] ^= 1;
        File.WriteAllBytes(archive, bytes);
        var window = ((LanteZo.App.App)Avalonia.Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: left));
        window.Show();
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("locked.zip"));
            window.Model.Execute("file.testarchive");
            // The password question of Test archive is answered by its Test button.
            await DesktopArchivePasswordTests.Answer(window, "right", "Password of", "Test");
            var jobs = window.Model.Services.Jobs;
            await Until(() => jobs.Jobs.Count == 1 && jobs.Jobs[0].FinishedUtc is not null, () => window.Model.LastNotification?.Message ?? "");
            Assert.Equal((1, 1), (jobs.Jobs[0].ItemsDone, jobs.Jobs[0].ItemsFailed));

            window.Model.Execute("app.operations");
            // The keys reach the Operations list, whose first row is chosen at open: Review problems is ready, as Return is.
            await Until(() => window.FocusManager?.GetFocusedElement() is ListBoxItem);
            var operations = await Find<ListBox>(window, list => AutomationProperties.GetName(list) == "Operations");
            Assert.Contains(" — Completed with issues", (string)operations.Items[0]!);
            Assert.True((await Find<Button>(window, button => Equals(button.Content, "Review problems"))).IsEnabled);
            window.KeyPress(Key.Return, RawInputModifiers.None, PhysicalKey.Enter, null);
            await Find<TextBox>(window, box => AutomationProperties.GetName(box) == "Archive member with hidden characters escaped" && box.Text == "small.txt");
        }
        finally { window.Close(); }
    }

    /// <summary>The decoder calls damaged deflate data "compressed using an unsupported compression method".</summary>
    [Fact]
    public void ADamagedDeflateMemberIsReportedDamaged()
    {
        string path = Path.Join(_root, "damaged.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("text.txt", CompressionLevel.Optimal).Open()))
            writer.Write(string.Concat(Enumerable.Repeat("deflated text ", 100)));
        var bytes = File.ReadAllBytes(path);
        // The first byte of the deflate stream: a block of the reserved type 3.
        bytes[30 + "text.txt".Length + BitConverter.ToUInt16(bytes, 28)] = 0xFF;
        File.WriteAllBytes(path, bytes);

        var report = new ZipTestExecutor.ZipTester().Test(path, null, default);

        Assert.Equal(1, report.Damaged);
        Assert.Equal("“text.txt” is damaged: its content could not be decompressed.", Assert.Single(report.Lines).Text);
        // The archive reader, which tests an encrypted ZIP, reads its plain members as damaged too.
        Assert.Equal("\"text.txt\" is damaged: its content could not be decompressed.",
            Assert.Single(new LanteZo.Archives.ArchiveProvider().Test(path, null, default).Lines).Text);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
