/*
 * Builds lookup tables that map key chords to terminal movement commands, from a fixed list of
 * definitions plus optional overrides keyed by id. The constructor parses each binding and keeps
 * only the first move to claim a single chord or a pair of chords. Invalid text, duplicate chords,
 * clashes with the panel keymap, and single keys that also start a pair are recorded as messages
 * in Conflicts. Callers resolve input with Single, Pair and Starts, get display text from Keys,
 * and use Normalize to turn a typed letter into the form that bindings use.
 */
using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

internal sealed class TerminalMoves
{
    /// <summary>
    /// Each entry holds the move's id, its enum value, and the vi-style bindings used when vi is on
    /// and the id has no override; an empty array means the move has no default.
    /// </summary>
    internal static readonly IReadOnlyList<(string Id, TerminalMove Move, string[] Vi)> Definitions =
    [
        ("move.up", TerminalMove.Up, ["K"]),
        ("move.down", TerminalMove.Down, ["J"]),
        ("move.left", TerminalMove.Left, ["H"]),
        ("move.right", TerminalMove.Right, ["L"]),
        ("move.top", TerminalMove.Top, ["G G"]),
        ("move.bottom", TerminalMove.Bottom, ["Shift+G"]),
        ("move.pageUp", TerminalMove.PageUp, []),
        ("move.pageDown", TerminalMove.PageDown, []),
        ("move.halfPageUp", TerminalMove.HalfPageUp, ["Ctrl+U"]),
        ("move.halfPageDown", TerminalMove.HalfPageDown, ["Ctrl+D"]),
    ];

    /// <summary>
    /// With vi off and no overrides, nothing is bound, so Any is false and every lookup returns
    /// null.
    /// </summary>
    internal static readonly TerminalMoves None = new(false, null, null);

    private readonly Dictionary<KeyChord, TerminalMove> _single = [];
    private readonly Dictionary<(KeyChord, KeyChord), TerminalMove> _pairs = [];
    /// <summary>
    /// Holds the display text of each stored binding, in binding order, for Keys to join.
    /// </summary>
    private readonly Dictionary<TerminalMove, List<string>> _shown = [];
    private readonly List<string> _conflicts = [];

    internal TerminalMoves(bool vi, IReadOnlyDictionary<string, string[]>? overrides = null, Keymap? keymap = null)
    {
        foreach (var (id, move, defaults) in Definitions)
        {
            // An override replaces the defaults completely, even when its array is empty; without
            // one, the defaults apply only when vi is true.
            var overridden = overrides is not null && overrides.ContainsKey(id);
            var bindings = overridden ? overrides![id] : vi ? defaults : [];
            foreach (var text in bindings)
            {
                if (!TryParse(text, out var first, out var second)) { _conflicts.Add($"Invalid binding '{text}' for {id}."); continue; }

                if (second is { } pairSecond)
                {
                    // The first definition to claim a pair keeps it; a later claim only adds a
                    // message and never reaches _shown.
                    if (_pairs.TryGetValue((first, pairSecond), out var other))
                    { _conflicts.Add($"{Describe(first, pairSecond)} is bound to both {IdOf(other)} and {id}; {IdOf(other)} wins."); continue; }
                    _pairs[(first, pairSecond)] = move;
                }
                else
                {
                    if (_single.TryGetValue(first, out var other))
                    { _conflicts.Add($"{Describe(first)} is bound to both {IdOf(other)} and {id}; {IdOf(other)} wins."); continue; }
                    _single[first] = move;
                }

                // Only overridden bindings are checked against the keymap, and only when a keymap
                // is passed.
                if (overridden)
                {
                    // A user override wins over the active keymap; warn when the
                    // keymap also binds the override's first key in the panel.
                    var taken = keymap?.Resolve(first, CommandContext.Panel);
                    if (taken is not null)
                        _conflicts.Add($"{Describe(first)} is bound to both {taken} and {id}; {id} wins where it moves.");
                }

                // Only bindings that were actually stored get this far, so rejected ones are never
                // displayed.
                if (!_shown.TryGetValue(move, out var words)) _shown[move] = words = [];
                words.Add(second is { } describedSecond ? Describe(first, describedSecond) : Describe(first));
            }
        }

        // When the first key of a two-key move is also bound on its own,
        // report that it waits for the second key.
        foreach (var id in _pairs.Keys)
        {
            // For example, an override binding G alone to move.down would report G here, because
            // move.top uses G G.
            if (_single.TryGetValue(id.Item1, out var bound))
                _conflicts.Add(Describe(id.Item1) + " is bound to " + IdOf(bound) + " and starts two keys; it waits for the second key.");
        }
    }

    internal IReadOnlyList<string> Conflicts => _conflicts;
    internal bool Any => _single.Count > 0 || _pairs.Count > 0;
    internal static bool IsId(string id) => Definitions.Any(definition => definition.Id == id);
    internal static string IdOf(TerminalMove move) => Definitions.First(definition => definition.Move == move).Id;

    internal TerminalMove? Single(KeyChord chord) => _single.TryGetValue(chord, out var move) ? move : null;
    internal TerminalMove? Pair(KeyChord first, KeyChord second) => _pairs.TryGetValue((first, second), out var move) ? move : null;
    internal bool Starts(KeyChord chord, Func<TerminalMove, bool> moves)
    {
        // Scans every pair; the moves filter lets the caller count only the moves it can act on.
        foreach (var (key, move) in _pairs) if (key.Item1 == chord && moves(move)) return true;
        return false;
    }

    /// <summary>
    /// Returns null for a move with no stored bindings, such as move.pageUp under the vi defaults.
    /// </summary>
    internal string? Keys(TerminalMove move) => _shown.TryGetValue(move, out var words) && words.Count > 0 ? string.Join(" or ", words) : null;

    /// <summary>
    /// Maps a chord that typed a single ASCII letter to that letter's uppercase key,
    /// with Shift set exactly when the typed letter was uppercase. Any other chord
    /// is returned unchanged.
    /// </summary>
    internal static KeyChord Normalize(KeyChord key, string? text) =>
        text is { Length: 1 } && char.IsAsciiLetter(text[0]) && TerminalInput.IsTypedText(key, text)
            ? new KeyChord(char.ToUpperInvariant(text[0]).ToString(), key.Mods & ~KeyMods.Shift | (char.IsAsciiLetterUpper(text[0]) ? KeyMods.Shift : 0))
            : key;

    /// <summary>Parses one key, such as "Ctrl+U", or two keys separated by a space, such as "G G".</summary>
    internal static bool TryParse(string text, out KeyChord first, out KeyChord? second)
    {
        first = default; second = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Removing empty entries lets extra spaces separate two keys; three or more parts fail the
        // next check.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        KeyChord next = default;
        if (parts.Length is < 1 or > 2 || !KeyChord.TryParse(parts[0], out first)) return false;
        if (parts.Length == 1) return true;
        if (!KeyChord.TryParse(parts[1], out next)) return false;
        second = next; return true;
    }

    /// <summary>A plain letter prints lowercase and Shift+letter uppercase; any other chord prints its display string.</summary>
    internal static string Describe(KeyChord chord)
    {
        // Letters with Ctrl or other modifiers fall through to the display string.
        if (chord.Key.Length == 1 && char.IsAsciiLetter(chord.Key[0]) && chord.Mods is KeyMods.None or KeyMods.Shift)
            return chord.Mods == KeyMods.Shift ? chord.Key.ToUpperInvariant() : chord.Key.ToLowerInvariant();
        return chord.ToDisplayString();
    }

    internal static string Describe(KeyChord first, KeyChord second)
    {
        var one = Describe(first);
        var two = Describe(second);
        // Two one-character descriptions are joined without a space, so G G prints "gg", while
        // other chords, such as Ctrl+U with a second key, keep the space.
        return one.Length == 1 && two.Length == 1 ? one + two : one + " " + two;
    }
}
