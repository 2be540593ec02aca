/*
 * Lays out label and field pairs: at 640 or more width each label sits in a 200-wide column beside
 * its field, and below that width the label takes its own row above the field. A row with an empty
 * label gets no label, only the field, which spans both columns in wide mode. The constructor
 * starts the layout narrow, and measure redoes it only when the width crosses the threshold.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace LanteZo.App.Controls;

internal sealed class DialogForm : Grid
{
    private readonly (TextBlock? Label, Control Field)[] _rows;
    private bool? _wide;

    internal DialogForm(params (string Label, Control Content)[] rows)
    {
        _rows = rows.Select(row =>
        {
            TextBlock? label = row.Label.Length == 0 ? null : new TextBlock
            {
                Text = row.Label,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (label is not null)
            {
                Children.Add(label);
                // A name already set on the field is kept; the label still becomes its labeled-by
                // element.
                if (string.IsNullOrEmpty(AutomationProperties.GetName(row.Content)))
                    AutomationProperties.SetName(row.Content, row.Label);
                AutomationProperties.SetLabeledBy(row.Content, label);
            }
            Children.Add(row.Content);
            return (label, row.Content);
        }).ToArray();
        SetLayout(wide: false);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        SetLayout(availableSize.Width >= 640);
        return base.MeasureOverride(availableSize);
    }

    private void SetLayout(bool wide)
    {
        if (_wide == wide)
            return;
        _wide = wide;
        ColumnDefinitions = new ColumnDefinitions(wide ? "200,*" : "*");
        RowDefinitions.Clear();
        // Example: rows ("Name", box) and ("", check) give, when narrow, row 0 label, row 1 box,
        // row 2 check; when wide, row 0 label and box, row 1 check spanning both columns.
        var row = 0;
        foreach (var (label, field) in _rows)
        {
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            if (label is not null)
            {
                SetRow(label, row);
                label.Margin = wide ? new Thickness(0, 6, 12, 4) : new Thickness(0, 8, 0, 2);
                if (!wide)
                {
                    ++row;
                    RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                }
            }
            SetRow(field, row++);
            SetColumn(field, wide && label is not null ? 1 : 0);
            SetColumnSpan(field, wide && label is null ? 2 : 1);
            field.Margin = new Thickness(0, 4);
        }
    }
}
