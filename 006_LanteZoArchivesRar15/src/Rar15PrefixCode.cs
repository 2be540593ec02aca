namespace LanteZo.Archives.Rar15;

/// <summary>
/// Entries pack (value &lt;&lt; 4) | length, with 4 bits of length (1 to 15) and 12 of value, so 0
/// only marks an unfilled slot.
/// </summary>
internal sealed class Rar15PrefixCode
{
    readonly int _maximumLength;
    readonly ushort[] _table;

    Rar15PrefixCode(int maximumLength)
    {
        // 15 is the most the 4-bit length field holds, and it caps the table at 32768 entries.
        if (maximumLength is < 1 or > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        }

        _maximumLength = maximumLength;
        _table = new ushort[1 << maximumLength];
    }

    // Canonical code from code lengths, with a peek window as wide as the
    // longest of them. The decode path is a direct table, not a Huffman
    // tree walk. Every codeword is filled in with its own length, so the
    // reader just skips the bits that belong to the codeword.
    public static Rar15PrefixCode FromLengths(
            ReadOnlySpan<byte> lengths,
            int maximumLength)
    {
        var code = new Rar15PrefixCode(maximumLength);
        var value = 0U;
        for (var length = 1; length <= maximumLength; length++)
        {
            for (var i = 0; i < lengths.Length; i++)
            {
                // Lengths of 0 never match, so those symbols get no codeword; within one length,
                // lower indices get lower codes.
                if (lengths[i] == length)
                {
                    // The next code no longer fits in length bits. With three lengths of 1, codes
                    // 0 and 1 are used, then 2 >> 1 is nonzero.
                    if (value >> length != 0) { throw new InvalidOperationException("Over-subscribed RAR 1.5 code lengths."); }
                    code.Add(i, value, length);
                    value++;
                }
            }
            value <<= 1;
        }
        return code;
    }

    public static Rar15PrefixCode FromCodes(ReadOnlySpan<(int Value, uint Code, int Length)> codes)
    {
        var maximum = 0;
        foreach (var (_, _, length) in codes)
        {
            maximum = Math.Max(maximum, length);
        }
        // An empty codes span leaves maximum at 0, which the constructor rejects.
        var decoder = new Rar15PrefixCode(maximum);
        foreach (var (value, code, length) in codes)
        {
            decoder.Add(value, code, length);
        }
        return decoder;
    }

    /// <summary>
    /// True only when every peek value decodes, that is, the codewords cover the whole code space.
    /// </summary>
    internal bool IsComplete => Array.IndexOf(_table, (ushort)0) < 0;

    internal int MaximumLength => _maximumLength;

    void Add(int value, uint code, int length)
    {
        if (length < 1 || length > _maximumLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        if ((uint)value > 0xFFF)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        code &= (1U << length) - 1;
        var shift = _maximumLength - length;
        // Every peek is _maximumLength wide, and this codeword is the one
        // whose bits come first in the stream, so its (value, length) pair
        // is reachable from any of the (1 << shift) peek values that start
        // with this code.
        var first = (int)code << shift;
        var entry = (ushort)((value << 4) | length);
        // With _maximumLength 4, code 01 of length 2 has shift 2 and fills slots 4 to 7.
        for (var i = first; i < first + (1 << shift); i++)
        {
            if (_table[i] != 0)
            {
                throw new InvalidOperationException("A RAR 1.5 codeword is a prefix of another.");
            }
            _table[i] = entry;
        }
    }

    public int Decode(Rar15BitReader input)
    {
        var peek = _table[input.Peek(_maximumLength)];
        var bits = (int)(peek & 15);
        // Near the end Peek pads with zeros, so a lookup can still match; Skip then throws only if
        // that codeword itself runs past the data.
        if (bits == 0)
        {
            throw Rar15Data.Corrupt("an invalid prefix code");
        }
        input.Skip(bits);
        return peek >> 4;
    }
}
