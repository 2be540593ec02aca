/*
 * Adds a keyboard pattern that decodes legacy CSI key sequences and places it at the front of
 * Terminal.Gui's keyboard parsers, which it reaches through reflection on private fields. IsMatch
 * claims a sequence only when its ~ form is not already decoded by the toolkit, and GetKeyImpl
 * maps the code through Decode and then applies the suffix and parameter modifiers. Install walks
 * from the application's driver to its response parser, inserts a fresh pattern into each keyboard
 * parser, and probes with a Shift+F3 sequence before installing the mouse report watch.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Terminal.Gui.App;
using Terminal.Gui.Drivers;
using Terminal.Gui.Input;

namespace LanteZo.Terminal;

/// <summary>Decodes the legacy CSI &lt;code&gt; [; modifiers] sequences ending in ~, $, ^ or @ that Terminal.Gui's
/// default parser set does not decode (xterm/VT100 and rxvt's shifted forms). This pattern is installed only in
/// Terminal.Gui's AnsiKeyboardParser, ahead of its own patterns. It claims no other CSI sequence: the ~ forms of
/// the codes the default patterns already decode (1-6, 11-15, 17-21, 23, 24) decline exactly as before.</summary>
internal sealed partial class LegacyKeyPattern : AnsiKeyboardParserPattern
{
    /// <summary>
    /// Group 1 is a 1–4 digit code, group 2 an optional modifier parameter with an optional
    /// ":digit" event type, and group 3 the final character.
    /// </summary>
    [GeneratedRegex(@"^\u001b\[(\d{1,4})(?:;(\d{1,3}(?::\d)?))?([~$^@])$", RegexOptions.CultureInvariant)]
    private static partial Regex Sequence();

    // A bare X10 mouse prefix is swallowed as an empty key; ESC '.' is decoded as Alt+period.
    internal static readonly string X10MousePrefix = "\u001b[M";
    internal static readonly string AltPeriod = "\u001b.";

    /// <summary>
    /// Codes whose ~ form the default patterns already decode; this pattern declines them so the
    /// toolkit's own decoding is used.
    /// </summary>
    private static readonly HashSet<int> ToolkitCodes = new() { 1, 2, 3, 4, 5, 6, 11, 12, 13, 14, 15, 17, 18, 19, 20, 21, 23, 24 };

    public override bool IsMatch(string input)
    {
        if (input == X10MousePrefix || input == AltPeriod) return true;
        var match = input is null ? null : Sequence().Match(input);
        return match is { Success: true }
            && (match.Groups[3].Value != "~" || !ToolkitCodes.Contains(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)));
    }

    protected override Key GetKeyImpl(string input)
    {
        if (input == X10MousePrefix) return Key.Empty;
        if (input == AltPeriod) return new Key('.').WithAlt;
        var match = input is null ? null : Sequence().Match(input);
        if (match is not { Success: true }) return Key.Empty;
        // The regex limits the code to at most four digits, so the parse cannot overflow; a code
        // Decode does not know, such as 16, yields Key.Empty.
        var key = Decode(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
        if (key is null)
        {
            return Key.Empty;
        }

        key = match.Groups[3].Value switch
        {
            "$" => key.WithShift,
            "^" => key.WithCtrl,
            "@" => key.WithCtrl.WithShift,
            _ => key,
        };
        // A parameter the modifier step cannot use yields Key.Empty.
        if (match.Groups[2].Success)
            key = ApplyModifiersAndEventType(match.Groups[2].Value, key) ?? Key.Empty;
        return key;
    }

    /// <summary>xterm/VT100/rxvt parameter codes: 11-15 F1-F5, 17-21 and 23-24 F6-F12 (16 does not exist),
    /// 1/7 Home, 2 InsertChar, 3 Delete, 4/8 End, 5/6 PageUp/PageDown, 9008/9009 Alt+Left/Right. The shifted rxvt
    /// codes follow: 25 is Shift+F3 and 34 is Shift+F10.</summary>
    internal static Key? Decode(int code) => code switch
    {
        9008 => Key.CursorLeft.WithAlt,
        9009 => Key.CursorRight.WithAlt,
        1 or 7 => Key.Home,
        2 => Key.InsertChar,
        3 => Key.Delete,
        4 or 8 => Key.End,
        5 => Key.PageUp,
        6 => Key.PageDown,
        11 => Key.F1,
        12 => Key.F2,
        13 => Key.F3,
        14 => Key.F4,
        15 => Key.F5,
        17 => Key.F6,
        18 => Key.F7,
        19 => Key.F8,
        20 => Key.F9,
        21 => Key.F10,
        23 => Key.F11,
        24 => Key.F12,
        25 => Key.F3.WithShift,
        26 => Key.F4.WithShift,
        28 => Key.F5.WithShift,
        29 => Key.F6.WithShift,
        31 => Key.F7.WithShift,
        32 => Key.F8.WithShift,
        33 => Key.F9.WithShift,
        34 => Key.F10.WithShift,
        _ => null,
    };

    /// <summary>Adds this pattern to every <see cref="AnsiKeyboardParser"/> reachable through the parser the
    /// driver installed, positioned before Terminal.Gui's own patterns. Returns false when the driver has no
    /// parser yet, when no keyboard parser is found, or when the reflection the install relies on fails.</summary>
    internal static bool Install(IApplication application, X10MouseReportFilter? mouseReports = null)
    {
        try
        {
            // False when the driver, its input processor or its parser is missing.
            return application.Driver?.GetInputProcessor()?.GetParser() is { } parser && Install(parser, mouseReports);
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or MemberAccessException)
        {
            return false;
        }
    }

    /// <summary>Installs the pattern in every keyboard parser the given parser holds; only when each of them then
    /// decodes through this pattern is the mouse report watch installed as well.</summary>
    internal static bool Install(IAnsiResponseParser parser, X10MouseReportFilter? mouseReports = null)
    {
        var installed = false;
        // Every keyboard parser is attempted even after one fails, because the Install call sits
        // on the left of the ||.
        foreach (var keyboard in KeyboardParsers(parser)) installed = Install(keyboard) || installed;
        if (installed
            && KeyboardParsers(parser).All(keyboard => keyboard.IsKeyboard("\u001B[25~", false) is LegacyKeyPattern))
            return MouseReportWatch.Install(parser, mouseReports);
        return false;
    }

    internal static IEnumerable<AnsiKeyboardParser> KeyboardParsers(IAnsiResponseParser parser)
    {
        // Walk the parser's type chain for a private _keyboardParser field; any other type exposes none.
        for (var type = parser.GetType(); type is not null; type = type.BaseType)
            if (type.GetField("_keyboardParser", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    ?.GetValue(parser) is AnsiKeyboardParser keyboard)
                yield return keyboard;
    }

    internal static bool Install(AnsiKeyboardParser keyboard)
    {
        // Reads the parser's private pattern list; if the field is missing or of another type,
        // nothing is installed.
        var patterns = typeof(AnsiKeyboardParser)
            .GetField("_patterns", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(keyboard) as List<AnsiKeyboardParserPattern>;
        if (patterns is null) return false;
        // Dropping an earlier copy before re-adding it keeps exactly one instance, at the front.
        patterns.RemoveAll(pattern => pattern is LegacyKeyPattern);
        // Index 0 makes this pattern the first one consulted.
        patterns.Insert(0, new LegacyKeyPattern());
        return true;
    }
}
