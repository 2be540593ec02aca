using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;

namespace LanteZo.App.Controls;

/// <summary>
/// Lays each column across when its minimum fits and wraps otherwise. A heading
/// panel takes no room once the table wraps, because a header above a wrapped
/// table would pair with nothing.
/// </summary>
internal sealed class PermissionTablePanel : Panel
{
    private const double ColumnGap = 12;

    // Vertical space between wrapped lines.
    private const double LineGap = 2;

    private readonly double[] _weights;
    private readonly double[] _minimumEms;
    private readonly bool _heading;

    internal bool InColumns { get; private set; } = true;

    internal PermissionTablePanel(double[] weights, double[] minimumEms, bool heading = false)
    {
        // The !(weight > 0) test also rejects NaN weights.
        if (weights.Length != minimumEms.Length || weights.Length == 0 ||
            weights.Any(weight => !(weight > 0)))
        {
            throw new ArgumentException("Every column needs a positive weight and a minimum.", nameof(weights));
        }

        _weights = weights;
        _minimumEms = minimumEms;
        _heading = heading;
    }

    private double Em => GetValue(TextElement.FontSizeProperty);

    /// <summary>
    /// An unbounded width always counts as fitting. Example: minimums of 4 and 6 ems at font size
    /// 14 with one gap need 4*14 + 6*14 + 12 = 152.
    /// </summary>
    private bool Fits(double width) => !double.IsFinite(width) ||
        width >= _minimumEms.Sum() * Em + ColumnGap * (_weights.Length - 1);

    // Widths are recomputed in both passes from the finite width the row was
    // given, so the header's columns always line up with its rows.
    private double[] ColumnWidths(double width)
    {
        // Clamped so a width narrower than the gaps gives zero-width columns, not negative ones.
        // Example: width 312 with weights 1, 1, 2 leaves 288 usable, split as 72, 72, 144.
        var usable = Math.Max(0, width - ColumnGap * (_weights.Length - 1));
        var total = _weights.Sum();
        return _weights.Select(weight => usable * weight / total).ToArray();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = availableSize.Width;
        // Arrange reads this choice instead of deciding again, so the arrange pass follows the
        // mode of the last measure.
        InColumns = Fits(width);
        if (InColumns)
        {
            if (!double.IsFinite(width))
            {
                double x = 0, height = 0;
                foreach (Control child in Children)
                {
                    child.Measure(Size.Infinity);
                    x += child.DesiredSize.Width;
                    height = Math.Max(height, child.DesiredSize.Height);
                }
                return new Size(x + ColumnGap * Math.Max(0, Children.Count - 1), height);
            }
            var widths = ColumnWidths(width);
            double desired = 0;
            for (var i = 0; i < Children.Count; i++)
            {
                // Children beyond the number of weights get zero width.
                Children[i].Measure(new Size(i < widths.Length ? widths[i] : 0, double.PositiveInfinity));
                desired = Math.Max(desired, Children[i].DesiredSize.Height);
            }
            return new Size(width, desired);
        }
        if (_heading)
        {
            // A wrapped table's header must take no room: it pairs with nothing.
            foreach (Control child in Children)
            {
                // Measured at zero size so their desired size is zero too.
                child.Measure(default);
            }
            return default;
        }
        return Flow(width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InColumns)
        {
            var widths = ColumnWidths(finalSize.Width);
            double x = 0;
            for (var i = 0; i < Children.Count; i++)
            {
                var slice = i < widths.Length ? widths[i] : 0;
                Children[i].Arrange(new Rect(x, 0, slice, finalSize.Height));
                x += slice + ColumnGap;
            }
            return finalSize;
        }
        if (_heading)
        {
            foreach (Control child in Children)
            {
                child.Arrange(default);
            }
            return finalSize;
        }
        Flow(finalSize.Width, arrange: true);
        return finalSize;
    }

    /// <summary>
    /// Cells are placed in reading order, a line breaking when the next cell would
    /// pass the right edge; hidden or empty cells take no place and LineGap
    /// separates the lines. Each cell is bounded by the available width.
    /// </summary>
    private Size Flow(double width, bool arrange)
    {
        double x = 0, y = 0, lineHeight = 0;
        foreach (Control child in Children)
        {
            // The arrange pass reuses the desired sizes from measure instead of measuring again.
            if (!arrange)
            {
                child.Measure(new Size(width, double.PositiveInfinity));
            }
            var childWidth = Math.Min(child.DesiredSize.Width, width);
            if (!child.IsVisible || childWidth <= 0)
            {
                if (arrange)
                {
                    child.Arrange(default);
                }
                continue;
            }
            // The x > 0 test keeps the first cell of a line on that line, so a cell as wide as the
            // whole line never leaves an empty line above it.
            if (x > 0 && x + childWidth > width)
            {
                y += lineHeight + LineGap;
                x = 0;
                lineHeight = 0;
            }
            if (arrange)
            {
                child.Arrange(new Rect(x, y, childWidth, child.DesiredSize.Height));
            }
            x += childWidth + ColumnGap;
            lineHeight = Math.Max(lineHeight, child.DesiredSize.Height);
        }
        return new Size(width, y + lineHeight);
    }
}
