/*
 * Builds two pieces of dialog UI: a confirmation prompt before deleting a saved comparison bundle,
 * and an editor for the list of saved filters. The editor works on its own draft copy of the
 * filters and offers two modes. In list mode, the list and text boxes edit draft items in place.
 * In text mode, the draft is written out as "name = mask" lines and parsed back when the user
 * leaves that mode. A shared _updating flag stops programmatic control updates from feeding back
 * into the draft through change handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Archives;
using LanteZo.Core.State;

namespace LanteZo.App.Views;

internal static class SavedComparisonMaintenanceDialog
{
    /// <summary>
    /// Returns true only when the dialog result is the boolean true from "Delete comparison". Any
    /// other result, such as a non-bool from closing or cancellation, becomes false.
    /// </summary>
    internal static async Task<bool> ConfirmAsync(IDialogService dialogs, OwnedAnalysisComparisonDeleteReview review,
        string directory, CancellationToken cancellation = default)
    {
        var closer = new DialogCloser();
        // Cancellation can fire on any thread, so the close is posted to the UI thread. Disposing
        // the registration on return means later cancellation no longer touches the closed dialog.
        using var registration = cancellation.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(() => closer.Close(false)));
        var body = new StackPanel { Spacing = 8 };
        void Line(string value) => body.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
        Line("Delete this private comparison bundle, including both captured inventories and its saved display settings. " +
             "Independently saved analyses, source files and observations already open in other tabs are unchanged.");
        Line($"Name: {AnalysisNames.Display(review.Name, 240, false)}");
        Line($"Location: {AnalysisNames.Display(Path.Combine(directory, review.Name), 4096, false)}");
        // The "N0" format adds group separators in the current culture, so 1234567 is shown as
        // "1,234,567".
        Line($"Comparison size: {DiskSpaceViewModel.Bytes((UInt128)review.Bytes)} ({review.Bytes:N0} bytes)");
        Line($"Saved: {review.SavedUtc:u}");
        // The administrator-access warning appears only when the taint flags include Elevated.
        if (review.Taint.HasFlag(AnalysisTaint.Elevated)) Line("Contains sensitive observations gathered with administrator access.");
        Line("Deletion is not secure erasure. If removal cannot be confirmed, inspect the remaining private files before retrying.");
        return await dialogs.ShowCustomAsync("Delete saved comparison", body,
            new[] { new DialogButton("Keep comparison", false, IsDefault: true, IsCancel: true), new DialogButton("Delete comparison", true, IsDanger: true) },
            null, null, closer) is bool value && value;
    }
}

internal sealed class SavedFiltersEditor
{
    private readonly List<SavedFilter> _draft;
    private readonly ListBox _list = new() { Height = 150 };
    private readonly TextBox _name = new();
    private readonly TextBox _mask = new();
    private readonly TextBox _raw = new() { AcceptsReturn = true, MinHeight = 100, FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace") };
    private readonly CheckBox _advanced = new() { Content = "Edit filter definitions as text" };
    private readonly TextBlock _rawError = new() { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button _duplicate = new() { Content = "Duplicate filter" };
    private readonly Button _remove = new() { Content = "Remove filter" };
    private readonly Button _up = new() { Content = "Move filter up" };
    private readonly Button _down = new() { Content = "Move filter down" };
    private readonly StackPanel _structured = new() { Spacing = 6 };
    private readonly StackPanel _rawPanel = new() { Spacing = 6, IsVisible = false };
    /// <summary>
    /// This flag is set while code writes to the list or text boxes, so their change handlers do
    /// not write back into the draft or re-run ShowSelected.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Only RefreshButtons reads this flag, to disable duplicate, remove and the move buttons.
    /// </summary>
    private readonly bool _readOnly;

    public SavedFiltersEditor(IEnumerable<SavedFilter> filters, bool readOnly = false, Core.Jobs.JobManager? jobs = null)
    {
        _readOnly = readOnly;
        // Each filter is copied, so edits here change new objects rather than the caller's.
        _draft = filters.Select(f => new SavedFilter { Name = f.Name, Mask = f.Mask }).ToList();
        AutomationProperties.SetName(_list, "Saved filter list");
        AutomationProperties.SetName(_name, "Selected filter name");
        AutomationProperties.SetName(_mask, "Selected filter mask");
        AutomationProperties.SetName(_raw, "Saved filters advanced text");
        _raw.Text = Format(_draft);
        // Any edit hides the previous parse error, which may no longer apply.
        _raw.TextChanged += (_, _) => _rawError.IsVisible = false;
        _list.SelectionChanged += (_, _) => { if (!_updating) ShowSelected(); };
        _name.TextChanged += (_, _) => UpdateSelected();
        _mask.TextChanged += (_, _) => UpdateSelected();
        var add = new Button { Content = "Add filter" };
        add.Click += (_, _) =>
        {
            _draft.Add(new SavedFilter { Name = UniqueName("new-filter"), Mask = "*" });
            Refresh(_draft.Count - 1);
            _name.Focus(); _name.SelectAll();
        };
        _duplicate.Click += (_, _) =>
        {
            var source = Selected; if (source is null) return;
            // The copy is placed directly after its source, and the following Refresh selects it.
            _draft.Insert(_list.SelectedIndex + 1, new SavedFilter { Name = UniqueName(source.Name + "-copy"), Mask = source.Mask });
            Refresh(_list.SelectedIndex + 1);
            _name.Focus(); _name.SelectAll();
        };
        _remove.Click += (_, _) =>
        {
            var index = _list.SelectedIndex; if (index < 0) return;
            _draft.RemoveAt(index);
            // Removing the last row selects the new last row; removing the only row leaves Count -
            // 1 = -1, which clears the selection.
            Refresh(Math.Min(index, _draft.Count - 1));
        };
        _up.Click += (_, _) => Move(-1);
        _down.Click += (_, _) => Move(1);
        _structured.Children.Add(new TextBlock { Text = "Choose a filter to edit its name and mask. Exclude patterns with |, for example *.cs|*.g.cs.", TextWrapping = TextWrapping.Wrap });
        _structured.Children.Add(_list);
        _structured.Children.Add(DialogLayout.Actions(add, _duplicate, _remove, _up, _down));
        _structured.Children.Add(new TextBlock { Text = "Name", FontWeight = FontWeight.SemiBold });
        _structured.Children.Add(_name);
        _structured.Children.Add(new TextBlock { Text = "Mask", FontWeight = FontWeight.SemiBold });
        _structured.Children.Add(_mask);
        _rawPanel.Children.Add(new TextBlock { Text = "One filter per line: name = mask. Return to the list to check and edit individual fields.", TextWrapping = TextWrapping.Wrap });
        _rawPanel.Children.Add(_raw);
        AdvancedTextFileExchange.AddTo(_rawPanel, _raw, "filter", jobs);
        _rawPanel.Children.Add(_rawError);
        _advanced.IsCheckedChanged += (_, _) => SwitchMode();
        var view = new StackPanel { Margin = new Thickness(0, 6, 0, 10), Spacing = 6 };
        view.Children.Add(new TextBlock { Text = "Saved filters", FontWeight = FontWeight.SemiBold });
        view.Children.Add(_advanced);
        view.Children.Add(_structured);
        view.Children.Add(_rawPanel);
        View = view;
        Refresh(_draft.Count > 0 ? 0 : -1);
    }

    public Control View { get; }

    /// <summary>
    /// Text mode parses the current text and discards any error message. List mode returns a new
    /// array that holds the same draft objects.
    /// </summary>
    public IReadOnlyList<SavedFilter> Snapshot() => _advanced.IsChecked == true
        ? SettingsDialog.ParseSavedFilters(_raw.Text, out _)
        : _draft.ToArray();

    /// <summary>
    /// List mode formats the draft and parses it again, so both modes are checked by the same
    /// parser. The field out value points at the control that should take focus for the error.
    /// </summary>
    public bool TryGet(out List<SavedFilter> filters, out string? error, out TextBox field)
    {
        AutomationProperties.SetHelpText(_name, null);
        AutomationProperties.SetHelpText(_mask, null);
        AutomationProperties.SetHelpText(_raw, null);
        field = _advanced.IsChecked == true ? _raw : _mask;
        var source = _advanced.IsChecked == true ? _raw.Text ?? string.Empty : Format(_draft);
        filters = SettingsDialog.ParseSavedFilters(source, out error);
        if (error is null) return true;
        if (_advanced.IsChecked != true)
        {
            var message = error;
            // A filter is picked by finding its name in double quotes inside the message, and the
            // list then moves to that filter.
            var selected = _draft.FindIndex(f => message.Contains("\"" + f.Name + "\"", StringComparison.Ordinal));
            if (selected >= 0) Refresh(selected);
            field = error.Contains("expected name", StringComparison.Ordinal) || error.Contains("defined twice", StringComparison.Ordinal) ? _name : _mask;
        }
        return false;
    }

    /// <summary>
    /// This is null when nothing is selected or when the index is past the end of the draft.
    /// </summary>
    private SavedFilter? Selected => _list.SelectedIndex is >= 0 and var index && index < _draft.Count ? _draft[index] : null;
    private void UpdateSelected()
    {
        if (_updating || Selected is not { } selected) return;
        selected.Name = _name.Text ?? string.Empty;
        selected.Mask = _mask.Text ?? string.Empty;
        // Passing show = false relabels the list without rewriting the text boxes, which would
        // otherwise disturb the box being typed into.
        Refresh(_list.SelectedIndex, false);
    }

    private void Move(int delta)
    {
        var from = _list.SelectedIndex; var to = from + delta;
        if (from < 0 || to < 0 || to >= _draft.Count) return;
        (_draft[from], _draft[to]) = (_draft[to], _draft[from]);
        Refresh(to);
    }

    private void Refresh(int index, bool show = true)
    {
        // Resetting ItemsSource changes the selection, so the flag keeps SelectionChanged from
        // calling ShowSelected halfway through.
        _updating = true;
        // Each label has the form "2. docs  —  *.md", and a blank name is shown as "(unnamed)".
        _list.ItemsSource = _draft.Select((f, i) => $"{i + 1}. {(string.IsNullOrWhiteSpace(f.Name) ? "(unnamed)" : f.Name)}  —  {f.Mask}").ToList();
        // The index is clamped to the last row, so 7 with three filters selects index 2.
        _list.SelectedIndex = index >= 0 && _draft.Count > 0 ? Math.Min(index, _draft.Count - 1) : -1;
        _updating = false;
        if (show) ShowSelected(); else RefreshButtons();
    }

    private void ShowSelected()
    {
        _updating = true;
        _name.Text = Selected?.Name ?? string.Empty;
        _mask.Text = Selected?.Mask ?? string.Empty;
        _name.IsEnabled = _mask.IsEnabled = Selected is not null;
        _updating = false;
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        var selected = Selected is not null && !_readOnly;
        _duplicate.IsEnabled = _remove.IsEnabled = selected;
        _up.IsEnabled = selected && _list.SelectedIndex > 0;
        _down.IsEnabled = selected && _list.SelectedIndex < _draft.Count - 1;
    }

    /// <summary>
    /// Leaving text mode with unparsable text re-checks the box under _updating, so this handler
    /// ignores its own change. The user then stays in text mode and sees the error.
    /// </summary>
    private void SwitchMode()
    {
        if (_updating) return;
        if (_advanced.IsChecked == true)
        {
            _raw.Text = Format(_draft);
            _rawError.IsVisible = false;
            _structured.IsVisible = false;
            _rawPanel.IsVisible = true;
            return;
        }
        var filters = SettingsDialog.ParseSavedFilters(_raw.Text, out var error);
        if (error is not null)
        {
            _updating = true; _advanced.IsChecked = true; _updating = false;
            _rawError.Text = error; _rawError.IsVisible = true; _raw.Focus();
            return;
        }
        // The parsed filters replace the whole draft, so list edits made before entering text mode
        // are kept only through the text.
        _draft.Clear(); _draft.AddRange(filters);
        _rawError.IsVisible = false;
        _structured.IsVisible = true; _rawPanel.IsVisible = false;
        Refresh(_draft.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// A blank proposal becomes "filter". Names are compared without regard to case, and the suffix
    /// starts at 2: if "a-copy" exists, the result is "a-copy2", then "a-copy3".
    /// </summary>
    private string UniqueName(string proposal)
    {
        var baseName = string.IsNullOrWhiteSpace(proposal) ? "filter" : proposal.Trim();
        var name = baseName;
        var suffix = 2;
        while (_draft.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))) name = baseName + suffix++;
        return name;
    }

    /// <summary>
    /// Writes one "name = mask" line per filter, the text form that ParseSavedFilters reads back in
    /// TryGet, Snapshot and SwitchMode.
    /// </summary>
    private static string Format(IEnumerable<SavedFilter> filters) => string.Join(Environment.NewLine,
        filters.Select(f => f.Name + " = " + f.Mask));
}
