using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

/// <summary>
/// Questions about one key as the terminal sent it: its chord and the text it typed, if any
/// (see <see cref="TerminalKeyTranslation"/>).
/// </summary>
internal static class TerminalInput
{
    /// <summary>Whether the terminal speaks the kitty keyboard protocol, which tells Ctrl+Backspace from Backspace.</summary>
    internal static bool KittyKeyboard { get; set; }

    /// <summary>Whether the key typed text: it carries text and no Ctrl or Alt.</summary>
    internal static bool IsTypedText(KeyChord key, string? text)
        => text is { Length: > 0 } && (key.Mods & (KeyMods.Ctrl | KeyMods.Alt)) == 0;

    /// <summary>
    /// Whether the key typed <paramref name="produced"/>, on any layout: by its text, or, where the
    /// terminal sent no text, by a chord of that name with at most Shift.
    /// </summary>
    internal static bool Produces(KeyChord key, string? text, string produced)
        => text is { Length: > 0 }
            ? IsTypedText(key, text) && text == produced
            : key.Key == produced && (key.Mods & ~KeyMods.Shift) == 0;

    /// <summary>Whether the key typed the letter <paramref name="letter"/>, its case included.</summary>
    internal static bool TypesLetter(KeyChord key, string? text, char letter)
    {
        if (text is { Length: > 0 })
            return IsTypedText(key, text) && text.Length == 1 && text[0] == letter;
        var shift = char.IsUpper(letter) ? KeyMods.Shift : KeyMods.None;
        return key.Key.Length == 1 && key.Key[0] == char.ToUpperInvariant(letter) && key.Mods == shift;
    }
}

/// <summary>A cursor move the vi keys and their overrides can bind (see <see cref="TerminalMoves"/>).</summary>
internal enum TerminalMove
{
    Up,
    Down,
    Left,
    Right,
    Top,
    Bottom,
    PageUp,
    PageDown,
    HalfPageUp,
    HalfPageDown,
}

/// <summary>What a mouse event asks of the screen.</summary>
internal enum TerminalMouseAction
{
    /// <summary>A plain left click: focus the row.</summary>
    Select,
    /// <summary>A left click with Shift.</summary>
    SelectRange,
    /// <summary>A double click: focus and open.</summary>
    Open,
    /// <summary>A right click: focus and mark.</summary>
    ToggleMark,
    WheelUp,
    WheelDown,

    /// <summary>A click on a page's row, which is a plain select.</summary>
    Click = Select,
}
