/*
 * Registers the application-level commands, each as a handler with an optional availability check
 * that returns a refusal text or null. Beyond registering, it hooks the window's Opened and
 * submenu events so that switching entries in _commandControls show a check mark, and it starts a
 * half-second timer that keeps the toolbar and the command-line folder current while the window is
 * shown. Help, the palette and the shortcut picker all walk the main menu layout through MenuIds,
 * titled by CommandTitle and KeyText, so they list the same commands. Theme and shortcut changes
 * write the shared settings first, then apply and save them.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Commands;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;

namespace LanteZo.App.Views;

// The application's own commands: quitting, help and about, the command palette and the
// shortcuts, themes, workspaces, notifications, viewer windows and diagnostics.
public sealed partial class MainWindow
{
    private void RegisterAppCommands()
    {
        var vm = Model;
        var services = vm.Services;
        // Under a classic desktop lifetime the whole application is shut down; without one, only
        // this window is closed.
        vm.Register("app.exit", () => { if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life) life.Shutdown(); else Close(); return Task.CompletedTask; });
        vm.Register("app.about", () => vm.Dialogs.ShowInformationAsync("About LanteZo",
            $"LanteZo {Version()}\nA file manager of two (or more) panels, with tabs, archives, remote folders and disk-usage analysis.\n\n"
            + $"{RuntimeInformation.FrameworkDescription} on {RuntimeInformation.OSDescription}\nProfile “{services.Paths.ProfileName}”: {services.Paths.SettingsFile}"));
        vm.Register("app.help", () => ShowTextAsync("Help", HelpText()));
        vm.Register("app.palette", PaletteAsync);
        // The second delegate is the availability check: a non-null string is the reason the
        // command cannot run, and null lets it run.
        vm.Register("app.changeShortcut", ChangeShortcutAsync, () => services.SettingsReadOnly ? "The settings of this profile are read-only." : null);
        // This availability check always returns a text, so the entry is always shown with that
        // reason and its handler does nothing.
        vm.Register("app.checkUpdates", () => Task.CompletedTask,
            () => "LanteZo has no update source to check: this build names no update service. Install a newer build to update.");
        vm.Register("app.diagnostics", () => ShowTextAsync("Diagnostics", DiagnosticsText()));
        // Reverse() lists the notifications opposite to the collection's order. Each line shows
        // the time of the last occurrence and a warning sign for errors, and adds the occurrence
        // label only when it is not empty.
        vm.Register("app.recentNotifications", () => ShowTextAsync("Recent notifications", string.Join("\n",
                vm.Notifications.Reverse().Select(n => $"{n.LastAt:HH:mm:ss}  {(n.IsError ? "⚠ " : "")}{n.Message}" + (n.OccurrenceLabel.Length > 0 ? $" ({n.OccurrenceLabel})" : "")))),
            () => vm.Notifications.Count == 0 ? "Nothing was told in this session yet." : null);
        vm.Register("app.viewerWindows", async () =>
        {
            // PickAsync yields null when the picker is dismissed, so the pattern match activates a
            // window only on a real choice.
            if (await PickAsync("Viewer windows", ViewerWindows().Select(w => (w.Title ?? "Viewer", w)).ToList()) is { } chosen) chosen.Activate();
        }, () => ViewerWindows().Count == 0 ? "No viewer window is open." : null);

        vm.Register("app.saveWorkspace", SaveWorkspaceAsync, () => services.SettingsReadOnly ? "The settings of this profile are read-only." : null);
        vm.Register("app.loadWorkspace", async () =>
        {
            if (await PickAsync("Load workspace", vm.NamedWorkspaces().Select(name => (name, name)).ToList()) is { } name) await vm.OpenNamedWorkspaceAsync(name);
        }, () => vm.NamedWorkspaces().Count == 0 ? "No workspace was saved yet." : null);
        vm.Register("app.restorePreviousWorkspace", () =>
        {
            // The availability check refuses this command while PreviousWorkspace is null, and the
            // null-forgiving operator depends on that.
            vm.ApplyWorkspace(vm.PreviousWorkspace!);
            vm.Notify("The previous workspace is shown again.");
            return Task.CompletedTask;
        }, () => vm.PreviousWorkspace is null ? "No workspace replaced the panels in this session." : null);

        vm.Register("app.themePick", async () =>
        {
            // Only the label gets the " (current)" suffix; the value passed on is the bare theme
            // name, which UseTheme stores.
            if (await PickAsync("Choose theme", ThemeManager.Names.Select(n => (n == services.Settings.Theme ? n + " (current)" : n, n)).ToList()) is { } name) UseTheme(name);
        });
        vm.Register("app.themeCycle", () => { StepTheme(1); return Task.CompletedTask; });
        vm.Register("app.themePrevious", () => { StepTheme(-1); return Task.CompletedTask; });

        // The entries that switch something on and off show whether it is on when their menu opens.
        Opened += (_, _) =>
        {
            // ToggleType is set once, and only for entries that IsOn recognises; all other entries
            // stay plain menu items.
            foreach (var (control, id) in _commandControls)
                if (control is MenuItem item && IsOn(id) is not null) item.ToggleType = MenuItemToggleType.CheckBox;
        };
        // handledEventsToo makes this run even when an inner handler already marked the event
        // handled, so check marks are refreshed every time any submenu opens.
        AddHandler(MenuItem.SubmenuOpenedEvent, (_, _) =>
        {
            foreach (var (control, id) in _commandControls)
                if (control is MenuItem item && IsOn(id) is { } on) item.IsChecked = on;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        // The toolbar follows what can run now (Back after a navigation, say), and the command line the
        // folder it runs in, while the window is in use.
        var refresh = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Ticks that arrive while the window is hidden do nothing.
        refresh.Tick += (_, _) => { if (IsVisible) { RefreshCommands(toolbarOnly: true); ShowCommandFolder(); } };
        // The timer runs only between the window's Opened and Closed events.
        Opened += (_, _) => refresh.Start();
        Closed += (_, _) => refresh.Stop();
    }

    /// <summary>Whether the setting an entry switches is on; null for an entry that switches nothing.</summary>
    private bool? IsOn(string id) => id switch
    {
        "view.toolbar" => Model.Services.Settings.ShowToolbar,
        "view.driveButtons" => Model.Services.Settings.ShowDriveButtons,
        "nav.toggleHidden" => Model.Services.Settings.ShowHidden,
        "tab.lock" => Model.ActiveTab?.Locked == true,
        "panel.maximize" => _maximized is not null,
        "panel.quickView" => _quickView is not null,
        _ => null,
    };

    /// <summary>
    /// An assembly without a version number shows the fallback text.
    /// </summary>
    private static string Version() =>
        typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "(unknown version)";

    /// <summary>Shows a text that can be read, selected and copied.</summary>
    private async Task ShowTextAsync(string title, string text)
    {
        // MaxWidth makes long lines wrap instead of widening the dialog.
        var content = new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 760 };
        // Copy carries the result true, and Close carries false and is also the cancel button, so
        // the text is copied only when Copy is pressed.
        if (await Model.Dialogs.ShowCustomAsync(title, content,
                new DialogButtonList(new DialogButton("Close", false, IsDefault: true, IsCancel: true), new DialogButton("Copy", true)),
                allowScroll: true) is true)
            Model.CopyTextToClipboard(text);
    }

    /// <summary>Every menu, its commands and their keys.</summary>
    private string HelpText()
    {
        var text = new System.Text.StringBuilder("Each command runs from its menu entry and its key. A command that cannot run now is greyed; point at it to read why.\n");
        foreach (var (menu, items) in MainMenuModel.Layout)
        {
            // Underscores mark access keys in menu headers and are stripped for reading, so
            // "_File" becomes "File".
            text.Append('\n').Append(menu.Replace("_", "")).Append('\n');
            // A command with no key gets only its title; otherwise the key follows a dash.
            foreach (var id in MenuIds(items)) text.Append("  ").Append(CommandTitle(id)).Append(KeyText(id) is { } key ? "  —  " + key : "").Append('\n');
        }
        return text.ToString();
    }

    private string? KeyText(string id) => MenuChord(id)?.ToDisplayString();

    /// <summary>
    /// Flattens nested submenus recursively in menu order. Separators ("-") and ids that do not
    /// apply on this platform are dropped, while an id found in two menus is kept both times.
    /// </summary>
    private static IEnumerable<string> MenuIds(IEnumerable<object> items) => items.SelectMany(item => item switch
    {
        MainMenuModel.Submenu submenu => MenuIds(submenu.Items),
        string id when id != "-" && MainMenuModel.IsPlatformApplicable(id) => [id],
        _ => Array.Empty<string>(),
    });

    /// <summary>Every command, filtered by what is typed; the chosen one runs.</summary>
    private async Task PaletteAsync()
    {
        // Distinct removes commands that sit in several menus, and the palette leaves itself out
        // so it cannot reopen itself.
        var ids = MainMenuModel.Layout.SelectMany(menu => MenuIds(menu.Items)).Distinct().Where(id => id != "app.palette").ToList();
        var filter = new TextBox { Watermark = "Type to filter the commands", MinWidth = 480 };
        var list = new ListBox { MaxHeight = 380 };
        var shown = new List<string>();
        void Fill()
        {
            string typed = filter.Text ?? "";
            // Matching is a case-insensitive substring test on the title, so empty text keeps
            // every command.
            shown = ids.Where(id => CommandTitle(id).Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();
            list.ItemsSource = shown.Select(id =>
            {
                var availability = Model.GetAvailability(id);
                // Commands that cannot run stay in the list, with the reason appended after a
                // dash.
                return CommandTitle(id) + (KeyText(id) is { } key ? "  (" + key + ")" : "") + (availability.Enabled ? "" : "  — " + availability.Reason);
            }).ToList();
            // The first match is selected so that Enter runs it. With no match the index becomes
            // -1, and canPrimary then disables Run.
            list.SelectedIndex = shown.Count > 0 ? 0 : -1;
        }
        Fill();
        filter.TextChanged += (_, _) => Fill();
        var closer = new DialogCloser();
        // The arrows move in the list while the typing stays in the filter.
        filter.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Down or Key.Up) || shown.Count == 0) return;
            // Clamping keeps the selection inside the list: Up at index 0 gives -1, which is
            // clamped back to 0.
            list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, shown.Count - 1);
            e.Handled = true;
        };
        // A double-tap closes the dialog as if Run were pressed.
        list.DoubleTapped += (_, _) => closer.Close(true);
        Avalonia.Automation.AutomationProperties.SetName(filter, "Command to run");
        Avalonia.Automation.AutomationProperties.SetName(list, "Commands");
        if (await Model.Dialogs.ShowCustomAsync("Command palette", new StackPanel { Spacing = 6, Children = { filter, list } },
                new DialogButtonList(new DialogButton("Run", true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)),
                initialFocus: filter, closer: closer, canPrimary: () => list.SelectedIndex >= 0) is not true || list.SelectedIndex < 0) return;
        // shown holds the ids in the same order as the displayed list, so the selected index maps
        // straight back to a command id.
        Model.Execute(shown[list.SelectedIndex]);
    }

    /// <summary>Gives a command other keys (or its default ones again) and keeps them in the settings.</summary>
    private async Task ChangeShortcutAsync()
    {
        var services = Model.Services;
        var ids = MainMenuModel.Layout.SelectMany(menu => MenuIds(menu.Items)).Distinct().ToList();
        // Each label carries the command's current key; the value returned is the command id.
        if (await PickAsync("Change shortcut", ids.Select(id => (CommandTitle(id) + (KeyText(id) is { } key ? "  (" + key + ")" : ""), id)).ToList(),
                "The command whose keys to change:") is not { } id) return;
        // The current chords, joined by commas, fill the input as its starting text.
        string current = string.Join(", ", services.Keymap.GetChords(id).Select(c => c.ToDisplayString()));
        if (await Model.Dialogs.ShowInputAsync("Change shortcut", $"Keys of “{CommandTitle(id)}”, separated by commas (for example Ctrl+K, F9); empty gives back the default keys:", current) is not { } typed)
            return;
        // Trimming and dropping empty pieces turn "Ctrl+K, , F9" into two keys; blank input gives
        // none, which removes the override.
        var keys = typed.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // The first key that fails to parse aborts the change before any setting is touched.
        if (keys.FirstOrDefault(k => !KeyChord.TryParse(k, out _)) is { } bad)
        {
            Model.Notify($"“{Formatters.SafeName(bad)}” is not a key LanteZo knows.", true);
            return;
        }
        var bindings = services.Settings.KeyBindings;
        if (keys.Length == 0) bindings.Remove(id);
        else bindings[id] = keys;
        // The key map is rebuilt from the saved overrides, and null is passed when no override is
        // left.
        services.Keymap = new Keymap(services.Commands, bindings.Count > 0 ? bindings : null);
        // Every menu entry's gesture is recomputed from the new map, not only the changed
        // command's entry.
        foreach (var (control, command) in _commandControls)
            if (control is MenuItem entry)
                entry.InputGesture = MenuChord(command) is { } chord ? KeyMapper.ToGesture(chord) : null;
        SaveSettingsQuietly();
        // The key map names the clashing commands by id (file.editsessions); the message names them by their titles.
        string? clash = services.Keymap.Conflicts.FirstOrDefault(c => CommandIds().Matches(c).Any(command => command.Value == id)) is { } found
            ? CommandIds().Replace(found, command => services.Commands.Get(command.Value) is { } known ? "“" + known.Title + "”" : command.Value) : null;
        Model.Notify($"“{CommandTitle(id)}” now runs with " + (KeyText(id) ?? "no key") + "." + (clash is null ? "" : " " + clash), clash is not null);
    }

    /// <summary>A command id as the key map's conflicts write it: lower-case words joined by dots.</summary>
    [GeneratedRegex(@"\b[a-z][A-Za-z0-9]*(\.[a-z][A-Za-z0-9]*)+\b")]
    private static partial Regex CommandIds();

    private string DiagnosticsText()
    {
        var services = Model.Services;
        var jobs = services.Jobs.Jobs;
        var lines = new List<string>
        {
            $"LanteZo {Version()}, {RuntimeInformation.FrameworkDescription}, {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
            $"Profile “{services.Paths.ProfileName}”; settings {services.Paths.SettingsFile}" + (services.SettingsReadOnly ? " (read-only)" : ""),
            "Folder history and bookmarks " + (services.HistoryReadOnly ? "kept for this session only" : "saved"),
            $"Panels: {Model.Workspace.Panels.Count}; tabs: {Model.Workspace.Panels.Sum(p => p.Tabs.Count)}; layout {Model.Workspace.LayoutTree}",
            $"Operations: {jobs.Count} in this session, {jobs.Count(j => !j.State.IsFinished())} running",
            "Theme: " + ThemeManager.Selected + "; hidden items " + (services.Settings.ShowHidden ? "shown" : "not shown"),
        };
        lines.AddRange(services.Keymap.Conflicts.Select(c => "Key conflict: " + c));
        // The log section is added only when recent entries exist.
        if (AppLog.RecentEntries is { Count: > 0 } log)
        {
            lines.Add("");
            lines.Add("Recent log entries (paths hashed):");
            lines.AddRange(log);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Without a classic desktop lifetime the list is empty, so the viewer-windows command reports
    /// that none is open.
    /// </summary>
    private static List<ViewerWindow> ViewerWindows() =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.OfType<ViewerWindow>().ToList() : [];

    /// <summary>Saves the panels and tabs under a name, asking before one of that name is replaced.</summary>
    private async Task SaveWorkspaceAsync()
    {
        var vm = Model;
        if (await vm.Dialogs.ShowInputAsync("Save workspace", "Name of the workspace:") is not { } typed) return;
        // The name is trimmed before it is validated, compared and used as the file name.
        string name = typed.Trim();
        if (MainViewModel.WorkspaceNameProblem(name) is { } problem)
        {
            vm.Notify(problem, true);
            return;
        }
        // Names are compared without regard to case, so saving "Home" asks before replacing
        // "home".
        if (vm.NamedWorkspaces().Contains(name, StringComparer.OrdinalIgnoreCase)
            && !await vm.Dialogs.ConfirmAsync("Save workspace", $"A workspace “{Formatters.SafeName(name)}” exists. Replace it?", "Replace", destructive: true))
            return;
        // The state is captured on the calling thread; only the directory creation and the JSON
        // write run on the thread pool.
        var state = vm.CaptureWorkspace(name);
        string folder = vm.Services.Paths.WorkspacesDirectory;
        await Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            JsonFileStore.Save(Path.Join(folder, name + ".json"), state, AppWorkspaceJsonContext.Default.WorkspaceState);
        });
        vm.Notify($"Saved the workspace “{Formatters.SafeName(name)}”.");
    }

    private void StepTheme(int delta)
    {
        var names = ThemeManager.Names;
        // IndexOf gives -1 for a theme name not in the list, and Math.Max turns that into the
        // first theme.
        int index = Math.Max(0, names.ToList().IndexOf(Model.Services.Settings.Theme));
        // The extra "+ Count" keeps the index non-negative, because C# % keeps the sign: with 3
        // themes, index 0 and delta -1, ((-1 % 3) + 3) % 3 = 2, the last theme.
        UseTheme(names[((index + delta) % names.Count + names.Count) % names.Count]);
    }

    /// <summary>Shows the theme (animated where the settings and the system allow) and keeps it in the settings.</summary>
    private void UseTheme(string name)
    {
        // The setting is written first because RefreshAppearance and the repainted lists read it.
        Model.Services.Settings.Theme = name;
        Model.RefreshAppearance();
        // Each panel's list is invalidated so its rows are repainted in the new theme.
        foreach (var view in _panelViews) view.List.InvalidateVisual();
        SaveSettingsQuietly();
        Model.Notify("Theme: " + name + ".");
    }
}
