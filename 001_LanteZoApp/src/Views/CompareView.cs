/*
 * On opening, the window loads both files on a worker thread through Build and places the
 * resulting rows in a ListBox that CompareTextView draws and selects through. Changing the row
 * selection updates the details pane. Difference and search navigation only move that selection.
 * Find caches its matches for a term and steps through them cyclically, and a change of term, side
 * or filter resets the cache position. _lifetime cancels a running load or search when the window
 * closes, and the views are then disposed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;

namespace LanteZo.App.Views;

/// <summary>
/// The window of compare.files: both text files are read whole, their lines aligned, and every
/// aligned pair shown as one row of the shared source view. The full lines of the selected row
/// open in the details below; Find looks for text on either side.
/// </summary>
internal sealed class CompareView : Window
{
    private readonly string _leftPath;
    private readonly string _rightPath;
    /// <summary>
    /// This list holds the rows as ItemsSource; the text view is built on it, so selecting an index
    /// here selects the drawn row.
    /// </summary>
    private readonly ListBox _rows = new();
    private readonly CompareTextView _text;
    private readonly CompareLineDetails _details;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4) };
    private readonly TextBox _find = new() { Watermark = "Find text", MinWidth = 220 };
    private readonly ComboBox _side = new() { ItemsSource = new[] { "Both sides", "Left file", "Right file" }, SelectedIndex = 0 };
    private readonly CheckBox _changedOnly = new() { Content = "Changed rows only" };
    private readonly CheckBox _wrap = new() { Content = "Wrap long lines" };
    /// <summary>
    /// The token is passed to the load and to the search; it is cancelled and then disposed when
    /// the window closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The matches belong to _matchedTerm; _match is the index of the match last shown, and -1
    /// means the next Find searches again.
    /// </summary>
    private IReadOnlyList<CompareTextMatch> _matches = [];
    private string _matchedTerm = "";
    private int _match = -1;

    internal CompareView(string leftPath, string rightPath)
    {
        _leftPath = leftPath;
        _rightPath = rightPath;
        _text = new CompareTextView(_rows);
        _details = new CompareLineDetails(Path.GetFileName(leftPath), Path.GetFileName(rightPath));
        Title = "Compare " + Path.GetFileName(leftPath) + " with " + Path.GetFileName(rightPath);
        Width = 1100;
        Height = 760;
        MinWidth = 520;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var previous = new Button { Content = "Previous difference" };
        var next = new Button { Content = "Next difference" };
        var findNext = new Button { Content = "Find next" };
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        // Escape closes the window, as its Close button does.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Escape) return;
            e.Handled = true;
            Close();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AutomationProperties.SetName(_find, "Text to find in the compared files");
        AutomationProperties.SetName(_side, "Side to search");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6) };
        foreach (Control control in new Control[] { previous, next, _wrap, _find, _side, _changedOnly, findNext, close })
        {
            control.Margin = new Thickness(0, 0, 8, 4);
            control.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(control);
        }
        // The rows are the toolbar, the status line, the text taking all remaining space, the
        // splitter, and the details at 200 pixels.
        var layout = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,Auto,200") };
        Grid.SetRow(_status, 1);
        Grid.SetRow(_text, 2);
        var splitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(splitter, 3);
        Grid.SetRow(_details, 4);
        layout.Children.Add(toolbar);
        layout.Children.Add(_status);
        layout.Children.Add(_text);
        layout.Children.Add(splitter);
        layout.Children.Add(_details);
        Content = layout;

        previous.Click += (_, _) => MoveToDifference(-1);
        next.Click += (_, _) => MoveToDifference(1);
        findNext.Click += (_, _) => FindNext();
        _find.KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            e.Handled = true;
            FindNext();
        };
        // A changed term, side or filter starts the search again from the first match.
        _find.TextChanged += (_, _) => _match = -1;
        _side.SelectionChanged += (_, _) => _match = -1;
        _changedOnly.IsCheckedChanged += (_, _) => _match = -1;
        _wrap.IsCheckedChanged += (_, _) => _text.Wrap = _wrap.IsChecked == true;
        _rows.SelectionChanged += (_, _) => _details.SetComparisonRow(_rows.SelectedItem as CompareRow);
        // The row is set again on request because the selection may not have changed; focus moves
        // into the details only when asked.
        _text.DetailsRequested += focus =>
        {
            _details.SetComparisonRow(_rows.SelectedItem as CompareRow);
            if (focus) _details.FocusText();
        };
        _text.CopyRequested += async (_, side) => await CopyAsync(side);
        // The window takes the keyboard at once, so Escape works before anything is clicked.
        Opened += (_, _) =>
        {
            Activate();
            next.Focus();
        };
        // This second handler starts loading after the first has activated the window and focused
        // the Next button.
        Opened += async (_, _) => await LoadAsync();
        Closed += (_, _) =>
        {
            // Cancelling comes before disposal so that a running Build or search stops, and the
            // token source is disposed last.
            _lifetime.Cancel();
            _text.Dispose();
            _details.Dispose();
            _lifetime.Dispose();
        };
    }

    private async Task LoadAsync()
    {
        _status.Text = "Reading and aligning both files…";
        try
        {
            CancellationToken token = _lifetime.Token;
            // Closing during the load cancels the token; the resulting OperationCanceledException
            // is ignored without a message.
            var (rows, result) = await Task.Run(() => Build(_leftPath, _rightPath, token), token);
            _text.Reset();
            _rows.ItemsSource = rows;
            // Changed blocks are counted, not rows, while lines that end differently are counted
            // by row. For example, 3 blocks and 2 such rows give "3 changed blocks; 2 equal lines
            // end differently."
            int changed = result.Blocks.Count(block => block.Kind != DiffKind.Equal);
            int endings = rows.OfType<CompareRow>().Count(row => row.EndingDiffers);
            _status.Text = (changed == 0 && endings == 0
                    ? "The files have the same lines."
                    : $"{changed:N0} changed {(changed == 1 ? "block" : "blocks")}"
                      + (endings == 0 ? "." : $"; {endings:N0} equal lines end differently."))
                + (result.Approximate || result.Heuristic
                    ? " The files differ too much for an exact alignment: some changed lines are shown unaligned, with no line-by-line match claimed."
                    : "");
            // Nothing is selected yet (index -1), so the first difference is found from row 0
            // onwards.
            if (changed > 0 || endings > 0) MoveToDifference(1);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _status.Text = "The files could not be compared: " + error.Message;
        }
    }

    /// <summary>
    /// Reads both files whole and turns the aligned blocks into rows: equal and changed blocks pair
    /// their lines row by row; an inserted or deleted line leaves a gap on the other side; an
    /// unaligned block lists its left lines, then its right lines, each beside a gap.
    /// </summary>
    internal static (List<object> Rows, TextDiffResult Result) Build(string leftPath, string rightPath, CancellationToken ct)
    {
        TextSide left, right;
        // Each source is disposed as soon as its side has been loaded.
        using (var source = HeldContentSource.Open(leftPath)) left = TextSide.Load(source, ct);
        using (var source = HeldContentSource.Open(rightPath)) right = TextSide.Load(source, ct);
        TextDiffResult result = TextDiff.Compare(left.Lines, right.Lines, null, ct);
        var rows = new List<object>();
        foreach (DiffBlock block in result.Blocks)
        {
            ct.ThrowIfCancellationRequested();
            if (block.Kind == DiffKind.Unaligned)
            {
                for (int i = 0; i < block.LeftCount; i++) rows.Add(Row(block.Kind, block.LeftStart + i, null));
                for (int i = 0; i < block.RightCount; i++) rows.Add(Row(block.Kind, null, block.RightStart + i));
                continue;
            }
            // A paired block with 3 left lines and 1 right line gives 3 rows, and the last two
            // have a gap on the right.
            for (int i = 0; i < Math.Max(block.LeftCount, block.RightCount); i++)
                rows.Add(Row(block.Kind,
                    i < block.LeftCount ? block.LeftStart + i : null,
                    i < block.RightCount ? block.RightStart + i : null));
        }
        return (rows, result);

        CompareRow Row(DiffKind kind, int? leftLine, int? rightLine)
        {
            // Line endings are compared only when both sides have a line.
            bool ending = leftLine is { } l && rightLine is { } r && TextDiff.TerminatorDiffers(left, l, right, r);
            // Indexes become 1-based line numbers; a gap keeps a null number and empty text.
            return new CompareRow(kind,
                leftLine + 1, leftLine is { } li ? left.Lines[li] : "",
                rightLine + 1, rightLine is { } ri ? right.Lines[ri] : "",
                ending, ending ? "The lines are equal but end differently." : null);
        }
    }

    /// <summary>Selects the next (1) or previous (-1) changed row, or equal row that ends differently.</summary>
    private void MoveToDifference(int step)
    {
        // Before loading finishes there is no row list, and the call does nothing.
        if (_rows.ItemsSource is not IReadOnlyList<object> rows) return;
        // The search starts beside the current selection. With nothing selected and a step of -1
        // it starts at -2 and finds nothing.
        for (int index = _rows.SelectedIndex + step; index >= 0 && index < rows.Count; index += step)
        {
            if (rows[index] is CompareRow { Kind: not DiffKind.Equal } or CompareRow { EndingDiffers: true })
            {
                _rows.SelectedIndex = index;
                _text.RevealSelected();
                return;
            }
        }
        _status.Text = step > 0 ? "No further difference." : "No earlier difference.";
    }

    private void FindNext()
    {
        string term = _find.Text ?? "";
        if (_rows.ItemsSource is not IReadOnlyList<object> rows || term.Length == 0) return;
        // The matches are searched again when there is no current position (after any term, side
        // or filter change) or when the text differs from the cached term.
        if (_match < 0 || term != _matchedTerm)
        {
            (_matches, bool truncated) = CompareTextSearch.Search(rows, term, _side.SelectedIndex,
                _changedOnly.IsChecked == true, _lifetime.Token);
            _matchedTerm = term;
            _match = -1;
            if (truncated) _status.Text = $"Only the first {CompareTextSearch.MaximumStoredMatches:N0} matches are stepped through.";
        }
        if (_matches.Count == 0)
        {
            _status.Text = "No match for the text.";
            return;
        }
        // The position wraps: with 3 matches, moving on from index 2 gives 0.
        _match = (_match + 1) % _matches.Count;
        CompareTextMatch found = _matches[_match];
        _rows.SelectedIndex = found.Row;
        // The selection covers the term's length within the single row of the match.
        _text.SetSelection(found.Side, found.Row, found.Offset, found.Row, found.Offset + term.Length);
        _text.RevealSelected();
        _status.Text = $"Match {_match + 1:N0} of {_matches.Count:N0}.";
    }

    /// <summary>Copies the selected source text, or the selected row's line on the side asked for.</summary>
    private async Task CopyAsync(int side)
    {
        // A selection in the source view is used first; one that is too large stops the copy.
        var (text, tooLarge) = _text.SelectedSourceText();
        if (tooLarge)
        {
            _status.Text = "The selection is too large to copy.";
            return;
        }
        // Otherwise the selected row's line on the requested side is copied (0 for the left side),
        // and nothing is copied when that side is a gap.
        text ??= _rows.SelectedItem is CompareRow row && (side == 0 ? row.LeftLine : row.RightLine) is not null
            ? side == 0 ? row.LeftText : row.RightText
            : null;
        // Without text or a clipboard the copy ends silently.
        if (text is null || Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(text);
        _status.Text = "Copied to the clipboard.";
    }
}
