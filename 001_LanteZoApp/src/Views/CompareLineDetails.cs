/*
 * Shows two long source lines side by side in read-only monospace boxes, cut into parts of about
 * 16K UTF-16 characters so very long lines stay navigable. PrepareAsync finds the first difference
 * on a background task; if the generation still matches when it finishes, ShowPart slices both
 * lines at the same part offset and refreshes labels, watermarks, buttons and status. QueueReveal
 * then selects the difference and scrolls it into view after layout. Horizontal scrolling is
 * mirrored between the boxes' inner ScrollViewers, and Dispose bumps the generation so pending
 * callbacks stop.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.Core.Compare;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

internal sealed partial class CompareLineDetails : Grid, IDisposable
{
    internal const int PartCharacters = 16 * 1024;
    internal const int DifferenceBoundaryExtension = 256;
    /// <summary>
    /// Upper bound for one slice: the base part plus boundary extension room and one extra
    /// character at each end for surrogate pairs, 16,384 + 512 + 2 = 16,898.
    /// </summary>
    internal const int MaximumPartCharacters = PartCharacters + DifferenceBoundaryExtension * 2 + 2;
    private static readonly FontFamily Mono = new("Cascadia Mono,Consolas,Menlo,monospace");
    private readonly TextBlock _leftLabel = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _rightLabel = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _previous = new() { Content = "Prev part" };
    private readonly Button _next = new() { Content = "Next part" };
    private readonly Button _reveal = new() { Content = "Reveal change" };
    private readonly CheckBox _wrap = new() { Content = "Wrap lines", VerticalAlignment = VerticalAlignment.Center };
    private readonly string _leftName;
    private readonly string _rightName;
    private CompareRow? _row;
    private CancellationTokenSource? _work;
    private ScrollViewer? _leftScroll;
    private ScrollViewer? _rightScroll;
    /// <summary>
    /// Start is negative when no differing text was found; LeftLength and RightLength give the size
    /// of the differing element on each side, and zero means that side's line ends there.
    /// </summary>
    private CompareTextEvidence.Difference _difference;
    /// <summary>
    /// Incremented to invalidate older background results and queued reveals, which compare their
    /// captured value before acting.
    /// </summary>
    private int _generation;
    private int _part;
    private int _leftStart;
    private int _rightStart;
    private bool _disposed;
    /// <summary>
    /// Set while offsets are changed in code so SynchronizeScroll does not echo the change back to
    /// the other box.
    /// </summary>
    private bool _syncScroll;
    /// <summary>
    /// A focus request is stored until the difference is ready, together with the window and
    /// element that had focus when it was made.
    /// </summary>
    private bool _focusOnReady;
    private TopLevel? _focusRoot;
    private IInputElement? _focusOwner;

    internal CompareLineDetails(string leftName, string rightName)
    {
        _leftName = leftName;
        _rightName = rightName;
        RowDefinitions = RowDefinitions.Parse("Auto,*,Auto");
        RowSpacing = 4;
        Margin = new Thickness(8, 4);
        AutomationProperties.SetName(this, "Full-line comparison details");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Assertive);

        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(new TextBlock
        {
            Text = "Full-line detail",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        toolbar.Children.Add(_wrap);
        toolbar.Children.Add(_reveal);
        toolbar.Children.Add(_previous);
        toolbar.Children.Add(_next);
        foreach (var child in toolbar.Children) child.Margin = new Thickness(0, 0, 8, 2);
        AutomationProperties.SetName(_wrap, "Wrap full-line details");
        AutomationProperties.SetName(_previous, "Previous part of both full lines");
        AutomationProperties.SetName(_next, "Next part of both full lines");
        AutomationProperties.SetName(_reveal, "Reveal the first differing text in both full lines");

        LeftText = TextField();
        RightText = TextField();
        var texts = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,8,*"), RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 3 };
        Grid.SetColumn(_rightLabel, 2);
        Grid.SetColumn(RightText, 2);
        Grid.SetRow(LeftText, 1);
        Grid.SetRow(RightText, 1);
        texts.Children.Add(_leftLabel);
        texts.Children.Add(_rightLabel);
        texts.Children.Add(LeftText);
        texts.Children.Add(RightText);
        Grid.SetRow(texts, 1);
        Grid.SetRow(_status, 2);
        Children.Add(toolbar);
        Children.Add(texts);
        Children.Add(_status);

        // Only the lower bound is clamped here; ShowPart clamps against the last part.
        _previous.Click += (_, _) => ShowPart(Math.Max(0, _part - 1), reveal: false);
        _next.Click += (_, _) => ShowPart(_part + 1, reveal: false);
        _reveal.Click += (_, _) => RevealDifference();
        _wrap.IsCheckedChanged += (_, _) =>
        {
            foreach (var field in new[] { LeftText, RightText })
            {
                field.TextWrapping = _wrap.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;
                ScrollViewer.SetHorizontalScrollBarVisibility(field, _wrap.IsChecked == true ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
            }
            // Turning wrapping on or off reflows the text, so the selection is scrolled into view
            // again after layout.
            QueueReveal();
        };
        // The inner ScrollViewer exists only after the template is applied; attaching at Loaded
        // priority lets the visual tree finish first.
        LeftText.TemplateApplied += (_, _) => Dispatcher.UIThread.Post(AttachScrollers, DispatcherPriority.Loaded);
        RightText.TemplateApplied += (_, _) => Dispatcher.UIThread.Post(AttachScrollers, DispatcherPriority.Loaded);
        SetComparisonRow(null);
    }

    internal TextBox LeftText { get; }
    internal TextBox RightText { get; }
    internal bool IsReady { get; private set; }
    internal int FirstDifferenceOffset => _difference.Start;
    internal int LeftPartStart => _leftStart;
    internal int RightPartStart => _rightStart;
    internal string Status => _status.Text ?? string.Empty;

    private static TextBox TextField()
    {
        var field = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = Mono,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(field, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(field, ScrollBarVisibility.Auto);
        return field;
    }

    private async Task PrepareAsync(CompareRow row, int generation, CancellationTokenSource work)
    {
        try
        {
            // The search runs off the UI thread, and the same token cancels both the queued task
            // and the search itself.
            var difference = await Task.Run(() => CompareTextEvidence.FirstDifference(row.LeftText, row.RightText, work.Token), work.Token);
            // A newer row, a disposal or a cancellation makes this result stale, so it is dropped.
            if (_disposed || generation != _generation || work.IsCancellationRequested) return;
            _difference = difference;
            IsReady = true;
            // Falls back to the end of the longer line when only line endings differ, so the last
            // part opens; for example lengths 40,000 and 39,000 give 40,000 / 16,384 = part 2.
            var first = difference.Start >= 0 ? difference.Start : row.EndingDiffers ? Math.Max(row.LeftText.Length, row.RightText.Length) : 0;
            ShowPart(first / PartCharacters, reveal: true);
        }
        catch (OperationCanceledException) when (work.IsCancellationRequested)
        {
        }
        finally
        {
            // A newer request may already have replaced _work, so it is cleared only if it still
            // refers to this source.
            if (ReferenceEquals(_work, work)) _work = null;
            work.Dispose();
        }
    }

    private void ShowPart(int part, bool reveal)
    {
        if (!IsReady || _row is not { } row || _disposed) return;
        // Index of the last part: a 16,384-character line gives (16,383)/16,384 = 0, a single
        // part, while 16,385 characters give two parts; an empty line still gives part 0.
        var maxPart = Math.Max(0, (Math.Max(row.LeftText.Length, row.RightText.Length) - 1) / PartCharacters);
        _part = Math.Clamp(part, 0, maxPart);
        // Both sides are cut at the same offset so matching columns line up; Slice may move the
        // start back by one, so the real starts are kept for later offset maths.
        var start = _part * PartCharacters;
        (LeftText.Text, _leftStart) = Slice(row.LeftText, start, _difference.Start, _difference.LeftLength);
        (RightText.Text, _rightStart) = Slice(row.RightText, start, _difference.Start, _difference.RightLength);
        _leftLabel.Text = PartLabel(row.LeftLine, "Left", row.LeftText.Length, _leftStart, LeftText.Text?.Length ?? 0);
        _rightLabel.Text = PartLabel(row.RightLine, "Right", row.RightText.Length, _rightStart, RightText.Text?.Length ?? 0);
        // Checked in order: a missing line, then an empty line, then a line too short to reach
        // this part.
        LeftText.Watermark = row.LeftLine is null ? "No corresponding line" : row.LeftText.Length == 0 ? "Empty line" : LeftText.Text?.Length == 0 ? "This line ends before this part" : null;
        RightText.Watermark = row.RightLine is null ? "No corresponding line" : row.RightText.Length == 0 ? "Empty line" : RightText.Text?.Length == 0 ? "This line ends before this part" : null;
        _previous.IsVisible = _next.IsVisible = maxPart > 0;
        _previous.IsEnabled = _part > 0;
        _next.IsEnabled = _part < maxPart;
        _reveal.IsEnabled = _difference.Start >= 0 || row.EndingDiffers;
        // Warns when the differing element overlaps this part but spills past one of its edges on
        // either side.
        var partialDifference = PartiallyContainsDifference(_leftStart, LeftText.Text?.Length ?? 0, _difference.LeftLength)
            || PartiallyContainsDifference(_rightStart, RightText.Text?.Length ?? 0, _difference.RightLength);
        _status.Text = Description(row)
            + (maxPart > 0 ? $" Part {_part + 1:N0} of {maxPart + 1:N0}; Previous/Next part reaches all source text." : "")
            + (partialDifference ? " This part shows only part of the differing text element; use Previous/Next part to inspect its remaining source text." : "");
        AutomationProperties.SetHelpText(LeftText, $"{_leftLabel.Text}. {_status.Text} Select text and Ctrl+C to copy; Alt+L focuses a line. Reveal changed text returns to the first differing location in both lines.");
        AutomationProperties.SetHelpText(RightText, $"{_rightLabel.Text}. {_status.Text} Select text and Ctrl+C to copy; Alt+L focuses a line. Reveal changed text returns to the first differing location in both lines.");
        if (reveal) QueueReveal();
        else
        {
            // Plain navigation puts the caret at the start and scrolls both boxes to the top-left
            // of the new part.
            LeftText.CaretIndex = RightText.CaretIndex = 0;
            AttachScrollers();
            if (_leftScroll is not null) _leftScroll.Offset = default;
            if (_rightScroll is not null) _rightScroll.Offset = default;
        }
    }

    private static (string Text, int Start) Slice(string source, int start, int differenceStart, int differenceLength)
    {
        // A start past the end gives an empty slice for the shorter line.
        start = Math.Min(start, source.Length);
        var end = start + Math.Min(PartCharacters, source.Length - start);
        var differenceEnd = differenceStart + differenceLength;
        // When the difference begins inside this part and overruns its end by at most 256
        // characters, the part grows to hold it; with start 0, a difference at 16,300 of length
        // 200 ends at 16,500, 116 past 16,384, so end becomes 16,500.
        if (differenceStart >= start && differenceStart < end && differenceEnd > end && differenceEnd - end <= DifferenceBoundaryExtension)
            end = differenceEnd;
        // Steps back one character so a surrogate pair is not split at the start.
        if (start > 0 && start < source.Length
            && char.IsLowSurrogate(source[start]) && char.IsHighSurrogate(source[start - 1]))
            start--;
        // Steps forward one character so a surrogate pair is not split at the end.
        if (end > 0 && end < source.Length
            && char.IsHighSurrogate(source[end - 1]) && char.IsLowSurrogate(source[end]))
            end++;
        return (source[start..end], start);
    }

    private bool PartiallyContainsDifference(int start, int shown, int differenceLength)
    {
        // Returns false when there is no difference, the side has no differing text, or nothing is
        // shown.
        if (_difference.Start < 0 || differenceLength == 0 || shown == 0) return false;
        var end = start + shown;
        var differenceEnd = _difference.Start + differenceLength;
        // True only when the element overlaps the shown range but is not fully inside it.
        return _difference.Start < end && differenceEnd > start && (_difference.Start < start || differenceEnd > end);
    }

    private static string Label(int? line, string side, int length) =>
        line.HasValue ? $"{side} line {line.Value:N0} · {length:N0} UTF-16 characters" : $"{side} gap · no corresponding line";
    /// <summary>
    /// Adds a 1-based character range only for lines longer than one part; start 16,384 with 16,384
    /// shown reads "showing 16,385–32,768".
    /// </summary>
    private static string PartLabel(int? line, string side, int length, int start, int shown) =>
        Label(line, side, length) + (line.HasValue && length > PartCharacters ? $" · showing {start + (shown > 0 ? 1 : 0):N0}–{start + shown:N0}" : string.Empty);

    private string Description(CompareRow row)
    {
        // Checked in order: unaligned rows, one-sided rows, rows whose text matches, then where
        // the first difference falls.
        if (row.Kind == DiffKind.Change)
            return "Unaligned source line; no line-by-line match was claimed.";
        if (row.LeftLine is null || row.RightLine is null)
            return row.LeftLine is not null ? "Only the left file has this line." : "Only the right file has this line.";
        if (_difference.Start < 0)
            return row.EndingDiffers ? "The text matches; line endings differ. Binary view exposes the exact ending bytes." : "Both source lines contain the same text.";
        var why = row.Kind == DiffKind.Equal ? "The comparison options treat this row as equal. " : string.Empty;
        // A zero length on one side means that line is a prefix of the other, so the difference is
        // extra text on the longer side.
        if (_difference.LeftLength == 0) return why + $"The left line ends here; additional right text starts at character {_difference.Start + 1:N0} (UTF-16).";
        if (_difference.RightLength == 0) return why + $"The right line ends here; additional left text starts at character {_difference.Start + 1:N0} (UTF-16).";
        return why + $"First differing text starts at character {_difference.Start + 1:N0} (UTF-16).";
    }

    internal void FocusText()
    {
        // The window and current focus are recorded so focus is later moved only if the user has
        // not focused something else in the meantime.
        _focusRoot = TopLevel.GetTopLevel(this);
        _focusOwner = _focusRoot?.FocusManager?.GetFocusedElement();
        _focusOnReady = _focusRoot is not null;
        if (IsReady) RevealDifference();
    }

    private void ClearFocusRequest()
    {
        _focusOnReady = false;
        _focusRoot = null;
        _focusOwner = null;
    }
    internal void RevealCurrentDifference() => RevealDifference();
    private void RevealDifference()
    {
        if (!IsReady || _row is not { } row) return;
        var first = _difference.Start >= 0 ? _difference.Start : row.EndingDiffers ? Math.Max(row.LeftText.Length, row.RightText.Length) : 0;
        ShowPart(first / PartCharacters, reveal: true);
    }

    private void QueueReveal()
    {
        // The generation and part are captured so a reveal queued for an older row or part does
        // nothing.
        var generation = _generation;
        var part = _part;
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || generation != _generation || part != _part || !IsReady || _row is not { } row) return;
            AttachScrollers();
            _syncScroll = true;
            try
            {
                if (_focusOnReady)
                {
                    var root = _focusRoot;
                    // Focus moves only if the control is still in the same top level, the focused
                    // element has not changed, and a window owner is active.
                    var canFocus = root is not null && TopLevel.GetTopLevel(this) == root
                        && root.FocusManager?.GetFocusedElement() == _focusOwner
                        && (root is not Window window || window.IsActive);
                    ClearFocusRequest();
                    // Focuses the left box unless the left line is missing.
                    if (canFocus) (row.LeftLine is not null ? LeftText : RightText).Focus();
                }
                var first = _difference.Start >= 0 ? _difference.Start : row.EndingDiffers ? Math.Max(row.LeftText.Length, row.RightText.Length) : 0;

                // Forces layout so the text layout reflects the new text before positions are
                // hit-tested.
                LeftText.UpdateLayout();
                RightText.UpdateLayout();
                // The absolute position is made relative to each slice; Reveal clamps it into the
                // shown text.
                Reveal(LeftText, first - _leftStart, _difference.LeftLength);
                Reveal(RightText, first - _rightStart, _difference.RightLength);
            }
            finally { _syncScroll = false; }
        }, DispatcherPriority.Loaded);
    }

    private static void Reveal(TextBox field, int at, int length)
    {
        // Clamped so a position outside this part selects nothing and sits at the nearest end.
        at = Math.Clamp(at, 0, field.Text?.Length ?? 0);
        field.CaretIndex = at;
        field.SelectionStart = at;
        field.SelectionEnd = Math.Min(field.Text?.Length ?? 0, at + length);
        if (field.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault() is { } presenter)
        {
            var bounds = presenter.TextLayout.HitTestTextPosition(at);
            var viewport = field.GetVisualDescendants().OfType<ScrollContentPresenter>().FirstOrDefault();
            // The vertical margin is half the spare viewport height, capped at 8, so the revealed
            // line is not pressed against an edge.
            var leading = viewport is null
                ? 0
                : Math.Min(8, Math.Max(0, (viewport.Bounds.Height - bounds.Height) / 2 - .5));
            presenter.BringIntoView(bounds.Inflate(new Thickness(8, leading)));
        }
    }

    private void AttachScrollers()
    {
        if (_disposed) return;
        Attach(LeftText, ref _leftScroll);
        Attach(RightText, ref _rightScroll);
    }
    private void Attach(TextBox field, ref ScrollViewer? existing)
    {
        var found = field.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        // Nothing changes when the same viewer is found again; otherwise the handler moves from
        // the old viewer to the new one.
        if (ReferenceEquals(found, existing)) return;
        if (existing is not null) existing.ScrollChanged -= SynchronizeScroll;
        existing = found;
        if (existing is not null) existing.ScrollChanged += SynchronizeScroll;
    }

    private void SynchronizeScroll(object? sender, ScrollChangedEventArgs e)
    {
        // Without wrapping, only horizontal movement is mirrored; vertical scrolling stays
        // separate in both modes because only X is copied.
        if (_syncScroll || _disposed || (_wrap.IsChecked != true && e.OffsetDelta.X == 0)
            || sender is not ScrollViewer source) return;
        var target = ReferenceEquals(source, _leftScroll) ? _rightScroll : _leftScroll;
        if (target is null) return;
        _syncScroll = true;
        // The target keeps its own vertical offset and only takes the source's horizontal one.
        try { target.Offset = new Vector(source.Offset.X, target.Offset.Y); }
        finally { _syncScroll = false; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Bumping the generation makes any pending background result or queued reveal return
        // without touching the controls.
        _generation++;
        ClearFocusRequest();
        _work?.Cancel();
        _work = null;
        if (_leftScroll is not null) _leftScroll.ScrollChanged -= SynchronizeScroll;
        if (_rightScroll is not null) _rightScroll.ScrollChanged -= SynchronizeScroll;
        _leftScroll = _rightScroll = null;
        _row = null;
        LeftText.Text = RightText.Text = string.Empty;
        IsReady = false;
    }
}
