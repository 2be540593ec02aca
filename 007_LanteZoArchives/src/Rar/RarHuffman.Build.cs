namespace LanteZo.Archives.Rar;

internal sealed partial class RarHuffman
{
    /// <summary>
    /// Builds the canonical code from one length per symbol (0 = unused). Codes are assigned in
    /// order of length, then of symbol. An empty or all-zero table builds a code that decodes
    /// nothing, so a later block cannot reuse an earlier table by accident.
    /// </summary>
    public void Build(ReadOnlySpan<byte> lengths)
    {
        Span<int> counts = stackalloc int[MaxBits + 1];
        counts.Clear();
        foreach (byte length in lengths)
        {
            if (length > MaxBits) throw RarData.Corrupt("Huffman code length");
            counts[length]++;
        }
        counts[0] = 0;

        // _limit[n] is the left-aligned end of the codes of n bits or fewer; _pos[n] is where the
        // symbols of n-bit codes start in _symbols.
        _limit[0] = 0;
        _pos[0] = 0;
        int total = 0;
        for (int length = 1; length <= MaxBits; length++)
        {
            _pos[length] = total;
            total += counts[length];
            _limit[length] = _limit[length - 1] + (counts[length] << (MaxBits - length));
        }

        _symbolCount = total;
        if (_symbols.Length < total) _symbols = new ushort[lengths.Length];
        Span<int> next = stackalloc int[MaxBits + 1];
        _pos.AsSpan().CopyTo(next);
        for (int symbol = 0; symbol < lengths.Length; symbol++)
        {
            int length = lengths[symbol];
            if (length != 0) _symbols[next[length]++] = (ushort)symbol;
        }

        // Large alphabets get a 10-bit quick table, small ones 7 bits.
        _quickBits = lengths.Length > 64 ? 10 : 7;
        int quickSize = 1 << _quickBits;
        if (_quickLength.Length != quickSize)
        {
            _quickLength = new byte[quickSize];
            _quickSymbol = new ushort[quickSize];
        }
        int current = 1;
        for (int index = 0; index < quickSize; index++)
        {
            int window = index << (MaxBits - _quickBits);
            if (window >= _limit[_quickBits])
            {
                _quickLength[index] = 0;
                _quickSymbol[index] = 0;
                continue;
            }
            while (window >= _limit[current]) current++;
            int position = _pos[current] + ((window - _limit[current - 1]) >> (MaxBits - current));
            _quickLength[index] = (byte)current;
            _quickSymbol[index] = position < total ? _symbols[position] : (ushort)0;
        }

        IsBuilt = true;
    }
}
