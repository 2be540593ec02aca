using System.Globalization;


namespace LanteZo.Terminal;

/// <summary>
/// One role, resolved to terminal colours and attributes.
/// </summary>
internal readonly record struct RoleStyle(
    TermColor Foreground,
    TermColor Background,
    bool Bold = false,
    bool Underline = false,
    bool Reverse = false,
    bool Italic = false)
{
    /// <summary>Terminal defaults, no attributes.</summary>
    internal static readonly RoleStyle Plain = new(TermColor.Default, TermColor.Default);

    /// <summary>"#FFFFFF/#2A3356 +bold" — colours, then attributes.</summary>
    public override string ToString() =>
        $"{Foreground}/{Background}" +
        (Bold ? " +bold" : "") + (Underline ? " +underline" : "") +
        (Reverse ? " +reverse" : "") + (Italic ? " +italic" : "");

    /// <summary>The SGR parameter list for this style, leading CSI excluded.</summary>
    internal string Sgr()
    {
        // Attributes come first, then foreground and background, which are always written, so a
        // Default colour still emits 39 or 49.
        var p = new List<string>();
        if (Bold) p.Add("1");
        if (Italic) p.Add("3");
        if (Underline) p.Add("4");
        if (Reverse) p.Add("7");
        // Example: bold, foreground index 9 and default background give "1;91;49", since 9 is
        // bright: 90 + (9 & 7) = 91.
        p.Add(Fg(Foreground, true));
        p.Add(Fg(Background, false));
        return string.Join(';', p);
    }

    /// <summary>The foreground or background SGR parameters for one colour.</summary>
    internal static string Fg(TermColor color, bool foreground) => color.Kind switch
    {
        TermColorKind.Default => foreground ? "39" : "49",
        TermColorKind.Indexed => (((color.Value < 8)
            ? (foreground ? 30 : 40) : (foreground ? 90 : 100)) + (color.Value & 7))
            .ToString(CultureInfo.InvariantCulture),
        _ => (foreground ? "38;2;" : "48;2;") + color.Rgb.R + ";" + color.Rgb.G + ";" + color.Rgb.B,
    };
}
