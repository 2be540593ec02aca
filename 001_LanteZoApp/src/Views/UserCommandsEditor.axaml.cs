/*
 * Edits a tree of user commands and menus in a cloned draft, so the caller's list is left alone
 * until TryGet returns the draft. Refresh walks the draft depth first and builds a flat list of
 * Row records that ties each list entry to its tool, the sibling list that holds it, its index
 * there and its depth. Add, duplicate, remove and move all change that sibling list, then call
 * Refresh, which reselects the item by reference. Argument text is kept per command in a side
 * dictionary and is parsed only during validation or preview. A text mode edits the whole draft as
 * text, and each switch between modes validates the current mode before the other takes over.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LanteZo.App.Controls;
using LanteZo.Core.State;
using LanteZo.Core.Tools;
using DialogLayout = LanteZo.App.Controls.DialogLayout;

namespace LanteZo.App.Views;

internal sealed class UserCommandsEditor
{
    /// <summary>
    /// Parent is the list that actually contains Tool and Index is Tool's position in it; Depth is
    /// 0 for top-level items and drives both indentation and the submenu limit.
    /// </summary>
    private sealed record Row(ToolDefinition Tool, List<ToolDefinition> Parent, int Index, int Depth);

    private readonly List<ToolDefinition> _draft;
    /// <summary>
    /// Reference keys keep a duplicated command's entry apart from its source's, even when the two
    /// hold equal values. Every command (never a menu) must have an entry, because several methods
    /// index this dictionary directly.
    /// </summary>
    private readonly Dictionary<ToolDefinition, string> _argumentText = new(ReferenceEqualityComparer.Instance);
    private readonly ListBox _list = new() { Height = 180 };
    private readonly TextBox _name = new() { Watermark = "New command" }, _program = new(), _arguments = new(), _directory = new(), _hotkey = new();
    private readonly CheckBox _shell = new() { Content = "Allow shell interpretation for this command" };
    private readonly CheckBox _advanced = new() { Content = "Edit user commands as text" };
    private readonly TextBox _raw = new() { AcceptsReturn = true, MinHeight = 120, FontFamily = new("Cascadia Mono,Consolas,monospace") };
    private readonly TextBlock _error = new() { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly ToolInvocationPreview _invocation;
    private readonly StackPanel _structured = new() { Spacing = 6 };
    private readonly StackPanel _rawPanel = new() { Spacing = 6, IsVisible = false };
    private readonly Button _duplicate = new() { Content = "Duplicate command or menu" },
                            _remove = new() { Content = "Remove command or menu" },
                            _up = new() { Content = "Move command or menu up" },
                            _down = new() { Content = "Move command or menu down" };
    private List<Row> _rows = [];
    /// <summary>
    /// Set while the code itself writes to the list, the text fields or the checkboxes, so their
    /// change handlers do not treat those writes as user edits.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// In the code shown here it only disables the duplicate, remove and move buttons and the shell
    /// checkbox.
    /// </summary>
    private readonly bool _readOnly;
    public Control View { get; }

    /// <param name="menuKey">The key that opens the user menu, as the key map binds it; null names none.</param>
    public UserCommandsEditor(IEnumerable<ToolDefinition> commands, string sampleFolder, bool readOnly = false, LanteZo.Core.Jobs.JobManager? jobs = null, string? menuKey = null)
    {
        _readOnly = readOnly;
        // RememberArguments runs right after cloning, so every command in the draft has argument
        // text before any field reads it.
        _draft = Clone(commands); RememberArguments(_draft);
        // The preview gets the current command on demand through SnapshotInvocation.
        _invocation = new("Command", _arguments, SnapshotInvocation, sampleFolder);
    AutomationProperties.SetName(_list, "User command and menu list"); AutomationProperties.SetName(_name, "Selected command or menu name"); AutomationProperties.SetName(_program, "Selected command program"); AutomationProperties.SetName(_arguments, "Selected command arguments"); AutomationProperties.SetName(_directory, "Selected command working directory"); AutomationProperties.SetName(_hotkey, "Selected command shortcut"); AutomationProperties.SetName(_raw, "User commands advanced text");
    _raw.Text = UserCommandsText.Format(_draft);
    // Ignores selection changes that Refresh makes itself.
    _list.SelectionChanged += (_, _) => { if (!_updating) ShowSelected(); };
    foreach (var field in new[] { _name, _program, _arguments, _directory, _hotkey }) field.TextChanged += (_, _) => UpdateSelected();
    _shell.IsCheckedChanged += (_, _) => UpdateSelected();
        // A new command has an empty name, which TryGet rejects until the user types one.
        var addCommand = new Button { Content = "Add command" }; addCommand.Click += (_, _) => Add(new ToolDefinition { Name = string.Empty, Arguments = ["{file}"] });
        // A non-null Children list marks a menu; a null Children marks a command everywhere in
        // this class.
        var addMenu = new Button { Content = "Add menu" }; addMenu.Click += (_, _) => Add(new ToolDefinition { Name = string.Empty, Children = [] });
        // The deep clone goes right after its source among the same siblings. CopyArgumentText
        // then walks both trees together so the unsaved argument text carries over, including for
        // nested commands.
        _duplicate.Click += (_, _) => { if (Selected is { } r) { var copy = Clone([r.Tool])[0]; copy.Name += " copy"; r.Parent.Insert(r.Index + 1, copy); CopyArgumentText(r.Tool, copy); Refresh(copy); _name.Focus(); _name.SelectAll(); } };
        // Selects the item that now has the same index, or the new last sibling. For example,
        // removing index 2 of 3 selects min(2, 1) = 1. In an emptied list, min(i, -1) gives -1,
        // ElementAtOrDefault returns null and nothing is selected.
        _remove.Click += (_, _) => { if (Selected is { } r) { r.Parent.RemoveAt(r.Index); Refresh(r.Parent.ElementAtOrDefault(Math.Min(r.Index, r.Parent.Count - 1))); } };
        _up.Click += (_, _) => Move(-1); _down.Click += (_, _) => Move(1);
        _structured.Children.Add(new TextBlock { Text = "Select a menu to add inside it. Move controls reorder siblings; a menu moves with its commands.", TextWrapping = TextWrapping.Wrap });
        _structured.Children.Add(_list); _structured.Children.Add(DialogLayout.Actions(addCommand, addMenu, _duplicate, _remove, _up, _down));
        _structured.Children.Add(Field("Name", _name));
        _structured.Children.Add(Field("Program", _program));
    var browse = new Button { Content = "Browse for command program…" };
    // The top level is checked again after the await, so a result is not applied if the editor has
    // since moved to another window or been detached. Only fully qualified local paths are
    // accepted, and only the listed exception types are shown as errors.
    browse.Click += async (_, _) => { if (TopLevel.GetTopLevel(browse) is { } owner) try { var files = await owner.StorageProvider.OpenFilePickerAsync(new() { Title = "Choose command program", AllowMultiple = false }); if (TopLevel.GetTopLevel(browse) != owner || files.Count == 0) return; if (files[0].TryGetLocalPath() is { } path && Path.IsPathFullyQualified(path)) _program.Text = path; else ShowError("Choose a program on this computer."); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { ShowError("Could not open the program picker: " + ex.Message); } };
        _structured.Children.Add(browse);
        _structured.Children.Add(Field("Arguments", _arguments));
        _structured.Children.Add(_invocation.View);
        _structured.Children.Add(Field("Working directory", _directory));
        _structured.Children.Add(Field("Shortcut (optional)", _hotkey));
        _structured.Children.Add(_shell);
    _structured.Children.Add(new TextBlock { Text = "Batch programs can interpret selected names as commands when shell interpretation is enabled. Prefer a normal executable.", TextWrapping = TextWrapping.Wrap, Classes = { "muted", "small" } });
    _rawPanel.Children.Add(new TextBlock { Text = "Advanced text supports nested Group > Name entries and the lossless @tools: JSON form.", TextWrapping = TextWrapping.Wrap });
    _rawPanel.Children.Add(new TextBlock { Text = "One command per line: Name | program | arguments | options. Group > Name adds a command to a submenu. Quote arguments containing spaces. Options: key=HOTKEY, dir=FOLDER, shell. Tokens: {file} {files} {listfile} {dir} {target} {name} {prompt}. Programs must be executables; batch files with shell metacharacters require the shell option.", TextWrapping = TextWrapping.Wrap, Classes = { "muted", "small" } });
    _rawPanel.Children.Add(_raw); AdvancedTextFileExchange.AddTo(_rawPanel, _raw, "command", jobs); _advanced.IsCheckedChanged += (_, _) => SwitchMode();
        // The heading shows the menu key in parentheses only when one was given.
        View = new StackPanel { Margin = new Thickness(0, 6, 0, 10), Spacing = 6, Children = { new TextBlock { Text = "User commands" + (menuKey is null ? "" : " (" + menuKey + ")"), FontWeight = FontWeight.SemiBold }, _advanced, _structured, _rawPanel, _error } };
        Refresh(_draft.FirstOrDefault());
    }

    /// <summary>
    /// In text mode this just parses the raw text. Otherwise it checks rows in display order and
    /// stops at the first problem: a blank name, a depth of 32 or more, and then, for commands
    /// only, a blank program or argument text that does not parse. Valid text is written into
    /// Arguments as the loop goes, so earlier commands are already updated if a later one fails. On
    /// failure it selects that row, shows the error and sets field to the control to focus. The
    /// depth error leaves field on the name box. The list returned is the live draft.
    /// </summary>
    public bool TryGet(out List<ToolDefinition> commands, out string? error, out TextBox field)
    { foreach (var f in new[] { _name, _program, _arguments, _directory, _hotkey, _raw }) AutomationProperties.SetHelpText(f, null); field = _advanced.IsChecked == true ? _raw : _name; if (_advanced.IsChecked == true) { commands = UserCommandsText.Parse(_raw.Text, out error); return error is null; } commands = _draft; for (var i = 0; i < _rows.Count; i++) { var tool = _rows[i].Tool; var desc = $"Item {i + 1} ({tool.Name})"; if (string.IsNullOrWhiteSpace(tool.Name)) { error = $"{desc}, name: enter a name."; field = _name; } else if (_rows[i].Depth >= 32) error = $"{desc}: use at most 31 submenu levels."; else if (tool.Children is not null) continue; else if (string.IsNullOrWhiteSpace(tool.Executable)) { error = $"{desc}, program: enter a program."; field = _program; } else if (!ToolTextGrammar.TryParseArguments(_argumentText[tool], out var arguments, out var argumentError)) { error = $"{desc}, arguments: {argumentError}"; field = _arguments; } else { tool.Arguments = arguments; continue; } Refresh(tool); ShowError(error); return false; } error = null; return true; }
    /// <summary>
    /// Returns null when nothing is selected or the index is out of range for _rows.
    /// </summary>
    private Row? Selected => _list.SelectedIndex < 0 || _list.SelectedIndex >= _rows.Count ? null : _rows[_list.SelectedIndex];
    /// <summary>
    /// With a menu selected, the item is appended inside that menu. With a command selected, it
    /// goes right after that command among its siblings. With nothing selected, it is appended at
    /// the top level.
    /// </summary>
    private void Add(ToolDefinition tool) { var selected = Selected; var parent = selected?.Tool.Children ?? selected?.Parent ?? _draft; var index = selected?.Tool.Children is not null ? parent.Count : selected is null ? parent.Count : selected.Index + 1; parent.Insert(index, tool); RememberArguments([tool]); Refresh(tool); _name.Focus(); }
    /// <summary>
    /// Swaps with the next sibling in the given direction and does nothing at either end. A menu's
    /// commands live in its own Children list, so they move with it.
    /// </summary>
    private void Move(int delta) { if (Selected is not { } r) return; var next = r.Index + delta; if (next < 0 || next >= r.Parent.Count) return; (r.Parent[r.Index], r.Parent[next]) = (r.Parent[next], r.Parent[r.Index]); Refresh(r.Tool); }
    private void UpdateSelected()
    {
        if (_updating || Selected is not { } r) return;
        var tool = r.Tool;
        // Each value is written only when it differs, so untouched properties keep their exact
        // values.
        if (_name.Text != tool.Name) tool.Name = _name.Text ?? string.Empty;
        if (tool.Children is null)
        {
            if (_program.Text != tool.Executable) tool.Executable = _program.Text ?? string.Empty;
            // The text is stored unparsed; only TryGet and SnapshotInvocation parse it.
            if (_arguments.Text != _argumentText[tool]) _argumentText[tool] = _arguments.Text ?? string.Empty;
            if (_directory.Text != tool.WorkingDirectory) tool.WorkingDirectory = _directory.Text ?? string.Empty;
            // An empty shortcut box maps back to a null Hotkey.
            if (_hotkey.Text != (tool.Hotkey ?? string.Empty)) tool.Hotkey = string.IsNullOrEmpty(_hotkey.Text) ? null : _hotkey.Text;
            if (_shell.IsChecked == true != tool.ShellMode) tool.ShellMode = _shell.IsChecked == true;
        }
        _error.IsVisible = false;
        _invocation.Retire();
        // With show false, Refresh rebuilds the labels for a changed name without writing values
        // back into the fields being edited.
        Refresh(tool, false);
    }
    /// <summary>
    /// Labels are indented two spaces per level, so depth 2 gives four spaces. Reselection happens
    /// under _updating, so SelectionChanged does not fire ShowSelected a second time, and a tool
    /// that is no longer in the tree leaves the index at -1.
    /// </summary>
    private void Refresh(ToolDefinition? selected, bool show = true) { _rows = []; AddRows(_draft, 0); _updating = true; _list.ItemsSource = _rows.Select(r => new string(' ', r.Depth * 2) + (r.Tool.Children is null ? "Command: " : "Menu: ") + (string.IsNullOrWhiteSpace(r.Tool.Name) ? "New " + (r.Tool.Children is null ? "command" : "menu") + " (enter a name)" : r.Tool.Name)).ToList(); _list.SelectedIndex = selected is null ? -1 : _rows.FindIndex(r => ReferenceEquals(r.Tool, selected)); _updating = false; _invocation.Retire(); if (show) ShowSelected(); else RefreshButtons(); }
    /// <summary>
    /// Each menu's row comes right before the rows of its descendants, so positions in _rows match
    /// positions in the list box.
    /// </summary>
    private void AddRows(List<ToolDefinition> tools, int depth) { for (var i = 0; i < tools.Count; i++) { _rows.Add(new(tools[i], tools, i, depth)); if (tools[i].Children is { } children) AddRows(children, depth + 1); } }
    private void ShowSelected()
    {
        // When a menu or nothing is selected, the command fields are cleared and disabled. With
        // nothing selected the watermark still reads "New command", because tool?.Children is then
        // null.
        _updating = true; var tool = Selected?.Tool; var command = tool is not null && tool.Children is null;
        _name.Text = tool?.Name ?? string.Empty; _name.Watermark = tool?.Children is null ? "New command" : "New menu";
        _program.Text = command ? tool!.Executable : string.Empty; _arguments.Text = command ? _argumentText[tool!] : string.Empty;
        _directory.Text = command ? tool!.WorkingDirectory : string.Empty;
        _hotkey.Text = command ? tool!.Hotkey ?? string.Empty : string.Empty;
        _shell.IsChecked = command && tool!.ShellMode;
        _name.IsEnabled = tool is not null; foreach (var c in new Control[] { _program, _arguments, _directory, _hotkey }) c.IsEnabled = command; _shell.IsEnabled = command && !_readOnly; _updating = false; RefreshButtons();
    }
    /// <summary>
    /// Read-only mode treats the selection as empty, so all four buttons turn off. Up is off at
    /// index 0 and down is off at the last sibling.
    /// </summary>
    private void RefreshButtons() { var selected = _readOnly ? null : Selected; _duplicate.IsEnabled = _remove.IsEnabled = selected is not null; _up.IsEnabled = selected is not null && selected.Index > 0; _down.IsEnabled = selected is not null && selected.Index < selected.Parent.Count - 1; }
    private void SwitchMode()
    {
        if (_updating) return;
        if (_advanced.IsChecked == true)
        {
            // The box is unchecked first because TryGet reads it. Left checked, TryGet would parse
            // stale raw text instead of validating the draft, and a failed check would leave the
            // editor in structured mode anyway.
            _updating = true; _advanced.IsChecked = false; _updating = false; // Validate/copy the structured draft first.
            if (!TryGet(out var parsed, out var error, out var field)) { ShowError(error); field.Focus(); return; }
            // The text is rebuilt from the validated draft, and only then is the box checked again
            // under _updating.
            _raw.Text = UserCommandsText.Format(parsed); _updating = true; _advanced.IsChecked = true; _updating = false; _error.IsVisible = false; _structured.IsVisible = false; _rawPanel.IsVisible = true;
        }
        else
        {
            // A parse error re-checks the box and keeps text mode open. On success the same draft
            // list is refilled and all argument text is rebuilt for the new tools.
            var parsed = UserCommandsText.Parse(_raw.Text, out var error);
            if (error is not null) { _updating = true; _advanced.IsChecked = true; _updating = false; ShowError(error); _raw.Focus(); return; }
            _draft.Clear(); _draft.AddRange(parsed); _argumentText.Clear(); RememberArguments(_draft); _error.IsVisible = false; _structured.IsVisible = true; _rawPanel.IsVisible = false; Refresh(_draft.FirstOrDefault());
        }
    }
    private void ShowError(string? message) { _error.Text = message; _error.IsVisible = true; }
    /// <summary>
    /// Returns a clone with parsed arguments, so the preview never changes the draft's Arguments.
    /// </summary>
    private (ToolDefinition? Invocation, string? Error) SnapshotInvocation()
    {
        if (Selected?.Tool is not { Children: null } tool) return (null, "Select a command first.");
        if (string.IsNullOrWhiteSpace(tool.Executable)) return (null, "Program: enter a program.");
        if (!ToolTextGrammar.TryParseArguments(_argumentText[tool], out var arguments, out var error)) return (null, "Arguments: " + error);
        var copy = Clone([tool])[0]; copy.Arguments = arguments; return (copy, null);
    }
    /// <summary>
    /// Menus get no entry; the recursion reaches commands at any depth.
    /// </summary>
    private void RememberArguments(IEnumerable<ToolDefinition> tools) { foreach (var tool in tools) { if (tool.Children is { } children) RememberArguments(children); else _argumentText[tool] = ToolTextGrammar.FormatArguments(tool.Arguments); } }
    /// <summary>
    /// Relies on to having the same shape as from, which holds for a fresh Clone.
    /// </summary>
    private void CopyArgumentText(ToolDefinition from, ToolDefinition to) { if (from.Children is { } children) { for (var i = 0; i < children.Count; i++) CopyArgumentText(children[i], to.Children![i]); } else _argumentText[to] = _argumentText[from]; }
    private static Control Field(string title, Control control) => new StackPanel { Spacing = 3, Children = { new TextBlock { Text = title, FontWeight = FontWeight.SemiBold }, control } };
    /// <summary>
    /// The JSON round trip creates new instances throughout, so the copy shares no references with
    /// the source, and a null result becomes an empty list.
    /// </summary>
    private static List<ToolDefinition> Clone(IEnumerable<ToolDefinition> tools) => JsonSerializer.Deserialize<List<ToolDefinition>>(JsonSerializer.Serialize(tools)) ?? [];
}
