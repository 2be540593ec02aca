/*
 * Shows aligned comparison rows in a virtualized ListBox above one shared horizontal scrollbar, so
 * the left and right source panes scroll together when lines are not wrapped. Each row control is
 * stamped with the current generation when it is built, and Reset raises that generation so
 * IsCurrent rejects older rows. A text selection is held as an anchor point and an end point on
 * one side. Pointer, keyboard and SetSelection all set it, and it is turned into per-cell
 * highlight ranges and copied text. Scrollbar metrics grow from extents that realized rows report
 * and are applied in a deferred dispatcher post. RevealSelected posts a numbered request that a
 * later click, wheel, user scroll or reset makes stale.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace LanteZo.App.Views;

/// <summary>
/// Takes ownership of the supplied ListBox, placing it in the stretching first grid row with the
/// scrollbar in the auto-sized row below.
/// </summary>
internal sealed class CompareTextView : Grid, IDisposable
{
    internal const int MaximumLineCharacters = 16_384;
    private readonly ListBox _rows;
    private readonly ScrollBar _horizontal;
    /// <summary>
    /// Raised only by Reset; rows built under an older value fail IsCurrent and are ignored
    /// everywhere.
    /// </summary>
    private int _generation;
    /// <summary>
    /// RevealSelected claims the next value, so any other increment makes an already posted reveal
    /// give up.
    /// </summary>
    private int _revealRequest;
    private bool _wrap;
    private bool _disposed;
    /// <summary>
    /// Coalesces any number of QueueMetrics calls into a single posted update.
    /// </summary>
    private bool _metricsQueued;
    /// <summary>
    /// Set while this class changes the scrollbar itself, so its ValueChanged handler does not
    /// count that change as a user scroll that cancels a pending reveal.
    /// </summary>
    private bool _settingOffset;
    /// <summary>
    /// Widest text width seen among realized rows; it only grows until Reset sets it back to zero.
    /// </summary>
    private double _extent;
    private double _paneWidth;
    private PendingReveal? _pendingReveal;
    /// <summary>
    /// The anchor stays fixed while the end moves as the caret; a selection only exists when both
    /// are set on the same side.
    /// </summary>
    private TextPoint? _selectionAnchor;
    private TextPoint? _selectionEnd;
    /// <summary>
    /// Cell where a left-button drag began; it is non-null only while the pointer is captured.
    /// </summary>
    private CompareSourceCell? _pointerCell;

    /// <summary>
    /// True only while SelectCell or MoveSourceCaret assigns SelectedIndex.
    /// </summary>
    internal bool SelectionGestureActive { get; private set; }
    internal int? SelectedSide => _selectionAnchor?.Side;
    /// <summary>
    /// A click without a drag leaves the anchor equal to the end, and that counts as no selection.
    /// </summary>
    internal bool HasSelection =>
        OrderedSelection() is ({ } start, { } end) && (start.Row != end.Row || start.Offset != end.Offset);
    internal event Action? SelectionChanged;
    internal event Action<CompareTextCopyAction, int>? CopyRequested;
    internal event Action<bool>? DetailsRequested;
    internal bool IsDisposed => _disposed;
    /// <summary>
    /// Reports 0 while wrapping because the scrollbar is hidden and its value is not applied.
    /// </summary>
    internal double HorizontalOffset => _wrap ? 0 : _horizontal.Value;
    internal ScrollBar HorizontalBar => _horizontal;
    internal int RealizedRowCount => RealizedRows().Count();

    internal bool Wrap
    {
        get => _wrap;
        // Re-wrapping changes row heights and text positions, so metrics are requeued and the
        // selected row is revealed again; an unchanged value or a disposed view is ignored.
        set
        {
            if (_wrap == value || _disposed)
                return;

            _wrap = value;
            _horizontal.IsVisible = !value;
            foreach (var row in RealizedRows())
                row.UpdateWrapping();
            QueueMetrics();
            RevealSelected();
        }
    }

    internal CompareTextView(ListBox rows)
    {
        _rows = rows;
        RowDefinitions = RowDefinitions.Parse("*,Auto");
        Children.Add(rows);

        _horizontal = new ScrollBar
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            AllowAutoHide = false,
            Focusable = true,
            SmallChange = 40,
            MinHeight = 16
        };
        SetRow(_horizontal, 1);
        Children.Add(_horizontal);

        AutomationProperties.SetName(this, "Aligned source text comparison");
        AutomationProperties.SetName(_horizontal, "Horizontal position of both comparison files");
        AutomationProperties.SetHelpText(_horizontal,
            "Scrolls both unwrapped source panes together. Alt+Left and Alt+Right also scroll them; Wrap long lines keeps each source pair aligned.");
        // Disabling the list's own horizontal scrolling routes all sideways movement through
        // _horizontal, which keeps both panes at one offset.
        ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
        // Virtualizing means only rows near the viewport get row controls, which is why widths
        // come from realized rows alone.
        rows.ItemsPanel = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());
        // A CompareRow gets a CompareTextRow stamped with the generation current at build time; a
        // string becomes a wrapping message; anything else gets an empty TextBlock.
        rows.ItemTemplate = new FuncDataTemplate<object?>((item, _) => item switch
        {
            CompareRow row => new CompareTextRow(this, row, _generation),
            string message => new TextBlock
            {
                Text = message,
                Margin = new Thickness(8, 4),
                TextWrapping = TextWrapping.Wrap
            },
            _ => new TextBlock()
        }, supportsRecycling: false);
        rows.ContainerPrepared += OnContainerPrepared;

        // Any change not made by this class cancels a pending reveal, and every change pushes the
        // new offset to the realized rows.
        _horizontal.ValueChanged += (_, _) =>
        {
            if (!_settingOffset)
                _revealRequest++;
            foreach (var row in RealizedRows())
                row.UpdateOffset();
        };
        // Tunnel routing lets this view handle keys and pointer input before the rows and cells
        // underneath see it.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnSourcePointerPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnSourcePointerMoved, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnSourcePointerReleased, RoutingStrategies.Tunnel);
        // Pane width feeds the scrollbar metrics and the reveal geometry, so both are redone when
        // the size changes.
        SizeChanged += (_, _) =>
        {
            QueueMetrics();
            if (_rows.SelectedIndex >= 0)
                RevealSelected();
        };
    }

    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (!_disposed &&
            e.Container is ContentControl { Presenter: { } presenter } host &&
            presenter.TemplatedParent == host)
        {
            // Preserve FuncDataTemplate support while disabling implicit recycling.
            presenter.ClearValue(ContentPresenter.ContentProperty);
            // Rebuilds the presenter's child after the content value has been cleared.
            presenter.UpdateChild();
        }
    }

    internal void Reset()
    {
        // Stale row controls now fail IsCurrent, and the request bump makes any posted reveal
        // stop.
        _generation++;
        _revealRequest++;
        _pendingReveal = null;
        _selectionAnchor = _selectionEnd = null;
        _pointerCell = null;
        InvalidateSelection();
        // The rows are snapshotted first, so retiring them does not alter the sequence being
        // enumerated.
        foreach (var row in RealizedRows().ToArray())
            row.Retire();
        _extent = _paneWidth = 0;
        _horizontal.Maximum = _horizontal.Value = 0;
    }

    /// <summary>
    /// Finds rows as visual descendants of realized containers; stale rows can appear here, so
    /// callers check IsCurrent.
    /// </summary>
    private IEnumerable<CompareTextRow> RealizedRows()
    {
        return _rows.GetRealizedContainers()
            .SelectMany(c => c.GetVisualDescendants().OfType<CompareTextRow>());
    }

    /// <summary>
    /// Hit-tests by translating each current cell's origin into this view's coordinates and returns
    /// the first cell whose bounds contain the point; it returns null when nothing matches or a
    /// translation fails.
    /// </summary>
    internal CompareSourceCell? SourceAt(Point point)
    {
        foreach (var row in RealizedRows())
        {
            if (!IsCurrent(row))
                continue;
            foreach (var cell in new[] { row.LeftCell, row.RightCell })
            {
                if (cell is null)
                    continue;
                var origin = cell.TranslatePoint(default, this);
                if (origin is { } value && new Rect(value, cell.Bounds.Size).Contains(point))
                    return cell;
            }
        }
        return null;
    }

    private void OnSourcePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Any press cancels a pending reveal, even one that lands outside a source cell.
        _revealRequest++;
        if (!_disposed && SourceAt(e.GetPosition(this)) is { } cell)
        {
            // A right click opens the cell's context menu without changing the selection.
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                cell.ContextMenu?.Open(cell);
                e.Handled = true;
                return;
            }
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            cell.Focus();
            SelectCell(cell, cell.SourceOffset(e.GetPosition(cell)),
                e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            _pointerCell = cell;
            // Capturing keeps move and release events arriving after the pointer leaves the cell
            // where the drag began.
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }

    private void OnSourcePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pointerCell is { } captured &&
            SourceAt(e.GetPosition(this)) is { } moved &&
            moved.Side == captured.Side)
        {
            ExtendCellSelection(moved, moved.SourceOffset(e.GetPosition(moved)));
        }
    }

    private void OnSourcePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_pointerCell is null)
            return;

        // The release position is applied as a final move before capture is dropped.
        OnSourcePointerMoved(sender, e);
        _pointerCell = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    internal void SelectCell(CompareSourceCell cell, int offset, bool extend)
    {
        if (_disposed ||
            cell.FindAncestorOfType<CompareTextRow>() is not { } row ||
            !IsCurrent(row))
            return;

        // The container's index must still map to this row's own source item, so a row whose
        // container now holds another item is rejected.
        var item = row.FindAncestorOfType<ListBoxItem>();
        var index = item is null ? -1 : _rows.IndexFromContainer(item);
        if (index < 0 || _rows.Items[index] != row.Source)
            return;

        // The offset is clamped to the range 0 through the text length; for example, 50 in a
        // 12-character line becomes 12.
        var point = new TextPoint(index, cell.Side, Math.Clamp(offset, 0, cell.Text.Length));
        // Without Shift, or when the anchor is on the other side, the click starts a new
        // selection. A Shift-click on the right while the anchor is on the left therefore
        // re-anchors on the right.
        if (!extend || _selectionAnchor?.Side != point.Side)
            _selectionAnchor = point;
        _selectionEnd = point;
        SelectionGestureActive = true;
        try
        {
            _rows.SelectedIndex = index;
        }
        finally
        {
            SelectionGestureActive = false;
        }
        InvalidateSelection();
    }

    internal void ExtendCellSelection(CompareSourceCell cell, int offset)
    {
        // A move can extend an existing same-side selection but cannot start one.
        if (_selectionAnchor?.Side != cell.Side)
            return;
        SelectCell(cell, offset, true);
    }

    /// <summary>
    /// Side must be 0 or 1, and both rows must be in range, be CompareRows and have a line on that
    /// side; otherwise nothing changes. Offsets are clamped per row, and SelectedIndex is left
    /// alone.
    /// </summary>
    internal void SetSelection(int side, int startRow, int startOffset,
        int endRow, int endOffset)
    {
        if (_disposed || side is not 0 and not 1 ||
            _rows.ItemsSource is not IReadOnlyList<object> { Count: var rowCount } ||
            startRow < 0 || endRow < 0 || startRow >= rowCount || endRow >= rowCount ||
            _rows.ItemsSource is not IReadOnlyList<object> rows ||
            rows[startRow] is not CompareRow start || rows[endRow] is not CompareRow end ||
            ((side == 0 ? start.LeftLine : start.RightLine) is null) ||
            ((side == 0 ? end.LeftLine : end.RightLine) is null))
        {
            return;
        }

        _selectionAnchor = new TextPoint(startRow, side,
            Math.Clamp(startOffset, 0, (side == 0 ? start.LeftText : start.RightText).Length));
        _selectionEnd = new TextPoint(endRow, side,
            Math.Clamp(endOffset, 0, (side == 0 ? end.LeftText : end.RightText).Length));
        InvalidateSelection();
    }

    internal void ClearSelection()
    {
        _selectionAnchor = _selectionEnd = null;
        InvalidateSelection();
    }

    internal void RequestCopy(CompareTextCopyAction action, CompareSourceCell cell)
    {
        if (_disposed ||
            cell.FindAncestorOfType<CompareTextRow>() is not { } row ||
            !IsCurrent(row))
            return;

        var item = row.FindAncestorOfType<ListBoxItem>();
        var index = item is null ? -1 : _rows.IndexFromContainer(item);
        if (index < 0 || _rows.Items[index] != row.Source)
            return;
        // A plain Copy leaves the list selection as it is; any other action first moves the list
        // selection to the cell's row.
        if (action != CompareTextCopyAction.Copy)
            _rows.SelectedIndex = index;
        CopyRequested?.Invoke(action, cell.Side);
    }

    /// <summary>
    /// Returns null when either point is missing or the two points lie on different sides.
    /// Otherwise it orders them by row, then by offset: anchor row 5 offset 10 and end row 2 offset
    /// 3 give start row 2 and end row 5.
    /// </summary>
    private (TextPoint Start, TextPoint End)? OrderedSelection()
    {
        if (_selectionAnchor is not { } start || _selectionEnd is not { } end || start.Side != end.Side)
            return null;
        return start.Row < end.Row || start.Row == end.Row && start.Offset <= end.Offset
            ? (start, end) : (end, start);
    }

    /// <summary>
    /// For a selection from row 2 offset 3 to row 4 offset 5, a 10-character cell in row 2 gets (3,
    /// 7). A 20-character cell in row 3 gets (0, 20), and row 4 gets (0, 5). An empty range returns
    /// null.
    /// </summary>
    internal (int Start, int Length)? SelectionFor(CompareSourceCell cell)
    {
        if (OrderedSelection() is not var (start, end) || cell.Side != start.Side ||
            cell.FindAncestorOfType<CompareTextRow>() is not { } row || !IsCurrent(row) ||
            row.FindAncestorOfType<ListBoxItem>() is not { } item)
        {
            return null;
        }
        var index = _rows.IndexFromContainer(item);
        if (index < start.Row || index > end.Row)
            return null;

        var from = index == start.Row ? start.Offset : 0;
        var to = index == end.Row ? end.Offset : cell.Text.Length;
        from = Math.Clamp(from, 0, cell.Text.Length);
        to = Math.Clamp(to, from, cell.Text.Length);
        return to > from ? (from, to - from) : null;
    }

    /// <summary>
    /// Collects the selected part of each row on the selection's side and joins the parts with
    /// '\n'. Rows with no line on that side are skipped as gaps. It returns (null, false) when
    /// there is no non-empty selection or the selection is out of range.
    /// </summary>
    internal (string? Text, bool TooLarge) SelectedSourceText(int maxCharacters = 4_194_304)
    {
        if (OrderedSelection() is not var (start, end) ||
            _rows.ItemsSource is not IReadOnlyList<object> rows ||
            start.Row < 0 || end.Row >= rows.Count ||
            start.Row == end.Row && start.Offset == end.Offset)
        {
            return (null, false);
        }

        var segments = new List<string>();
        var total = 0;
        for (var rowIndex = start.Row; rowIndex <= end.Row; rowIndex++)
        {
            if (rows[rowIndex] is not CompareRow compareRow ||
                (start.Side == 0 ? compareRow.LeftLine : compareRow.RightLine) is not { } line)
            {
                continue;
            }
            var text = start.Side == 0 ? compareRow.LeftText : compareRow.RightText;
            var from = Math.Clamp(rowIndex == start.Row ? start.Offset : 0, 0, text.Length);
            var to = Math.Clamp(rowIndex == end.Row ? end.Offset : text.Length, from, text.Length);
            // Every part after the first also costs one separator character.
            var growth = to - from + (segments.Count > 0 ? 1 : 0);
            // The remaining budget is compared rather than the sum, so total never overflows. With
            // a maximum of 10, parts of 6 and then 4 characters need 6 and then 5, and 5 is more
            // than the 4 left, so the result is (null, true).
            if (growth > maxCharacters - total)
                return (null, true);
            total += growth;
            segments.Add(text[from..to]);
        }
        return (segments.Count == 0 ? null : string.Join('\n', segments), false);
    }

    private void InvalidateSelection()
    {
        var ordered = OrderedSelection();
        // The help text shows 1-based rows and characters, so an offset of 0 reads as character 1.
        AutomationProperties.SetHelpText(this, ordered is var (selectionStart, selectionEnd)
            ? $"{(selectionStart.Side == 0 ? "Left" : "Right")} source selected from aligned row {selectionStart.Row + 1:N0}, character {selectionStart.Offset + 1:N0}, to row {selectionEnd.Row + 1:N0}, character {selectionEnd.Offset + 1:N0}. Ctrl+C copies source text; gaps are omitted and selected lines use LF."
            : "Choose a source side by clicking its text. Drag, Shift+click, or use Shift+arrow keys to select; Ctrl+C copies source text.");
        // Cells draw their highlight from SelectionFor, so repainting every realized cell picks up
        // the new range.
        foreach (var row in RealizedRows())
        {
            row.LeftCell?.InvalidateVisual();
            row.RightCell?.InvalidateVisual();
        }
        SelectionChanged?.Invoke();
    }

    internal CompareTextRow? RealizedRow(int index)
    {
        // Returns null when the index has no realized container.
        var container = _rows.ContainerFromIndex(index);
        return container?.GetVisualDescendants().OfType<CompareTextRow>().FirstOrDefault();
    }

    /// <summary>
    /// A row counts only if it has a source, was built under the current generation and shares this
    /// view's top level.
    /// </summary>
    internal bool IsCurrent(CompareTextRow row)
    {
        return !_disposed &&
               row.Source is not null &&
               row.Generation == _generation &&
               TopLevel.GetTopLevel(this) is { } top &&
               TopLevel.GetTopLevel(row) == top;
    }

    internal void ObserveExtent(double extent, double viewport)
    {
        // Reports are ignored while wrapping, when the extent is not finite or when the viewport
        // has no width.
        if (_disposed || _wrap || !double.IsFinite(extent) || viewport <= 0)
            return;
        _extent = Math.Max(_extent, extent);
        _paneWidth = viewport;
        QueueMetrics();
    }

    private void QueueMetrics()
    {
        if (_disposed || _metricsQueued)
            return;
        _metricsQueued = true;
        // Runs at Loaded priority, after layout, so the widths reported during that layout pass
        // are all included.
        Dispatcher.UIThread.Post(() =>
        {
            _metricsQueued = false;
            if (_disposed)
                return;

            // The common maximum tracks the widest currently realized line. Scrolling is
            // deliberately bounded by that running maximum rather than recomputed for all
            // comparison rows, preserving screenful-only text allocation and measurement.
            _settingOffset = true;
            try
            {
                _horizontal.ViewportSize = Math.Max(1, _paneWidth);
                _horizontal.LargeChange = Math.Max(40, _paneWidth * 0.9);
                // For example, an extent of 1200 and a pane width of 500 give a maximum of 700 and
                // a large change of 450.
                _horizontal.Maximum = Math.Max(0, _extent - _paneWidth);
            }
            finally { _settingOffset = false; }
            _horizontal.IsVisible = !_wrap;
        }, DispatcherPriority.Loaded);
    }

    internal void OpenDetails(CompareTextRow row)
    {
        // Like SelectCell, this rejects stale rows and containers that now hold a different item
        // before selecting the row and asking for details.
        if (!IsCurrent(row))
            return;
        var item = row.FindAncestorOfType<ListBoxItem>();
        var index = item is null ? -1 : _rows.IndexFromContainer(item);
        if (index < 0 || _rows.Items[index] != row.Source)
            return;
        _rows.SelectedIndex = index;
        DetailsRequested?.Invoke(true);
    }

    /// <summary>
    /// Scrolls the selected row into view vertically now and posts the horizontal positioning for
    /// after layout. The snapshot lets the posted step detect any later selection, reset or item
    /// source change.
    /// </summary>
    internal void RevealSelected()
    {
        if (_disposed || _rows.SelectedIndex < 0 || _rows.SelectedItem is not CompareRow source)
            return;

        var index = _rows.SelectedIndex;
        var generation = _generation;
        var request = ++_revealRequest;
        var pending = new PendingReveal(index, generation, request, _rows.ItemsSource, source);
        _pendingReveal = pending;
        _rows.ScrollIntoView(index);
        Dispatcher.UIThread.Post(() => RevealPending(request), DispatcherPriority.Loaded);
    }

    private void RevealPending(int request)
    {
        var pending = _pendingReveal;
        // The request still belongs to this reveal only while every snapshotted value matches the
        // live state; it is checked again after each forced layout, because layout can change that
        // state.
        bool OwnsRequest() =>
            !_disposed && ReferenceEquals(_pendingReveal, pending) && request == _revealRequest &&
            pending.Generation == _generation &&
            ReferenceEquals(pending.Items, _rows.ItemsSource) &&
            _rows.SelectedIndex == pending.Index &&
            ReferenceEquals(_rows.SelectedItem, pending.Source);
        if (pending is null || pending.Request != request)
            return;
        try
        {
            if (!OwnsRequest())
                return;

            // Forces layout so the target row is realized and measured before its geometry is
            // read.
            _rows.UpdateLayout();
            if (!OwnsRequest())
                return;
            if (RealizedRow(pending.Index) is not { } row || !IsCurrent(row))
                return;
            if (row.IsExceptional)
            {
                // Exceptional rows are revealed whole rather than at a text position.
                row.BringIntoView();
                DetailsRequested?.Invoke(false);
                return;
            }

            // The caret is the selection end when the selection ends on this row. Otherwise it is
            // the first difference start, the longer text's length when only the endings differ,
            // or 0. With no selection here and a difference starting at 12, the caret is 12.
            var source = pending.Source;
            var difference = row.Difference;
            // Completed copy selections own the viewport while they remain selected.
            // Otherwise preserve the long-standing first-difference reveal behavior.
            var caret = _selectionEnd is { } selectionEnd && selectionEnd.Row == pending.Index
                ? selectionEnd.Offset
                : difference.Start >= 0 ? difference.Start : source.EndingDiffers
                    ? Math.Max(source.LeftText.Length, source.RightText.Length) : 0;
            // Measure both exact source boundaries before scrolling. The viewport
            // offset is expressed in this pane's local coordinates.
            var leftBounds = row.LeftCell?.SourceBounds(Math.Min(caret, source.LeftText.Length));
            var rightBounds = row.RightCell?.SourceBounds(Math.Min(caret, source.RightText.Length));
            // Horizontal positioning only applies while unwrapped and when at least one cell could
            // measure the caret.
            if (!_wrap && new[] { leftBounds, rightBounds }.OfType<Rect>().ToArray() is { Length: > 0 } bounds)
            {
                var start = bounds.Min(r => r.X);
                var end = bounds.Max(r => r.Right);
                // The narrowest present cell is used, so the caret stays visible in both panes.
                var width = new CompareSourceCell?[] { row.LeftCell, row.RightCell }
                    .Min(c => c?.Bounds.Width ?? double.MaxValue);
                if (!double.IsFinite(width))
                    width = _paneWidth;
                _extent = Math.Max(_extent, Math.Max(row.LeftCell?.TextWidth ?? 0, row.RightCell?.TextWidth ?? 0));
                _paneWidth = Math.Max(1, width);
                _horizontal.Maximum = Math.Max(0, _extent - _paneWidth);

                _settingOffset = true;
                try
                {
                    // The view scrolls only when the caret span is within 8 pixels of either edge.
                    // With offset 0, width 400 and start 500, the new value is 484.
                    if (start < HorizontalOffset + 8 || end > HorizontalOffset + width - 8)
                        _horizontal.Value = Math.Clamp(start - 16, 0, _horizontal.Maximum);
                }
                finally { _settingOffset = false; }

                // One virtualized pane can change this immediate-mode horizontal
                // transform. Update only its current parented children before the
                // detached measurements below so boundaries match the rendered pixels.
                foreach (var realized in RealizedRows())
                    realized.UpdateOffset();
                row.UpdateLayout();
                if (!OwnsRequest())
                    return;
            }

            // Consume the actual laid-out cell geometry rather than text widths. The
            // widest measured sibling retains both boundaries if proportional glyphs or
            // individually offset unwrapped panes disagree at large horizontal offsets.
            var rects = new List<Rect>(2);
            // Caret rectangles are moved into row coordinates so the vertical span, padded by 4
            // pixels, can be brought into view.
            if (leftBounds is { } leftRect && row.LeftCell is { } leftCell)
                rects.Add(leftRect.Translate(leftCell.TranslatePoint(default, row) ?? default));
            if (rightBounds is { } rightRect && row.RightCell is { } rightCell)
                rects.Add(rightRect.Translate(rightCell.TranslatePoint(default, row) ?? default));
            if (rects.Count > 0)
            {
                var vertical = rects.Min(r => r.Y);
                var bottom = rects.Max(r => r.Bottom);
                row.BringIntoView(new Rect(0, vertical, row.Bounds.Width,
                    Math.Max(1, bottom - vertical)).Inflate(new Thickness(0, 4)));
            }
        }
        finally
        {
            // Never clear a newer selection, navigation, pane wrap setting, or viewport mode.
            if (ReferenceEquals(_pendingReveal, pending))
                _pendingReveal = null;
        }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (_disposed)
            return;

        // Caret keys with no modifier or with Shift act on the focused source cell; if
        // MoveSourceCaret declines, the key falls through.
        if (e.Source is CompareSourceCell cell &&
            (e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift) &&
            e.Key is Key.Home or Key.End or Key.Left or Key.Right or Key.Up or Key.Down &&
            MoveSourceCaret(cell, e.Key, e.KeyModifiers == KeyModifiers.Shift))
        {
            e.Handled = true;
            return;
        }

        if (_wrap || e.KeyModifiers != KeyModifiers.Alt || e.Key is not (Key.Left or Key.Right))
            return;

        // Alt+Left and Alt+Right scroll by SmallChange, which is 40, and only while lines are not
        // wrapped.
        _horizontal.Value += e.Key == Key.Left ? -_horizontal.SmallChange : _horizontal.SmallChange;
        e.Handled = true;
    }

    /// <summary>
    /// Returns false when the row or its container is stale, so the key is not handled.
    /// </summary>
    private bool MoveSourceCaret(CompareSourceCell cell, Key key, bool extend)
    {
        if (cell.FindAncestorOfType<CompareTextRow>() is not { } row || !IsCurrent(row) ||
            row.FindAncestorOfType<ListBoxItem>() is not { } item ||
            _rows.ItemsSource is not IReadOnlyList<object> rows)
            return false;
        var rowIndex = _rows.IndexFromContainer(item);
        if (rowIndex < 0 || rowIndex >= rows.Count || rows[rowIndex] != row.Source)
            return false;

        var side = cell.Side;
        // The caret continues from the selection end on the same side; otherwise it starts at
        // offset 0 of the focused row.
        var caret = _selectionEnd is { } end && end.Side == side ? end : new TextPoint(rowIndex, side, 0);
        var movedRow = caret.Row;
        var offset = caret.Offset;
        if (movedRow < 0 || movedRow >= rows.Count ||
            rows[movedRow] is not CompareRow compareRow)
            return false;
        var maximum = (side == 0 ? compareRow.LeftText : compareRow.RightText).Length;
        switch (key)
        {
            case Key.Home: offset = 0; break;
            case Key.End: offset = maximum; break;
            // Left at offset 0 moves to the end of the previous row that has a line, and Right at
            // the end moves to the start of the next one.
            case Key.Left: if (offset > 0) { offset--; break; } goto case Key.Up;
            case Key.Right: if (offset < maximum) { offset++; break; } goto case Key.Down;
            case Key.Up:
            case Key.Down:
                var direction = key is Key.Left or Key.Up ? -1 : 1;
                var target = movedRow + direction;
                // Rows with no line on this side are skipped, so the caret never lands in a gap.
                while (target >= 0 && target < rows.Count)
                {
                    if (rows[target] is CompareRow candidate &&
                        (side == 0 ? candidate.LeftLine : candidate.RightLine) is not null)
                    {
                        break;
                    }
                    target += direction;
                }
                // At the first or last line nothing moves, but true is still returned so the key
                // is consumed.
                if (target < 0 || target >= rows.Count ||
                    rows[target] is not CompareRow nextRow)
                    return true;
                movedRow = target;
                var nextController = side == 0 ? nextRow.LeftText : nextRow.RightText;
                offset = key == Key.Left
                    ? nextController.Length
                    : key == Key.Right ? 0 : Math.Min(offset, nextController.Length);
                break;
        }

        // Without Shift the anchor collapses onto the new caret. With Shift the anchor is kept,
        // unless it is missing or on the other side, in which case the previous caret position
        // becomes the anchor.
        if (!extend)
            _selectionAnchor = new TextPoint(movedRow, side, offset);
        else if (_selectionAnchor is not { } selectTarget || selectTarget.Side != side)
            _selectionAnchor = caret;

        _selectionEnd = new TextPoint(movedRow, side, offset);
        InvalidateSelection();
        SelectionGestureActive = true;
        try
        {
            _rows.SelectedIndex = movedRow;
        }
        finally
        {
            SelectionGestureActive = false;
        }
        _rows.ScrollIntoView(movedRow);
        RevealSelected();
        return true;
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Resynchronizing both sides deliberately drops any pending previous-move reveal.
        _revealRequest++;
        if (_disposed || _wrap)
            return;

        // Uses horizontal wheel delta, or vertical delta while Shift is held. A delta of 1 lowers
        // the value by SmallChange, which is 40.
        var delta = e.Delta.X != 0 ? e.Delta.X : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? e.Delta.Y : 0;
        if (delta == 0)
            return;
        _horizontal.Value -= delta * _horizontal.SmallChange;
        e.Handled = true;
    }

    /// <summary>
    /// Repeated calls do nothing. Reset runs before the events are cleared, so subscribers still
    /// get one final SelectionChanged.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _rows.ContainerPrepared -= OnContainerPrepared;
        Reset();
        DetailsRequested = null;
        CopyRequested = null;
        SelectionChanged = null;
    }

    /// <summary>
    /// Snapshot of the state a reveal was requested under, compared by RevealPending before it
    /// acts.
    /// </summary>
    private sealed record PendingReveal(
        int Index,
        int Generation,
        int Request,
        object? Items,
        CompareRow Source);

    /// <summary>
    /// Side 0 is the left text and 1 the right, and Offset is a character index into that side's
    /// text for the row.
    /// </summary>
    private readonly record struct TextPoint(int Row, int Side, int Offset);
}
