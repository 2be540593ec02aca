/*
 * Drives passworded archives through the desktop window by running commands as menu entries do and
 * answering the password dialogs, then checks listings, copied bytes and how many read views the
 * archive provider holds. The archives are built with the 7z command through sh under a per-test
 * temporary root. Start opens a window over the given folders with its data under that root.
 * Answer is the shared step that fills a password box picked by its question and presses the
 * dialog's button; DesktopEditSessionTests reuses it for Test archive.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.Core.Listing;
using Location = LanteZo.Core.Resources.Location;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// A passworded archive opened in the desktop window as Open opens it: the window asks for the
/// password, refuses a wrong one and asks again, lists it with the right one, and copies the real
/// bytes out of it; Back into it asks again, and the tab keeps its read view only while it is inside.
/// </summary>
public sealed class DesktopArchivePasswordTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-password-").FullName;

    [AvaloniaFact]
    public async Task APasswordedZipAsksAgainAfterAWrongPasswordThenListsAndCopiesOutTheRealBytes()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        string right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
        // Random seeded with 3 fills the 30,000 bytes with the same values on every run.
        var bytes = new byte[30_000];
        new Random(3).NextBytes(bytes);
        File.WriteAllBytes(Path.Join(_root, "secret.bin"), bytes);
        // -mem=AES256 encrypts the zip member with AES-256 under the password "right".
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a -tzip -mem=AES256 -pright '{Path.Join(left, "locked.zip")}' secret.bin");
        var window = Start(left, right);
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("locked.zip"));
            window.Model.Execute("file.open");
            // The first prompt names the archive's full path; the second prompt's question starts
            // with "That password is wrong.", which is what shows the wrong password was refused
            // and asked again.
            await Answer(window, "wrong", $"Password of “{Path.Join(left, "locked.zip")}”:");
            await Answer(window, "right", "That password is wrong.");
            // A tab location with scheme arc means the tab is now inside the archive; the second
            // lambda gives the listing's error as the failure message.
            await Until(() => tab.Location?.Scheme == "arc" && tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("secret.bin"),
                () => tab.Listing.Error ?? "");

            window.Model.Execute("file.copy");
            // The copy dialog is recognised by its destination box already holding the right
            // folder, the other panel's path.
            await Find<TextBox>(window, box => box.Text == right);
            (await Find<Button>(window, button => Equals(button.Content, "OK"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Any() is needed because All is true on an empty job list, which would pass before
            // the copy job was even submitted.
            await Until(() => window.Model.Services.Jobs.Jobs.Any() && window.Model.Services.Jobs.Jobs.All(job => job.FinishedUtc is not null));
            // Equality with the original random bytes shows the copy wrote the decrypted contents.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Join(right, "secret.bin")));
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task BackIntoAnEncryptedArchiveAsksAgainAndClosingItsTabReleasesTheView()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        File.WriteAllText(Path.Join(_root, "secret.bin"), "kept");
        // -mhe=on also encrypts the 7z headers, so even listing the archive's members needs the
        // password.
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a -pright -mhe=on '{Path.Join(left, "locked.7z")}' secret.bin");
        // Both panels start in the same folder here.
        var window = Start(left, left);
        try
        {
            // The provider for an arc location is cast to ArchiveProvider so that RetainedIndexes,
            // the count of read views it holds, can be read.
            var archives = (LanteZo.Archives.ArchiveProvider)window.Model.Services.Providers.For(new Location("arc", "", Location.FileSystem(left)));
            // The archive is opened in a new tab, the same tab that tab.close closes at the end.
            window.Model.Execute("tab.new");
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("locked.7z"));
            window.Model.Execute("file.open");
            await Answer(window, "right", "Password of");
            await Until(() => tab.Location?.Scheme == "arc" && tab.Listing.FocusName("secret.bin"));
            window.Model.Execute("nav.parent");
            // Going to the parent leaves the archive, and the retained count has to fall to 0
            // there.
            await Until(() => tab.Location?.IsFileSystem == true && archives.RetainedIndexes == 0);

            // Back returns into the archive, which asks for its password again.
            window.Model.Execute("nav.back");
            await Answer(window, "right", "Password of");
            await Until(() => tab.Location?.Scheme == "arc" && tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("secret.bin"),
                () => tab.Listing.Error ?? "");
            // Inside the archive again exactly one read view is held; closing its tab must bring
            // the count back to 0.
            Assert.Equal(1, archives.RetainedIndexes);
            window.Model.Execute("tab.close");
            await Until(() => archives.RetainedIndexes == 0);
        }
        finally { window.Close(); }
    }

    /// <summary>An unprotected 7z holds no read view, so after it changed a refresh lists it as it now is.</summary>
    [AvaloniaFact]
    public async Task AnUnprotectedSevenZipOpenedAndChangedListsItsNewMemberOnRefresh()
    {
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        File.WriteAllText(Path.Join(_root, "first.txt"), "one");
        File.WriteAllText(Path.Join(_root, "second.txt"), "two");
        string archive = Path.Join(left, "plain.7z");
        // 7z a creates plain.7z with first.txt; the same command run later adds second.txt to the
        // existing archive.
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a '{archive}' first.txt");
        var window = Start(left, left);
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("plain.7z"));
            window.Model.Execute("file.open");
            await Until(() => tab.Location?.Scheme == "arc" && tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("first.txt") >= 0);
            // The archive is changed on disk while the tab is showing its members.
            Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a '{archive}' second.txt");
            window.Model.Execute("nav.refresh");
            // second.txt appearing after nav.refresh is the check; the listing's error is the
            // failure message.
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FindStoreIndex("second.txt") >= 0, () => tab.Listing.Error ?? "");
        }
        finally { window.Close(); }
    }

    /// <summary>The desktop window over the two folders, shown.</summary>
    private LanteZo.App.Views.MainWindow Start(string left, string right)
    {
        // Every window in this class keeps its data under _root/data, removed with the root by
        // Dispose.
        var window = ((LanteZo.App.App)Avalonia.Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: right));
        window.Show();
        return window;
    }

    /// <summary>Types the password into the dialog whose question holds the text, and presses its button (Open unless named).</summary>
    internal static async Task Answer(Window window, string password, string question, string confirm = "Open")
    {
        // The password box is a TextBox masked with '•' whose automation name begins with the
        // question, compared ordinally, so the question tells a first prompt from a repeated one.
        var box = await Find<TextBox>(window, box => box.PasswordChar == '•'
            && Avalonia.Automation.AutomationProperties.GetName(box).StartsWith(question, StringComparison.Ordinal));
        // The password is set before the button is pressed, so the dialog reads it on the click.
        box.Text = password;
        (await Find<Button>(window, button => Equals(button.Content, confirm))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
