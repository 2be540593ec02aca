/*
 * Builds and runs a modal dialog where the user picks or edits a file-list line format, previews
 * it on a visible entry, and chooses the scope and destination. ShowAsync merges built-in rules
 * with the usable saved rules into one list, and the combo box indices follow that list's order.
 * Local handlers keep the form, the preview and the saved settings in step with that list. Saving
 * or removing a rule writes to settings at once, even if the dialog is later cancelled. Confirming
 * returns the current form as a rule plus scope and destination; cancelling returns null.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LanteZo.App.ViewModels;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

namespace LanteZo.App.Views;

/// <summary>Modal for building, previewing and exporting a file list.</summary>
internal static class FileListDialog {
    internal static async Task<FileListDialogResult?> ShowAsync(MainViewModel vm, TabViewModel tab) {
        var settings = vm.Services.Settings;
        // saved is the settings list itself, created empty when absent, so later Add and Remove
        // calls change what SaveSettings persists.
        var saved = settings.FileListRules ??= [];
        // Built-ins come first, so any index below BuiltIns.Length is a built-in rule. A saved
        // rule is dropped if it is null, blank, longer than 80 characters, fails validation or
        // reuses a built-in name. Names are grouped case-insensitively, so "Log" and "log" keep
        // only the first. Take(50) caps the combined list, built-ins included.
        var allRules = FileListRule.BuiltIns.Concat(saved.Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Name) && r.Name.Length <= 80 && FileListExport.Validate(r) is null && !FileListRule.BuiltIns.Any(b => b.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase))))
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Take(50).ToList();
        var rules = new ComboBox { ItemsSource = allRules.Select(r => r.Name).ToArray(), MinWidth = 230 };
        // Indexing [0] relies on BuiltIns holding at least one rule.
        var format = new TextBox { Text = allRules[0].Template, MinWidth = 360, Watermark = "For example, {Filename}.{Ext} - to remove" };
        Avalonia.Automation.AutomationProperties.SetName(format, "Line format with file-list fields");
        var recursive = new CheckBox { Content = "Include subfolders (do not follow links)" };
        var files = new CheckBox { Content = "Files", IsChecked = true };
        var folders = new CheckBox { Content = "Folders", IsChecked = true };
        // Opens on the selected-items scope when the listing has marks.
        var scope = new ComboBox { ItemsSource = new[] { "All items in this folder", "Selected or focused items" }, SelectedIndex = tab.Listing.HasMarks ? 1 : 0, MinWidth = 230 };
        var destination = new ComboBox { ItemsSource = new[] { "Open in viewer", "Copy to clipboard", "Save as text file…" }, SelectedIndex = 0, MinWidth = 230 };
        var preview = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 44, MaxHeight = 64 };
        Avalonia.Automation.AutomationProperties.SetName(preview, "Example formatted line");
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { "small" } };
        var saveRule = new Button { Content = "Save rule as…" };
        var remove = new Button { Content = "Remove saved rule" };

        void OnRuleChanged(object? sender, SelectionChangedEventArgs e) {
            // Guards against -1, which can arrive while ItemsSource is being replaced.
            if (rules.SelectedIndex < 0 || rules.SelectedIndex >= allRules.Count) return;
            var rule = allRules[rules.SelectedIndex];
            format.Text = rule.Template;
            recursive.IsChecked = rule.Recursive;
            files.IsChecked = rule.IncludeFiles;
            folders.IsChecked = rule.IncludeFolders;
            // The field assignments above may already refresh through their own handlers; this
            // call covers a rule whose values match the form.
            Refresh();
        }

        // Snapshot of the form under a placeholder name; an unchecked or indeterminate box counts
        // as false.
        FileListRule Current() => new("Current", format.Text ?? string.Empty, recursive.IsChecked == true, files.IsChecked == true, folders.IsChecked == true);

        void Refresh() {
            var rule = Current();
            var error = FileListExport.Validate(rule);
            feedback.Text = error ?? "Choose fields above. Use {{ and }} for literal braces; control characters in names are escaped.";
            preview.Text = error is null ? Example(rule, tab, vm) : "Fix the format to see an example.";
            // Only indices past the built-ins belong to saved rules, so only those can be removed.
            remove.IsEnabled = rules.SelectedIndex >= FileListRule.BuiltIns.Length;
        }

        async void OnSaveClick(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
            var rule = Current();
            var error = FileListExport.Validate(rule);
            if (error is not null) {
                feedback.Text = error;
                format.Focus();
                return;
            }
            // Prefills the name of the selected saved rule, so accepting it overwrites that rule.
            // The validator trims the input and rejects built-in names.
            var name = await vm.Dialogs.PromptAsync(new("Save file-list rule", "Give this reusable format a name:") {
                Text = rules.SelectedIndex >= FileListRule.BuiltIns.Length ? allRules[rules.SelectedIndex].Name : string.Empty,
                Validate = value => string.IsNullOrWhiteSpace(value) || value.Trim().Length > 80 ? "Use a name of 1–80 characters."
                    : FileListRule.BuiltIns.Any(b => b.Name.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)) ? "That name belongs to a built-in rule." : null });
            if (name is null) return;
            var title = name.Text.Trim();
            rule = Current() with { Name = title };
            // A case-insensitive name match replaces the existing entry in place, so the 50-rule
            // limit only blocks genuinely new names.
            var index = saved.FindIndex(r => r is not null && r.Name.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) saved[index] = rule;
            else if (saved.Count >= 50) { feedback.Text = "You can save up to 50 custom rules. Remove one first."; return; } else saved.Add(rule);
            vm.Services.SaveSettings();
            var ruleIndex = allRules.FindIndex(r => r.Name.Equals(title, StringComparison.OrdinalIgnoreCase));
            // Mirrors the change in allRules; a new rule is appended, so its index stays past the
            // built-ins.
            if (ruleIndex >= 0) allRules[ruleIndex] = rule; else { ruleIndex = allRules.Count; allRules.Add(rule); }
            rules.ItemsSource = allRules.Select(r => r.Name).ToArray();
            // Set after the new ItemsSource so the selection points at the saved rule and reloads
            // the form from it.
            rules.SelectedIndex = ruleIndex;
            feedback.Text = $"Saved “{title}”. Select it here next time.";
        }

        void OnRemoveClick(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
            if (rules.SelectedIndex < FileListRule.BuiltIns.Length || rules.SelectedIndex >= allRules.Count) return;
            var name = allRules[rules.SelectedIndex].Name;
            // Removes every case-insensitive match from settings, including duplicates that the
            // merge had already hidden.
            saved.RemoveAll(r => r is not null && r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            allRules.RemoveAt(rules.SelectedIndex);
            vm.Services.SaveSettings();
            rules.ItemsSource = allRules.Select(r => r.Name).ToArray();
            // Falls back to the first built-in, whose template then replaces the form.
            rules.SelectedIndex = 0;
        }

        rules.SelectionChanged += OnRuleChanged;
        // Any text change, including a token insertion, rebuilds the preview and the validation
        // message.
        format.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Refresh(); };
        recursive.IsCheckedChanged += (_, _) => Refresh(); files.IsCheckedChanged += (_, _) => Refresh(); folders.IsCheckedChanged += (_, _) => Refresh();
        saveRule.Click += OnSaveClick; remove.Click += OnRemoveClick;

        var fields = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        foreach (var (token, description) in new[] {
            ("{Name}", "full name"), ("{Filename}", "name without extension"), ("{Ext}", "extension without dot"),
            ("{Size}", "bytes"), ("{Modified}", "UTC modified time; {Created} inserts creation time"), ("{Path}", "full path"),
            ("{RelativePath}", "path from this folder"), ("{Type}", "File or Folder")}) {
            // Per-iteration copy captured by the click handler below.
            var inserted = token;
            var control = new Button { Content = inserted, Padding = new(6, 2) };
            ToolTip.SetTip(control, $"{inserted}: {description}. Insert at the cursor.");
            control.Click += (_, _) => {
                // The selection can run backwards, so min and max put it in order, and clamping
                // guards against stale offsets. For example, with text "a.txt" and the caret at 1,
                // inserting "{Ext}" gives "a{Ext}.txt" with the caret at 6.
                var start = Math.Min(format.SelectionStart, format.SelectionEnd);
                var end = Math.Max(format.SelectionStart, format.SelectionEnd);
                var text = format.Text ?? string.Empty;
                start = Math.Clamp(start, 0, text.Length); end = Math.Clamp(end, start, text.Length);
                format.Text = text[..start] + inserted + text[end..];
                format.SelectionStart = format.SelectionEnd = start + inserted.Length;
                format.Focus();
            };
            fields.Children.Add(control);
        }

        var content = new StackPanel {
            Spacing = 5,
            MinWidth = 430,
            MaxWidth = 600,
            Children = {
                Labelled("What to list", scope),
                new TextBlock { Text = "Marked items take priority over the focused item. “All items” includes entries hidden by a panel filter.", TextWrapping = TextWrapping.Wrap, Classes = { "small" } },
                recursive,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { files, folders } },
                Labelled("Format each line", rules), format, fields,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { saveRule, remove } },
                feedback, Section("Example"), preview, Labelled("Send the list to", destination),
                new TextBlock { Text = "Metadata only. The export stops if a folder cannot be read; no partial list is copied or saved.", TextWrapping = TextWrapping.Wrap, Classes = { "small" } },
            }
        };
        // Selecting index 0 loads the first rule, and the explicit Refresh fills the preview even
        // if no selection event fires.
        rules.SelectedIndex = 0; Refresh();
        var result = await vm.Dialogs.ShowCustomAsync("Create file list", content, [new("Create list", true, IsDefault: true), new("Cancel", false, IsCancel: true)], initialFocus: format,
            canPrimary: () => FileListExport.Validate(Current()) is null && (scope.SelectedIndex != 1 || tab.Listing.HasMarks || (tab.Listing.TryGetFocused(out var focused) && focused.Kind != EntryKind.ParentPseudo)),
            behavior: new() { DismissOnBackdrop = false, PreferredSize = new(700, 520), SizeKey = "file-list.create" });
        // Only the "Create list" button yields true. An unset destination index of -1 is clamped
        // to the first option.
        return Equals(result, true) ? new(Current(), scope.SelectedIndex == 1, (FileListDestination)Math.Max(0, destination.SelectedIndex)) : null;
    }

    /// <summary>
    /// Formats the first file or folder among at most the first 32 visible entries; other entry
    /// kinds are skipped. Off the file system, the provider's display path is trimmed of trailing
    /// separators and joined with "/". The entry name doubles as the relative path.
    /// </summary>
    private static string Example(FileListRule rule, TabViewModel tab, MainViewModel vm) {
        var location = tab.Location;
        if (location is null) return "Open a folder to preview a line.";
        for (int i = 0; i < Math.Min(tab.Listing.VisibleCount, 32); ++i) {
            var entry = tab.Listing.GetVisible(i); if (entry.Kind is not (EntryKind.File or EntryKind.Folder)) continue;
            var path = location.IsFileSystem ? Path.Join(location.Path, entry.Name) : vm.Services.Providers.For(location).GetDisplayPath(location).TrimEnd('/', '\\') + "/" + entry.Name;
            return FileListExport.Format(rule.Template, entry, path, entry.Name);
        }
        return "No file or folder is visible yet. The selected format will be used for each exported entry.";
    }
    internal static TextBlock Section(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };
    /// <summary>
    /// Two columns: a fixed 145-pixel label, with the remaining width for the combo box.
    /// </summary>
    internal static Grid Labelled(string text, ComboBox choice) {
        Grid child = new() { ColumnDefinitions = new("145,*"), ColumnSpacing = 8 };
        child.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(choice, 1); child.Children.Add(choice);
        return child;
    }
}
