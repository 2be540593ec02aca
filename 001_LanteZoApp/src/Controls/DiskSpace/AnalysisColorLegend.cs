using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Controls.DiskSpace;

/// <summary>
/// The key of the chart colours for the chosen colour dimension: one swatch and caption per
/// colour, in the colours the charts use.
/// </summary>
internal sealed class AnalysisColorLegend : WrapPanel
{
    private static readonly (string Key, string Label)[] Depth =
    [
        ("depth-0", "Top level"), ("depth-1", "1–2 levels down"), ("depth-3", "3–5 levels down"),
        ("depth-6", "6–10 levels down"), ("depth-11", "11 or more levels down"),
    ];

    private static readonly (string Key, string Label)[] Types =
    [
        ("folder", "Folders"), ("text", "Text"), ("code", "Code"), ("image", "Images"), ("audio", "Audio"),
        ("video", "Video"), ("archive", "Archives"), ("executable", "Programs"), ("document", "Documents"),
        ("other-type", "Other types"),
    ];

    private static readonly (string Key, string Label)[] Ages =
    [
        ("age-7", "Within 7 days"), ("age-30", "Within 30 days"), ("age-180", "Within 180 days"),
        ("age-365", "Within a year"), ("age-old", "Older than a year"), ("age-future", "After the observation"),
    ];

    private static readonly (string Key, string Label)[] Changes =
    [
        ("growth-up", "Grew"), ("growth-down", "Shrank"), ("growth-added", "Added"), ("growth-removed", "Removed"),
        ("growth-moved", "Moved"), ("growth-attribution", "Attribution changed"), ("growth-stable", "Unchanged"),
        ("growth-unknown", "Change unknown"),
    ];

    private static readonly (string Key, string Label)[] Always =
    [
        ("unknown", "Not fully measured"), ("shared", "Shared with other paths"), ("other", "Other small items"),
    ];

    private AnalysisColorDimension? _shown;
    private DateTimeOffset _observed;

    internal AnalysisColorLegend()
    {
        ItemSpacing = 10;
        LineSpacing = 4;
        AutomationProperties.SetName(this, "Chart colour key");
        ThemeManager.ThemeChanged += Redraw;
        DetachedFromVisualTree += (_, _) => ThemeManager.ThemeChanged -= Redraw;
        AttachedToVisualTree += (_, _) => { ThemeManager.ThemeChanged -= Redraw; ThemeManager.ThemeChanged += Redraw; };
    }

    /// <summary>The chooser of the colour dimension, its items in the order of the dimensions.</summary>
    internal static ComboBox CreateSelector()
    {
        var selector = new ComboBox
        {
            ItemsSource = new[] { "Colour by depth", "Colour by file type", "Colour by modification age", "Colour by change" },
            SelectedIndex = (int)AnalysisColorDimension.FileType,
            MinWidth = 150,
        };
        AutomationProperties.SetName(selector, "Chart colours");
        return selector;
    }

    /// <summary>Shows the key of a dimension; ages are relative to when the analysis observed.</summary>
    internal void SetView(AnalysisColorDimension dimension, DateTimeOffset observedUtc)
    {
        if (_shown == dimension && _observed == observedUtc) return;
        _shown = dimension;
        _observed = observedUtc;
        Redraw();
    }

    private void Redraw()
    {
        Children.Clear();
        if (_shown is not { } dimension) return;
        var entries = dimension switch
        {
            AnalysisColorDimension.HierarchyDepth => Depth,
            AnalysisColorDimension.FileType => Types,
            AnalysisColorDimension.ModifiedAge => Ages,
            _ => Changes,
        };
        ThemePalette palette = ThemeManager.Current;
        foreach (var (key, label) in entries.Concat(Always)) Children.Add(Entry(key, label, palette));
        if (dimension == AnalysisColorDimension.ModifiedAge)
        {
            Children.Add(new TextBlock
            {
                Text = "Ages counted from " + _observed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                Opacity = 0.8,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
    }

    private static Control Entry(string key, string label, ThemePalette palette)
    {
        var paint = AnalysisChartPalette.For(key, palette);
        var entry = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new Border
                {
                    Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(paint.Fill),
                    BorderBrush = new SolidColorBrush(paint.Border), BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        AutomationProperties.SetName(entry, label);
        return entry;
    }
}
