/*
 * Builds the Avalonia UI for importing settings from other file managers. It offers a drop-down
 * button with one menu item per import source, then a flow that asks for a file or a folder, picks
 * the path, reads it through SettingsImport, and shows a review dialog. In the review the user
 * selects new workspaces, bookmarks and preference changes. CreateButton passes the chosen source
 * and its button to a caller-supplied callback. ShowAsync hands what SettingsImport.Read returns
 * to ReviewAsync, which yields the ImportSaveResult from vm.SaveSettingsImportAsync or null on any
 * cancel, and ShowResultAsync can present that result.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.State;

namespace LanteZo.App.Views;

internal static class SettingsImportDialog
{
    /// <summary>
    /// Shared by the review and result dialogs: a click on the backdrop does not dismiss them, so
    /// selections and results stay on screen until a button is used.
    /// </summary>
    static readonly DialogBehavior Modal = new()
    {
        DismissOnBackdrop = false,
        AlignTop = true
    };

    /// <summary>
    /// The button itself is passed to the callback alongside the source, so the callback can use it
    /// as the owner when it finds the top-level window.
    /// </summary>
    internal static Button CreateButton(Func<ImportSource, Button, Task> select)
    {
        var flyout = new MenuFlyout();
        var button = new DropDownButton { Content = "Import settings", Flyout = flyout };
        // Every ImportSource value gets a menu item in declaration order. SourceLabel,
        // SourceInstructions and FilePatterns throw for values they do not list, so a new enum
        // member needs a case in all three or building this button throws.
        foreach (ImportSource source in Enum.GetValues<ImportSource>())
        {
            var item = new MenuItem { Header = $"Import from {SourceLabel(source)}…" };
            // The foreach variable is scoped to each iteration, so each handler captures its own
            // source.
            item.Click += async (_, _) => await select(source, button);
            flyout.Items.Add(item);
        }
        return button;
    }

    /// <summary>
    /// Returns null without importing when the owner has no top-level storage provider, when the
    /// user picks Cancel, or when a picker does not return exactly one item. hasDraftChanges is
    /// only forwarded to ReviewAsync.
    /// </summary>
    internal static async Task<ImportSaveResult?> ShowAsync(MainViewModel vm, ImportSource source, Button owner,
        Func<bool> hasDraftChanges)
    {
        // The owner must be attached to a visual tree; otherwise no top level is found and the
        // import silently does nothing.
        var storage = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (storage is null)
        {
            return null;
        }
        InputChoice choice;
        // The chosen button is matched by its label text, so these strings must stay identical to
        // the case labels; any other result, including Cancel, falls to default and ends the flow.
        switch (await vm.Dialogs.ChooseAsync(
                $"Import settings from {SourceLabel(source)}",
                SourceInstructions(source),
                ["Settings file", "Settings folder", "Cancel"]))
        {
            case "Settings file":
                choice = InputChoice.File;
                break;
            case "Settings folder":
                choice = InputChoice.Folder;
                break;
            default:
                return null;
        }
        string path;
        string name;
        if (choice == InputChoice.File)
        {
            var file = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"Import {SourceLabel(source)} settings",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType(SourceLabel(source)) { Patterns = FilePatterns(source) }]
            });
            // A cancelled picker returns an empty list, which this check treats as cancel.
            if (file.Count != 1)
            {
                return null;
            }
            // The local path is what gets read; the picker's display name is only shown in the
            // review dialog.
            path = file[0].Path.LocalPath;
            name = file[0].Name;
        }
        else
        {
            var folder = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = $"Choose {SourceLabel(source)} settings folder",
                AllowMultiple = false
            });
            if (folder.Count != 1)
            {
                return null;
            }
            path = folder[0].Path.LocalPath;
            name = folder[0].Name;
        }
        // The read runs under a "Reading settings" dialog, and the flag tells SettingsImport.Read
        // whether the path is a folder rather than a file.
        var review = await vm.Dialogs.RunAsync("Reading settings", () =>
            SettingsImport.Read(source, path, choice == InputChoice.Folder, null));
        return await ReviewAsync(vm, source, name, review, hasDraftChanges);
    }

    /// <summary>
    /// Adds a section only for each non-empty category and keeps the created controls in
    /// workspaces, bookmarks and preferences, so the Import validation and the final selection read
    /// their state after the dialog closes. Returns null if the dialog is not confirmed or the
    /// draft-discard prompt is declined.
    /// </summary>
    internal static async Task<ImportSaveResult?> ReviewAsync(MainViewModel vm, ImportSource source,
        string fileName, ImportReview review, Func<bool> hasDraftChanges)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(Text(Formatters.SafeName(fileName), "muted"));
        string sourceName = SourceLabel(source);
        var workspaces = new List<WorkspaceChoice>();
        if (review.Workspaces.Count > 0)
        {
            content.Children.Add(Heading("New saved workspaces"));
            content.Children.Add(Text("LanteZo checks imported folders when you open the workspace.", "muted"));
            // The suggested names are indexed in parallel with review.Workspaces, one per imported
            // workspace.
            var names = vm.SuggestedImportNames(review.Workspaces, sourceName);
            for (int index = 0; index < review.Workspaces.Count; index++)
            {
                var choice = new WorkspaceChoice(review.Workspaces[index], names[index],
                    review.Workspaces.Count == 1);
                workspaces.Add(choice);
                content.Children.Add(choice.View);
            }
        }
        CheckBox? bookmarks = null;
        if (review.Bookmarks.Count > 0)
        {
            content.Children.Add(Heading("Bookmarks"));
            // The merge here only feeds the counts and the preview list; when the box is checked,
            // the selection later passes the full review.Bookmarks, not merge.Additions.
            var merge = MainViewModel.MergeImportedBookmarks(vm.Services.History.Bookmarks, review.Bookmarks);
            // With a read-only store or nothing new to add, the box is unchecked and disabled. For
            // example, three imported bookmarks that are all duplicates give zero additions and a
            // disabled "Add 0 bookmarks".
            bool unlocked = !vm.Services.HistoryReadOnly && merge.Additions.Count > 0;
            bookmarks = new CheckBox
            {
                Content = $"Add {Count(merge.Additions.Count, "bookmark")}",
                IsChecked = unlocked,
                IsEnabled = unlocked
            };
            content.Children.Add(bookmarks);
            if (vm.Services.HistoryReadOnly) content.Children.Add(Text("The bookmark store is read-only.", "muted"));
            if (merge.Duplicates > 0)
                content.Children.Add(Text($"{Count(merge.Duplicates, "duplicate")} already present or repeated in the source.", "muted"));
            if (merge.Unnumbered > 0)
                content.Children.Add(Text($"{Count(merge.Unnumbered, "bookmark")} will be added without a number because their slots are occupied.", "muted"));
            if (merge.Additions.Count > 0)
                content.Children.Add(new Expander
                {
                    Header = "Review bookmarks",
                    Content = Rows(merge.Additions.Select(BookmarkRow), "Imported bookmarks")
                });
        }
        var preferences = new Dictionary<ImportedPreference, CheckBox>();
        if (review.Preferences.Count > 0)
        {
            content.Children.Add(Heading("Preferences"));
            foreach (var (preference, value) in review.Preferences)
            {
                // A preference whose imported value equals the current one gets only an
                // informational line and no checkbox, so it never enters the dictionary and is
                // never applied. The other checkboxes start unchecked, so preference changes are
                // opt-in.
                bool current = SettingsImport.CurrentPreference(vm.Services.Settings, preference);
                string label = SettingsImport.PreferenceLabel(preference);
                if (current == value)
                {
                    content.Children.Add(Text($"{label} is already {OnOff(value)}.", "muted"));
                    continue;
                }
                var check = new CheckBox { Content = $"{label} ({OnOff(current)} → {OnOff(value)})" };
                preferences.Add(preference, check);
                content.Children.Add(check);
            }
        }
        if (!review.HasItems)
        {
            content.Children.Add(Text("No compatible tabs, bookmarks, or preferences were found."));
        }
        if (review.Notes.Count > 0)
        {
            content.Children.Add(Heading("Import notes"));
            foreach (string note in review.Notes)
            {
                content.Children.Add(Text(note, "muted"));
            }
        }
        // The error block is passed as the dialog message, and its assertive live setting makes
        // assistive technology announce validation text as soon as it is set.
        var error = Text(string.Empty, "error");
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        if (await vm.Dialogs.ShowCustomAsync($"Review {sourceName} import", content, new[]
            {
                new DialogButton("Cancel", false, false, true),
                new DialogButton("Import", true, true, false)
                {
                    Validate = () =>
                    {
                        // Existing workspace names are compared case-insensitively. Adding each
                        // included name to the same set also catches duplicates within this
                        // import: with an existing "Work", an imported name "work" fails Add.
                        HashSet<string> used = vm.NamedWorkspaces().ToHashSet(StringComparer.OrdinalIgnoreCase);
                        foreach (var choice in workspaces.Where(item => item.Included))
                        {
                            string name = choice.Name.Text ?? string.Empty;
                            string? problem = MainViewModel.WorkspaceNameProblem(name);
                            // Only the first failing workspace is reported. Its details are
                            // expanded and its name box is focused, and returning false keeps the
                            // dialog open.
                            if (problem is not null || !used.Add(name))
                            {
                                // A problem reported by WorkspaceNameProblem takes precedence over
                                // the duplicate-name message.
                                error.Text = problem ?? "Choose a different name for each workspace. This name is already in use.";
                                choice.ShowName();
                                return false;
                            }
                        }
                        error.Text = string.Empty;
                        return true;
                    }
                }
            }, confirmationValidate: () =>
            {
                // Evaluates to false when the import is read-only or when no workspace, bookmark
                // box or preference change is selected.
                bool workspacesSelected = workspaces.Any(item => item.Included);
                bool bookmarksSelected = bookmarks?.IsChecked == true;
                bool preferencesSelected = preferences.Values.Any(check => check.IsChecked == true);
                return !vm.ImportReadOnly && (workspacesSelected || bookmarksSelected || preferencesSelected);
            }, allowScroll: true, message: error, behavior: Modal) is not true)
        {
            return null;
        }
        // Maps each checked preference to its imported value from review.Preferences rather than
        // to the checkbox state.
        var selectedPreferences = preferences.Where(pair => pair.Value.IsChecked == true)
                              .ToDictionary(pair => pair.Key, pair => review.Preferences[pair.Key]);
        // hasDraftChanges is only called when at least one preference is selected, because the &&
        // short-circuits. Declining the prompt cancels the whole import, not just the preferences.
        bool wouldCloseSettings = selectedPreferences.Count > 0 && hasDraftChanges();
        if (wouldCloseSettings && !await vm.Dialogs.ConfirmAsync("Apply imported preferences?",
                "Applying these preferences closes Settings and discards its unsaved draft.",
                "Discard draft and import", false, cancelLabel: "Keep editing"))
        {
            return null;
        }
        // Each arrangement is rebuilt at this point, so it uses the name and panel side shown when
        // Import was pressed.
        return await vm.SaveSettingsImportAsync(new ImportSelection(
            workspaces.Where(item => item.Included).Select(item => item.Arrangement()).ToList(),
            bookmarks?.IsChecked == true ? review.Bookmarks : [],
            selectedPreferences));
    }

    /// <summary>
    /// Lists saved counts and any errors. An open button and a workspace picker are added only when
    /// at least one workspace was saved.
    /// </summary>
    internal static async Task ShowResultAsync(MainViewModel vm, ImportSaveResult result)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(Text($"Saved {Count(result.Workspaces.Count, "workspace")}, {Count(result.Bookmarks, "bookmark")}, " +
                      $"and {Count(result.Preferences, "preference change")}."));
        if (result.DuplicateBookmarks > 0)
            content.Children.Add(Text($"Skipped {Count(result.DuplicateBookmarks, "duplicate bookmark")}."));
        if (result.UnnumberedBookmarks > 0)
            content.Children.Add(Text($"Added {Count(result.UnnumberedBookmarks, "bookmark")} without a number."));
        foreach (string error in result.Errors) content.Children.Add(Text(error, "error"));
        var buttons = new List<DialogButton> { new("Close", false, true, IsCancel: true) };
        ComboBox? saved = null;
        if (result.Workspaces.Count > 0)
        {
            // The combo shows sanitized names, but its index is used into result.Workspaces, so
            // the unsanitized name is what gets opened.
            saved = new ComboBox
            {
                ItemsSource = result.Workspaces.Select(Formatters.SafeName).ToList(),
                SelectedIndex = 0
            };
            AutomationProperties.SetName(saved, "Imported workspace to open");
            content.Children.Add(saved);
            buttons.Add(new DialogButton("Open imported workspace", true));
        }
        // A null or false result, such as Close, opens nothing. A selected index of -1 also opens
        // nothing.
        if (await vm.Dialogs.ShowCustomAsync("Import results", content, buttons, behavior: Modal) is true &&
            saved?.SelectedIndex is int index and >= 0)
        {
            await vm.OpenNamedWorkspaceAsync(result.Workspaces[index]);
        }
    }

    /// <summary>
    /// One imported workspace in the review: an include checkbox, plus an expander holding the
    /// editable name, an optional panel-side choice and a tab preview.
    /// </summary>
    private sealed class WorkspaceChoice
    {
        private readonly ImportedWorkspace _workspace;
        private readonly CheckBox _include;
        private readonly ComboBox? _side;
        private readonly Expander _details;
        internal StackPanel View { get; }
        internal TextBox Name { get; }
        internal bool Included => _include.IsChecked == true;

        internal WorkspaceChoice(ImportedWorkspace workspace, string suggestedName, bool expanded)
        {
            _workspace = workspace;
            // The count in the checkbox label includes only tabs with a file-system location,
            // while the preview lists the other tabs as "Computer".
            int fileTabs = workspace.State.Panels.Sum(panel => panel.Tabs.Count(tab => tab.Location?.IsFileSystem == true));
            _include = new CheckBox
            {
                Content = $"{Formatters.SafeName(workspace.State.Name)} ({Count(fileTabs, "tab")})",
                IsChecked = true
            };
            Name = new TextBox { Text = suggestedName, MaxLength = 100 };
            AutomationProperties.SetName(Name, "Saved workspace name");

            var settings = new StackPanel { Spacing = 5 };
            settings.Children.Add(Text("Saved workspace name"));
            settings.Children.Add(Name);
            // TabsOnly workspaces get no side choice, so _side stays null and Arrangement passes
            // false.
            if (workspace.Order != ImportedPanelOrder.TabsOnly)
            {
                // For SingleSideUnknown a leading "Single panel" option shifts "Right panel" to
                // index 2, which Arrangement accounts for.
                bool hidden = workspace.Order == ImportedPanelOrder.SingleSideUnknown;
                _side = new ComboBox
                {
                    ItemsSource = hidden ? new[] { "Single panel", "Left panel", "Right panel" }
                                         : new[] { "Left panel", "Right panel" },
                    SelectedIndex = 0
                };
                AutomationProperties.SetName(_side, hidden ? "Place exported tabs in" : "Place the first exported group in");
                // The visible label reuses the accessible name set just above, so the
                // null-forgiving operator holds.
                settings.Children.Add(Text(AutomationProperties.GetName(_side)!));
                settings.Children.Add(_side);
            }
            var tabs = Rows(TabRows(Arrangement()), "Imported tabs");
            settings.Children.Add(tabs);
            if (_side is not null)
            {
                // Changing the side recomputes the arrangement and replaces the preview rows.
                _side.SelectionChanged += (_, _) => tabs.ItemsSource = TabRows(Arrangement()).ToList();
            }

            _details = new Expander { Header = "Workspace name and tabs", IsExpanded = expanded, Content = settings };
            // Unchecking disables the details. Validate and the final selection skip excluded
            // rows, so their names are never checked or saved.
            _include.IsCheckedChanged += (_, _) => _details.IsEnabled = Included;
            View = new StackPanel { Spacing = 3 };
            View.Children.Add(_include);
            View.Children.Add(_details);
        }

        internal void ShowName()
        {
            _details.IsExpanded = true;
            Name.Focus();
        }

        /// <summary>
        /// The side argument is null for SingleSideUnknown with "Single panel" chosen. Otherwise it
        /// is true when the selected index is "Right panel" (2 for SingleSideUnknown, 1 otherwise).
        /// With _side null, null == 1 is false. For example, a two-option list with "Right panel"
        /// selected gives true.
        /// </summary>
        internal WorkspaceState Arrangement() => _workspace.Arrange(
            Name.Text ?? string.Empty,
            _workspace.Order == ImportedPanelOrder.SingleSideUnknown && _side?.SelectedIndex == 0 ? null :
            _side?.SelectedIndex == (_workspace.Order == ImportedPanelOrder.SingleSideUnknown ? 2 : 1));
    }

    /// <summary>
    /// Yields one row per tab, panel by panel. A single panel is "Panel"; a "Rows" layout names the
    /// first panel Top and the rest Bottom; any other layout uses Left and Right. The active tab is
    /// marked focused when its panel is the active panel, otherwise selected.
    /// </summary>
    private static IEnumerable<string> TabRows(WorkspaceState state)
    {
        for (int index = 0; index < state.Panels.Count; index++)
        {
            var panel = state.Panels[index];
            string side = state.Panels.Count == 1
                ? "Panel"
                : state.Layout == "Rows" ? (index == 0 ? "Top" : "Bottom") : (index == 0 ? "Left" : "Right");
            for (int tabIndex = 0; tabIndex < panel.Tabs.Count; tabIndex++)
            {
                var tab = panel.Tabs[tabIndex];
                var selection = tabIndex == panel.ActiveTab
                    ? (panel.Id == state.ActivePanelId ? " · focused tab" : " · selected tab")
                    : string.Empty;
                // Tabs without a file-system location are shown as "Computer".
                string location = tab.Location is { IsFileSystem: true } loaded
                    ? Formatters.SafeName(loaded.Path)
                    : "Computer";
                string label = tab.CustomName is { } customName ? Formatters.SafeName(customName) + " · " : string.Empty;
                // ReturnToRoot only distinguishes the lock kind when the tab is locked.
                string locked = tab.Locked
                    ? tab.ReturnToRoot ? " · root lock" : " · navigation lock"
                    : string.Empty;
                yield return $"{side} · {label}{location}{selection}{locked}";
            }
        }
    }

    /// <summary>
    /// Bookmarks with a slot get a "Ctrl+n · " prefix, such as "Ctrl+3 · "; name and path are
    /// always sanitized.
    /// </summary>
    private static string BookmarkRow(BookmarkEntry item) => (item.Slot is int slot ? $"Ctrl+{slot} · " : "") +
        Formatters.SafeName(item.Name) + " · " + Formatters.SafeName(item.Location.Path);

    private static ListBox Rows(IEnumerable<string> rows, string name)
    {
        // Rows are materialized once, and MaxHeight keeps long lists scrolling inside the dialog.
        var list = new ListBox { ItemsSource = rows.ToList(), MaxHeight = 210, Margin = new Thickness(0, 3) };
        AutomationProperties.SetName(list, name);
        return list;
    }

    private static TextBlock Text(string text, string? style = null)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (style is not null)
        {
            block.Classes.Add(style);
        }
        return block;
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };

    private static string OnOff(bool value) => value ? "On" : "Off";

    /// <summary>
    /// Adds an "s" for any count other than one: "1 tab", "0 tabs", "2 preference changes".
    /// </summary>
    private static string Count(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";

    private static string SourceLabel(ImportSource source) => source switch
    {
        ImportSource.TotalCommander => "Total Commander",
        ImportSource.DoubleCommander => "Double Commander",
        ImportSource.Salamander => "Salamander",
        ImportSource.FarManager => "Far Manager",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    private static string SourceInstructions(ImportSource source) => source switch
    {
        ImportSource.TotalCommander =>
            "Choose the INI shown in Help → About Total Commander, a saved .tab file, or the INI containing a separate directory hotlist.",
        ImportSource.DoubleCommander =>
            "Choose the profile folder shown in Configuration → Options → Configuration, doublecmd.xml, or a saved tab set or hotlist.",
        ImportSource.Salamander =>
            "In Altap Salamander 4.0, use Options → Export Configuration. Save the current state when prompted, then choose the exported .reg file here.",
        ImportSource.FarManager =>
            "In Far Manager 3, save setup with Shift+F9. Run Far.exe -export <file.farconfig> and choose the export here. Include the local profile to import the starting folders.",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// Records which picker to open and whether Read receives a folder.
    /// </summary>
    private enum InputChoice
    {
        File,
        Folder
    }

    /// <summary>
    /// Patterns for the file picker's single type filter, named after the source.
    /// </summary>
    private static IReadOnlyList<string> FilePatterns(ImportSource source) => source switch
    {
        ImportSource.TotalCommander => ["*.ini", "*.tab"],
        ImportSource.DoubleCommander => ["*.xml", "*.tab", "*.hotlist"],
        ImportSource.Salamander => ["*.reg"],
        ImportSource.FarManager => ["*.farconfig"],
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };
}
