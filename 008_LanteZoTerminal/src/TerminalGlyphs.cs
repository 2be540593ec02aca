namespace LanteZo.Terminal;

/// <summary>How much of the glyph repertoire the terminal is trusted to draw, widest first.</summary>
internal enum GlyphTier
{
    /// <summary>Every glyph, eighth blocks included.</summary>
    Full,
    /// <summary>The glyphs every UTF-8 console font carries: box drawing, arrows, full blocks.</summary>
    Safe,
    /// <summary>A CJK locale: East Asian Ambiguous glyphs are drawn wide.</summary>
    Cjk,
    /// <summary>Only glyphs of one sure cell; ambiguous ones are avoided.</summary>
    Narrow,
    /// <summary>Box drawing is as far as the font goes; no block or braille glyphs.</summary>
    BoxDrawing,
    /// <summary>Braille patterns are as far as the font goes.</summary>
    BraillePatterns,
    /// <summary>Only ASCII.</summary>
    Ascii,
}

/// <summary>The glyphs the pages draw, in the tier the terminal was found to take.</summary>
internal static class TerminalGlyphs
{
    /// <summary>The tier detected at start; raised to Narrow when the terminal says it draws ambiguous glyphs wide.</summary>
    internal static GlyphTier Tier { get; set; } = GlyphTier.Full;

    /// <summary>Whether the program runs on the Linux virtual console (TERM=linux).</summary>
    internal static bool LinuxConsole { get; set; }

    private static bool Plain => TerminalText.NarrowGlyphs || Tier is GlyphTier.Ascii;

    internal static string Ellipsis => Plain || LinuxConsole ? "..." : "…";

    internal static string VerticalLine => Plain ? "|" : "│";

    internal static string Rule => Plain ? "-" : "─";

    internal static string Continued => Plain ? ">" : "→";

    internal static string MoreBothWays => Plain ? ":" : "↕";

    internal static string Refreshing => Plain ? " (refreshing)" : " ↻";

    /// <summary>The sort direction mark after a column name.</summary>
    internal static string SortArrow(bool descending) => Plain ? (descending ? " v" : " ^") : descending ? "↓" : "↑";

    /// <summary>Left blocks by eighths of a cell, index 1 to 7 (0 and 8 are drawn as blank and full).</summary>
    internal static readonly string[] Eighths = [" ", "▏", "▎", "▍", "▌", "▋", "▊", "▉", "█"];

    /// <summary>
    /// Horizontal box-drawing in the form a tier draws: heavy rules fall back to light ones where
    /// only the safe set is trusted, and to '-' and '|' where box drawing is not.
    /// </summary>
    internal static string Structure(string glyphs, GlyphTier tier)
    {
        if (tier is GlyphTier.Ascii or GlyphTier.Narrow)
        {
            return string.Create(glyphs.Length, glyphs, static (span, text) =>
            {
                for (var i = 0; i < text.Length; i++)
                    span[i] = text[i] switch { '─' or '━' or '═' => '-', '│' or '┃' or '║' => '|', var c => c };
            });
        }

        return tier is GlyphTier.Full or GlyphTier.Cjk ? glyphs
            : glyphs.Replace('━', '─').Replace('┃', '│');
    }

    /// <summary>
    /// The tier from the environment: LANTEZO_GLYPHS first, then the charset, the Linux console, a CJK
    /// locale and a hidden Windows pseudo console.
    /// </summary>
    internal static (GlyphTier Tier, string Why) Detect(Func<string, string?> env, bool utf8, bool windows, bool hiddenHost)
    {
        var chosen = env("LANTEZO_GLYPHS")?.Trim();
        if (!string.IsNullOrEmpty(chosen))
        {
            GlyphTier? named = chosen.ToLowerInvariant() switch
            {
                "full" => GlyphTier.Full,
                "safe" => GlyphTier.Safe,
                "cjk" => GlyphTier.Cjk,
                "narrow" => GlyphTier.Narrow,
                "box" or "boxdrawing" => GlyphTier.BoxDrawing,
                "braille" or "braillepatterns" => GlyphTier.BraillePatterns,
                "ascii" => GlyphTier.Ascii,
                _ => null,
            };
            if (named is { } tier)
                return (tier, "LANTEZO_GLYPHS=" + chosen);
        }

        if (!utf8)
            return (GlyphTier.Ascii, "the locale is not UTF-8");
        if (env("TERM") == "linux")
            return (GlyphTier.Safe, "the Linux console");
        var locale = new[] { "LC_ALL", "LC_CTYPE", "LANG" }.Select(env).FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? "";
        if (locale.StartsWith("ja", StringComparison.OrdinalIgnoreCase) || locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || locale.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
            return (GlyphTier.Cjk, "a CJK locale (" + locale + ")");
        if (windows && hiddenHost)
            return (GlyphTier.Safe, "a hidden Windows pseudo console");
        return (GlyphTier.Full, "default");
    }
}
