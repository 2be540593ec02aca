namespace LanteZo.Archives.Rar;

/// <summary>One contiguous stretch of a member's packed data inside one volume.</summary>
internal readonly record struct RarSegment(int Volume, long Offset, long Length);

/// <summary>One member's header facts, gathered across its volume fragments.</summary>
internal sealed class RarMember
{
    public required string Name { get; init; }
    public MemberKind Kind { get; set; }
    public string? LinkTarget { get; set; }
    public long UnpackedSize { get; set; }
    public long PackedSize { get; set; }
    public DateTime? ModifiedUtc { get; set; }
    public bool Encrypted { get; set; }
    public Rar5CryptoParameters? Encryption { get; set; }
    public string? EncryptionError { get; set; }

    /// <summary>The member's compression method code.</summary>
    public int Method { get; set; }

    /// <summary>The codec version the member declares.</summary>
    public int Version { get; set; }

    public long Dictionary { get; set; }

    public bool SolidContinuation { get; set; }
    public uint? Crc32 { get; set; }
    public byte[]? Blake2sp { get; set; }
    public bool HasFirstPart { get; set; }
    public bool HasLastPart { get; set; }
    public bool HasGap { get; set; }
    /// <summary>
    /// A member is readable only when its first and last parts were both seen with nothing missing
    /// between them.
    /// </summary>
    public bool Complete => HasFirstPart && HasLastPart && !HasGap;
    public List<RarSegment> Segments { get; } = [];
}

/// <summary>Canonical-Huffman decode table with a quick lookup for short codes.</summary>
internal sealed partial class RarHuffman
{
    public const int MaxBits = 15;

    private int _symbolCount;
    private readonly int[] _limit = new int[MaxBits + 1];
    private readonly int[] _pos = new int[MaxBits + 1];
    private ushort[] _symbols = [];
    // For windows below _limit[_quickBits], _quickLength[window >> (MaxBits - _quickBits)]
    // is the code's bit count and _quickSymbol the decoded symbol.
    private byte[] _quickLength = [];
    private ushort[] _quickSymbol = [];
    private int _quickBits;

    public bool IsBuilt { get; private set; }

    public int Decode(RarBitReader input)
    {
        if (!TryDecode(input, out int symbol)) throw RarData.Truncated();
        return symbol;
    }

    /// <summary>Decodes one symbol, leaving the reader at the code's end. False
    /// when the input ends before the code is complete.</summary>
    public bool TryDecode(RarBitReader input, out int symbol)
    {
        if (!IsBuilt) throw RarData.Corrupt("compressed block without code tables");

        // The window may end in zero padding; TrySkip decides whether the code's bits are real.
        int window = (int)input.Peek(MaxBits);
        int length;
        if (window < _limit[_quickBits])
        {
            int index = window >> (MaxBits - _quickBits);
            length = _quickLength[index];
            symbol = _quickSymbol[index];
        }
        else
        {
            // Fan out to the long codes.
            length = _quickBits + 1;
            while (length <= MaxBits && window >= _limit[length]) length++;
            if (length > MaxBits)
            {
                symbol = 0;
                // Too few real bits left: the code is cut off, not invalid.
                if (input.BufferedRealBits < MaxBits) return false;
                throw RarData.Corrupt("invalid Huffman code");
            }
            // For example, the third 7-bit code sits at _pos[7] + 2.
            int index = _pos[length] + ((window - _limit[length - 1]) >> (MaxBits - length));
            if ((uint)index >= (uint)_symbolCount)
                throw RarData.Corrupt("invalid Huffman code");
            symbol = _symbols[index];
        }

        // False when the code runs past the real bits.
        return input.TrySkip(length);
    }

    /// <summary>Reads the 20 level lengths, builds the level table from them,
    /// then decodes the code lengths it describes into <paramref name="lengths"/>.</summary>
    public static void ReadLengthTable(RarBitReader input, Span<byte> lengths, bool addToOld)
    {
        Span<byte> levelLengths = stackalloc byte[20];
        levelLengths.Clear();
        for (int i = 0; i < levelLengths.Length; i++)
        {
            int level = (int)input.Read(4);
            if (level == MaxBits)
            {
                // 15 followed by a nonzero count is a run of count + 2 zeros.
                int zeros = (int)input.Read(4);
                if (zeros > 0)
                {
                    // 15 followed by 3 skips five entries; levelLengths was cleared, so they stay
                    // zero. A run past 20 ends the loop.
                    i += zeros + 1;
                    continue;
                }
            }
            // A 15 followed by a zero count is a real length of 15.
            levelLengths[i] = (byte)level;
        }

        var levelTable = new RarHuffman();
        levelTable.Build(levelLengths);

        int index = 0;
        while (index < lengths.Length)
        {
            int length = levelTable.Decode(input);
            if (length < 16)
            {
                lengths[index] = addToOld
                    ? unchecked((byte)((lengths[index] + length) & 0xF))
                    : unchecked((byte)length);
                index++;
                continue;
            }

            // 16 and 18 carry a 3-bit count, 17 and 19 a 7-bit one; 16 and 17
            // repeat the previous length, 18 and 19 write zeros.
            bool shortRun = length is 16 or 18;
            // Symbol 16 with a 3-bit value of 5 repeats 8 times; symbol 19 with a 7-bit value of 0
            // writes 11 zeros.
            int count = (int)(shortRun ? input.Read(3) + 3 : input.Read(7) + 11);
            byte repeated = 0;
            if (length < 18)
            {
                if (index == 0) throw RarData.Corrupt("code-length repeat with nothing to repeat");
                repeated = lengths[index - 1];
            }

            // A run that would overshoot the table is cut off at its end.
            while (count > 0 && index < lengths.Length)
            {
                lengths[index++] = repeated;
                count--;
            }
        }
    }
}
