/*
 * Shared dialog helpers: string templates that wrap text, a binding that applies the wrapping
 * template only to string content, a helper that scrolls a control into vertical view, and a
 * factory for wrapping rows of action controls.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace LanteZo.App.Controls;

internal static class DialogLayout
{
    /// <summary>
    /// AccessText also processes access-key markers in the text.
    /// </summary>
    internal static readonly IDataTemplate WrappingText = new FuncDataTemplate<string>((text, _) => new AccessText
    {
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    });

    internal static readonly IDataTemplate WrappingListText = new FuncDataTemplate<string>((text, _) =>
        new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

    internal static void RevealVertically(ScrollViewer scroll, Control target)
    {
        // A target taller than the viewport is left alone, since it cannot fit.
        if (target.Bounds.Height > scroll.Viewport.Height)
            return;
        var presenter = scroll.GetVisualDescendants().OfType<ScrollContentPresenter>().FirstOrDefault();
        if (presenter is null || target.TranslatePoint(default, presenter) is not { } point)
            return;
        // Scrolls up by the overshoot above the top, or down by the overflow past the bottom; with
        // presenter height 300, a target at Y 280 that is 40 high gives 20.
        var adjustment = point.Y < 0 ? point.Y : Math.Max(0, point.Y + target.Bounds.Height - presenter.Bounds.Height);
        if (Math.Abs(adjustment) > 0.5)
            scroll.Offset = new(scroll.Offset.X, Math.Clamp(scroll.Offset.Y + adjustment, 0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height)));
    }

    internal static Binding StringContentTemplate()
    {
        // Any content that is not a string gets a null template.
        return new Binding("Content")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
            Converter = new FuncValueConverter<object?, IDataTemplate?>(content => content is string ? WrappingText : null)
        };
    }

    internal static WrapPanel Actions(params Control[] controls)
    {
        var panel = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        foreach (var control in controls)
            panel.Children.Add(control);
        return panel;
    }
}
