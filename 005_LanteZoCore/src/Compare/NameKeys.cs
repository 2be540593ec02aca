using System.Buffers;
using System.Text;

namespace LanteZo.Core.Compare;

/// <summary>Makes the same visible text key the same on every filing system.</summary>
/// <remarks>
/// NTFS stores a name once as what the user typed and hands it back exact.
/// HFS+ hands back a canonical decomposition -- "é" typed precomposed comes
/// back decomposed "e+U+0301" -- so a name can arrive spelt differently from
/// how it left. The canonical and wide keys let such spellings meet.
/// </remarks>
public static class NameKeys
{
    /// <summary>The UCD release the Decomposition_Mapping field came from.</summary>
    public static string UnicodeVersion => "15.0.0";

    /// <summary>
    /// Hangul syllables U+AC00 to U+D7A3 (11172 of them) decompose by arithmetic, not by table; 588
    /// is 21 vowels times 28 trailing slots.
    /// </summary>
    private const int HangulFirst = 0xAC00, HangulCount = 11172;
    private const int LeadingFirst = 0x1100, VowelFirst = 0x1161,
                      TrailingFirst = 0x11A7, VowelCount = 21,
                      TrailingCount = 28, VowelsAndTrailings = 588;

    /// <summary>U+0131, the dotless i, which the wide key folds to a plain i.</summary>
    private const int DotlessI = 0x0131;

    /// <summary>Picks the key for a register.</summary>
    public static string Of(NameKey key, string name) => key switch
    {
        NameKey.Exact => name,
        NameKey.Canonical => Canonical(name),
        _ => Wide(name),
    };

    /// <summary>The spelling HFS hands back: full canonical decomposition.
    /// Case is left alone, so "Foo.txt" and "foo.txt" stay two names.</summary>
    public static string Canonical(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (Ascii.IsValid(name))
        {
            // Nothing at or below U+007F decomposes or reorders
            return name;
        }
        // Decomposition lengthens text, hence the slack beyond name.Length.
        var points = new List<int>(name.Length + 4);
        foreach (var point in Points(name))
        {
            Decompose(point, points);
        }

        Reorder(points);
        return Text(points);
    }

    /// <summary>Canonical decomposition, case folded and with default
    /// ignorables dropped: what stays the same when two spellings of one name
    /// meet on one machine. The folded text is decomposed again, since a fold
    /// can yield a letter that itself decomposes.</summary>
    public static string Wide(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // For ASCII, folding is plain lowercasing, and no ASCII point is default ignorable or
        // decomposes, so the Unicode work is skipped.
        if (Ascii.IsValid(name))
        {
            return name.ToLowerInvariant();
        }

        var first = new List<int>(name.Length + 4);
        foreach (var point in Points(name))
        {
            Decompose(point, first);
        }

        Reorder(first);
        var second = new List<int>(first.Count + 4);
        foreach (var point in first)
        {
            // Ignorables are dropped before folding, so "a", a zero width space and "b" key as
            // "ab".
            if (IsDefaultIgnorable(point))
            {
                continue;
            }

            // The dotless i meets the plain one
            var target = point == DotlessI ? 'i' : point;
            // A fold can give more than one code point; FoldStarts[found] to FoldStarts[found + 1]
            // bounds its run in FoldValues.
            var found = UnicodeNameData.FoldKeys.BinarySearch(target);
            if (found < 0)
            {
                // Points with no fold still go through Decompose, so every point in the second
                // list has had the same treatment.
                Decompose(target, second);
                continue;
            }

            var start = UnicodeNameData.FoldStarts[found];
            var end = UnicodeNameData.FoldStarts[found + 1];
            for (var at = start; at < end; at++)
            {
                Decompose(UnicodeNameData.FoldValues[at], second);
            }
        }

        // Folding and decomposing again can leave marks out of order, so the second list is
        // reordered as well.
        Reorder(second);
        return Text(second);
    }

    /// <summary>True for a code point no one typed on purpose: a variation
    /// selector, a bidi mark, a Hangul filler, a word joiner, a zero width
    /// space. Kept on the exact and canonical keys and dropped on the wide
    /// one.</summary>
    public static bool IsDefaultIgnorable(int point)
    {
        var spans = UnicodeNameData.IgnorableRanges;
        var low = 0;
        // IgnorableRanges holds inclusive start and end pairs, searched as sorted, non-overlapping
        // spans; the bound counts pairs, not entries.
        var high = spans.Length / 2 - 1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint from going negative if the sum overflows.
            var mid = (low + high) >>> 1;
            if (point < spans[2 * mid])
            {
                high = mid - 1;
            }
            else if (point > spans[2 * mid + 1])
            {
                low = mid + 1;
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    internal static int CombiningClass(int point)
    {
        var found = UnicodeNameData.CombiningKeys.BinarySearch(point);
        // A point missing from the table is a starter, class 0.
        return found >= 0 ? UnicodeNameData.CombiningValues[found] : 0;
    }

    private static IEnumerable<int> Points(string name)
    {
        for (var i = 0; i < name.Length;)
        {
            // A high surrogate at the end or an unpaired one does not decode as Done; the other
            // branch then advances by one unit.
            var status = Rune.DecodeFromUtf16(name.AsSpan(i), out var rune, out var used);
            if (status == OperationStatus.Done)
            {
                yield return rune.Value;
                i += used;
            }
            else
            {
                // A lone surrogate: keep the unit rather than lose the name
                yield return name[i++];
            }
        }
    }

    private static void Decompose(int point, List<int> into)
    {
        if (point is >= HangulFirst and < HangulFirst + HangulCount)
        {
            // Algorithmic, so it is not in the table
            var s = point - HangulFirst;
            // For U+AC01, s is 1: leading 0x1100 + 0, vowel 0x1161 + 1 % 588 / 28 = 0x1161,
            // trailing 0x11A7 + 1 = 0x11A8.
            into.Add(LeadingFirst + s / VowelsAndTrailings);
            into.Add(VowelFirst + s % VowelsAndTrailings / TrailingCount);
            // A trailing index of 0 means no final consonant, so only two jamo are added.
            if (s % TrailingCount != 0)
            {
                into.Add(TrailingFirst + s % TrailingCount);
            }

            return;
        }

        var found = UnicodeNameData.DecompositionKeys.BinarySearch(point);
        if (found < 0)
        {
            // No mapping: it is its own decomposition
            into.Add(point);
            return;
        }

        // DecompositionStarts has one more entry than the keys, so entry found + 1 ends the run
        // for entry found.
        var span = UnicodeNameData.DecompositionValues.Slice(
            UnicodeNameData.DecompositionStarts[found],
            UnicodeNameData.DecompositionStarts[found + 1]
                - UnicodeNameData.DecompositionStarts[found]);
        foreach (var next in span)
        {
            into.Add(next);
        }
    }

    /// <summary>Canonical ordering: no combining mark sits after a higher
    /// class one. An insertion sort.</summary>
    private static void Reorder(List<int> points)
    {
        for (var i = 1; i < points.Count; i++)
        {
            var candidate = points[i];
            var rank = CombiningClass(candidate);
            // Starters never move.
            if (rank == 0)
            {
                continue;
            }

            var j = i;
            // Strict greater-than keeps marks of equal class in their typed order, and a class 0
            // point ends the shift, so no mark crosses a starter.
            while (j > 0 && CombiningClass(points[j - 1]) > rank)
            {
                points[j] = points[j - 1];
                j--;
            }

            points[j] = candidate;
        }
    }

    private static string Text(List<int> points)
    {
        var text = new StringBuilder(points.Count + 4);
        foreach (var point in points)
        {
            if (point is >= 0xD800 and < 0xE000)
            {
                // A lone surrogate carried through from the name;
                // ConvertFromUtf32 rejects it, so the unit is appended as is
                text.Append((char)point);
            }
            else
            {
                text.Append(char.ConvertFromUtf32(point));
            }
        }

        return text.ToString();
    }
}
