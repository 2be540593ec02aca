/*
 * Builds an editor for an ordered list of file associations. Each association maps a filename mask
 * and an action (view, edit or open) to a program with arguments. The incoming definitions are
 * deep-copied into a private draft of Entry wrappers, so edits never touch the caller's objects
 * until TryGet hands back a validated list. The structured view writes field edits into the
 * selected draft entry. The advanced view keeps the same list as text through Associations.Format
 * and Associations.Parse, and SwitchMode converts between the two only when validation succeeds.
 * The shared _updating flag stops programmatic control changes from feeding back into the draft as
 * if the user had typed them.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;
using LanteZo.Core.Tools;

namespace LanteZo.App.Views;

internal sealed class AssociationsEditor
{
    /// <summary>
    /// Working copy in priority order, since the first matching mask for an action wins. Each Entry
    /// keeps its raw argument text beside the definition.
    /// </summary>
    private readonly List<Entry> _draft;
    private readonly Func<IReadOnlyList<SavedFilter>> _savedFilters;
    private readonly ListBox _list;
    private readonly TextBox _name;
    private readonly TextBox _mask;
    private readonly ComboBox _intent;
    private readonly TextBox _program;
    private readonly TextBox _arguments;
    private readonly TextBox _directory;
    private readonly TextBox _hotkey;
    private readonly CheckBox _shell;
    private readonly CheckBox _advanced;
    private readonly TextBox _raw;
    private readonly TextBlock _rawError;
    private readonly Button _duplicate;
    private readonly Button _remove;
    private readonly Button _up;
    private readonly Button _down;
    private readonly StackPanel _structured;
    private readonly StackPanel _rawPanel;
    private readonly TextBlock _structuredError;
    private readonly ToolInvocationPreview _invocation;
    /// <summary>
    /// Marks the first-match preview as stale. It stays null until the end of the constructor, so
    /// the earlier Refresh call leaves the initial preview text alone.
    /// </summary>
    private Action? _retirePreview;
    /// <summary>
    /// Set while code fills controls or rebuilds the list, so the TextChanged and SelectionChanged
    /// handlers ignore those changes.
    /// </summary>
    private bool _updating;
    private readonly bool _readOnly;

    public AssociationsEditor(IEnumerable<ToolDefinition> associations, Func<IReadOnlyList<SavedFilter>> savedFilters,
        string sampleFolder, bool readOnly = false, JobManager? jobs = null)
    {
        _readOnly = readOnly;
        _savedFilters = savedFilters; _list = new() { Height = 160 };
        _name = new() { Watermark = "New association" }; _mask = new();
        _intent = new ComboBox { ItemsSource = new[] { "view", "edit", "open" }, MinWidth = 140 };
        _program = new(); _arguments = new(); _directory = new(); _hotkey = new();
        _shell = new CheckBox { Content = "Allow shell interpretation for this association" };
        _advanced = new CheckBox { Content = "Edit associations as text" };
        _raw = new() { AcceptsReturn = true, MinHeight = 120, FontFamily = new("Cascadia Mono,Consolas,monospace") };
        _rawError = new() { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _duplicate = new() { Content = "Duplicate association" };
        _remove = new() { Content = "Remove association" };
        _up = new() { Content = "Move association up" };
        _down = new() { Content = "Move association down" };
        _structured = new() { Spacing = 6 };
        _rawPanel = new() { Spacing = 6, IsVisible = false };
        _structuredError = new() { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // Entries wrap clones, so moving, removing or editing them cannot alter the caller's
        // association objects.
        _draft = Clone(associations).Select(t => new Entry(t)).ToList();
        // The invocation preview pulls its data through SnapshotInvocation whenever it needs the
        // selected association.
        _invocation = new("Association", _arguments, SnapshotInvocation, sampleFolder);
        AutomationProperties.SetName(_list, "Association priority list");
        AutomationProperties.SetName(_name, "Association name");
        AutomationProperties.SetName(_mask, "Association mask");
        AutomationProperties.SetName(_intent, "Association action");
        AutomationProperties.SetName(_program, "Association program");
        AutomationProperties.SetName(_arguments, "Association arguments");
        AutomationProperties.SetName(_directory, "Association working directory");
        AutomationProperties.SetName(_hotkey, "Association shortcut");
        AutomationProperties.SetName(_raw, "Associations advanced text");
        // The text view starts in sync with the draft even though it is hidden until advanced mode
        // is chosen.
        _raw.Text = Associations.Format(_draft.Select(e => e.Tool), CurrentResolver());
        _raw.TextChanged += (_, _) => { _rawError.IsVisible = false; _retirePreview?.Invoke(); };
        _list.SelectionChanged += (_, _) => { if (!_updating) ShowSelected(); };
        // Any keystroke in a detail field is copied into the selected entry straight away.
        foreach (var control in new[] { _name, _mask, _program, _arguments, _directory, _hotkey }) control.TextChanged += (_, _) => UpdateSelected();
        _intent.SelectionChanged += (_, _) => UpdateSelected();
        _shell.IsCheckedChanged += (_, _) => UpdateSelected();
        var add = new Button { Content = "Add association" };
        add.Click += (_, _) =>
        {
            // A new entry starts with an empty name, a *.txt mask, the view action and one {file}
            // argument. The empty name shows in the list as "New association (enter a name)" until
            // the user fills it in.
            _draft.Add(new(new() { Name = string.Empty, Mask = "*.txt", Intent = "view", Arguments = ["{file}"] }));
            Refresh(_draft.Count - 1); _name.Focus();
        };
        _duplicate.Click += (_, _) =>
        {
            var selected = Selected; if (selected is null) return;
            // The copy goes directly below the original and takes the next priority slot. For
            // example, duplicating entry 2 of 3 makes the copy entry 3 and pushes the old entry 3
            // to 4.
            _draft.Insert(_list.SelectedIndex + 1, new(Clone([selected.Tool])[0]));
            Refresh(_list.SelectedIndex + 1); _mask.Focus();
        };
        _remove.Click += (_, _) =>
        {
            int index = _list.SelectedIndex; if (index < 0) return;
            // Selection stays at the same position, or moves to the new last entry. Removing index
            // 2 of 3 leaves 2 entries and selects min(2, 1) = 1. Removing the only entry gives
            // min(0, -1) = -1, which clears the selection.
            _draft.RemoveAt(index); Refresh(Math.Min(index, _draft.Count - 1));
        };
        _up.Click += (_, _) => Move(-1);
        _down.Click += (_, _) => Move(1);
        _structured.Children.Add(new TextBlock { Text = "First matching mask for an action wins. Move a specific match above a broad one.", TextWrapping = TextWrapping.Wrap });
        _structured.Children.Add(_structuredError); _structured.Children.Add(_list); _structured.Children.Add(DialogLayout.Actions(add, _duplicate, _remove, _up, _down));
        _structured.Children.Add(Field("Name", _name));
        _structured.Children.Add(Field("Mask (use | for exclusions)", _mask));
        _structured.Children.Add(Field("Action", _intent));
        _structured.Children.Add(Field("Program", _program));
        var browse = new Button { Content = "Browse for association program…" };
        var browseError = new TextBlock { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        browse.Click += async (_, _) =>
        {
            // Without a window there is no storage provider to open a picker from.
            var owner = TopLevel.GetTopLevel(browse); if (owner is null) return;
            try
            {
                var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                { Title = "Choose association program", AllowMultiple = false });
                // After the await, the picker result is dropped if the button now sits in a
                // different window or in none, or if nothing was chosen.
                if (!ReferenceEquals(TopLevel.GetTopLevel(browse), owner) || files.Count == 0) return;
                var path = files[0].TryGetLocalPath();
                // Only a local, fully qualified path is accepted. Storage items with no local
                // path, or relative paths, show an error instead.
                if (path is not null && Path.IsPathFullyQualified(path))
                {
                    _program.Text = path; browseError.IsVisible = false;
                }
                else { browseError.Text = "Choose a program on this computer."; browseError.IsVisible = true; }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                browseError.Text = "Could not open the program picker: " + error.Message;
                browseError.IsVisible = true;
            }
        };
        _structured.Children.Add(browse); _structured.Children.Add(browseError);
        _structured.Children.Add(Field("Arguments", _arguments));
        _structured.Children.Add(_invocation.View);
        _structured.Children.Add(Field("Working directory", _directory));
        _structured.Children.Add(Field("Shortcut (optional)", _hotkey)); _structured.Children.Add(_shell);
        _structured.Children.Add(new TextBlock { Text = "Batch programs can interpret selected names as commands when shell interpretation is enabled. Prefer a normal executable.", TextWrapping = TextWrapping.Wrap, Classes = { "muted", "small" } });
        var preview = new SelectableTextBlock
        { Text = "Choose Preview first match to see which association wins. Nothing is launched.", TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(preview, "Association first match preview");
        var sample = new TextBox { Text = "example.txt" };
        AutomationProperties.SetName(sample, "Association preview filename");
        var action = new ComboBox { ItemsSource = new[] { "view", "edit", "open" }, SelectedIndex = 0, MinWidth = 140 };
        AutomationProperties.SetName(action, "Association preview action");
        sample.TextChanged += (_, _) => _retirePreview?.Invoke();
        action.SelectionChanged += (_, _) => _retirePreview?.Invoke();
        var firstMatch = new Button { Content = "Preview first match" };
        firstMatch.Click += (_, _) =>
        {
            // The whole draft must pass validation first, so the preview always runs against the
            // same list a save would produce.
            if (!TryGet(out var associations, out var error, out _))
            { preview.Text = "Fix the association draft before preview: " + error; return; }
            // Only the final name segment is matched, so "docs/report.txt" is tested as
            // "report.txt".
            var name = Path.GetFileName(sample.Text ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name)) { preview.Text = "Enter a sample filename."; return; }
            string intent = action.SelectedItem as string ?? "view";
            // Saved filter names inside masks are resolved against the current saved filters at
            // click time.
            var match = Associations.Find(associations, intent, name, CurrentResolver());
            preview.Text = match is null
                ? name + " · " + intent + ": no custom association matches; the usual action applies."
                : $"{name} · {intent}: association {associations.IndexOf(match) + 1} wins ({match.Mask}).\nProgram: {match.Executable}\nArguments: {ToolTextGrammar.FormatArguments(match.Arguments)}\nNo program was started.";
        };
        _structured.Children.Add(Field("Preview filename", sample));
        _structured.Children.Add(DialogLayout.Actions(action, firstMatch));
        _structured.Children.Add(preview);
        _rawPanel.Children.Add(new TextBlock { Text = "Advanced definitions use mask | action | program | arguments | options, or the lossless @tools: form.", TextWrapping = TextWrapping.Wrap });
        _rawPanel.Children.Add(_raw);
        // Adds file import and export around the raw text box. The optional job manager is passed
        // through.
        AdvancedTextFileExchange.AddTo(_rawPanel, _raw, "association", jobs);
        _rawPanel.Children.Add(_rawError);
        _advanced.IsCheckedChanged += (_, _) => SwitchMode();
        var root = new StackPanel { Margin = new(0, 6, 0, 10), Spacing = 6 };
        root.Children.Add(new TextBlock { Text = "Associations", FontWeight = FontWeight.SemiBold });
        root.Children.Add(_advanced); root.Children.Add(_structured); root.Children.Add(_rawPanel);
        View = root;
        // Selects the first entry, or nothing when the list is empty, and fills the detail fields
        // to match.
        Refresh(_draft.Count > 0 ? 0 : -1);
        _retirePreview = () => preview.Text = "Preview out of date. Choose Preview first match again.";
    }
    public Control View { get; }

    /// <summary>
    /// Returns the validated draft in priority order. On failure it also returns a message and the
    /// text box the user should fix. In structured mode, only the first invalid entry is reported,
    /// and it is selected so its fields are visible.
    /// </summary>
    public bool TryGet(out List<ToolDefinition> associations, out string? error, out TextBox? field)
    {
        // Help texts are cleared at the start of each check.
        foreach (var control in new[] { _name, _mask, _program, _arguments, _directory, _hotkey, _raw })
            AutomationProperties.SetHelpText(control, null);
        // Default focus target for failures that do not name a more specific field.
        field = _advanced.IsChecked == true ? _raw : _mask;
        Func<string, string?> resolve;
        try { resolve = CurrentResolver(); }
        // Malformed saved filters: route the rejection into the ordinary error
        // panel so the user can see and fix it, instead of throwing through the
        // caller's save path.
        catch (InvalidOperationException rejected)
        {
            associations = [];
            error = "Saved filters: " + rejected.Message;
            return false;
        }
        // In advanced mode the raw text is authoritative, and the structured draft is ignored.
        if (_advanced.IsChecked == true) { associations = Associations.Parse(_raw.Text, resolve, out error); return error is null; }
        // This list holds the same ToolDefinition objects as the draft. Arguments parsed in the
        // loop below therefore appear in the returned list without building it again.
        associations = _draft.Select(e => e.Tool).ToList();
        for (int index = 0; index < _draft.Count; index++)
        {
            // Checks run in a fixed order per entry: name, mask, action, program, then arguments.
            // Only the first failing check produces the message.
            var entry = _draft[index]; var tool = entry.Tool; string? maskError = null;
            if (string.IsNullOrWhiteSpace(tool.Name)) { error = $"Association {index + 1}, name: enter a name."; field = _name; }
            else if (string.IsNullOrWhiteSpace(tool.Mask) || !LanteZo.Core.Selection.Mask.TryParse(tool.Mask, resolve, out _, out maskError))
            { error = $"Association {index + 1}, mask: {(maskError is null ? "enter a mask" : ErrorText.WithoutFinalPeriod(maskError))}."; field = _mask; }
            else if (!Associations.IsIntent(tool.Intent)) { error = $"Association {index + 1}, action: choose view, edit or open."; field = _mask; }
            else if (string.IsNullOrWhiteSpace(tool.Executable)) { error = $"Association {index + 1}, program: enter a program."; field = _program; }
            else if (!ToolTextGrammar.TryParseArguments(entry.ArgumentsText, out var arguments, out var argumentError))
            { error = $"Association {index + 1}, arguments: {argumentError}"; field = _arguments; }
            else { tool.Arguments = arguments; continue; }
            // Selecting the failing entry loads its fields, so the returned field shows the
            // offending value.
            Refresh(index); return false;
        }
        error = null; return true;
    }
    /// <summary>
    /// Null when nothing is selected or the index is out of range for the draft.
    /// </summary>
    private Entry? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _draft.Count ? _draft[_list.SelectedIndex] : null;

    /// <summary>
    /// Copies the detail controls into the selected entry. It assigns only the properties whose
    /// text differs from the stored value.
    /// </summary>
    private void UpdateSelected()
    {
        // Ignored while the controls are being filled from an entry, or when no entry is selected.
        if (_updating || Selected is not { } entry) return;
        _structuredError.IsVisible = false; _invocation.Retire();
        var tool = entry.Tool;
        if (_name.Text != (tool.Name ?? string.Empty)) tool.Name = _name.Text ?? string.Empty;
        if (_mask.Text != (tool.Mask ?? string.Empty)) tool.Mask = _mask.Text ?? string.Empty;
        if (_intent.SelectedItem is string intent && intent != tool.Intent) tool.Intent = intent;
        if (_program.Text != (tool.Executable ?? string.Empty)) tool.Executable = _program.Text ?? string.Empty;
        // Arguments are stored as raw text and parsed only by TryGet or SnapshotInvocation, so
        // text that does not parse yet is kept while the user types.
        if (_arguments.Text != entry.ArgumentsText) entry.ArgumentsText = _arguments.Text ?? string.Empty;
        if (_directory.Text != (tool.WorkingDirectory ?? string.Empty)) tool.WorkingDirectory = _directory.Text ?? string.Empty;
        // An empty shortcut box is stored as null rather than an empty string.
        if (_hotkey.Text != (tool.Hotkey ?? string.Empty)) tool.Hotkey = string.IsNullOrEmpty(_hotkey.Text) ? null : _hotkey.Text;
        if (_shell.IsChecked == true != tool.ShellMode) tool.ShellMode = _shell.IsChecked == true;
        // show: false rebuilds the list labels without writing back into the text boxes the user
        // is typing in.
        Refresh(_list.SelectedIndex, show: false);
    }
    private void Move(int delta)
    {
        // delta is -1 for up and 1 for down. Moving entry 0 up gives to = -1, and moving the last
        // entry down gives to = Count, so both return without changing anything.
        int from = _list.SelectedIndex, to = from + delta;
        if (from < 0 || to < 0 || to >= _draft.Count) return;
        (_draft[from], _draft[to]) = (_draft[to], _draft[from]); Refresh(to);
    }

    /// <summary>
    /// Rebuilds the list labels and sets the selection, clamped to the draft. For example, index 5
    /// with 3 entries selects index 2, and any index with an empty draft selects nothing. Any
    /// reorder or content change makes both previews out of date.
    /// </summary>
    private void Refresh(int index, bool show = true)
    {
        // Replacing ItemsSource and SelectedIndex raises SelectionChanged. The flag keeps that
        // event from reloading the fields in the middle of the update.
        _updating = true;
        _list.ItemsSource = _draft.Select((e, i) => $"{i + 1}. {e.Tool.Mask} · {e.Tool.Intent} → " +
            (string.IsNullOrWhiteSpace(e.Tool.Name) ? "New association (enter a name)" : e.Tool.Name)).ToList();
        _list.SelectedIndex = index >= 0 && _draft.Count > 0 ? Math.Min(index, _draft.Count - 1) : -1;
        _updating = false; _retirePreview?.Invoke(); _invocation.Retire();
        if (show) ShowSelected(); else RefreshButtons();
    }
    /// <summary>
    /// Fills every detail control from the selected entry, or blanks them and disables them when
    /// there is no selection.
    /// </summary>
    private void ShowSelected()
    {
        _updating = true; var entry = Selected; var tool = entry?.Tool;
        _name.Text = tool?.Name ?? string.Empty; _mask.Text = tool?.Mask ?? string.Empty;
        _intent.SelectedItem = tool?.Intent; _program.Text = tool?.Executable ?? string.Empty;
        _arguments.Text = entry?.ArgumentsText ?? string.Empty; _directory.Text = tool?.WorkingDirectory ?? string.Empty;
        _hotkey.Text = tool?.Hotkey ?? string.Empty; _shell.IsChecked = tool?.ShellMode == true;
        foreach (var control in new Control[] { _name, _mask, _program, _arguments, _directory, _hotkey })
            control.IsEnabled = entry is not null;
        // In read-only mode, the action box and the shell checkbox stay disabled even when an
        // entry is selected.
        _intent.IsEnabled = _shell.IsEnabled = entry is not null && !_readOnly;
        _updating = false; RefreshButtons();
    }
    /// <summary>
    /// Structural buttons need a selection and an editable editor. Up is disabled on the first row,
    /// and Down on the last.
    /// </summary>
    private void RefreshButtons()
    {
        bool selected = Selected is not null && !_readOnly;
        _duplicate.IsEnabled = _remove.IsEnabled = selected;
        _up.IsEnabled = selected && _list.SelectedIndex > 0;
        _down.IsEnabled = selected && _list.SelectedIndex < _draft.Count - 1;
    }
    /// <summary>
    /// Changes mode only when the conversion succeeds. On failure the checkbox is put back and the
    /// error is shown in the mode the user is leaving.
    /// </summary>
    private void SwitchMode()
    {
        if (_updating) return;
        if (_advanced.IsChecked == true)
        {
            // Unchecking first makes TryGet validate the structured draft instead of the raw text
            // it would otherwise read.
            _updating = true; _advanced.IsChecked = false; _updating = false;
            if (!TryGet(out var converted, out var conversionError, out var field))
            { _structuredError.Text = conversionError; _structuredError.IsVisible = true; field?.Focus(); return; }
            _raw.Text = Associations.Format(converted!, CurrentResolver());
            // Re-checking under _updating restores the checkbox without running this handler
            // again.
            _updating = true; _advanced.IsChecked = true; _updating = false;
            _rawError.IsVisible = false; _structured.IsVisible = false; _rawPanel.IsVisible = true;
            return;
        }
        List<ToolDefinition>? parsed; string? error;
        // Resolving saved filters can throw, and that case is reported like a parse error.
        try { parsed = Associations.Parse(_raw.Text, CurrentResolver(), out error); }
        catch (InvalidOperationException rejected) { parsed = null; error = "Saved filters: " + rejected.Message; }
        if (error is not null)
        { _updating = true; _advanced.IsChecked = true; _updating = false; _rawError.Text = error; _rawError.IsVisible = true; _raw.Focus(); return; }
        // A successful parse replaces the whole draft. Any structured edits made before switching
        // were already carried into the text when entering advanced mode.
        _draft.Clear(); _draft.AddRange(parsed!.Select(t => new Entry(t)));
        _rawError.IsVisible = false; _structured.IsVisible = true; _rawPanel.IsVisible = false;
        Refresh(_draft.Count > 0 ? 0 : -1);
    }
    private static Control Field(string title, Control control) =>
        new StackPanel { Spacing = 3, Children = { new TextBlock { Text = title, FontWeight = FontWeight.SemiBold }, control } };
    // Serializer-level round trip that preserves every member of ToolDefinition.
    private static List<ToolDefinition> Clone(IEnumerable<ToolDefinition> associations) =>
        JsonSerializer.Deserialize<List<ToolDefinition>>(JsonSerializer.Serialize(associations)) ?? [];

    /// <summary>
    /// Provides the invocation preview with a copy of the selected association whose arguments have
    /// been parsed. Missing selection, missing program and unparsable arguments are returned as
    /// messages.
    /// </summary>
    private (ToolDefinition? Tool, string? Error) SnapshotInvocation()
    {
        if (Selected is not { } entry) return (null, "Select an association first.");
        if (string.IsNullOrWhiteSpace(entry.Tool.Executable)) return (null, "Program: enter a program.");
        if (!ToolTextGrammar.TryParseArguments(entry.ArgumentsText, out var arguments, out var argumentError))
            return (null, "Arguments: " + argumentError);
        // A clone is used so that parsing the arguments for preview never changes the draft's
        // stored Arguments.
        var preview = Clone([entry.Tool])[0]; preview.Arguments = arguments!;
        return (preview, null);
    }

    /// <summary>
    /// Reads the saved filters once and returns a lookup from filter name to mask. Names match
    /// case-insensitively, the first match wins, and an unknown name gives null.
    /// </summary>
    private Func<string, string?> CurrentResolver()
    {
        var filters = _savedFilters();
        return name => filters.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))?.Mask;
    }

    /// <summary>
    /// Pairs a definition with its editable argument text. The text starts as the formatted form of
    /// the definition's current arguments.
    /// </summary>
    private sealed class Entry(ToolDefinition tool)
    {
        public ToolDefinition Tool { get; } = tool;
        public string ArgumentsText { get; set; } = ToolTextGrammar.FormatArguments(tool.Arguments);
    }
}
