namespace LanteZo.Archives.Writing;

internal sealed partial class CabLzxDecoder
{
    private sealed partial class DecodeTable
    {
        /// <summary>
        /// Builds the lookup table of a canonical code from one width per symbol (0 = unused):
        /// codes go out in order of width, then of symbol, and every index whose leading bits
        /// hold a code maps to (symbol &lt;&lt; 5) | width. A table with no symbols decodes nothing;
        /// widths that overfill the code space or leave part of it unused are damage.
        /// </summary>
        internal void Build(ReadOnlySpan<byte> lengths)
        {
            Span<int> counts = stackalloc int[17];
            counts.Clear();
            foreach (byte length in lengths)
            {
                if (length > 16 || (1 << length) > _entries.Length) throw Damaged();
                counts[length]++;
            }
            counts[0] = 0;
            int width = 0;
            for (int length = 1; length <= 16; length++)
                if (counts[length] != 0) width = length;
            if (width == 0)
            {
                _width = 0;
                return;
            }

            width = System.Numerics.BitOperations.Log2((uint)_entries.Length);
            Span<int> next = stackalloc int[17];
            // The first code of each width follows the last of the width before it, shifted
            // one bit left.
            long code = 0;
            for (int length = 1; length <= 16; length++)
            {
                next[length] = (int)code;
                code = (code + counts[length]) << 1;
            }
            if (code != 1L << 17) throw Damaged();

            for (int symbol = 0; symbol < lengths.Length; symbol++)
            {
                int length = lengths[symbol];
                if (length == 0) continue;
                int first = next[length]++ << (width - length);
                int span = 1 << (width - length);
                _entries.AsSpan(first, span).Fill((ushort)((symbol << 5) | length));
            }
            _width = width;
        }

        private static InvalidDataException Damaged() =>
            new("The cabinet's LZX data is damaged: a code table is not valid.");
    }
}
