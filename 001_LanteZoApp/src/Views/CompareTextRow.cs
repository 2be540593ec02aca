using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace LanteZo.App.Views;

/// <summary>What the context menu of a source cell can copy.</summary>
internal enum CompareTextCopyAction
{
    Copy,
}

/// <summary>
/// One aligned row of a text comparison: the left and right line numbers and source text, with a
/// gap where a side has no line. The row belongs to the generation of rows it was built for.
/// </summary>
internal sealed class CompareTextRow : Grid
{
    private static readonly IBrush ChangedBackground = new SolidColorBrush(Color.FromArgb(0x30, 0xE1, 0x85, 0x33));
    private static readonly IBrush GapBackground = new SolidColorBrush(Color.FromArgb(0x24, 0x80, 0x80, 0x80));
    private CompareTextEvidence.Difference? _difference;

    internal CompareTextRow(CompareTextView owner, CompareRow source, int generation)
    {
        Source = source;
        Generation = generation;
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*");
        RowDefinitions = new RowDefinitions(source.Note is null ? "Auto" : "Auto,Auto");
        ColumnSpacing = 6;
        bool changed = source.LeftLine is null || source.RightLine is null || source.LeftText != source.RightText || source.EndingDiffers;
        if (changed) Background = ChangedBackground;
        LeftCell = Side(owner, 0, source.LeftLine, source.LeftText, 0);
        RightCell = Side(owner, 1, source.RightLine, source.RightText, 2);
        if (source.Note is { } note)
        {
            var text = new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(4, 0, 4, 2) };
            SetRow(text, 1);
            SetColumnSpan(text, 4);
            Children.Add(text);
        }
        AutomationProperties.SetName(this, source.ToString());
        DoubleTapped += (_, e) =>
        {
            e.Handled = true;
            owner.OpenDetails(this);
        };
    }

    internal CompareRow Source { get; }

    internal int Generation { get; }

    internal CompareSourceCell? LeftCell { get; }

    internal CompareSourceCell? RightCell { get; }

    /// <summary>The first text element where the two sides differ; Start is -1 when they agree.</summary>
    internal CompareTextEvidence.Difference Difference =>
        _difference ??= CompareTextEvidence.FirstDifference(Source.LeftText, Source.RightText, CancellationToken.None);

    /// <summary>A row shown whole rather than at a text position: one with a note, or a line too long to show.</summary>
    internal bool IsExceptional => Source.Note is not null
        || Source.LeftText.Length > CompareTextView.MaximumLineCharacters
        || Source.RightText.Length > CompareTextView.MaximumLineCharacters;

    internal void UpdateOffset()
    {
        LeftCell?.InvalidateVisual();
        RightCell?.InvalidateVisual();
    }

    internal void UpdateWrapping()
    {
        LeftCell?.InvalidateMeasure();
        RightCell?.InvalidateMeasure();
    }

    /// <summary>Ends the row's part in the view: it takes no more input and drops its menus.</summary>
    internal void Retire()
    {
        IsHitTestVisible = false;
        if (LeftCell is not null) LeftCell.ContextMenu = null;
        if (RightCell is not null) RightCell.ContextMenu = null;
    }

    private CompareSourceCell? Side(CompareTextView owner, int side, int? line, string text, int column)
    {
        var number = new TextBlock
        {
            Text = line is { } value ? value.ToString("N0") : "",
            Opacity = 0.6,
            MinWidth = 44,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        SetColumn(number, column);
        Children.Add(number);
        if (line is null)
        {
            var gap = new Border { Background = GapBackground, MinHeight = 16 };
            AutomationProperties.SetName(gap, side == 0 ? "No left line" : "No right line");
            SetColumn(gap, column + 1);
            Children.Add(gap);
            return null;
        }
        var cell = new CompareSourceCell(owner, side, text);
        SetColumn(cell, column + 1);
        Children.Add(cell);
        return cell;
    }
}

/// <summary>
/// The source text of one side of a row, drawn shifted by the view's shared horizontal offset or
/// wrapped, with the view's selection painted over it.
/// </summary>
internal sealed class CompareSourceCell : Control
{
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
    private readonly CompareTextView _owner;
    private TextLayout? _layout;
    private double _layoutWidth = double.NaN;

    internal CompareSourceCell(CompareTextView owner, int side, string text)
    {
        _owner = owner;
        Side = side;
        // Overlong lines are cut for display; the source text itself is kept whole for copying.
        Text = text.Length > CompareTextView.MaximumLineCharacters ? text[..CompareTextView.MaximumLineCharacters] : text;
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        AutomationProperties.SetName(this, (side == 0 ? "Left: " : "Right: ") + Text);
        var copy = new MenuItem { Header = "Copy" };
        copy.Click += (_, _) => _owner.RequestCopy(CompareTextCopyAction.Copy, this);
        ContextMenu = new ContextMenu { ItemsSource = new[] { copy } };
    }

    /// <summary>0 for the left file, 1 for the right.</summary>
    internal int Side { get; }

    internal string Text { get; }

    /// <summary>The width of the text on one line, before any wrapping.</summary>
    internal double TextWidth => Unwrapped().WidthIncludingTrailingWhitespace;

    /// <summary>The character offset nearest a point given in the cell's coordinates.</summary>
    internal int SourceOffset(Point point)
    {
        var layout = Layout(Bounds.Width);
        var hit = layout.HitTestPoint(new Point(point.X + Shift, point.Y));
        return Math.Clamp(hit.TextPosition + (hit.IsTrailing ? 1 : 0), 0, Text.Length);
    }

    /// <summary>Where a caret at the offset is drawn, in the cell's coordinates.</summary>
    internal Rect? SourceBounds(int offset)
    {
        var layout = Layout(Bounds.Width);
        Rect caret = layout.HitTestTextPosition(Math.Clamp(offset, 0, Text.Length));
        return caret.Translate(new Vector(-Shift, 0));
    }

    private double Shift => _owner.Wrap ? 0 : _owner.HorizontalOffset;

    protected override Size MeasureOverride(Size availableSize)
    {
        var layout = Layout(availableSize.Width);
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : layout.WidthIncludingTrailingWhitespace;
        return new Size(width, Math.Max(layout.Height, FontSizeOf() * 1.4));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _owner.ObserveExtent(TextWidth, finalSize.Width);
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        var layout = Layout(Bounds.Width);
        using (context.PushTransform(Matrix.CreateTranslation(-Shift, 0)))
        {
            if (_owner.SelectionFor(this) is var (start, length) && length > 0)
            {
                IBrush selection = new SolidColorBrush(Color.Parse(LanteZo.App.Services.ThemeManager.Current.ActiveAccent), 0.35);
                foreach (Rect rect in layout.HitTestTextRange(start, length)) context.FillRectangle(selection, rect);
            }
            layout.Draw(context, default);
        }
        if (IsFocused)
            context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse(LanteZo.App.Services.ThemeManager.Current.FocusBorder)), 1), new Rect(Bounds.Size).Deflate(0.5));
    }

    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
    }

    private double FontSizeOf() => GetValue(TextElement.FontSizeProperty) is var size and > 0 ? size : 13;

    private TextLayout Layout(double width)
    {
        double wrapWidth = _owner.Wrap && double.IsFinite(width) && width > 0 ? width : double.PositiveInfinity;
        if (_layout is not null && _layoutWidth.Equals(wrapWidth)) return _layout;
        _layoutWidth = wrapWidth;
        _layout = new TextLayout(Text, new Typeface(Mono), FontSizeOf(),
            GetValue(TextElement.ForegroundProperty) ?? Brushes.Black,
            textWrapping: _owner.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            maxWidth: wrapWidth);
        return _layout;
    }

    private TextLayout Unwrapped() => _owner.Wrap
        ? new TextLayout(Text, new Typeface(Mono), FontSizeOf(), Brushes.Black)
        : Layout(double.PositiveInfinity);
}
