using System.Text;

namespace LanteZo.Core.Resources;

/// <summary>
/// Makes characters that would render as nothing, or would rearrange neighbouring
/// characters on screen, visible in file and folder names.
/// <para>
/// The escape marks characters that do not mean what they read as meaning. A
/// zero-width joiner between two adjacent <em>Arabic</em> letters is what Arabic
/// does to connect them, so that one stays invisible — alone, or beside an emoji
/// it cannot refer to, it is exactly the trick it exists to stop.
/// </para>
/// </summary>
internal static class DisplayNameEscaping
{
    /// <summary>
    /// Returns the very same string instance, not a copy, when nothing in the name is hidden.
    /// </summary>
    internal static string Escape(string name)
    {
        return Escape(name, null);
    }

    /// <summary>
    /// What an escaped name occupies in terms of displayed units, so that padding
    /// lines up when a name is cut at a boundary.
    /// </summary>
    internal static int DisplayedUnit(ReadOnlySpan<char> text)
    {
        if (text.Length >= 2)
        {
            if (char.IsSurrogatePair(text[0], text[1]))
                return 2;
            if (text[0] == '\\')
            {
                // A capital U means eight hex digits and a lowercase u means four. Each count
                // includes the backslash and the letter.
                var rest = text[1] == 'U' ? 10 : text[1] == 'u' ? 6 : 0;
                if (rest != 0 && text.Length >= rest)
                {
                    // If any digit is not hex, a backslash that really is in the name counts as
                    // one unit and is not read as an escape.
                    var digits = text.Slice(2, rest - 2);
                    for (var k = 0; k < digits.Length; k++)
                        if (!Uri.IsHexDigit(digits[k]))
                            return 1;
                    return rest;
                }
            }
        }

        return 1;
    }

    /// <summary>
    /// Names the hidden characters in a name so the user can see, and say, which
    /// one they were presented instead — without re-reading the escaped name.
    /// </summary>
    internal static string? DescribeHiddenNameCharacters(string name)
    {
        // Every occurrence is counted, but each code gets only one label. For example, three
        // zero-width spaces and one override give "4 hidden characters" with two labels.
        var codes = new List<int>();
        Escape(name, codes);
        if (codes.Count == 0)
            return null;
        var distinct = codes.Distinct().ToArray();
        // At most four labels are listed, and the suffix on the next line covers the rest. Codes
        // above FFFF print with more than four digits, for example U+E0001.
        var shown = string.Join(", ", distinct.Take(4).Select(code => $"{HiddenCharacterLabel(code)} U+{code:X4}"));
        var more = distinct.Length > 4 ? ", and other hidden characters" : string.Empty;
        return $"name contains {codes.Count} hidden {(codes.Count == 1 ? "character" : "characters")}: {shown}{more}";
    }

    /// <summary>
    /// The named codes are matched first. Any other C0 or C1 control falls to the generic control
    /// label.
    /// </summary>
    private static string HiddenCharacterLabel(int code) => code switch
    {
        0x200B => "zero-width space",
        0x200C => "zero-width non-joiner",
        0x200D => "zero-width joiner",
        0x202A => "left-to-right embedding",
        0x202B => "right-to-left embedding",
        0x202D => "left-to-right override",
        0x202E => "right-to-left override",
        0x2028 => "line separator",
        0x2029 => "paragraph separator",
        0x00AD => "soft hyphen",
        _ when code <= 0x1F || (code >= 0x7F && code <= 0x9F) => "control character",
        _ => "invisible character",
    };

    /// <summary>
    /// The builder is created only at the first hidden character, and the prefix scanned so far is
    /// copied into it unchanged. A name with nothing hidden never allocates.
    /// </summary>
    private static string Escape(string name, List<int>? hiddenCodes)
    {
        StringBuilder? sb = null;
        // The value -1 means no sealed black-flag tag run is open. Because every index is at least
        // -1, any tag character outside such a run is hidden.
        var tagsEnd = -1;
        var i = 0;
        while (i < name.Length)
        {
            var code = CodeAt(name, i);
            // CodeAt returns an unpaired surrogate as its own code below FFFF. It therefore
            // advances by one unit and is caught as hidden by the surrogate test.
            var width = code > 0xFFFF ? 2 : 1;
            if (Hidden(name, i, code, width, ref tagsEnd))
            {
                hiddenCodes?.Add(code);
                sb ??= new StringBuilder(name.Length + 8).Append(name, 0, i);
                // This escape format is the one DisplayedUnit measures, so the two must change
                // together.
                sb.Append(code > 0xFFFF ? $"\\U{code:X8}" : $"\\u{code:X4}");
            }
            else
            {
                sb?.Append(name, i, width);
            }

            i += width;
        }

        return sb?.ToString() ?? name;
    }

    /// <summary>
    /// The tags check must run before the black-flag check. Each black flag recomputes tagsEnd for
    /// the tags that follow it.
    /// </summary>
    private static bool Hidden(string name, int i, int code, int width, ref int tagsEnd)
    {
        // Tag characters stay visible only inside a black-flag sequence that its
        // cancel tag seals, where together they spell out the flag.
        if (code is >= 0xE0000 and <= 0xE007F)
            return i >= tagsEnd;
        // Tags starting before the returned index stay visible. If there are no tags, or the run
        // has no cancel tag, the result is -1 and every tag is hidden.
        if (code == 0x1F3F4)
            tagsEnd = FlagTagsEnd(name, i + width);
        // Only BMP codes are cast to char, because a supplementary code would be truncated.
        if (code <= 0xFFFF)
        {
            if (char.IsControl((char)code) || IsBidiControl((char)code) || char.IsSurrogate((char)code))
                return true;
        }

        // A joiner between two letters of a script that joins is how those scripts
        // connect: removing it changes the shapes. Between two emoji it builds a
        // sequence; everywhere else it is this exact trick.
        if (code is 0x200C or 0x200D)
            return !Joins(name, i, code);

        // A variation selector holds only after a character it can vary; anywhere
        // else it has no effect at all.
        if (code is >= 0xFE00 and <= 0xFE0F or >= 0xE0100 and <= 0xE01EF)
            return !Varies(name, i, code, width);
        // These characters render as nothing, or only as formatting, wherever they stand.
        // Neighbouring characters do not change that.
        return code switch
        {
            0x0AD or 0x034F or 0x115F or 0x1160 or 0x17B4 or 0x17B5 => true,
            >= 0x180B and <= 0x180F or
                0x200B or 0x2028 or 0x2029 or >= 0x2060 and <= 0x206F or
                0x3164 or 0xFEFF or
                0xFFA0 or >= 0xFFF0 and <= 0xFFF8 or
                >= 0x1BCA0 and <= 0x1BCA3 or >= 0x1D173 and <= 0x1D17A => true,
            _ => false,
        };
    }

    /// <summary>
    /// Where the label runs up to, once its end marker has been read.
    /// </summary>
    private static int FlagTagsEnd(string name, int at)
    {
        // Tag characters are all supplementary, so each one takes two UTF-16 units. CodeAt returns
        // 0 past the end, which stops the loop. Example: flag at 0, five tags at 2–11 and a cancel
        // tag at 12 give 14.
        var entries = 0;
        while (CodeAt(name, at) is >= 0xE0020 and <= 0xE007E)
        {
            entries++;
            at += 2;
        }

        return entries > 0 && CodeAt(name, at) == 0xE007F ? at + 2 : -1;
    }

    /// <summary>
    /// A zero-width joiner between two joining-script letters is how those scripts
    /// connect, and a zero-width non-joiner between two such letters holds one
    /// apart; removing either changes the shapes, so it stays.
    /// </summary>
    private static bool Joins(string name, int i, int code)
    {
        var before = CodeBefore(name, i);
        // The joiners are BMP characters, so the next character starts at i + 1.
        var after = CodeAt(name, i + 1);
        if (JoiningScript(before) && JoiningScript(after))
            return true;

        // Anywhere else a non-joiner keeps nothing apart.
        if (code == 0x200C)
            return false;

        // Skin tones and emoji presentation selectors belong to the emoji before
        // them, so look past them to that emoji.
        var prior = before;
        var at = i;
        // Skin tones take two units and FE0F takes one. At the start of the name, CodeBefore
        // yields 0, which is never an emoji.
        while (prior is >= 0x1F3FB and <= 0x1F3FF or 0xFE0F && at > 0)
        {
            at -= prior > 0xFFFF ? 2 : 1;
            prior = CodeBefore(name, at);
        }

        // Both neighbours must fall in a symbol block. Letters and punctuation never qualify.
        return CanBeEmoji(prior) && CanBeEmoji(after);
    }

    /// <summary>
    /// Whether a variation selector changes the character before it: the text and
    /// emoji selectors after an emoji or inside a keycap, the others after an
    /// ideograph or, for the standardized ones, a character with standardized variants.
    /// </summary>
    private static bool Varies(string name, int i, int code, int width)
    {
        var before = CodeBefore(name, i);

        // The text and emoji selectors hold after an emoji, or in a keycap after a
        // digit, number sign or asterisk.
        if (code is 0xFE0E or 0xFE0F)
            return CanBeEmoji(before) ||
                   (CodeAt(name, i + width) == 0x20E3 && before is (>= 0x30 and <= 0x39) or 0x23 or 0x2A);

        // Any other selector holds after an ideograph; the standardized ones also
        // after Myanmar letters and mathematical operators.
        return Ideograph(before) || code <= 0xFE0D &&
            before is >= 0x1000 and <= 0x109F or >= 0x2200 and <= 0x22FF or >= 0x2A00 and <= 0x2AFF;
    }

    /// <summary>
    /// Past the end this returns 0, and 0 matches none of the neighbour ranges. A lone surrogate
    /// comes back as its own unit.
    /// </summary>
    private static int CodeAt(string s, int i)
    {
        if (i >= s.Length)
            return 0;
        return i + 1 < s.Length && char.IsHighSurrogate(s[i]) && char.IsLowSurrogate(s[i + 1])
            ? char.ConvertToUtf32(s[i], s[i + 1])
            : s[i];
    }

    /// <summary>
    /// At the start this returns 0. A low surrogate with no high surrogate before it comes back
    /// alone.
    /// </summary>
    private static int CodeBefore(string s, int i)
    {
        if (i <= 0)
            return 0;
        return i >= 2 && char.IsLowSurrogate(s[i - 1]) && char.IsHighSurrogate(s[i - 2])
            ? char.ConvertToUtf32(s[i - 2], s[i - 1])
            : s[i - 1];
    }

    /// <summary>
    /// The scripts whose shaping a zero-width joiner or non-joiner can change.
    /// </summary>
    private static bool JoiningScript(int code) =>
        code is (>= 0x0600 and <= 0x0DFF) or // Arabic, Syriac, Thaana, NKo and the Indic scripts
                (>= 0x0F00 and <= 0x109F) or // Tibetan, Myanmar
                (>= 0x1780 and <= 0x18AF) or // Khmer, Mongolian
                (>= 0xA8E0 and <= 0xA8FF) or // Devanagari Extended
                (>= 0xFB50 and <= 0xFDFF) or // Arabic Presentation Forms-A
                (>= 0xFE70 and <= 0xFEFC);   // Arabic Presentation Forms-B

    /// <summary>
    /// Whether a character may be an emoji. Only symbol blocks qualify: answering
    /// "yes" to a letter or a punctuation mark would turn the joiner between two
    /// Arabic ones into part of an emoji sequence.
    /// </summary>
    private static bool CanBeEmoji(int code) =>
        code is (>= 0x2600 and <= 0x27BF) or // Miscellaneous Symbols, Dingbats
                (>= 0x2190 and <= 0x21FF) or // Arrows
                (>= 0x2300 and <= 0x23FF) or // Miscellaneous Technical
                0x24C2 or                    // Circled Latin capital M
                (>= 0x25A0 and <= 0x25FF) or // Geometric Shapes
                (>= 0x2B00 and <= 0x2BFF) or // Miscellaneous Symbols and Arrows
                (>= 0x2900 and <= 0x297F) or // Supplemental Arrows-B
                0x3030 or 0x303D or          // Wavy Dash, Part Alternation Mark
                0x3297 or 0x3299 or          // Circled Ideographs

                // Copyright, registered, double exclamation, exclamation question, trade mark, information.
                0xA9 or 0xAE or 0x203C or 0x2049 or 0x2122 or 0x2139 or
                (>= 0x1F000 and <= 0x1FAFF);  // All the 1F300 emoji blocks

    /// <summary>
    /// Whether a character is a CJK ideograph, for which a variation selector
    /// chooses which of several forms is drawn rather than turning text into emoji.
    /// </summary>
    private static bool Ideograph(int code) =>
        code is (>= 0x3400 and <= 0x4DBF) or    // Extension A
                (>= 0x4E00 and <= 0x9FFF) or    // the main block
                (>= 0xF900 and <= 0xFAFF) or    // Compatibility Ideographs
                (>= 0x20000 and <= 0x323AF);    // Extensions B–H, Compatibility Supplement

    private static bool IsBidiControl(char c) =>
        c is >= '\u202A' and <= '\u202E' or '\u200E' or '\u200F' or >= '\u2066' and <= '\u2069' or '\u061C';
}
