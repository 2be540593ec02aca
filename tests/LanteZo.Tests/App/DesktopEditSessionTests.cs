/*
 * Edits files on an SFTP test server through the desktop window: it connects with details from
 * environment variables, presses F4 on a file, lets a shell command act as the editor and write
 * the private copy, then saves back, discards or resumes the kept edit session from Edit sessions.
 * The server's home is also reachable as a local path (LANTEZO_TEST_HOME), so the tests write and
 * read the server file directly to set it up and check it, and each deletes it in finally.
 * EditOnServerAsync is the shared path up to a saved private copy. Test archive on a passworded
 * zip runs on local files only.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.State;
using Xunit;
using static LanteZo.Tests.App.DesktopStartTests;

namespace LanteZo.Tests.App;

/// <summary>
/// F4 on a file of the connected SFTP server edits a private copy kept as an edit session and saves it
/// back; Edit sessions discards a kept one; Test archive asks for a ZIP's password as Unpack does.
/// </summary>
public sealed class DesktopEditSessionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-app-edit-").FullName;
    /// <summary>
    /// Reading Left creates the folder, so every use makes sure it exists.
    /// </summary>
    private string Left => Directory.CreateDirectory(Path.Join(_root, "left")).FullName;

    private MainWindow Start()
    {
        var window = ((LanteZo.App.App)Avalonia.Application.Current!).CreateMainWindow(
            new DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: Left, Right: Left));
        window.Show();
        return window;
    }

    /// <summary>
    /// A variable that is unset or empty both throw, naming the variable, so a run without the
    /// server setup fails at its first lookup.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
        ? value : throw new InvalidOperationException(name + " is not set: eval \"$(bash .ci/servers.sh)\" first.");

    /// <summary>
    /// Clicks the first button found whose content equals the label.
    /// </summary>
    private static async Task Click(Window window, string label) =>
        (await Find<Button>(window, button => Equals(button.Content, label))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Connects the active panel to the test server's files folder and presses F4 on the file; returns its private copy once the editor saved it.</summary>
    private async Task<string> EditOnServerAsync(MainWindow window, string name)
    {
        // The association added below runs sh -c with the script printf after > "$0"; the argument
        // after the script becomes $0, so the path passed as {file} is overwritten with exactly
        // "after", with no newline.
        var vm = window.Model;
        // The editor of this profile writes its file as a user's editor would save it.
        vm.Services.Tools.State.Associations.Add(new ToolDefinition
        {
            Mask = "*.txt", Intent = "edit", Executable = "sh", Arguments = ["-c", "printf after > \"$0\"", "{file}"],
        });
        var tab = vm.ActiveTab!;
        // The local listing is awaited before the connect command runs.
        await Until(() => tab.Listing.State == ListingState.Ready);
        // net.sftpConnect opens the address dialog; the address built from the environment points
        // at the files folder under the user's home, ~/files.
        vm.Execute("net.sftpConnect");
        (await Find<TextBox>(window, box => Avalonia.Automation.AutomationProperties.GetName(box)?.StartsWith("Address:") == true)).Text =
            $"sftp://{Env("LANTEZO_TEST_USER")}@{Env("LANTEZO_TEST_HOST")}:{Env("LANTEZO_SFTP_PORT")}/~/files";
        await Click(window, "OK");
        // The server is trusted for this run only, and the password box is then any TextBox with a
        // password character set.
        await Click(window, "Trust until exit");
        (await Find<TextBox>(window, box => box.PasswordChar != default)).Text = Env("LANTEZO_TEST_PASSWORD");
        await Click(window, "Sign in");
        // The file must be listed in the sftp location and focused before F4 runs.
        await Until(() => tab.Listing.State == ListingState.Ready && tab.Location?.Scheme == "sftp" && tab.Listing.FocusName(name));
        vm.Execute("file.edit");
        // The edit dialog's text is awaited before the private copy is looked for.
        await Find<TextBlock>(window, text => text.Text?.StartsWith("Your editor changes a private copy") == true, vm);
        // The copy is searched by name under the data root; Single requires exactly one, which the
        // per-test unique name keeps.
        string working = Directory.EnumerateFiles(Path.Join(_root, "data"), name, SearchOption.AllDirectories).Single();
        // The copy reading exactly "after" shows the editor command has run and saved.
        await Until(() => File.ReadAllText(working) == "after");
        return working;
    }

    [AvaloniaFact]
    public async Task F4EditsAServerFileInAPrivateCopySavesItBackAndEditSessionsDiscardsIt()
    {
        // Eight hex characters of a new GUID keep each test's file name apart in the shared server
        // folder.
        string name = "edit-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        string onServer = Path.Join(Env("LANTEZO_TEST_HOME"), "files", name);
        // The file is written through the local path of the server's home.
        File.WriteAllText(onServer, "before");
        var window = Start();
        try
        {
            var vm = window.Model;
            string working = await EditOnServerAsync(window, name);
            // Before Save back the server still holds "before"; only the private copy has changed.
            Assert.Equal("before", File.ReadAllText(onServer));
            await Click(window, "Save back");
            await Until(() => vm.LastNotification?.Message.StartsWith("Saved “" + name + "” back") == true, () => vm.LastNotification?.Message ?? "");
            Assert.Equal("after", File.ReadAllText(onServer));

            // Edit sessions opens with the kept session selected; Discard… asks and Discard
            // confirms.
            vm.Execute("file.editsessions");
            await Find<ListBox>(window, list => list.SelectedIndex == 0);
            await Click(window, "Discard…");
            await Click(window, "Discard");
            // Discarding deletes the private copy but leaves the saved server file as it was.
            await Until(() => !File.Exists(working), () => vm.LastNotification?.Message ?? "");
            Assert.Equal("after", File.ReadAllText(onServer));
        }
        finally
        {
            window.Close();
            File.Delete(onServer);
        }
    }

    /// <summary>A save back that ends while Edit sessions is open: Save back and Discard from the list take the saved record, so
    /// Open resumes from the saved base and its copy holds nothing more to save back (it said the server file changed).</summary>
    [AvaloniaFact]
    public async Task OpenFromEditSessionsOpenedBeforeASaveBackEndedResumesFromTheSavedBase()
    {
        string name = "edit-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        string onServer = Path.Join(Env("LANTEZO_TEST_HOME"), "files", name);
        File.WriteAllText(onServer, "before");
        var window = Start();
        try
        {
            var vm = window.Model;
            await EditOnServerAsync(window, name);
            // Edit sessions is opened while the edit dialog from F4 is still up, and Save back is
            // pressed from the list.
            vm.Execute("file.editsessions");
            await Find<ListBox>(window, list => list.SelectedIndex == 0);
            await Click(window, "Save back");
            await Until(() => vm.LastNotification?.Message.StartsWith("Saved “" + name + "” back") == true, () => vm.LastNotification?.Message ?? "");
            // Open resumes the session; its second Save back then reports no change, since the
            // saved record's base already matches the copy.
            await Click(window, "Open");
            await Click(window, "Save back");
            await Until(() => vm.LastNotification?.Message.Contains("holds no change to save back") == true, () => vm.LastNotification?.Message ?? "");
            // The server keeps the content of the one save back.
            Assert.Equal("after", File.ReadAllText(onServer));
        }
        finally
        {
            window.Close();
            File.Delete(onServer);
        }
    }

    /// <summary>A server file that changed after it was copied for editing is replaced only when the user says so.</summary>
    [AvaloniaFact]
    public async Task SaveBackAsksBeforeReplacingAServerFileThatChangedSinceItWasCopied()
    {
        string name = "edit-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        string onServer = Path.Join(Env("LANTEZO_TEST_HOME"), "files", name);
        File.WriteAllText(onServer, "before");
        var window = Start();
        try
        {
            await EditOnServerAsync(window, name);
            // The server file is changed after the copy was made, so Save back has to ask before
            // replacing it.
            File.WriteAllText(onServer, "someone else's change");
            await Click(window, "Save back");
            await Find<TextBlock>(window, text => text.Text?.Contains("changed on the server since it was copied") == true);
            // While that save back runs, Edit sessions does not discard the same edit under it.
            window.Model.Execute("file.editsessions");
            await Find<ListBox>(window, list => list.SelectedIndex == 0);
            await Click(window, "Discard…");
            // Discard… is refused with a notification while the save back still waits on its
            // question.
            await Until(() => window.Model.LastNotification?.Message.Contains("still being saved back") == true, () => window.Model.LastNotification?.Message ?? "");
            // Cancel on the question returns to the edit dialog, and the other change stays on the
            // server.
            await Click(window, "Cancel");
            await Find<TextBlock>(window, text => text.Text?.StartsWith("Your editor changes a private copy") == true);
            Assert.Equal("someone else's change", File.ReadAllText(onServer));
            await Click(window, "Save back");
            // Replace is the answer that lets the save back overwrite the changed server file.
            await Click(window, "Replace");
            await Until(() => File.ReadAllText(onServer) == "after", () => window.Model.LastNotification?.Message ?? "");
        }
        finally
        {
            window.Close();
            File.Delete(onServer);
        }
    }

    [AvaloniaFact]
    public async Task TestArchiveAsksForAZipPasswordAgainAfterAWrongOneAndChecksTheEncryptedMember()
    {
        File.WriteAllText(Path.Join(_root, "one.txt"), "secret member");
        // A zip with one member under the password "right", built with the 7z command through sh.
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_root}' && 7z a -tzip -pright '{Path.Join(Left, "locked.zip")}' one.txt");
        var window = Start();
        try
        {
            var tab = window.Model.ActiveTab!;
            await Until(() => tab.Listing.State == ListingState.Ready && tab.Listing.FocusName("locked.zip"));
            window.Model.Execute("file.testarchive");
            // Answer's last argument names Test, the button of Test archive's dialog; the second
            // question starting "That password is wrong." shows the command asked again.
            await DesktopArchivePasswordTests.Answer(window, "wrong", "Password of", "Test");
            await DesktopArchivePasswordTests.Answer(window, "right", "That password is wrong.", "Test");
            // The list pattern needs exactly one job, and that job finished.
            await Until(() => window.Model.Services.Jobs.Jobs is [{ FinishedUtc: not null }], () => window.Model.LastNotification?.Message ?? "");
            var job = window.Model.Services.Jobs.Jobs[0];
            Assert.Equal(JobState.Succeeded, job.State);
            Assert.Equal((1, 0), (job.CompletedRootCount, job.FailedRootCount));
            // No issue mentions encryption, so the member was tested with the password given.
            Assert.DoesNotContain(job.Issues, issue => issue.Message.Contains("encrypted", StringComparison.OrdinalIgnoreCase));
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// Deletes the local root; the server files are removed by each test's finally.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
