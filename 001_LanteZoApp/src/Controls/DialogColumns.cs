/*
 * Shows two controls side by side in equal star columns when measured at 640 or more wide, and
 * otherwise stacks the second under the first in one column; the grid definitions are rebuilt only
 * when that choice flips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace LanteZo.App.Controls
{
    internal sealed class DialogColumns : Grid
    {
        private readonly Control _second;
        /// <summary>
        /// Null until the first measure, so the first pass always sets up the layout.
        /// </summary>
        private bool? _wide;

        internal DialogColumns(Control first, Control second)
        {
            _second = second;
            Children.Add(first);
            Children.Add(second);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            bool wide = availableSize.Width >= 640;
            if (_wide != wide)
            {
                _wide = wide;
                ColumnDefinitions = new ColumnDefinitions(wide ? "*,*" : "*");
                RowDefinitions = new RowDefinitions(wide ? "Auto" : "Auto,Auto");
                ColumnSpacing = 24;
                RowSpacing = 12;
                SetColumn(_second, wide ? 1 : 0);
                SetRow(_second, wide ? 0 : 1);
            }
            return base.MeasureOverride(availableSize);
        }
    }
}
