using System.Diagnostics.CodeAnalysis;

namespace LanteZo.Core.Commands;

/// <summary>
/// One key with its modifiers, as both front ends name it: a letter or digit ("C", "7"), a function
/// key ("F5") or a named key ("Enter", "PageDown"), e.g. Ctrl+Shift+C. Letters are upper case; the
/// Shift of a typed capital letter is in <see cref="Mods"/>.
/// </summary>
public readonly record struct KeyChord(string Key, KeyMods Mods = KeyMods.None)
{
    /// <summary>Named keys, in the spelling chords use; the parser accepts any case and the listed aliases.</summary>
    private static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Enter"] = "Enter", ["Return"] = "Enter",
        ["Escape"] = "Escape", ["Esc"] = "Escape",
        ["Tab"] = "Tab",
        ["Space"] = "Space",
        ["Back"] = "Back", ["Backspace"] = "Back",
        ["Delete"] = "Delete", ["Del"] = "Delete",
        ["Insert"] = "Insert", ["Ins"] = "Insert",
        ["Home"] = "Home", ["End"] = "End",
        ["PageUp"] = "PageUp", ["PgUp"] = "PageUp",
        ["PageDown"] = "PageDown", ["PgDn"] = "PageDown",
        ["Up"] = "Up", ["Down"] = "Down", ["Left"] = "Left", ["Right"] = "Right",
    };

    /// <summary>
    /// Parses "Ctrl+Alt+Shift+Key" (modifiers in any order and case; "Control", "Cmd" and "Meta" too).
    /// The key is a single letter, digit or punctuation mark, F1 to F12, or a named key.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? text, out KeyChord chord)
    {
        chord = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('+');
        // "Ctrl++" names the plus key: the empty parts it leaves stand for "+".
        if (text.EndsWith("++", StringComparison.Ordinal)) parts = [.. parts[..^2], "+"];
        var mods = KeyMods.None;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            var mod = parts[i].Trim().ToLowerInvariant() switch
            {
                "ctrl" or "control" => KeyMods.Ctrl,
                "alt" or "option" => KeyMods.Alt,
                "shift" => KeyMods.Shift,
                "meta" or "cmd" or "command" or "win" or "super" => KeyMods.Meta,
                _ => (KeyMods?)null,
            };
            if (mod is not { } known || (mods & known) != 0) return false;
            mods |= known;
        }
        if (NormalizeKey(parts[^1].Trim()) is not { } key) return false;
        chord = new KeyChord(key, mods);
        return true;
    }

    /// <summary>The key in its canonical spelling, or null when it is not a key a chord can name.</summary>
    private static string? NormalizeKey(string key)
    {
        if (key.Length == 1)
            return char.IsAsciiLetter(key[0]) ? key.ToUpperInvariant()
                : char.IsAsciiDigit(key[0]) || char.IsAsciiLetterOrDigit(key[0]) == false && key[0] > ' ' && key[0] < 127 ? key : null;
        if (key.Length is 2 or 3 && key[0] is 'F' or 'f' && int.TryParse(key.AsSpan(1), out var number) && number is >= 1 and <= 12
            && key[1] != '0')
            return "F" + number;
        return Named.TryGetValue(key, out var named) ? named : null;
    }

    /// <summary>True for F1 to F12.</summary>
    public bool IsFunctionKey => Key is { Length: 2 or 3 } && Key[0] == 'F' && char.IsAsciiDigit(Key[1]);

    /// <summary>"Ctrl+Alt+Shift+Key", the form <see cref="TryParse"/> reads back.</summary>
    public string ToDisplayString()
    {
        var text = "";
        if ((Mods & KeyMods.Ctrl) != 0) text += "Ctrl+";
        if ((Mods & KeyMods.Alt) != 0) text += "Alt+";
        if ((Mods & KeyMods.Shift) != 0) text += "Shift+";
        if ((Mods & KeyMods.Meta) != 0) text += OperatingSystem.IsMacOS() ? "Cmd+" : "Meta+";
        return text + (Key ?? "");
    }

    public override string ToString() => ToDisplayString();
}
