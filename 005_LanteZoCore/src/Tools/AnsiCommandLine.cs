using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanteZo.Core.Tools;

/// <summary>
/// Asks the OS how a character comes out in the system ANSI code page.
/// </summary>
internal static partial class AnsiCommandLine
{
    /// <summary>
    /// The ASCII character that a non-ASCII <paramref name="c" /> becomes in the
    /// system ANSI code page, or <c>null</c> when it is ASCII already, a
    /// surrogate, or only maps to the default character or to another
    /// non-ASCII byte.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static unsafe char? BestFit(char c)
    {
        // Surrogate halves cannot be converted on their own.
        if (c < 0x80 || char.IsSurrogate(c))
            return null;
        byte* ansi = stackalloc byte[8];
        int usedDefault = 0;
        // Code page 0 is the system ANSI code page, and flags 0 allow best-fit mapping. A result
        // needs exactly one byte, no default character, and an ASCII byte.
        if (WideCharToMultiByte(0, 0, &c, 1, ansi, 8, null, &usedDefault) != 1
            || usedDefault != 0
            || ansi[0] >= 0x80)
            return null;
        return (char)ansi[0];
    }

    [LibraryImport("kernel32.dll")]
    private static unsafe partial int WideCharToMultiByte(
        uint codePage, uint flags,
        char* wide, int wideLength,
        byte* multi, int multiLength,
        byte* defaultChar, int* usedDefault);
}
