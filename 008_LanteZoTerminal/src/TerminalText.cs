using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Wcwidth;
using LanteZo.Core.Compare;

namespace LanteZo.Terminal;

/// <summary>Shared escaping and viewport helpers for terminal evidence.</summary>
internal static class TerminalText
{
    internal static string Evidence(string value) => Evidence(value, readable: false);

    internal static string Evidence(string value, bool readable)
    {
        // Fast path: printable ASCII without a backslash needs no escaping. DEL and everything
        // above '~' take the slow path.
        var simple = true;
        foreach (var character in value)
            if (character < 0x20 || character > '~' || character == '\\')
            {
                simple = false;
                break;
            }
        if (simple)
            return value;
        // Escape per scalar first, in logical order, then reorder the finished units: reordering first would collapse
        // embedded NUL or line separators before they are escaped.
        var units = new List<TerminalUnicode.Unit>(value.Length);
        var rightToLeft = false;
        var unsafeStart = 0;
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsHighSurrogate(value[index]) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                index++;
            else if (char.IsSurrogate(value[index]))
            {
                AddEvidenceUnits(units, value[unsafeStart..index], readable, ref rightToLeft);
                units.Add(new TerminalUnicode.Unit("\\u{" + ((int)value[index]).ToString("X") + '}', true));
                unsafeStart = index + 1;
            }
        }

        AddEvidenceUnits(units, value[unsafeStart..], readable, ref rightToLeft);
        // Reordering happens only when a unit shown as itself is right-to-left. Escaped units
        // never set the flag, so escaped Hebrew text stays in logical order.
        var order = rightToLeft ? TerminalUnicode.VisualOrder(units) : units;
        var escaped = new StringBuilder(value.Length + 8);
        foreach (var unit in order)
            escaped.Append(unit.Text);
        return escaped.ToString();
    }

    private static void AddEvidenceUnits(List<TerminalUnicode.Unit> units, string value, bool readable, ref bool rightToLeft)
    {
        foreach (var grapheme in Graphemes(value))
            if (ShowsAsItself(grapheme, readable))
            {
                units.Add(new TerminalUnicode.Unit(grapheme, false));
                rightToLeft |= IsRightToLeftElement(grapheme);
            }
            else
            {
                var escaped = new StringBuilder(grapheme.Length * 6);
                AppendEscaped(escaped, grapheme);
                units.Add(new TerminalUnicode.Unit(escaped.ToString(), true));
            }
    }

    /// <summary>
    /// Right-to-left graphemes show as themselves only when names are reordered; in every other
    /// mode they are escaped.
    /// </summary>
    private static bool ShowsAsItself(string element, bool readable) => IsVisibleElement(element)
        && (!AsciiOnly || element.All(character => character < 127))
        && !IsConsoleEllipsis(element)
        && (readable || !IsAmbiguousWideElement(element))
        && (RightToLeft == RightToLeftNames.Reorder || !IsRightToLeftElement(element));

    // Consoles commonly substitute U+FFFD for the ellipsis (the first byte of its UTF-8 sequence) or cut mid-sequence,
    // either way producing a replacement character baked into the screen buffer that the application cannot remove.
    private static bool IsConsoleEllipsis(string element) => TerminalGlyphs.LinuxConsole && element.Contains('…');

    /// <summary>An evidence unit whose first scalar is right-to-left: Hebrew or Arabic letters, or Arabic digits.</summary>
    internal static bool IsRightToLeftElement(string element) => element.Length > 0 && element[0] >= 0x0590
        && TerminalUnicode.ClassOf(TerminalUnicode.FirstCode(element)) is
            BidiClass.R or BidiClass.AL or BidiClass.AN;

    internal static bool AsciiOnly { get; set; }
    internal static bool AmbiguousWide { get; set; }
    internal static bool GraphemeClusters { get; set; }
    /// <summary>Whether hints and status lines should avoid East Asian ambiguous glyphs as well as ASCII-only forms.</summary>
    internal static bool NarrowGlyphs => AsciiOnly || AmbiguousWide
        || TerminalGlyphs.Tier is GlyphTier.BraillePatterns or GlyphTier.BoxDrawing;
    internal static bool NoColor { get; set; }

    /// <summary>How names in right-to-left scripts are shown; reordered for a left-to-right terminal by default.</summary>
    internal static RightToLeftNames RightToLeft { get; set; } = RightToLeftNames.Reorder;

    /// <summary>A right arrow, or its ASCII form where glyphs are narrow.</summary>
    internal static string Arrow => NarrowGlyphs ? "->" : "→";

    /// <summary>What the environment calls its bin: the Recycle Bin and Recycle are Windows; the Trash and Trash
    /// everywhere else.</summary>
    internal static string TheBin => OperatingSystem.IsWindows() ? "the Recycle Bin" : "the Trash";
    internal static string BinKey => OperatingSystem.IsWindows() ? "Recycle" : "Trash";

    /// <summary>What is wrong with a name taken from the keyboard that cannot become a file name, for the status line.
    ///<para>A control character (Enter, a stray control byte) in a typed name is refused up front rather than going on to fail opaquely, or, where the file system stores it, to be created.</para>
    ///</summary>
    internal static string? ControlNameProblem(string name)
    {
        // The position is one-based and the code at least four hex digits, for example U+000A at
        // position 3.
        for (var index = 0; index < name.Length; index++)
            if (char.IsControl(name[index]))
                return $"Names with control characters are refused (U+{(int)name[index]:X4} at position {index + 1}); they cannot be typed or shown safely.";
        return null;
    }

    /// <summary>Replaces each known symbol with a plain ASCII form and any other non-ASCII character with '?'.</summary>
    internal static string AsciiSymbols(string text)
    {
        // Each UTF-16 unit is mapped on its own, so an astral scalar becomes "??". Controls below
        // 127 pass through unchanged.
        if (text.All(character => character < 127))
            return text;
        var result = new StringBuilder(text.Length);
        foreach (var character in text)
            result.Append(character switch
            {
                '─' or '━' or '–' or '—' or '·' => '-',
                '│' or '┃' => '|',
                '→' or '›' or '↳' => '>',
                '←' or '‹' => '<',
                '↑' or '▲' => '^',
                '↓' or '▼' => 'v',
                '…' => '.',
                '⋮' => ':',
                '≈' => '~',
                '×' => 'x',
                '•' => '*',
                '█' or '▌' or '▉' or '▊' or '▋' or '▎' or '▍' or '▏' => '#',
                '░' => '.',
                '↻' => 'R',
                '✓' => '+',
                _ when character < 127 => character,
                _ => '?'
            });
        return result.ToString();
    }

    internal static string? CharsetOption { get; set; }

    internal static bool? CharsetOverride(string? option, string? environment)
    {
        // The option is checked before the environment. A value that is neither UTF-8 nor ASCII
        // falls through to the next source, and null means neither decided.
        foreach (var choice in new[] { option, environment })
        {
            switch (choice?.Trim().ToLowerInvariant())
            {
                case "utf-8" or "utf8":
                    return true;
                case "ascii":
                    return false;
            }
        }
        return null;
    }

    /// <summary>Whether the encoding in the locale environment (POSIX LC_ALL, LC_CTYPE or LANG) is UTF-8. Windows
    /// terminals are assumed UTF-8; elsewhere, where the encoding cannot be determined, ASCII is assumed.
    ///<para><see cref="CharsetOverride"/> settles it first, from the configured option or the LANTEZO_CHARSET
    /// variable.</para>
    ///</summary>
    internal static bool LocaleIsUtf8()
    {
        // An override is checked before the platform, so "ascii" applies on Windows too.
        if (CharsetOverride(CharsetOption, Environment.GetEnvironmentVariable("LANTEZO_CHARSET")) is { } decided)
            return decided;
        if (OperatingSystem.IsWindows())
            return true;
        // The first non-empty variable decides, in POSIX precedence, even when it names no UTF-8:
        // "C" gives false and "en_US.UTF-8" gives true.
        foreach (var variable in new[] { "LC_ALL", "LC_CTYPE", "LANG" })
        {
            var locale = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(locale))
                return locale.Contains("UTF-8", StringComparison.OrdinalIgnoreCase)
                    || locale.Contains("utf8", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>A copy of the culture that carries the invariant number format, so numbers read the same wherever they
    /// are written, while everything else stays the culture's.</summary>
    internal static CultureInfo WithInvariantNumbers(CultureInfo culture)
    {
        // A culture from CurrentCulture may be read-only, and NumberFormat cannot be set on one,
        // so a copy is changed instead.
        var numbers = (CultureInfo)culture.Clone();
        numbers.NumberFormat = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
        return numbers;
    }

    /// <summary>Sets the process culture, and the default for new threads, to a copy with the invariant number
    /// format.</summary>
    internal static void UseInvariantNumbers()
    {
        var numbers = WithInvariantNumbers(CultureInfo.CurrentCulture);
        // Both are set so new threads and the current thread format numbers alike.
        CultureInfo.DefaultThreadCurrentCulture = numbers;
        CultureInfo.CurrentCulture = numbers;
    }

    /// <summary>The cause to show about a filesystem error: outside Windows, where an I/O error carries a small OS
    /// error code, the system's description of that code is appended unless the message already names it.
    ///</summary>
    internal static string Reason(this Exception error)
    {
        var message = error.Message;
        // A small positive HResult on an I/O error is taken as a raw OS error code. Its
        // description is added once, as "message: description." with the message's own trailing
        // dots trimmed.
        if (!OperatingSystem.IsWindows() && error is IOException { HResult: > 0 and < 0x1000 } io)
        {
            var description = Marshal.GetPInvokeErrorMessage(io.HResult);
            if (description.Length > 0 && !message.Contains(description, StringComparison.OrdinalIgnoreCase))
                message = message.TrimEnd('.') + ": " + description + ".";
        }
        return message;
    }

    /// <summary>Fits a grapheme sequence into at most width terminal cells.</summary>
    internal static string NameCell(string shown, int width)
    {
        if (width <= 0)
            return "";
        var total = Width(shown);
        if (total <= width)
            return shown;
        var cut = CutMark;
        var available = width - Width(cut);
        // A cut mark with fewer than two cells left beside it would say nothing, so the plain cut
        // is used.
        if (available < 2)
            return Cell(shown, width);
        var dot = shown.LastIndexOf('.');
        var extension = dot <= 0 ? 0 : Width(shown[dot..]);
        // Worked numbers: with width 20 and a one-cell "…", 19 cells are available. The head
        // minimum is 6, and for ".pdf" the tail is max(9, 4 + 3) = 9, so 10 cells of the front,
        // the mark, and 9 of the end give 20.
        var head = Math.Max(1, available / 3);
        // Clamping to available - head keeps at least head cells before the mark. A leading dot,
        // as in a hidden name, counts as no extension.
        var tail = Math.Clamp(Math.Max(available / 2, extension + 3), head, available - head);
        return SliceCells(shown, 0, available - tail) + cut + SliceCells(shown, total - tail, tail);
    }

    /// <summary>The substring of graphemes whose cells lie within the window: a multi-cell grapheme at its edges
    /// is dropped rather than cut, because a grapheme part could otherwise be emitted as an orphan and displayed as a
    /// replacement character.</summary>
    internal static string SliceCells(string text, int column, int cells)
    {
        var result = new StringBuilder();
        var at = 0;
        foreach (var element in Graphemes(text))
        {
            var width = ElementWidth(element);
            // A grapheme is kept only if all of its cells lie inside the window. A wide grapheme
            // straddling either edge is dropped, so the result can be a cell narrower than asked.
            if (at >= column && at + width <= column + cells)
                result.Append(element);
            at += width;
            if (at >= column + cells)
                break;
        }
        return result.ToString();
    }

    internal static string Cell(string text, int width)
    {
        if (width <= 0)
            return "";
        if (Width(text) <= width)
            return text;
        // Three cells go to "..." only above width 3; at 3 or less the text is cut bare. For
        // example, at width 10 seven cells of text are followed by the dots.
        var gap = width <= 3 ? width : width - 3;
        var used = 0;
        var result = new StringBuilder();
        foreach (var character in Graphemes(text))
        {
            var charWidth = ElementWidth(character);
            if (used + charWidth > gap)
                break;
            result.Append(character);
            used += charWidth;
        }
        if (width > 3)
            result.Append("...");
        return result.ToString();
    }

    /// <summary>A viewport of a row, at the given horizontal position, for a window narrower than the row: the cut edges
    /// are marked with ‹/› when the row has more beyond them.</summary>
    internal static string PanCells(string text, int start, int width)
    {
        var total = Width(text);
        var cutBefore = start > 0 && SliceCells(text, 0, Math.Min(start, total)).Trim().Length > 0;
        var cutAfter = total > start + width;
        // The ‹ takes the first cell of the window, so the slice starts one cell later. Leading
        // blanks alone do not count as a cut.
        var first = start + (cutBefore ? 1 : 0);
        // Worked numbers: start 10, width 20, text beyond both edges: the slice covers cells 11 to
        // 28, 18 cells, plus ‹ and › gives 20.
        var room = Math.Max(0, width - (cutBefore ? 1 : 0) - (cutAfter ? 1 : 0));
        return (cutBefore ? "‹" : "") + SliceCells(text, first, room) + (cutAfter ? "›" : "");
    }

    /// <summary>Pads text on its right to at least width terminal cells.</summary>
    internal static string PadCell(string text, int width)
        => text + new string(' ', Math.Max(0, width - Width(text)));

    /// <summary>Shows the end of text within at most width terminal cells, keeping a leading ASCII quote when present.</summary>
    internal static string TailCell(string text, int width)
    {
        if (width <= 0)
            return "";
        if (Width(text) <= width)
            return text;
        if (width <= 3)
            return Cell(text, width);
        // The quote is kept only when at least one cell besides it and the dots remains.
        var quote = text[0] == '"' && width > 4 ? "\"" : "";
        var graphemes = Graphemes(text).ToArray();
        var used = quote.Length + 3;
        var start = graphemes.Length;
        // The first grapheme is never taken into the tail, so a kept quote is not shown twice.
        while (start > 1 && used + ElementWidth(graphemes[start - 1]) <= width)
            used += ElementWidth(graphemes[--start]);
        return quote + "..." + string.Concat(graphemes[start..]);
    }

    internal static int Width(string text)
    {
        var cells = 0;
        foreach (var character in Graphemes(text))
            cells += ElementWidth(character);
        return cells;
    }

    /// <summary>A byte count in binary units (1024): exact bytes below a kibibyte, otherwise the largest fitting unit
    /// with one decimal below 100.</summary>
    internal static string Bytes(long bytes)
    {
        if (bytes < 1024)
            return bytes.ToString("N0", CultureInfo.InvariantCulture) + " B";
        string[] units = { "KiB", "MiB", "GiB", "TiB", "PiB", "EiB" };
        double value = bytes;
        var unit = -1;
        // The unit stops at EiB, which covers every long. For example, 1536 gives "1.5 KiB" and
        // 150 MiB gives "150 MiB".
        for (; value >= 1024 && unit < units.Length - 1; value /= 1024, unit++)
        {
        }
        return value.ToString(value >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>How evidence paths are split: Windows paths also separate with backslashes; everything else with
    /// slashes only.</summary>
    internal enum PathStyle { Unix, Windows }

    /// <summary>The path style of the local machine.</summary>
    internal static PathStyle LocalPathStyle
        => OperatingSystem.IsWindows() ? PathStyle.Windows : PathStyle.Unix;

    /// <summary>An evidence-escaped absolute path as shown among its parents, quoted with the local style.</summary>
    internal static string PathEvidence(this string path) => PathEvidence(path, LocalPathStyle);

    /// <summary>An absolute path, quoted and evidence-escaped component by component. <paramref name="twin"/>
    /// escapes every non-ASCII character, for the one occurrence a name may not be shown as itself.</summary>
    internal static string PathEvidence(string path, PathStyle style, bool twin = false)
    {
        return '"' + BarePathEvidence(path, style, twin) + '"';
    }

    /// <summary>The path of <see cref="PathEvidence(string)"/> without its quotes, for a prompt that supplies its own
    /// punctuation.</summary>
    internal static string BarePathEvidence(string path) => BarePathEvidence(path, LocalPathStyle);

    /// <summary>The path of <see cref="PathEvidence(string, PathStyle, bool)"/> without its quotes, for evidence that
    /// another delimiter already supplies.</summary>
    internal static string BarePathEvidence(string path, PathStyle style, bool twin = false)
    {
        var text = new StringBuilder(path.Length + 8);
        var start = 0;
        // Each separator is copied as it is, one by one, so "/a//b" keeps both slashes. Only the
        // text between separators is escaped.
        while (start < path.Length)
        {
            if (IsPathSeparator(path[start], style))
            {
                text.Append(path[start++]);
                continue;
            }
            var end = start;
            while (end < path.Length && !IsPathSeparator(path[end], style))
                end++;
            AppendNameEvidence(text, path[start..end], style, twin);
            start = end;
        }
        return text.ToString();
    }

    private static bool IsPathSeparator(char c, PathStyle style)
        => c == '/' || (style == PathStyle.Windows && c == '\\');

    /// <summary>One path component as evidence: quotes and ellipses are escaped so they cannot read as delimiters or
    /// cut marks, a backslash inside the component is escaped when <paramref name="separatorInName"/> is set, under
    /// Windows a leading "u{" is escaped so the text is not read back as an escape, and trailing spaces are marked so
    /// that "name " does not resemble "name".</summary>
    private static void AppendNameEvidence(StringBuilder text, string name, PathStyle style, bool twin = false,
        bool separatorInName = false, bool readable = false)
    {
        var shown = twin ? TwinEvidence(name) : Evidence(name, readable);
        // Quotes and ellipses are escaped after Evidence, so a name cannot close the quoting or
        // pass for a cut mark.
        shown = shown.Replace("\"", "\\u{22}", StringComparison.Ordinal)
            .Replace("…", "\\u{2026}", StringComparison.Ordinal);
        if (separatorInName)
            shown = shown.Replace("\\\\", "\\u{5C}", StringComparison.Ordinal);
        if (style == PathStyle.Windows && name.StartsWith("u{", StringComparison.Ordinal))
            shown = "\\u{75}" + shown[1..];
        var spaces = name.Length - name.TrimEnd(' ').Length;
        if (spaces > 0 && shown.EndsWith(new string(' ', spaces), StringComparison.Ordinal))
            shown = shown[..^spaces] + string.Concat(Enumerable.Repeat("\\u{20}", spaces));
        text.Append(shown);
    }

    /// <summary>An archive member path as evidence: split on the stored "/" and joined with
    /// <paramref name="separator"/>; under a backslash separator, backslashes inside a component are escaped so they
    /// cannot read as boundaries.</summary>
    internal static string MemberPathEvidence(string memberPath, char separator)
    {
        var text = new StringBuilder(memberPath.Length + 8);
        var style = separator == '\\' ? PathStyle.Windows : PathStyle.Unix;
        // A member path is split only on '/', even when shown with backslashes. Leading, trailing
        // or doubled slashes give empty components between separators.
        var parts = memberPath.Split('/');
        for (var index = 0; index < parts.Length; index++)
        {
            if (index > 0)
                text.Append(separator);
            AppendNameEvidence(text, parts[index], style, separatorInName: separator == '\\');
        }

        return text.ToString();
    }

    /// <summary>One name component as evidence, escaped as path components are, with backslashes inside it marked
    /// under Windows.</summary>
    internal static string BareNameEvidence(string name, PathStyle style, bool twin = false)
    {
        var text = new StringBuilder(name.Length + 4);
        AppendNameEvidence(text, name, style, twin, separatorInName: style == PathStyle.Windows);
        return text.ToString();
    }

    /// <summary>One grapheme of a typed field as evidence: under Windows a backslash is the path separator and stays
    /// as typed, and a u between a backslash and a brace is escaped so it cannot read as an escape.</summary>
    internal static string FieldElementEvidence(string element, string? previous, string? next)
    {
        if (LocalPathStyle == PathStyle.Windows)
        {
            if (element == "\\")
                return "\\";
            if (element == "u" && previous == "\\" && next == "{")
                return "\\u{75}";
        }
        return Evidence(element, readable: true);
    }

    internal static string FieldEvidence(string text)
    {
        var elements = Graphemes(text).ToArray();
        var result = new StringBuilder(text.Length + 8);
        for (var index = 0; index < elements.Length; index++)
            result.Append(FieldElementEvidence(elements[index],
                index > 0 ? elements[index - 1] : null,
                index + 1 < elements.Length ? elements[index + 1] : null));
        return result.ToString();
    }

    /// <summary>File content as evidence for a viewer: visible graphemes show as themselves, tabs expand to the tab
    /// stop (led by an arrow when controls are shown, in which case a literal arrow is escaped), backslashes stay as
    /// they are, and everything else is escaped; the position and length of each escape are added to
    /// <paramref name="escapes"/>.</summary>
    internal static string ContentEvidence(string content, List<(int Begin, int Length)>? escapes = null,
        int tabStop = 8, int startCell = 0, bool showControls = false)
    {
        var text = new StringBuilder(content.Length + 8);
        var cell = startCell;
        var tabGlyph = NarrowGlyphs ? ">" : "→";
        // A stop below one would divide by zero.
        tabStop = Math.Max(1, tabStop);
        foreach (var character in Graphemes(content))
        {
            if (character == "\t")
            {
                // Tab example: with stop 8 at cell 3, the next stop is 8. That gives five spaces,
                // or the arrow plus four spaces when controls are shown, since the arrow counts as
                // one cell.
                var next = (cell / tabStop + 1) * tabStop;
                if (showControls)
                    text.Append(tabGlyph).Append(' ', next - cell - 1);
                else
                    text.Append(' ', next - cell);
                cell = next;
            }
            else if (character == "\\")
            {
                // Unlike names, content keeps backslashes bare.
                text.Append('\\');
                cell++;
            }
            else
            {
                // With controls shown, a literal arrow (or '>' where glyphs are narrow) is escaped
                // so it cannot be taken for a tab. character[0] is enough because either glyph is
                // one UTF-16 unit.
                var signal = showControls && character == tabGlyph;
                if (!signal && IsVisibleElement(character) && (!AsciiOnly || character.All(scalar => scalar < 127))
                    && !IsConsoleEllipsis(character))
                {
                    text.Append(character);
                    cell += ElementWidth(character);
                    continue;
                }

                // Escape positions are indexes into the returned text, not cells. Escapes are
                // ASCII, so their length is also their width.
                var begin = text.Length;
                if (signal)
                    text.Append("\\u{").Append(((int)character[0]).ToString("X", CultureInfo.InvariantCulture)).Append('}');
                else
                    AppendEscaped(text, character);
                escapes?.Add((begin, text.Length - begin));
                cell += text.Length - begin;
            }
        }
        return text.ToString();
    }

    /// <summary>The offset column's width for a file length: eight hexadecimal digits, more only where the file needs
    /// them.</summary>
    internal static int HexOffsetDigits(long length)
        => Math.Max(8, (Math.Max(1L, length) - 1).ToString("X", CultureInfo.InvariantCulture).Length);

    /// <summary>An entry name as evidence: quoted and escaped like a path component.</summary>
    internal static string NameEvidence(string name, bool twin = false, bool readable = false)
    {
        var text = new StringBuilder(name.Length + 4).Append('"');
        AppendNameEvidence(text, name, PathStyle.Unix, twin, readable: readable);
        return text.Append('"').ToString();
    }

    /// <summary>A parent path and a name joined with the separator, quoted. Unlike the parent, the name is one
    /// component, so separator-looking text inside it remains that component's evidence rather than becoming a host
    /// boundary.</summary>
    internal static string PathEvidence(string parent, char separator, string name)
    {
        var text = new StringBuilder(parent.Length + name.Length + 8).Append('"')
            .Append(BarePathEvidence(parent, separator == '\\' ? PathStyle.Windows : PathStyle.Unix));
        // A separator is added only between a non-empty parent and the name, so an empty parent
        // gives the name alone.
        if (parent.Length > 0 && parent[^1] != separator)
            text.Append(separator);
        // The name is escaped in Unix style, so its backslashes stay escaped as part of the name
        // and are never treated as separators.
        AppendNameEvidence(text, name, PathStyle.Unix);
        return text.Append('"').ToString();
    }

    /// <summary>A quoted path cut to width for a review pane, keeping the opening quote and the end of the path.</summary>
    internal static string ReviewPath(string path, int width)
        => ReviewCell(PathEvidence(path), width);

    /// <summary>A quoted name cut to width for a review pane.</summary>
    internal static string ReviewName(string name, int width)
        => ReviewCell(NameEvidence(name), width);

    /// <summary>The cut mark between kept text: an ellipsis, or two dots where glyphs are narrow or on the Linux
    /// console.</summary>
    internal static string CutMark => !NarrowGlyphs && !TerminalGlyphs.LinuxConsole ? "…" : "..";

    /// <summary>The cut used by review panes: the end is kept, after the opening quote when there is room.</summary>
    internal static string ReviewCell(string shown, int width)
    {
        if (width <= 0)
            return "";
        if (Width(shown) <= width)
            return shown;
        var graphemes = Graphemes(shown).ToArray();
        var cut = CutMark;
        // The opening quote is kept only when the mark and at least one more cell fit after it.
        // With no room even for the mark, the pure tail is shown.
        var head = graphemes[0] == "\"" && width > cut.Length + 1 ? "\"" : "";
        var available = width - head.Length - cut.Length;
        if (available <= 0)
        {
            head = cut = "";
            available = width;
        }
        var used = 0;
        var start = graphemes.Length;
        // When the quote is kept, grapheme 0 is that quote and is not reused in the tail.
        while (start > head.Length && used + ElementWidth(graphemes[start - 1]) <= available)
            used += ElementWidth(graphemes[--start]);
        return head + cut + string.Concat(graphemes[start..]);
    }

    /// <summary>The full evidence escape of a rendered name: every backslash and non-ASCII scalar, so two normalization
    /// twins that draw identically display distinctly.</summary>
    internal static string TwinEvidence(string name)
    {
        var text = new StringBuilder(name.Length * 2);
        foreach (var scalar in name.EnumerateRunes())
        {
            if (scalar.Value == '\\')
                text.Append(@"\\");
            else if (scalar.Value is >= 0x20 and <= 0x7e)
                text.Append((char)scalar.Value);
            else
                text.Append("\\u{").Append(scalar.Value.ToString("X", CultureInfo.InvariantCulture)).Append('}');
        }

        return text.ToString();
    }

    /// <summary>The lookalike names in a file set: the names whose canonical keys collide while the typed names
    /// differ.</summary>
    internal static HashSet<string> NormalizationTwins(IEnumerable<string> names)
    {
        var groups = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var key = NameKeys.Canonical(name);
            if (!groups.TryGetValue(key, out var spellings))
                groups[key] = spellings = new(StringComparer.Ordinal);
            // Spellings are held in a set, so a name listed twice is not its own twin. Only keys
            // reached by two distinct spellings count.
            spellings.Add(name);
        }
        var twins = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups.Values)
            if (group.Count > 1)
                twins.UnionWith(group);
        return twins;
    }

    /// <summary>Which Unicode normalization form a name is written in: NFD where it equals its canonical key yet
    /// composes to another spelling.</summary>
    internal static string NormalizationFormName(string name)
    {
        // NFD is decided first: the name equals its canonical key, yet composing changes it.
        if (string.Equals(name, NameKeys.Canonical(name), StringComparison.Ordinal)
            && !string.Equals(name, Composed(name), StringComparison.Ordinal))
            return "NFD";
        try
        {
            return name.IsNormalized(NormalizationForm.FormC) ? "NFC" : "neither NFC nor NFD";
        }
        catch (ArgumentException)
        {
            // Unassigned and surrogate scalars have no normal form.
            return "neither NFC nor NFD";
        }
    }

    /// <summary>The NFC form of the text, where some character has one and the form is defined.</summary>
    internal static string Composed(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }

    /// <summary>Whether a receipt card must show the name scalar by scalar: any character outside printable
    /// ASCII.</summary>
    internal static bool NeedsScalarEvidence(string name)
        => name.Any(character => character > '~' || character < ' ');

    /// <summary>The name written out as <c>U+NNNN</c> values separated by spaces, for a card where the rendering or the
    /// escape form may be wrong.</summary>
    internal static string ScalarEvidence(string name)
    {
        var text = new StringBuilder();
        for (var index = 0; index < name.Length;)
        {
            var status = Rune.DecodeFromUtf16(name.AsSpan(index), out var scalar, out var consumed);
            if (text.Length > 0)
                text.Append(' ');
            text.Append("U+");
            // A lone surrogate is shown by its own code unit. X4 pads to four digits but allows
            // more, as in U+1F600.
            text.Append((status == OperationStatus.Done ? scalar.Value : name[index]).ToString("X4"));
            index += status == OperationStatus.Done ? consumed : 1;
        }

        return text.ToString();
    }

    /// <summary>Greedy wrapping on terminal cell boundaries, never splitting a grapheme; a grapheme wider than the line
    /// is shown as a "?" line of its own.</summary>
    internal static List<string> Wrap(string text, int width) => [.. WrapLines(text, width)];

    private static IEnumerable<string> WrapLines(string text, int width)
    {
        width = Math.Max(1, width);
        var used = 0;
        var line = new StringBuilder();
        foreach (var element in Graphemes(text))
        {
            // Only a lone line feed forces a break here. An empty text still yields one empty
            // line.
            if (element == "\n")
            {
                yield return line.ToString();
                line.Clear();
                used = 0;
                continue;
            }

            var charWidth = ElementWidth(element);
            // The current line is flushed before a grapheme that would overflow it. An over-wide
            // grapheme therefore arrives on a fresh line and becomes its own "?" line.
            if (used > 0 && used + charWidth > width)
            {
                yield return line.ToString();
                line.Clear();
                used = 0;
            }
            // A character bigger than the line is shown as a ?, not cut: a split scalar serves nothing.
            if (charWidth > width)
                yield return "?";
            else
            {
                line.Append(element);
                used += charWidth;
            }
        }

        yield return line.ToString();
    }

    /// <summary>Unit words that stay on the line of the number before them.</summary>
    private static readonly HashSet<string> Units = new(StringComparer.Ordinal)
        { "B", "KiB", "MiB", "GiB", "TiB", "byte", "bytes", "second", "seconds", "minute", "minutes", "hour", "hours", "ms" };

    /// <summary>Key names that stay on the line of the action word after them.</summary>
    private static readonly HashSet<string> KeyNames = new(StringComparer.Ordinal) { "Esc", "Enter", "Tab", "Space", "Home", "End", "PgUp", "PgDn", "Up", "Down", "Left", "Right" };

    /// <summary>Single spaces that stay inside a group and wrap with it whole: a number with its unit, and a key with
    /// its lowercase action word. Every other space is a place to wrap.</summary>
    private static bool[] GluedSpaces(List<string> elements)
    {
        string Token(List<string> text, int start, int step)
        {
            var line = new StringBuilder();
            for (var index = start; index >= 0 && index < text.Count && text[index] is not (" " or "\n"); index += step)
                if (step > 0)
                    line.Append(text[index]);
                else
                    line.Insert(0, text[index]);
            return line.ToString();
        }

        bool IsNumber(string token)
            => char.IsAsciiDigit(token[^1]) && token.TrimStart('(').All(r => char.IsAsciiDigit(r) || r is ',' or '.');

        bool IsKeyName(string token)
            => KeyNames.Contains(token) || (token.Length == 1 && char.IsAsciiLetterUpper(token[0]))
                || (token.Length is >= 2 and <= 3 && token[0] == 'F' && token[1..].All(char.IsAsciiDigit));

        var result = new bool[elements.Count];
        for (var index = 0; index < elements.Count; index++)
        {
            if (elements[index] != " ")
                continue;
            var before = Token(elements, index - 1, -1);
            var after = Token(elements, index + 1, 1);
            // Token stops at the next space, so a space next to another space has an empty side
            // and never glues; only single spaces can glue.
            if (before.Length > 0 && after.Length > 0)
                result[index] = IsNumber(before) && Units.Contains(after.TrimEnd('.', ',', ';', ':', ')'))
                    || IsKeyName(before) && char.IsLower(after[0]);
        }
        return result;
    }

    /// <summary>Greedy wrapping that keeps words whole: a line breaks after a '/' or after a space that does not glue
    /// a number to its unit or a key to its action, then after a glued space, and only where there is none is a word
    /// cut. Line feeds are forced breaks.</summary>
    internal static string[] WordWrap(string text, int width) => [.. WordWrapLines(text, width)];

    private static IEnumerable<string> WordWrapLines(string text, int width)
    {
        width = Math.Max(1, width);
        List<string> elements = Graphemes(text).ToList();
        bool[] glued = GluedSpaces(elements);
        var pending = new List<(string Text, int Width, bool Glued)>();
        int line = 0;

        for (var index = 0; index < elements.Count; index++)
        {
            var element = elements[index];
            if (element == "\n")
            {
                yield return string.Concat(pending.Select(item => item.Text));
                pending.Clear();
                line = 0;
                continue;
            }

            var elementWidth = ElementWidth(element);
            var shown = elementWidth > width ? "?" : element;
            if (elementWidth > width)
                // One replacement cell stands in for a grapheme wider than the line.
                elementWidth = 1;
            pending.Add((shown, elementWidth, glued[index]));
            line += elementWidth;

            while (line > width)
            {
                int count = 0, through = 0, fallback = 0;
                // Picks the break point among what fits: the last '/' or unglued space wins, else
                // the last glued space, else as many graphemes as fit but never fewer than one.
                // The break character stays at the end of the emitted line. For example, at width
                // 8, "a/b/cdefgh" first yields "a/b/".
                for (int used = 0, n = 0; n < pending.Count && used + pending[n].Width <= width; n++)
                {
                    used += pending[n].Width;
                    count = n + 1;
                    if (pending[n].Text is "/" || (pending[n].Text == " " && !pending[n].Glued))
                        through = count;
                    else if (pending[n].Text == " ")
                        fallback = count;
                }
                // Taking at least one item, each no wider than the line, makes every pass shrink
                // the pending list, so the loop always ends.
                int take = through > 0 ? through : fallback > 0 ? fallback : Math.Max(1, count);
                yield return string.Concat(pending.Take(take).Select(item => item.Text));
                pending.RemoveRange(0, take);
                line = pending.Sum(item => item.Width);
            }
        }

        yield return string.Concat(pending.Select(item => item.Text));
    }

    /// <summary>A hints line fitted to a width: when the whole line does not fit, the clauses (separated by two or more
    /// spaces) before the last Esc clause are kept from the front as far as they fit, and the Esc clause with what
    /// follows it is always kept.</summary>
    internal static string FitHints(string hints, int width)
    {
        if (Width(hints) <= width)
            return hints;
        // Clauses are split on runs of two or more spaces, and joined back with exactly two.
        string[] parts = Regex.Split(hints.Trim(), " {2,}");
        var last = Array.FindLastIndex(parts, item => item.StartsWith("Esc", StringComparison.Ordinal));
        if (last < 0)
            return Cell(hints, width);
        var versions = string.Join("  ", parts[last..]);
        // When the Esc clauses alone fill the line, they are cut instead of the rest being
        // dropped.
        if (Width(versions) >= width)
            return Cell(versions, width);
        var kept = "";
        foreach (string item in parts[..last])
        {
            string next = kept.Length == 0 ? item : kept + "  " + item;
            if (Width(next + "  " + versions) > width)
                break;
            kept = next;
        }
        return kept.Length == 0 ? versions : kept + "  " + versions;
    }

    /// <summary>Removes the last grapheme cluster, not merely one UTF-16 code unit.</summary>
    internal static string Backspace(string text)
    {
        var elements = StringInfo.ParseCombiningCharacters(text);
        // The cut falls at the start index of the last text element, so a base letter and its
        // marks go together. An empty text is returned unchanged.
        return elements.Length is 0 ? text : text[..elements[^1]];
    }

    internal static IEnumerable<string> Graphemes(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            yield return enumerator.GetTextElement();
    }

    /// <summary>Terminal cells of a grapheme: the toolkit's width, or two for an East Asian ambiguous scalar where
    /// those are drawn wide.</summary>
    internal static int ElementWidth(string element)
    {
        var width = ToolkitWidth(element);
        // An ambiguous scalar the tables make narrow gains one cell when ambiguous scalars draw
        // wide. Width from the tables already at two is left alone.
        return width == 1 && IsAmbiguousWideElement(element) ? 2 : width;
    }

    /// <summary>The width of a grapheme by the width tables, at least one cell; an emoji cluster takes two where
    /// clusters are drawn whole.</summary>
    internal static int ToolkitWidth(string element)
    {
        if (GraphemeClusters && IsEmojiCluster(element))
            return 2;
        var width = UnicodeCalculator.GetWidth(element);
        // Zero-width and negative table widths count as one cell, since whatever the grapheme is,
        // it is still drawn or escaped in at least one cell.
        return width >= 1 ? width : 1;
    }

    internal static int ToolkitCells(string text)
    {
        var cells = 0;
        foreach (var element in Graphemes(text))
            cells += ToolkitWidth(element);
        return cells;
    }

    /// <summary>Whether ambiguous scalars draw wide and the grapheme starts with one that the width tables give a
    /// single cell.</summary>
    internal static bool IsAmbiguousWideElement(string element)
    {
        // Code below 0xA1 in a single unit is never ambiguous, which skips composing the common
        // case.
        if (!AmbiguousWide || element.Length == 0 || (element.Length == 1 && element[0] < 0xA1))
            return false;
        // The first scalar is read from the composed form, so a decomposed letter is judged like
        // its precomposed spelling.
        var code = TerminalUnicode.FirstCode(Composed(element));
        return code >= 0xA1 && TerminalUnicode.IsAmbiguous(code) && UnicodeCalculator.GetWidth(code) == 1;
    }

    /// <summary>The cells a row may fill: one fewer where ambiguous scalars draw wide.</summary>
    internal static int RowRoom(int cells) => AmbiguousWide ? Math.Max(1, cells - 1) : cells;

    /// <summary>Whether a grapheme is an emoji cluster the terminal draws as one two-cell glyph: a flag of two regional
    /// indicators, a subdivision flag, or wide pictographs (each optionally skin-toned) joined by zero-width joiners.</summary>
    internal static bool IsEmojiCluster(string element)
    {
        static bool Regional(int value) => value is >= 0x1F1E6 and <= 0x1F1FF;
        static bool Pictograph(Rune rune) => Rune.GetUnicodeCategory(rune) == UnicodeCategory.OtherSymbol
            && UnicodeCalculator.GetWidth(rune.Value) == 2;
        static bool SkinTone(int value) => value is >= 0x1F3FB and <= 0x1F3FF;

        // Fewer than three UTF-16 units is at most one astral scalar, so a single emoji is left to
        // the width tables.
        if (element.Length < 3)
            return false;
        var runes = new List<Rune>(element.Length);
        foreach (var rune in element.EnumerateRunes())
            runes.Add(rune);
        if (runes.Count < 2)
            return false;
        if (runes.Count == 2 && Regional(runes[0].Value) && Regional(runes[1].Value))
            return true;
        // Subdivision flag: a black flag, tag letters or digits, then the cancel tag, with 4 to 8
        // scalars in all.
        if (runes[0].Value == 0x1F3F4 && runes.Count is >= 4 and <= 8 && runes[^1].Value == 0xE007F)
            return runes.Skip(1).SkipLast(1)
                .All(rune => rune.Value is (>= 0xE0061 and <= 0xE007A) or (>= 0xE0030 and <= 0xE0039));
        // Joined sequence: a pictograph with an optional skin tone, then joiner and pictograph
        // pairs. It must end on a pictograph, and any other scalar makes it no cluster.
        var expectPictograph = true;
        for (var index = 0; index < runes.Count; index++)
        {
            if (expectPictograph)
            {
                if (!Pictograph(runes[index]))
                    return false;
                expectPictograph = false;
                if (index + 1 < runes.Count && SkinTone(runes[index + 1].Value))
                    index++;
            }
            else
            {
                if (runes[index].Value != 0x200D)
                    return false;
                expectPictograph = true;
            }
        }
        return !expectPictograph;
    }

    /// <summary>Whether a grapheme can be shown as itself: well-formed, no backslash, no control, format, separator,
    /// private-use, unassigned, invisible or slash-like scalar, and starting with a scalar that takes a cell.</summary>
    private static bool IsVisibleElement(string element)
    {
        // Clusters drawn whole skip the scalar checks, which would otherwise refuse their joiners
        // and variation selectors.
        if (GraphemeClusters && IsEmojiCluster(element))
            return true;
        var visible = false;
        for (var index = 0; index < element.Length;)
        {
            if (Rune.DecodeFromUtf16(element.AsSpan(index), out var scalar, out var consumed) != OperationStatus.Done)
                return false;
            index += consumed;
            if (scalar.Value == '\\')
                return false;
            if (scalar.Value is >= 0x20 and <= 0x7E)
            {
                visible = true;
                continue;
            }
            if (TerminalConfusables.IsDefaultIgnorable(scalar.Value) || scalar.Value == 0x2800
                || IsSeparatorLookAlike(scalar.Value))
                return false;
            if (scalar.Value is <= 0x1F or (>= 0x7F and <= 0x9F) or 0x34F or 0x200D or 0xFE0E or 0xFE0F
                or (>= 0xE0100 and <= 0xE01EF))
                return false;
            var category = Rune.GetUnicodeCategory(scalar);
            if (category is (>= UnicodeCategory.SpaceSeparator and <= UnicodeCategory.PrivateUse)
                or UnicodeCategory.OtherNotAssigned)
                return false;
            // A zero-width scalar is allowed only after one that takes a cell, so a combining mark
            // on a base shows, but a grapheme starting with one is escaped.
            var width = UnicodeCalculator.GetWidth(scalar.Value);
            if (width < 0 || (width == 0 && !visible))
                return false;
            if (width > 0)
                visible = true;
        }
        return true;
    }

    /// <summary>Scalars that draw like a slash or backslash and could make a name read as a path.</summary>
    internal static bool IsSeparatorLookAlike(int code)
        => code is 0x2044 or 0x2215 or 0x2216 or 0x2571 or 0x2572 or 0x27CB or 0x27CD or 0x29F5 or 0x29F8 or 0x29F9
            or 0x2F03 or 0xFE68 or 0xFF0F or 0xFF3C;

    private static void AppendEscaped(StringBuilder destination, string element)
    {
        for (var index = 0; index < element.Length;)
        {
            var status = Rune.DecodeFromUtf16(element.AsSpan(index), out var scalar, out var consumed);
            var value = status == OperationStatus.Done ? scalar.Value : element[index];
            index += status == OperationStatus.Done ? consumed : 1;
            if (value == '\\')
                destination.Append(@"\\");
            else if (value is >= 0x20 and <= 0x7e)
                destination.Append((char)value);
            else
                destination.Append($@"\u{{{value:X}}}");
        }
    }
}
