using System.Globalization;

namespace LanteZo.Terminal;

/// <summary>
/// The modes LanteZo sets on entry and resets on exit, and the DEC mode reports it reads
/// back: grapheme cluster width, bidirectional handling, autowrap.
/// </summary>
internal static partial class TerminalModes
{
    private const string Esc = "\u001B";

    /// <summary>How long after the queries a mode report still counts.</summary>
    internal const int AnswerMilliseconds = 2_000;

    internal static readonly string AutowrapQuery = Esc + "[?7$p";

    internal static readonly string GraphemeQuery = Esc + "[?2027$p";

    /// <summary>Reset mode 8: explicit bidirectional handling, characters shown in the order written.</summary>
    internal static readonly string ExplicitBidi = Esc + "[8l";

    /// <summary>Set mode 8: implicit bidirectional handling, the terminal reorders.</summary>
    internal static readonly string ImplicitBidi = Esc + "[8h";

    internal static readonly string AutowrapOff = Esc + "[?7l";

    internal static readonly string AutowrapOn = Esc + "[?7h";

    internal static readonly string GraphemesOn = Esc + "[?2027h";

    internal static readonly string GraphemesOff = Esc + "[?2027l";

    /// <summary>Save the cursor, write one character at the start of row 2, ask where the cursor landed and restore it: the answer tells how wide the character was drawn.</summary>
    internal static readonly string WidthProbe = Esc + "7" + Esc + "[2;1H" + "é" + Esc + "[6n" + Esc + "8";

    /// <summary>A DEC private mode report: the mode and its state, 1 or 3 where set, 2 or 4 where reset.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\x1b\[\?(\d{1,5});(\d)\$y$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ModeReport();

    /// <summary>The answer to the cursor-position report <see cref="WidthProbe"/> triggers.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\x1b\[(\d{1,4});(\d{1,4})R$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex CursorReport();

    private static readonly object Gate = new();

    private static bool _queriesSent;

    private static long _queriesSentAt;

    /// <summary>Null until the terminal answers; true where autowrap was on, false where it was off already, so that the exit leaves it off.</summary>
    internal static bool? AutowrapFound { get; private set; }

    internal static GraphemeMode Graphemes { get; private set; } = GraphemeMode.Unknown;

    /// <summary>Whether the probe has been sent.</summary>
    internal static bool ProbeSent { get; set; }

    /// <summary>What to write on entry: the two mode queries the first time, then explicit bidi, autowrap off and, where LanteZo set it, grapheme clusters on.</summary>
    internal static string StartSequence(long now)
    {
        lock (Gate)
        {
            var queries = "";
            // The queries are sent once per process. Later entries reuse what the answers
            // recorded.
            if (!_queriesSent)
            {
                _queriesSent = true;
                _queriesSentAt = now;
                queries = AutowrapQuery + GraphemeQuery;
            }
            // The queries go out ahead of autowrap off in the same write, so the autowrap report
            // describes the terminal as it was before LanteZo changed it.
            return queries
                + ExplicitBidi
                + AutowrapOff
                + (Graphemes == GraphemeMode.SetByLanteZo ? GraphemesOn : "");
        }
    }

    /// <summary>What to write on exit: implicit bidi, autowrap back on unless it was found off, and grapheme clusters off where LanteZo set them.</summary>
    internal static string EndSequence()
    {
        lock (Gate)
        {
            // Bidi is always left implicit on exit. Grapheme clustering the terminal already had
            // stays on.
            return ImplicitBidi
                + (AutowrapFound is false ? "" : AutowrapOn)
                + (Graphemes == GraphemeMode.SetByLanteZo ? GraphemesOff : "");
        }
    }

    /// <summary>Read a mode report: what to write in answer, if anything, and whether grapheme clustering is now on; a report outside the window, or to a question never asked, changes nothing.</summary>
    internal static string? Answered(string reply, long now, out bool changed)
    {
        changed = false;
        var match = ModeReport().Match(reply);
        if (match is null || !match.Success)
        {
            return null;
        }
        lock (Gate)
        {
            // A report before the queries went out, or more than AnswerMilliseconds after, changes
            // nothing.
            if (!_queriesSent || now - _queriesSentAt > AnswerMilliseconds)
            {
                return null;
            }
            var mode = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var state = match.Groups[2].Value[0] - '0';
            // Only the first report for each mode counts; later duplicates are ignored.
            if (mode == 7 && AutowrapFound is null)
            {
                // State 0, mode not recognized, leaves this null, so the exit turns autowrap back
                // on.
                AutowrapFound = state is 1 or 3 ? true : state is 2 or 4 ? false : null;
                return null;
            }
            if (mode == 2027 && Graphemes == GraphemeMode.Unknown)
            {
                // Reset (2) means LanteZo turns clustering on. Permanently reset (4), unrecognized
                // (0) and anything else count as unsupported.
                Graphemes = state switch
                {
                    1 or 3 => GraphemeMode.AlreadyOn,
                    2 => GraphemeMode.SetByLanteZo,
                    _ => GraphemeMode.Unsupported,
                };
                changed = Graphemes is GraphemeMode.AlreadyOn or GraphemeMode.SetByLanteZo;
                TerminalText.GraphemeClusters = changed;
                // On the first entry Graphemes is still Unknown, so the caller must write this
                // sequence itself to turn clustering on.
                return Graphemes == GraphemeMode.SetByLanteZo ? GraphemesOn : null;
            }
            return null;
        }
    }

    /// <summary>Whether the probe's character was drawn two cells wide, from the cursor report; null where the report is missing or says anything else.</summary>
    internal static bool? ProbeAnswer(string? reply)
    {
        var match = reply is null ? null : CursorReport().Match(reply);
        // The probe writes at row 2, column 1. Landing at column 2 means one cell wide, and column
        // 3 means two cells. Any other row gives null.
        if (match is null || !match.Success || match.Groups[1].Value != "2")
        {
            return null;
        }
        return match.Groups[2].Value switch
        {
            "2" => false,
            "3" => true,
            _ => null,
        };
    }

    /// <summary>Hosts that may reorder right-to-left letters whatever mode is asked, and the macOS terminals, which are not checked; every other terminal draws cells in order.</summary>
    internal static (RightToLeftNames Direction, string Why) DetectRightToLeft(Func<string, string?> env)
    {
        var program = env("TERM_PROGRAM") ?? "";
        // A multiplexer outranks every terminal it runs in.
        if (ColorDepthDetector.InsideMultiplexer(env) || IsSet(env, "ZELLIJ"))
        {
            return (RightToLeftNames.Escape, "a terminal multiplexer, which does not pass the bidi mode on");
        }
        if (IsSet(env, "KONSOLE_VERSION"))
        {
            return (RightToLeftNames.Escape, "Konsole, which may reorder text in any mode");
        }
        // mintty is matched in any case; the macOS names are matched exactly.
        if (program.Equals("mintty", StringComparison.OrdinalIgnoreCase))
        {
            return (RightToLeftNames.Escape, "mintty, which may reorder text in any mode");
        }
        if (program == "Apple_Terminal" || program == "iTerm.app")
        {
            return (RightToLeftNames.Escape, program == "iTerm.app" ? "iTerm2, not checked" : "macOS Terminal, not checked");
        }
        return (RightToLeftNames.Reorder, "the terminal draws cells in order once bidi is explicit");
    }

    /// <summary>Back to nothing decided, so a fresh process in one test is not an answered one from the last.</summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _queriesSent = false;
            _queriesSentAt = 0;
            AutowrapFound = null;
            Graphemes = GraphemeMode.Unknown;
            ProbeSent = false;
        }
    }

    /// <summary>
    /// An empty variable counts as unset.
    /// </summary>
    internal static bool IsSet(Func<string, string?> env, string name) => !string.IsNullOrEmpty(env(name));
}
