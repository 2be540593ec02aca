using System.Security.Cryptography;
using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

/// <summary>
/// A password typed into the terminal: never shown, kept in one buffer that is wiped when cleared,
/// and limited to one line of at most <see cref="Limit"/> characters.
/// </summary>
internal sealed class TerminalSecretField
{
    internal const int Limit = 1024;

    private readonly char[] _buffer = new char[Limit];

    /// <summary>What a key did to the secret.</summary>
    internal enum Outcome { Unhandled, Changed, Refused }

    internal int Length { get; private set; }

    /// <summary>The typed secret, valid until the next change.</summary>
    internal ReadOnlySpan<char> Span => _buffer.AsSpan(0, Length);

    /// <summary>
    /// Adds typed or pasted text; false, with the secret unchanged, when it holds a line break or
    /// other control character or would pass the limit.
    /// </summary>
    internal bool Append(string value)
    {
        if (value.Any(char.IsControl) || Length + value.Length > Limit)
            return false;
        value.CopyTo(0, _buffer, Length, value.Length);
        Length += value.Length;
        return true;
    }

    /// <summary>Wipes the secret.</summary>
    internal void Clear()
    {
        CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(_buffer.AsSpan()));
        Length = 0;
    }

    /// <summary>One key: Backspace takes the last character, Ctrl+U wipes all, typed text is added.</summary>
    internal Outcome Key(KeyChord key, string? text)
    {
        if (key == new KeyChord("Back") || key == new KeyChord("Back", KeyMods.Shift))
        {
            if (Length == 0)
                return Outcome.Unhandled;
            _buffer[--Length] = '\0';
            return Outcome.Changed;
        }

        if (key == new KeyChord("U", KeyMods.Ctrl))
        {
            if (Length == 0)
                return Outcome.Unhandled;
            Clear();
            return Outcome.Changed;
        }

        if (!TerminalInput.IsTypedText(key, text))
            return Outcome.Unhandled;
        return Append(text!) ? Outcome.Changed : Outcome.Refused;
    }
}
