namespace LanteZo.Archives.Rar15;

/// <summary>
/// The fixed prefix codes of RAR 1.5. Each Huffman code gives its symbols in runs of one code
/// length, shortest first, so the codewords are canonical: HuffmanCode0 has 8 symbols of 4 bits,
/// then 8 of 5, 8 of 6, 9 of 7 and the remaining 224 of 12.
/// </summary>
internal static class Rar15Codes
{
    public static readonly Rar15PrefixCode HuffmanCode0 = FromRuns((4, 8), (5, 8), (6, 8), (7, 9), (12, 224));
    public static readonly Rar15PrefixCode HuffmanCode1 = FromRuns((5, 4), (6, 40), (7, 16), (8, 16), (9, 4), (11, 47), (12, 130));
    public static readonly Rar15PrefixCode HuffmanCode2 = FromRuns((5, 2), (6, 5), (7, 46), (8, 64), (9, 116), (10, 24));
    public static readonly Rar15PrefixCode HuffmanCode3 = FromRuns((6, 2), (7, 14), (8, 202), (9, 33), (10, 6));
    public static readonly Rar15PrefixCode HuffmanCode4 = FromRuns((8, 255), (9, 2));

    public static readonly Rar15PrefixCode LengthCode1 = FromRuns((2, 2), (3, 1), (4, 2), (5, 2), (6, 4), (7, 5), (8, 4), (9, 4), (10, 8), (12, 224));
    public static readonly Rar15PrefixCode LengthCode2 = FromRuns((3, 5), (4, 2), (5, 2), (6, 4), (7, 5), (8, 4), (9, 4), (10, 8), (11, 2), (12, 220));

    // Short-match selectors, as (left-aligned byte, length) for selectors 0 to 14. The bug-fix
    // toggle lengthens selector 1 (first set) or 3 (second set) to 4 bits; at 3 bits that codeword
    // is a prefix of selector 14's, which then cannot be reached and is left out.
    static readonly (int Bits, int Length)[] ShortFirst =
    [
        (0x00, 1), (0xa0, 3), (0xd0, 4), (0xe0, 4), (0xf0, 5), (0xf8, 6), (0xfc, 7), (0xfe, 8),
        (0xff, 8), (0xc0, 4), (0x80, 4), (0x90, 5), (0x98, 6), (0x9c, 6), (0xb0, 4),
    ];

    static readonly (int Bits, int Length)[] ShortSecond =
    [
        (0x00, 2), (0x40, 3), (0x60, 3), (0xa0, 3), (0xd0, 4), (0xe0, 4), (0xf0, 5), (0xf8, 6),
        (0xfc, 6), (0xc0, 4), (0x80, 4), (0x90, 5), (0x98, 6), (0x9c, 6), (0xb0, 4),
    ];

    public static readonly Rar15PrefixCode ShortMatchCode0 = FromShort(ShortFirst, 1, bugFix: true);
    public static readonly Rar15PrefixCode ShortMatchCode1 = FromShort(ShortFirst, 1, bugFix: false);
    public static readonly Rar15PrefixCode ShortMatchCode2 = FromShort(ShortSecond, 3, bugFix: true);
    public static readonly Rar15PrefixCode ShortMatchCode3 = FromShort(ShortSecond, 3, bugFix: false);

    static Rar15PrefixCode FromRuns(params (int Length, int Count)[] runs)
    {
        var lengths = new List<byte>();
        foreach (var (length, count) in runs)
        {
            lengths.AddRange(Enumerable.Repeat((byte)length, count));
        }
        return Rar15PrefixCode.FromLengths(lengths.ToArray(), runs[^1].Length);
    }

    static Rar15PrefixCode FromShort((int Bits, int Length)[] table, int toggled, bool bugFix)
    {
        var codes = new List<(int Value, uint Code, int Length)>();
        for (var selector = 0; selector < table.Length; selector++)
        {
            var length = selector == toggled && bugFix ? table[selector].Length + 1 : table[selector].Length;
            if (selector == table.Length - 1 && !bugFix)
            {
                break;
            }
            codes.Add((selector, (uint)table[selector].Bits >> (8 - length), length));
        }
        return Rar15PrefixCode.FromCodes(codes.ToArray());
    }
}
