using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

/// <summary>
/// Keeps terminal replies out of keyboard input. For a short window after a query is sent,
/// input that reads as the start of a reply (CSI, DCS or OSC) is held back. A complete reply
/// is dropped. A swallowed reply is also raised through <see cref="Answered"/>. Input that
/// turns out not to be a reply is passed on.
/// </summary>
internal sealed partial class TerminalReplyGuard
{
    internal const int WindowMilliseconds = 3000;

    /// <summary>
    /// Final bytes a CSI reply may end with; a CSI ending in any other byte is never taken as a
    /// reply.
    /// </summary>
    private const string ReplyFinals = "Rcntuy";

    private readonly Func<long> _clock;
    private readonly List<Input> _held;
    private string _progress;
    private bool _dropping;
    private long _until;
    private KeyInput? _escBeside;

    public TerminalReplyGuard(Func<long> clock)
    {
        _clock = clock;
        _held = new List<Input>();
        _progress = "";
    }

    /// <summary>Raised with the text of a complete reply that arrived as swallowed input.</summary>
    internal event Action<string>? Answered;

    /// <summary>Opens (or extends) the window in which replies are expected.</summary>
    internal void Open(int milliseconds = WindowMilliseconds)
    {
        // Max keeps a later, shorter call from shortening a window that is already open.
        _until = Math.Max(_until, _clock() + milliseconds);
    }

    internal bool Active => _clock() < _until;

    internal long Until => _until;

    /// <summary>Takes one input and returns whatever may now be passed on.</summary>
    internal IReadOnlyList<Input> Feed(Input input)
    {
        var output = new List<Input>();
        // Once the window has closed nothing is held any more, so anything pending goes out ahead
        // of this input to keep the order.
        if (!Active)
        {
            output.AddRange(Release());
            output.Add(input);
            return output;
        }

        string? text = StreamText(input);
        if (_progress.Length > 0)
        {
            // A null text cannot continue a reply; joining it as "" makes both checks below fail.
            string joined = text == null ? "" : _progress + text;
            if (text != null && IsReply(joined))
            {
                // The reply is dropped, but an Escape key set aside beside it was a real keypress
                // and is passed on.
                KeyInput? held = _escBeside;
                Reset();
                if (held != null)
                {
                    output.Add(held);
                }
                return output;
            }
            if (text != null && IsReplyPrefix(joined))
            {
                // Two pieces that still read as a reply settle it as one, so the keys held for it
                // are discarded.
                _progress = joined;
                _dropping = true;
                _held.Clear();
                return output;
            }
            // So far only keys were held and they were real keystrokes; they go out and this input
            // is checked afresh below.
            if (!_dropping)
            {
                output.AddRange(_held);
                Reset();
            }
            else if (_escBeside is { } pendingEsc)
            {
                // An Escape set aside may begin the next reply; if this input does not continue
                // it, the Escape goes out as a key.
                _escBeside = null;
                string restart = "\u001B" + text;
                if (text != null && IsReplyPrefix(restart))
                {
                    _progress = restart;
                    _held.Clear();
                    if (IsReply(restart))
                    {
                        Reset();
                    }
                    return output;
                }
                output.Add(pendingEsc);
                Reset();
            }
            else
            {
                // While a reply is being dropped, a bare Escape that cannot extend it is set
                // aside, since it may start the next reply.
                if (input is KeyInput key && text == "\u001B")
                {
                    _escBeside = key;
                    return output;
                }
                // Input that neither extends the partial reply nor starts a new one passes
                // through, and the partial reply stays open for later pieces.
                if (text is not { Length: > 0 } || text[0] != '\u001B' || !IsReplyPrefix(text))
                {
                    output.Add(input);
                    return output;
                }
                // A new reply start replaces the old partial one and is taken up below.
                Reset();
            }
        }

        // Only a swallowed text that is a whole reply by itself raises Answered; a reply built
        // from pieces is dropped without it.
        if (input is SwallowedInput swallowed && IsReply(swallowed.Text))
        {
            Answered?.Invoke(swallowed.Text);
            return output;
        }
        if (text is { Length: > 0 } && text[0] == '\u001B' && IsReplyPrefix(text))
        {
            _progress = text;
            // A key may be a real keypress, so it is held until the reply is settled; swallowed
            // text is marked for dropping at once.
            if (input is KeyInput)
            {
                _held.Add(input);
            }
            else
            {
                _dropping = true;
            }
            return output;
        }
        output.Add(input);
        return output;
    }

    /// <summary>Releases a half-read reply once the window has closed.</summary>
    internal IReadOnlyList<Input> Tick()
    {
        if (!Active && _progress.Length != 0)
        {
            return Release();
        }
        return new List<Input>();
    }

    private List<Input> Release()
    {
        // Keys that became part of a reply are discarded; an Escape set aside is always released.
        var output = _dropping ? new List<Input>() : new List<Input>(_held);
        if (_escBeside is { } held)
        {
            output.Add(held);
        }
        Reset();
        return output;
    }

    private void Reset()
    {
        _held.Clear();
        _progress = "";
        _dropping = false;
        _escBeside = null;
    }

    /// <summary>
    /// The stream text an input stands for, or null when it cannot be part of a reply.
    /// </summary>
    internal static string? StreamText(Input input)
    {
        if (input is SwallowedInput swallowed)
        {
            return swallowed.Text;
        }

        var (chord, text) = (KeyInput)input;
        // Reply bytes can arrive as key chords; these map back to ESC, ESC P (DCS start) and BEL
        // (OSC end).
        if (chord.Key == "Escape" && chord.Mods == KeyMods.None)
        {
            return "\u001B";
        }
        if (chord.Key == "P" && chord.Mods == (KeyMods.Shift | KeyMods.Alt))
        {
            return "\u001BP";
        }
        if (chord.Key == "G" && chord.Mods == KeyMods.Ctrl)
        {
            return "\u0007";
        }
        // Any other Ctrl or Alt chord cannot be part of a reply.
        if ((chord.Mods & (KeyMods.Ctrl | KeyMods.Alt)) != 0)
        {
            return null;
        }
        // Only a single printable ASCII character counts; anything else ends a reply.
        if (text != null && text.Length == 1 && text[0] >= ' ' && text[0] <= '~')
        {
            return text;
        }
        return null;
    }

    internal static bool IsReply(string text) => Scan(text) == ScanResult.Whole;

    internal static bool IsReplyPrefix(string text) => Scan(text) != ScanResult.No;

    private static ScanResult Scan(string text)
    {
        if (text.Length == 0 || text[0] != '\u001B')
        {
            return ScanResult.No;
        }
        if (text.Length == 1)
        {
            return ScanResult.Prefix;
        }

        switch (text[1])
        {
            case '[':
            {
                int i = 2;
                // Accepted CSI layout: one optional marker, then digits, ':' and ';', then one
                // optional space or '$', then one final byte.
                if (i < text.Length && text[i] is '=' or '>' or '?')
                {
                    i++;
                }
                while (i < text.Length && (char.IsAsciiDigit(text[i]) || text[i] is ':' or ';'))
                {
                    i++;
                }
                if (i < text.Length && text[i] is ' ' or '$')
                {
                    i++;
                }
                if (i == text.Length)
                {
                    return ScanResult.Prefix;
                }
                return i == text.Length - 1 && ReplyFinals.Contains(text[i])
                    ? ScanResult.Whole
                    : ScanResult.No;
            }
            case 'P':
            case ']':
            {
                bool osc = text[1] == ']';
                for (int i = 2; i < text.Length; i++)
                {
                    char c = text[i];
                    // OSC may end with BEL; in DCS a BEL falls through to the control-character
                    // check.
                    if (osc && c == '\u0007')
                    {
                        return i == text.Length - 1 ? ScanResult.Whole : ScanResult.No;
                    }
                    if (c == '\u001B')
                    {
                        // A trailing ESC may still grow into the ESC \ terminator.
                        if (i == text.Length - 1)
                        {
                            return ScanResult.Prefix;
                        }
                        return text[i + 1] == '\\' && i + 1 == text.Length - 1
                            ? ScanResult.Whole
                            : ScanResult.No;
                    }
                    // Any other control character or DEL inside the body rules out a reply.
                    if (c < ' ' || c == '\u007F')
                    {
                        return ScanResult.No;
                    }
                }
                return ScanResult.Prefix;
            }
            default:
                return ScanResult.No;
        }
    }

    /// <summary>
    /// How far a text reads as a reply. <see cref="No"/> can never become one, <see cref="Prefix"/>
    /// may still grow into one, and <see cref="Whole"/> is a complete reply.
    /// </summary>
    private enum ScanResult
    {
        No,
        Prefix,
        Whole,
    }
}
