namespace LanteZo.Core.Commands;

/// <summary>
/// Which command a chord runs in each context: the registry's default keys, with the user's
/// overrides (command id to its whole list of chords) in their place. A context's own binding wins
/// over a global one; where two commands claim one chord in one context, the first keeps it and the
/// clash is listed in <see cref="Conflicts"/>.
/// </summary>
public sealed class Keymap
{
    private readonly Dictionary<(CommandContext Context, KeyChord Chord), string> _bindings = [];
    private readonly Dictionary<string, List<KeyChord>> _chords = new(StringComparer.Ordinal);
    private readonly List<string> _conflicts = [];

    public Keymap(CommandRegistry registry, IReadOnlyDictionary<string, string[]>? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        Registry = registry;
        // Overridden chords are bound first, so a user's key wins over a default that also names it.
        var ordered = registry.All.OrderBy(command => overrides?.ContainsKey(command.Id) == true ? 0 : 1);
        foreach (var command in ordered)
        {
            var texts = overrides is not null && overrides.TryGetValue(command.Id, out var given) ? given : command.DefaultGestures;
            var chords = _chords[command.Id] = [];
            foreach (var text in texts)
            {
                if (!KeyChord.TryParse(text, out var chord))
                {
                    _conflicts.Add($"Invalid key '{text}' for {command.Id}.");
                    continue;
                }
                if (_bindings.TryGetValue((command.Context, chord), out var other))
                {
                    _conflicts.Add($"{chord.ToDisplayString()} is bound to both {other} and {command.Id}; {other} wins.");
                    continue;
                }
                _bindings[(command.Context, chord)] = command.Id;
                chords.Add(chord);
            }
        }
    }

    public CommandRegistry Registry { get; }

    public IReadOnlyList<string> Conflicts => _conflicts;

    /// <summary>The command <paramref name="chord"/> runs in <paramref name="context"/>, or null.</summary>
    public string? Resolve(KeyChord chord, CommandContext context) =>
        _bindings.TryGetValue((context, chord), out var id) ? id
            : _bindings.TryGetValue((CommandContext.Global, chord), out id) ? id : null;

    /// <summary>The first context, in order, that binds <paramref name="chord"/> decides; then the global bindings.</summary>
    public string? Resolve(KeyChord chord, ReadOnlySpan<CommandContext> contexts)
    {
        foreach (var context in contexts)
            if (_bindings.TryGetValue((context, chord), out var id)) return id;
        return _bindings.TryGetValue((CommandContext.Global, chord), out var global) ? global : null;
    }

    /// <summary>The chords that run <paramref name="id"/>, the one to show first.</summary>
    public IReadOnlyList<KeyChord> GetChords(string id) => _chords.TryGetValue(id, out var chords) ? chords : [];

    /// <summary>The first chord of <paramref name="id"/> as shown to the user, or null when it has none.</summary>
    public string? GetGestureText(string id) => GetChords(id) is [var first, ..] ? first.ToDisplayString() : null;
}
