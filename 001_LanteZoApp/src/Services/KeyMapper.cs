using Avalonia.Input;
using LanteZo.Core.Commands;

namespace LanteZo.App.Services;

/// <summary>Translates between Avalonia's keys and the chords the key map binds.</summary>
internal static class KeyMapper
{
    /// <summary>
    /// The chord of a pressed key, or null for a key no chord names (a lone modifier, for
    /// instance). Letters are upper case; the Shift of a capital is kept in the modifiers.
    /// </summary>
    internal static KeyChord? ToChord(Key key, KeyModifiers modifiers)
    {
        string? name = key switch
        {
            >= Key.A and <= Key.Z => ((char)('A' + (key - Key.A))).ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            >= Key.F1 and <= Key.F12 => "F" + (key - Key.F1 + 1),
            Key.Enter => "Enter",
            Key.Escape => "Escape",
            Key.Tab => "Tab",
            Key.Space => "Space",
            Key.Back => "Back",
            Key.Delete => "Delete",
            Key.Insert => "Insert",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.OemPlus or Key.Add => "+",
            Key.OemMinus or Key.Subtract => "-",
            Key.OemComma => ",",
            Key.OemPeriod or Key.Decimal => ".",
            Key.Multiply => "*",
            Key.Divide or Key.OemQuestion => "/",
            Key.OemBackslash or Key.OemPipe => "\\",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemTilde => "`",
            _ => null,
        };
        if (name is null) return null;
        var mods = KeyMods.None;
        if (modifiers.HasFlag(KeyModifiers.Control)) mods |= KeyMods.Ctrl;
        if (modifiers.HasFlag(KeyModifiers.Alt)) mods |= KeyMods.Alt;
        if (modifiers.HasFlag(KeyModifiers.Shift)) mods |= KeyMods.Shift;
        if (modifiers.HasFlag(KeyModifiers.Meta)) mods |= KeyMods.Meta;
        return new KeyChord(name, mods);
    }

    /// <summary>The gesture a menu shows for a chord; null when Avalonia cannot name its key.</summary>
    internal static KeyGesture? ToGesture(KeyChord chord)
    {
        if (chord.Key is null) return null;
        Key? key = chord.Key switch
        {
            { Length: 1 } k when char.IsAsciiLetterUpper(k[0]) => Key.A + (k[0] - 'A'),
            { Length: 1 } k when char.IsAsciiDigit(k[0]) => Key.D0 + (k[0] - '0'),
            ['F', ..] k when int.TryParse(k.AsSpan(1), out int number) && number is >= 1 and <= 12 => Key.F1 + (number - 1),
            "Enter" => Key.Enter,
            "Escape" => Key.Escape,
            "Tab" => Key.Tab,
            "Space" => Key.Space,
            "Back" => Key.Back,
            "Delete" => Key.Delete,
            "Insert" => Key.Insert,
            "Home" => Key.Home,
            "End" => Key.End,
            "PageUp" => Key.PageUp,
            "PageDown" => Key.PageDown,
            "Up" => Key.Up,
            "Down" => Key.Down,
            "Left" => Key.Left,
            "Right" => Key.Right,
            "+" => Key.OemPlus,
            "-" => Key.OemMinus,
            "," => Key.OemComma,
            "." => Key.OemPeriod,
            "*" => Key.Multiply,
            "/" => Key.OemQuestion,
            "\\" => Key.OemBackslash,
            ";" => Key.OemSemicolon,
            "'" => Key.OemQuotes,
            "[" => Key.OemOpenBrackets,
            "]" => Key.OemCloseBrackets,
            "`" => Key.OemTilde,
            _ => null,
        };
        if (key is not { } known) return null;
        var modifiers = KeyModifiers.None;
        if ((chord.Mods & KeyMods.Ctrl) != 0) modifiers |= KeyModifiers.Control;
        if ((chord.Mods & KeyMods.Alt) != 0) modifiers |= KeyModifiers.Alt;
        if ((chord.Mods & KeyMods.Shift) != 0) modifiers |= KeyModifiers.Shift;
        if ((chord.Mods & KeyMods.Meta) != 0) modifiers |= KeyModifiers.Meta;
        return new KeyGesture(known, modifiers);
    }

    /// <summary>
    /// On macOS the Command key stands for Ctrl: the chord with Cmd in place of Ctrl, or null
    /// when the chord holds no Cmd to replace.
    /// </summary>
    internal static KeyChord? MacCommandAlias(KeyChord chord) =>
        (chord.Mods & KeyMods.Meta) == 0 || (chord.Mods & KeyMods.Ctrl) != 0
            ? null
            : chord with { Mods = (chord.Mods & ~KeyMods.Meta) | KeyMods.Ctrl };
}
