using System.Globalization;
using System.Text;

namespace LanteZo.Terminal;

/// <summary>
/// Look-alike names: a name's skeleton folds the characters that read alike (Unicode's confusables
/// idea, for the scripts file names mix most), so two names with the same skeleton look the same
/// on screen.
/// </summary>
internal static class TerminalConfusables
{
    // Letters of other scripts, and typographic forms, that read as a Latin letter, digit or mark.
    private static readonly Dictionary<int, string> Prototypes = new()
    {
        // Cyrillic
        [0x0430] = "a", [0x0435] = "e", [0x043E] = "o", [0x0440] = "p", [0x0441] = "c", [0x0443] = "y", [0x0445] = "x",
        [0x0455] = "s", [0x0456] = "i", [0x0458] = "j", [0x04BB] = "h", [0x0501] = "d", [0x051B] = "q", [0x051D] = "w",
        [0x0410] = "A", [0x0412] = "B", [0x0415] = "E", [0x041A] = "K", [0x041C] = "M", [0x041D] = "H", [0x041E] = "O",
        [0x0420] = "P", [0x0421] = "C", [0x0422] = "T", [0x0425] = "X", [0x0405] = "S", [0x0406] = "I", [0x0408] = "J",
        [0x04AE] = "Y",
        // Greek
        [0x03B1] = "a", [0x03BF] = "o", [0x03C1] = "p", [0x03BD] = "v", [0x03B9] = "i", [0x03BA] = "k", [0x03C5] = "u",
        [0x0391] = "A", [0x0392] = "B", [0x0395] = "E", [0x0396] = "Z", [0x0397] = "H", [0x0399] = "I", [0x039A] = "K",
        [0x039C] = "M", [0x039D] = "N", [0x039F] = "O", [0x03A1] = "P", [0x03A4] = "T", [0x03A5] = "Y", [0x03A7] = "X",
        // Latin look-alikes
        [0x0131] = "i", [0x0269] = "i", [0x026A] = "I", [0x01C0] = "l", [0x2113] = "l", [0x212A] = "K", [0x212B] = "A",
        [0x0261] = "g", [0x1D00] = "A",
        // Digits and marks
        [0x2024] = ".", [0x2027] = ".", [0x00B7] = ".", [0x0660] = ".", [0x06F0] = ".", [0x2044] = "/", [0x2215] = "/",
        [0x29F8] = "/", [0x2010] = "-", [0x2011] = "-", [0x2012] = "-", [0x2013] = "-", [0x2014] = "-", [0x2212] = "-",
        [0x02BC] = "'", [0x2018] = "'", [0x2019] = "'", [0x201C] = "\"", [0x201D] = "\"",
    };

    /// <summary>The form two look-alike names share: compatibility forms folded, look-alikes mapped, invisibles dropped, l and 1 and I as one.</summary>
    internal static string Skeleton(string name)
    {
        var folded = name.Normalize(NormalizationForm.FormKD);
        var result = new StringBuilder(folded.Length);
        foreach (var rune in folded.EnumerateRunes())
        {
            var value = rune.Value;
            if (IsDefaultIgnorable(value) || CharUnicodeInfo.GetUnicodeCategory(value) == UnicodeCategory.NonSpacingMark)
                continue;
            if (Prototypes.TryGetValue(value, out var prototype)) result.Append(prototype);
            else result.Append(rune.ToString());
        }
        // Letters that read alike in most terminal fonts.
        return result.ToString()
            .Replace("rn", "m", StringComparison.Ordinal)
            .Replace('1', 'l').Replace('I', 'l').Replace('|', 'l')
            .Replace('0', 'O');
    }

    /// <summary>Whether a scalar is one of Unicode's default-ignorable code points, which draw nothing.</summary>
    internal static bool IsDefaultIgnorable(int value) => value is 0x00AD or 0x034F or 0x061C or 0x115F or 0x1160
        or 0x17B4 or 0x17B5 or 0x3164 or 0xFEFF or 0xFFA0
        or (>= 0x180B and <= 0x180F)
        or (>= 0x200B and <= 0x200F)
        or (>= 0x202A and <= 0x202E)
        or (>= 0x2060 and <= 0x206F)
        or (>= 0xFE00 and <= 0xFE0F)
        or (>= 0xFFF0 and <= 0xFFF8)
        or (>= 0x1BCA0 and <= 0x1BCA3)
        or (>= 0x1D173 and <= 0x1D17A)
        or (>= 0xE0000 and <= 0xE0FFF);
}
