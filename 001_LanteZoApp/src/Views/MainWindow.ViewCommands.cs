/*
 * Registers the view and command-line commands with the view model. Each command has an
 * availability check that returns the reason it is unavailable, or null. Also builds the places
 * row and the command row, whose visibility follows the settings. Flat view lists files into a
 * result set whose id is kept in _flatSets, which IsFlat uses to tell a flat view from other
 * result sets. Typed commands are recorded in a history, and then either change the panel's folder
 * (cd) or run through the system shell, after which the tab's listing is refreshed.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Selection;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// The view commands (the panel filter with the saved filters, flat view, column profiles, the
// toolbar and the places row) and the command line under the panels.
public sealed partial class MainWindow
{
    private readonly Border _toolbar;
    private bool _classicToolbar;
    private readonly WrapPanel _places = new() { Margin = new Thickness(4, 0, 4, 2) };
    private readonly TextBox _commandLine = new() { Watermark = "Command to run in the active folder (cd FOLDER opens a folder)", VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _commandFolder = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0), MaxWidth = 420, TextTrimming = Avalonia.Media.TextTrimming.PathSegmentEllipsis };
    private readonly DockPanel _commandRow = new() { Margin = new Thickness(2) };
    /// <summary>
    /// Oldest command first; a command run again moves to the end instead of appearing twice.
    /// </summary>
    private readonly List<string> _commandHistory = [];
    /// <summary>
    /// Ids of the result sets made by flat view, compared exactly.
    /// </summary>
    private readonly HashSet<string> _flatSets = new(StringComparer.Ordinal);

    private void RegisterViewCommands()
    {
        var vm = Model;
        var settings = vm.Services.Settings;
        // Null when the active tab shows a location, otherwise NoFolder as the reason the command
        // is unavailable.
        string? Shown() => vm.ActiveTab?.Location is null ? NoFolder : null;
        vm.Register("view.filter", FilterAsync, Shown);
        vm.Register("view.focusFilter", () => { ActiveView()?.ShowFilter(null); return Task.CompletedTask; }, Shown);
        // Flat view is available inside a flat view (to leave it) or in a local file-system
        // folder.
        vm.Register("view.flat", FlatViewAsync, () => vm.ActiveTab is { } tab && (IsFlat(tab) || tab.Location is { IsFileSystem: true }) ? null : "Flat view lists the files under a local folder.");
        for (int number = 0; number < 10; number++)
        {
            // A copy per iteration, so each lambda captures its own number and not the shared loop
            // variable, which ends at 10.
            int profile = number;
            // Registers view.columns0 to view.columns9; a number at or past the defined profile
            // count is reported unavailable, with that count.
            vm.Register("view.columns" + profile, () => { UseColumnProfile(profile); return Task.CompletedTask; }, () =>
                Shown() ?? (profile < vm.Services.Columns.Profiles.Count ? null
                    : $"Column profile {profile} is not defined: the settings define {vm.Services.Columns.Profiles.Count} (from 0)."));
        }
        vm.Register("view.toolbar", () =>
        {
            // Each toggle is applied to the rows at once and then saved.
            settings.ShowToolbar = !settings.ShowToolbar;
            ShowViewRows();
            SaveSettingsQuietly();
            return Task.CompletedTask;
        });
        vm.Register("view.driveButtons", () =>
        {
            settings.ShowDriveButtons = !settings.ShowDriveButtons;
            ShowViewRows();
            SaveSettingsQuietly();
            return Task.CompletedTask;
        });

        vm.Register("cmdline.focus", () => { FocusCommandLine(); return Task.CompletedTask; });
        vm.Register("cmdline.history", async () =>
        {
            // The history is kept oldest first, so it is reversed to offer the newest first; each
            // command is both its own label and its value.
            if (await PickAsync("Command line history", _commandHistory.AsEnumerable().Reverse().Select(c => (c, c)).ToList()) is { } chosen)
            {
                _commandLine.Text = chosen;
                FocusCommandLine();
            }
        }, () => _commandHistory.Count == 0 ? "No command was run from the command line yet." : null);
        // Focused() is non-null here, because the availability check refuses the command
        // otherwise.
        vm.Register("cmdline.insertName", () => { InsertIntoCommandLine(Focused()!.Name); return Task.CompletedTask; }, () => Focused() is null ? "Focus a file or folder first." : null);
        vm.Register("cmdline.insertPath", () => { InsertIntoCommandLine(Focused()!.FileSystemPath!); return Task.CompletedTask; },
            () => Focused() is { FileSystemPath: not null } ? null : "Focus a local file or folder first.");

        DockPanel.SetDock(_places, Dock.Top);
        DockPanel.SetDock(_commandRow, Dock.Bottom);
        DockPanel.SetDock(_commandFolder, Dock.Left);
        _commandRow.Children.Add(_commandFolder);
        _commandRow.Children.Add(_commandLine);
        Avalonia.Automation.AutomationProperties.SetName(_commandLine, "Command line");
        _commandLine.KeyDown += OnCommandLineKey;
        // A space typed into a text box (the address, the filter, the command line) is text, not the key of Mark.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Acts only on a space typed into an editable text box, with no modifier but Shift.
            // The handler tunnels, so it sees the key before the Mark binding, and it inserts the
            // space itself in place of any selection.
            if (e.Source is not TextBox { IsReadOnly: false } box || e.Key != Key.Space || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.None) return;
            box.SelectedText = " ";
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The rows follow the settings once the window has opened, and the command folder follows
        // each change of the active panel.
        Opened += (_, _) => ShowViewRows();
        vm.Workspace.ActivePanelChanged += ShowCommandFolder;
    }

    /// <summary>Names the folder the command line runs in: the active tab's.</summary>
    private void ShowCommandFolder() => _commandFolder.Text = Model.ActiveTab?.Path is { } path ? Formatters.SafeName(path) + ">" : "";

    /// <summary>Shows the toolbar, the places row and the command line as the settings say.</summary>
    private void ShowViewRows()
    {
        var settings = Model.Services.Settings;
        // Guarded, because the toolbar field may not be set when this runs.
        if (_toolbar is not null) _toolbar.IsVisible = settings.ShowToolbar;
        _places.IsVisible = settings.ShowDriveButtons;
        // The command row stays visible while it holds keyboard focus, even with the setting off,
        // so the line being typed is not hidden.
        _commandRow.IsVisible = settings.ShowCommandLine || _commandLine.IsKeyboardFocusWithin;
        ShowCommandFolder();
        // The place buttons are rebuilt on each call, so they follow the current Places().
        _places.Children.Clear();
        if (!settings.ShowDriveButtons) return;
        foreach (var (label, location) in Places())
        {
            // Not focusable, so a click does not take focus; the handler then focuses the list.
            var button = new Button { Content = label, Padding = new Thickness(6, 1), Margin = new Thickness(0, 0, 4, 0), Focusable = false };
            button.Click += (_, _) =>
            {
                // The place opens in whichever tab is active when the button is clicked, not the
                // tab active when the button was made.
                if (Model.ActiveTab is { } tab) Go(tab, location);
                ActiveView()?.List.Focus();
            };
            _places.Children.Add(button);
        }
    }

    /// <summary>Asks for a mask, offering the saved filters of the settings, and filters the active panel by it.</summary>
    private async Task FilterAsync()
    {
        var filters = Model.Services.Settings.Filters;
        // Starts from the active listing's current filter text.
        var box = new TextBox { Text = Model.ActiveTab?.Listing.Filter?.Text ?? "", MinWidth = 360, Watermark = "*.txt;*.md, or a part of the name" };
        var saved = new ComboBox
        {
            ItemsSource = filters.Select(f => f.Name + " — " + f.Mask).ToList(), PlaceholderText = filters.Count == 0 ? "No saved filter (Settings keeps them)" : "Saved filters",
            HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = filters.Count > 0,
        };
        // Choosing a saved filter writes a reference, ">" followed by its name, which ParseFilter
        // resolves to the saved mask; the mask itself is not copied into the box.
        saved.SelectionChanged += (_, _) => { if (saved.SelectedIndex >= 0) box.Text = ">" + filters[saved.SelectedIndex].Name; };
        Avalonia.Automation.AutomationProperties.SetName(box, "Filter mask");
        var content = new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "Show the items whose names match (empty shows all):" }, box, saved } };
        if (await Model.Dialogs.ShowCustomAsync("Filter", content,
                new DialogButtonList(new DialogButton("Filter", true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)), initialFocus: box) is not true)
            return;
        // An empty mask is passed as is; as the prompt says, it shows all items.
        ActiveView()?.ShowFilter(box.Text ?? "");
    }

    /// <summary>The mask a typed filter stands for, saved filters (">name") resolved; null with the problem when it is not one.</summary>
    internal static Mask? ParseFilter(AppServices services, string text, out string? problem)
    {
        problem = null;
        // Blank text gives null with no problem, meaning no filter.
        if (text.Trim().Length == 0) return null;
        var filters = services.Settings.Filters;
        // The resolver returns the mask of the first saved filter whose name equals the reference
        // exactly, or null when no saved filter has that name.
        return Mask.TryParse(text, true, name => filters.FirstOrDefault(f => f.Name == name)?.Mask, out var mask, out problem) ? mask : null;
    }

    /// <summary>
    /// A tab is flat only while it shows a result set made by flat view; other result sets are not
    /// flat.
    /// </summary>
    private bool IsFlat(TabViewModel tab) => ResultSetProvider.IsResultSet(tab.Location) && _flatSets.Contains(tab.Location!.Path);

    /// <summary>Lists every file under the active folder in one list; in a flat view, goes back to the folder.</summary>
    private async Task FlatViewAsync()
    {
        var services = Model.Services;
        if (Model.ActiveTab is not { } tab) return;
        if (IsFlat(tab))
        {
            // In a flat view the command steps the tab back instead of listing again.
            tab.Step(false);
            return;
        }
        string root = tab.Path!;
        bool hidden = services.Settings.ShowHidden;
        // One more than Limit is taken, so files.Count > Limit shows the listing was cut: 200,001
        // found means only 200,000 are listed.
        const int Limit = 200_000;
        var files = await Model.Dialogs.RunAsync("Listing the files under " + Formatters.SafeName(root) + "…", () =>
        {
            // Inaccessible folders are skipped, and hidden and system files are skipped too unless
            // the settings show hidden items.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = hidden ? 0 : FileAttributes.Hidden | FileAttributes.System };
            return new DirectoryInfo(root).EnumerateFiles("*", options).Take(Limit + 1).ToList();
        });
        var results = Results();
        // Each flat view gets a fresh id. The title uses the folder's last name, with any trailing
        // separator trimmed first so that a path ending in a separator still yields a name.
        var set = new ResultSet(Guid.NewGuid().ToString("N"), "Flat view of " + Path.GetFileName(Path.TrimEndingDirectorySeparator(root)), "Every file under " + root);
        foreach (var file in files.Take(Limit))
            set.Add(ItemRef.FromEntry(Location.FileSystem(file.DirectoryName!), LocalFileSystemProvider.ToEntry(file)), file.FullName);
        // The set is completed and adopted, and its id is recorded so that IsFlat recognizes it,
        // before the tab goes to it.
        set.Complete();
        results.Adopt(set);
        _flatSets.Add(set.Id);
        Go(tab, ResultSetProvider.LocationOf(set));
        string told = $"Flat view: {Math.Min(files.Count, Limit):N0} file(s) under {Formatters.SafeName(root)}" + (files.Count > Limit ? $"; only the first {Limit:N0} are listed." : ". Flat view again goes back.");
        Model.Notify(told);
        // The notice is cleared once the tab no longer shows a flat view.
        ClearStatusWhen(tab, told, () => !IsFlat(tab));
    }

    /// <summary>Gives the active tab a column profile, draws its list with it and says which columns it holds.</summary>
    private void UseColumnProfile(int index)
    {
        // The index is in range, because the command's availability check compares it with the
        // profile count.
        var profile = Model.Services.Columns.Profiles[index];
        Model.ActiveTab!.ColumnProfile = index;
        var list = ActiveView()!.List;
        list.InvalidateVisual();
        var drawn = list.Columns().Select(c => c.Choice).ToList();
        // A column the list has no values for is told apart: with what it shows where the descriptions know it, else by its field.
        string generic = ColumnDescriptions.For("");
        // A visible profile column is missing when no drawn column has its field as key. For
        // example, a profile of Name, Size and Owner drawn as Name and Size reports Owner.
        var missing = profile.Columns.Where(c => c.Visible && drawn.All(d => d.Key != c.Field))
            .Select(c => ColumnDescriptions.For(c.Field) is var text && text != generic ? c.Field + " (" + text + ")" : c.Field).ToList();
        Model.Notify($"Column profile {index} “{Formatters.SafeName(profile.Name)}”: " + string.Join(", ", drawn.Select(c => c.Title))
            + (missing.Count == 0 ? "." : "; not shown in the list: " + string.Join("; ", missing) + "."));
    }

    private void FocusCommandLine()
    {
        _commandRow.IsVisible = true;
        _commandLine.Focus();
        // The caret goes to the end, so typing continues after the existing text.
        _commandLine.CaretIndex = _commandLine.Text?.Length ?? 0;
    }

    /// <summary>Adds a name or path to the command line, quoted when it holds a space.</summary>
    private void InsertIntoCommandLine(string text)
    {
        // Text with a space, quote, ampersand, semicolon or parenthesis is wrapped in double
        // quotes, with inner double quotes backslash-escaped: My File.txt becomes "My File.txt".
        string quoted = text.IndexOfAny([' ', '\'', '"', '&', ';', '(', ')']) >= 0 ? "\"" + text.Replace("\"", "\\\"") + "\"" : text;
        string current = _commandLine.Text ?? "";
        // A separating space is added unless the line is empty or already ends in one, and a
        // trailing space is left for the next insertion.
        _commandLine.Text = current + (current.Length == 0 || current.EndsWith(' ') ? "" : " ") + quoted + " ";
        _commandRow.IsVisible = true;
        _commandLine.CaretIndex = _commandLine.Text.Length;
    }

    private void OnCommandLineKey(object? sender, KeyEventArgs e)
    {
        // Escape clears the line, reapplies the row settings and returns focus to the list.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _commandLine.Text = "";
            ShowViewRows();
            ActiveView()?.List.Focus();
            return;
        }
        // Only a bare Enter runs the line; Enter with any modifier is left to other handlers.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        string command = (_commandLine.Text ?? "").Trim();
        // A command needs a tab with a path, and an empty line is ignored without a notice.
        if (command.Length == 0 || Model.ActiveTab is not { Path: { } folder } tab)
        {
            if (command.Length > 0) Model.Notify("The command line runs in a local folder; the active panel shows none.", true);
            return;
        }
        // Removing before adding keeps one copy of a repeated command, moved to the newest end.
        _commandHistory.Remove(command);
        _commandHistory.Add(command);
        _commandLine.Text = "";
        // cd is handled here rather than by the shell, so the panel itself changes folder.
        if (command == "cd" || command.StartsWith("cd ", StringComparison.Ordinal))
        {
            // A bare cd goes to the user profile; otherwise the text after "cd " is trimmed and
            // stripped of quotes.
            string target = command.Length > 2 ? command[3..].Trim().Trim('"') : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A leading ~ becomes the profile folder and environment variables are expanded. A
            // relative path then resolves against the active folder: cd .. from C:\a\b gives C:\a.
            string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(target.StartsWith('~') ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + target[1..] : target), folder);
            if (Directory.Exists(path)) Go(tab, Location.FileSystem(path));
            else Model.Notify($"There is no folder “{Formatters.SafeName(path)}”.", true);
            return;
        }
        // Not awaited: the command runs while the UI stays responsive, and it reports through
        // notices.
        _ = RunCommandLineAsync(command, folder, tab);
    }

    /// <summary>Runs a typed command through the system shell in the folder; its last line of output and its end are told.</summary>
    private async Task RunCommandLineAsync(string command, string folder, TabViewModel tab)
    {
        // On Windows, ComSpec (or cmd.exe) runs the line with /d, which skips AutoRun commands,
        // and /c; elsewhere /bin/sh runs it with -c.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe") { ArgumentList = { "/d", "/c", command } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        start.WorkingDirectory = folder;
        start.UseShellExecute = false;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        // Standard input is redirected and then closed at once, so a command that reads input sees
        // end of input instead of waiting.
        start.RedirectStandardInput = true;
        Model.Notify("Running: " + Formatters.SafeName(command));
        try
        {
            using var process = Process.Start(start) ?? throw new IOException("The shell did not start.");
            process.StandardInput.Close();
            // Both output streams are read concurrently before waiting for exit, so a full pipe
            // cannot stall the process.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // The last line of error output is reported when there is any, otherwise the last line
            // of standard output.
            string last = ((await errors).Trim() is { Length: > 0 } error ? error : (await output).Trim()).Split('\n').LastOrDefault()?.Trim() ?? "";
            Model.Notify($"“{Formatters.SafeName(command)}” ended" + (process.ExitCode == 0 ? "" : $" with code {process.ExitCode}") + (last.Length > 0 ? ": " + Formatters.SafeName(last) : "."), process.ExitCode != 0);
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Model.Notify("The command could not run: " + Formatters.SafeName(error.Message), true);
        }
        // The listing is refreshed after every run, failed or not, unless the tab's listing was
        // disposed meanwhile.
        if (!tab.Listing.IsDisposed) tab.Listing.Refresh();
    }
}
