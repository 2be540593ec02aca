/*
 * Turns a Terminal.Gui key press into a KeyChord plus the text it typed. Modifiers come from the
 * key's flags, and the name comes from the key code with its modifier bits removed. The typed
 * grapheme is kept unless it is a control character. A typed space or ASCII letter then overrides
 * the name.
 */
using System.Globalization;
using LanteZo.Core.Commands;
using Key = Terminal.Gui.Input.Key;
using KeyCode = Terminal.Gui.Drivers.KeyCode;

namespace LanteZo.Terminal;

/// <summary>
/// Converts a Terminal.Gui key to LanteZo's KeyChord in terms of the *unshifted*
/// key, so Shift+P is KeyChord('P', Shift).
///
/// Two values are returned together:
/// - the chord — the key's name with its modifiers.
/// - the Char — what the keyboard actually typed, or null for a control
///   character.
/// </summary>
internal static class TerminalKeyTranslation
{
    /// <summary>
    /// These bits are masked off the key code so only the bare key is left to name.
    /// </summary>
    private const KeyCode Modifiers = KeyCode.CtrlMask | KeyCode.AltMask | KeyCode.ShiftMask;

    internal static (KeyChord Chord, string? Char) Translate(Key key)
    {
        KeyMods mods = (key.IsCtrl ? KeyMods.Ctrl : KeyMods.None)
                       | (key.IsAlt ? KeyMods.Alt : KeyMods.None)
                       | (key.IsShift ? KeyMods.Shift : KeyMods.None);
        string? text = key.AsGrapheme;
        // A typed control or NUL character is returned as a null Char, so callers see only
        // printable text.
        if (text is { Length: > 0 } && (char.IsControl(text[0]) || text[0] == 0))
        {
            text = null;
        }
        // For example, Ctrl+a arrives with CtrlMask set; masking leaves 0x61, which names "A"
        // while mods keeps Ctrl.
        uint code = (uint)key.KeyCode & (uint)~Modifiers;
        // Arm order matters: fixed names, F-keys, letters and digits win over typed text, and
        // typed text wins over the fallbacks. Surrogate codes get a hex name because
        // ConvertFromUtf32 rejects them. 0x35 gives "D5".
        string field = code switch
        {
            0 => "None",
            (uint)KeyCode.Backspace => "Back",
            (uint)KeyCode.Tab => "Tab",
            12 => "Clear",
            (uint)KeyCode.Enter => "Enter",
            (uint)KeyCode.Esc => "Escape",
            (uint)KeyCode.Space => "Space",
            (uint)KeyCode.CursorUp => "Up",
            (uint)KeyCode.CursorDown => "Down",
            (uint)KeyCode.CursorLeft => "Left",
            (uint)KeyCode.CursorRight => "Right",
            (uint)KeyCode.PageUp => "PageUp",
            (uint)KeyCode.PageDown => "PageDown",
            (uint)KeyCode.Home => "Home",
            (uint)KeyCode.End => "End",
            (uint)KeyCode.Insert => "Insert",
            (uint)KeyCode.Delete => "Delete",
            (uint)KeyCode.PrintScreen => "PrintScreen",
            >= (uint)KeyCode.F1 and <= (uint)KeyCode.F24 =>
                "F" + (code - (uint)KeyCode.F1 + 1).ToString(CultureInfo.InvariantCulture),
            >= 0x41 and <= 0x5A => ((char)code).ToString(),
            >= 0x61 and <= 0x7A => ((char)(code - 32)).ToString(),
            >= 0x30 and <= 0x39 => "D" + (char)code,
            _ when text is { Length: > 0 } => text,
            > (uint)KeyCode.F24 => "Key" + code.ToString("X", CultureInfo.InvariantCulture),
            >= 0xD800 and <= 0xDFFF => "Key" + code.ToString("X", CultureInfo.InvariantCulture),
            >= 0x20 and < 0x110000 => char.ConvertFromUtf32((int)code),
            _ => "Key" + code.ToString("X", CultureInfo.InvariantCulture),
        };
        if (text == " ") { field = "Space"; }
        // The typed letter wins over the code, so a layout that types another letter names the
        // chord by that letter, uppercased.
        if (text is { Length: 1 } && char.IsAsciiLetter(text[0])) { field = char.ToUpperInvariant(text[0]).ToString(); }
        return (new KeyChord(field, mods), text);
    }
}
