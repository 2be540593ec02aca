/*
 * Turns a command id into a fresh 16-unit stroked path control for menus and toolbars. Create
 * looks first in ById for the exact id, then in ByGroup for its group, and falls back to the dots
 * glyph, so every id gets some glyph. Both tables are static and only read after they are built.
 * Each call makes a new Path, because one control can have only one parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace LanteZo.App.Services;

/// <summary>
/// The 16-pixel glyph of a command in menus and compact toolbars. A command without a glyph of
/// its own takes the glyph of its group (the part of its id before the dot).
/// </summary>
internal static class MenuIconFactory
{
    /// <summary>
    /// Path data on a 16-by-16 box; Stretch.Uniform scales it to the control's size.
    /// </summary>
    private const string Folder = "M1,3 L6,3 L7.5,4.5 L15,4.5 L15,13 L1,13 Z";
    private const string Page = "M3,1 L10,1 L13,4 L13,15 L3,15 Z M10,1 L10,4 L13,4";
    private const string Copy = "M5,1 L13,1 L13,11 L5,11 Z M3,4 L3,14 L11,14";
    /// <summary>
    /// Each circle is an arc that ends 0.01 short of its start, because an SVG arc whose end equals
    /// its start draws nothing.
    /// </summary>
    private const string Magnifier = "M6.5,1.5 A5,5 0 1 1 6.49,1.5 Z M10,10 L15,15";
    private const string Pie = "M8,1 A7,7 0 1 1 1,8 L8,8 Z M9.5,0.5 A6.5,6.5 0 0 1 15.5,6.5 L9.5,6.5 Z";
    private const string Dots = "M2,8 A1.5,1.5 0 1 1 2.01,8 Z M8,8 A1.5,1.5 0 1 1 8.01,8 Z M14,8 A1.5,1.5 0 1 1 14.01,8 Z";
    private const string Check = "M2,8 L6,12 L14,3";
    private const string Arrow = "M1,8 L13,8 M9,4 L13,8 L9,12";
    private const string Columns = "M1,2 L15,2 L15,14 L1,14 Z M8,2 L8,14";
    private const string Gear = "M8,5 A3,3 0 1 1 7.99,5 Z M8,0.5 L8,3 M8,13 L8,15.5 M0.5,8 L3,8 M13,8 L15.5,8 M2.7,2.7 L4.5,4.5 M11.5,11.5 L13.3,13.3 M2.7,13.3 L4.5,11.5 M11.5,4.5 L13.3,2.7";
    private const string Tab = "M1,5 L1,14 L15,14 L15,5 Z M1,5 L1,2 L7,2 L8,5";
    private const string Terminal = "M1,2 L15,2 L15,14 L1,14 Z M3,6 L6,8 L3,10 M7,11 L11,11";
    private const string Globe = "M8,1 A7,7 0 1 1 7.99,1 Z M1,8 L15,8 M8,1 C4,5 4,11 8,15 M8,1 C12,5 12,11 8,15";
    private const string Recover = "M3,8 A5,5 0 1 0 5,4 M5,1 L5,4 L2,4";
    private const string Key = "M5,5 A3.5,3.5 0 1 1 4.99,5 Z M7.5,7.5 L15,15 M12,12 L14,10";

    /// <summary>
    /// Ordinal keys are case-sensitive: "File.copy" matches no entry here and no group either, so
    /// it gets the dots.
    /// </summary>
    private static readonly Dictionary<string, string> ById = new(StringComparer.Ordinal)
    {
        ["tools.diskSpace"] = Pie,
        ["tools.findDeleted"] = Recover,
        ["menu.more"] = Dots,
        ["clipboard.copyPaths"] = Copy,
        ["file.contextMenu"] = Dots,
        ["file.properties"] = Gear,
        ["file.permissionsOwnership"] = Key,
        ["file.view"] = Magnifier,
        ["file.copy"] = Copy,
        ["file.move"] = Arrow,
        ["file.mkdir"] = Folder,
        ["app.settings"] = Gear,
        ["view.columns"] = Columns,
    };

    private static readonly Dictionary<string, string> ByGroup = new(StringComparer.Ordinal)
    {
        ["file"] = Page,
        ["clipboard"] = Copy,
        ["search"] = Magnifier,
        ["mark"] = Check,
        ["nav"] = Arrow,
        ["navigate"] = Arrow,
        ["panel"] = Columns,
        ["view"] = Columns,
        ["sort"] = Columns,
        ["tab"] = Tab,
        ["app"] = Gear,
        ["tools"] = Gear,
        ["terminal"] = Terminal,
        ["cmdline"] = Terminal,
        ["net"] = Globe,
        ["compare"] = Columns,
        ["registry"] = Key,
        ["hex"] = Page,
        ["menu"] = Dots,
    };

    /// <summary>The glyph of a command id; an id of no known group gets the generic dots.</summary>
    internal static Control Create(string id)
    {
        // The exact id wins over its group: "file.copy" gets Copy, not the Page of the file group.
        string? data = ById.GetValueOrDefault(id);
        if (data is null)
        {
            // The first dot splits, so "a.b.c" falls under the group "a".
            int dot = id.IndexOf('.');
            // dot > 0 skips a leading dot; an id with no dot is looked up whole, so "menu" finds
            // Dots.
            data = ByGroup.GetValueOrDefault(dot > 0 ? id[..dot] : id) ?? Dots;
        }
        // Drawn as lines in the text colour, so the glyph follows the theme and the item's state.
        var glyph = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.4,
        };
        // Binding, not a one-time copy, keeps the stroke in step when the inherited foreground
        // changes later.
        glyph.Bind(Shape.StrokeProperty, glyph.GetObservable(TextElement.ForegroundProperty));
        return glyph;
    }
}
