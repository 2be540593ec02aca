// Stand-in for SharpCompress's LZMA encoder with all its coder properties (LzmaEncoderProperties
// with lc, lp and pb), which no served SharpCompress version (0.34.2 ... 1.0.0) offers: their
// public LzmaEncoderProperties sets only the end mark, dictionary and fast bytes, and always codes
// with lc = 3, lp = 0, pb = 2. Only what the
// 7z header writer calls is here. With those three default values the data is handed on to
// SharpCompress's public encoder (LzmaStream); with any others it is coded here, following the LZMA
// format: a greedy coder of literals, matches (hash chains within the dictionary) and repeats of the
// last distance, through LZMA's adaptive binary range coder.
using SharpCompress.Compressors.LZMA;

namespace LanteZo.Stubs.SharpCompress.LZMA;

/// <summary>
/// Compresses what is written to it as raw LZMA data (no header) into <c>output</c>, which stays
/// open. Disposing ends the data: the end mark when asked for, then the range coder's last bytes.
/// </summary>
internal sealed class LzmaEncoderStream : Stream
{
    private readonly Settings properties;
    private readonly Stream output;
    private readonly Stream? library;
    private readonly MemoryStream? input;
    private bool disposed;

    /// <summary>The coder settings, in the order of LZMA's coder property ids.</summary>
    public LzmaEncoderStream(bool endMarker, int dictionarySize, int numFastBytes,
        int posStateBits, int litContextBits, int litPosBits, Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentOutOfRangeException.ThrowIfLessThan(dictionarySize, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(numFastBytes, 5);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(numFastBytes, 273);
        if ((uint)posStateBits > 4 || (uint)litContextBits > 8 || (uint)litPosBits > 4)
            throw new ArgumentOutOfRangeException(nameof(posStateBits), "LZMA takes pb and lp from 0 to 4 and lc from 0 to 8.");
        properties = new(endMarker, dictionarySize, numFastBytes, posStateBits, litContextBits, litPosBits);
        this.output = output;
        if (posStateBits == 2 && litContextBits == 3 && litPosBits == 0)
            library = LzmaStream.Create(new LzmaEncoderProperties(endMarker, dictionarySize, numFastBytes), false, output);
        else
            input = new MemoryStream();
    }

    private sealed record Settings(bool EndMarker, int DictionarySize, int NumFastBytes,
        int PosStateBits, int LitContextBits, int LitPosBits);

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (library is not null) library.Write(buffer);
        else input!.Write(buffer);
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Flush() { }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            if (library is not null) library.Dispose();
            else new LzmaCoder(properties, output).Encode(input!.GetBuffer().AsSpan(0, (int)input.Length));
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>One pass of LZMA coding over the whole input.</summary>
    private sealed class LzmaCoder(Settings p, Stream output)
    {
        private const int MinMatch = 2, MaxMatch = 273, HashBits = 16, ChainDepth = 48;
        private const int EndPosModelIndex = 14, NumAlignBits = 4;
        private const ushort ProbInit = 1024;

        private readonly RangeEncoder rc = new(output);
        private readonly ushort[] isMatch = Probs(12 << 4), isRep = Probs(12), isRepG0 = Probs(12);
        private readonly ushort[] isRep0Long = Probs(12 << 4);
        private readonly ushort[] literals = Probs(0x300 << (p.LitContextBits + p.LitPosBits));
        private readonly ushort[] posSlots = Probs(4 << 6), posSpecial = Probs(115), align = Probs(1 << NumAlignBits);
        private readonly LengthCoder lengths = new(), repLengths = new();
        private int state;
        private uint rep0;

        private static ushort[] Probs(int count) => Enumerable.Repeat(ProbInit, count).ToArray();

        internal void Encode(ReadOnlySpan<byte> data)
        {
            int posMask = (1 << p.PosStateBits) - 1;
            var head = new int[1 << HashBits];
            Array.Fill(head, -1);
            var chain = new int[Math.Max(1, data.Length)];
            int pos = 0;
            // Each position is coded greedily, taking the first choice that fits. SharpCompress's
            // encoder instead uses an optimal parser that weighs prices over a run of positions.
            // The output here is still valid LZMA, but its bytes and size differ from what the
            // library gives for the same settings.
            while (pos < data.Length)
            {
                int posState = pos & posMask;
                int available = Math.Min(MaxMatch, data.Length - pos);
                // The repeat of the last distance, then the longest earlier match.
                int repLength = 0;
                if (pos > 0 && rep0 < (uint)pos)
                    repLength = MatchLength(data, pos, pos - (int)rep0 - 1, available);
                int mainLength = 0, mainDistance = 0;
                if (available >= 3)
                {
                    int h = Hash(data, pos);
                    int candidate = head[h];
                    // Candidates come from hash chains over three bytes, searched at most 48 deep.
                    // SharpCompress's encoder uses a binary-tree match finder over four-byte
                    // hashes by default, so this search can miss matches the library would find.
                    for (int depth = 0; candidate >= 0 && depth < ChainDepth; depth++, candidate = chain[candidate])
                    {
                        int distance = pos - candidate - 1;
                        if (distance >= p.DictionarySize) break;
                        int length = MatchLength(data, pos, candidate, available);
                        if (length > mainLength)
                        {
                            mainLength = length;
                            mainDistance = distance;
                            if (length >= p.NumFastBytes) break;
                        }
                    }
                }
                int step;
                // Only the last distance is tried as a repeat, and always as a long repeat. Unlike
                // SharpCompress's encoder, this never codes the one-byte short repeat or a repeat
                // of the three older distances.
                if (repLength >= MinMatch && repLength + 1 >= mainLength)
                {
                    rc.Bit(isMatch, (state << 4) + posState, 1);
                    rc.Bit(isRep, state, 1);
                    rc.Bit(isRepG0, state, 0);
                    rc.Bit(isRep0Long, (state << 4) + posState, 1);
                    repLengths.Encode(rc, repLength - MinMatch, posState);
                    state = state < 7 ? 8 : 11;
                    step = repLength;
                }
                else if (mainLength >= 3 || (mainLength == 2 && mainDistance < 128))
                {
                    rc.Bit(isMatch, (state << 4) + posState, 1);
                    rc.Bit(isRep, state, 0);
                    Match((uint)mainDistance, mainLength, posState);
                    step = mainLength;
                }
                else
                {
                    rc.Bit(isMatch, (state << 4) + posState, 0);
                    Literal(data, pos);
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    step = 1;
                }
                for (int end = pos + step; pos < end; pos++)
                {
                    if (data.Length - pos < 3) continue;
                    int h = Hash(data, pos);
                    chain[pos] = head[h];
                    head[h] = pos;
                }
            }
            if (p.EndMarker)
            {
                int posState = pos & posMask;
                rc.Bit(isMatch, (state << 4) + posState, 1);
                rc.Bit(isRep, state, 0);
                Match(0xFFFFFFFF, MinMatch, posState);
            }
            rc.Flush();
        }

        private static int Hash(ReadOnlySpan<byte> data, int pos) =>
            (int)(((uint)data[pos] << 16 | (uint)data[pos + 1] << 8 | data[pos + 2]) * 2654435761u >> (32 - HashBits));

        private static int MatchLength(ReadOnlySpan<byte> data, int pos, int from, int available)
        {
            int length = 0;
            while (length < available && data[from + length] == data[pos + length]) length++;
            return length;
        }

        private void Literal(ReadOnlySpan<byte> data, int pos)
        {
            int previous = pos > 0 ? data[pos - 1] : 0;
            int litState = ((pos & ((1 << p.LitPosBits) - 1)) << p.LitContextBits) + (previous >> (8 - p.LitContextBits));
            int baseIndex = 0x300 * litState;
            uint symbol = data[pos];
            if (state < 7)
            {
                uint m = 1;
                for (int bit = 7; bit >= 0; bit--)
                {
                    uint b = (symbol >> bit) & 1;
                    rc.Bit(literals, baseIndex + (int)m, b);
                    m = (m << 1) | b;
                }
                return;
            }
            // After a match the literal is coded against the byte at the last distance.
            uint matchByte = data[pos - (int)rep0 - 1];
            uint offs = 0x100;
            symbol |= 0x100;
            do
            {
                matchByte <<= 1;
                rc.Bit(literals, baseIndex + (int)(offs + (matchByte & offs) + (symbol >> 8)), (symbol >> 7) & 1);
                symbol <<= 1;
                offs &= ~(matchByte ^ symbol);
            }
            while (symbol < 0x10000);
        }

        private void Match(uint distance, int length, int posState)
        {
            lengths.Encode(rc, length - MinMatch, posState);
            int lenState = Math.Min(length - MinMatch, 3);
            int slot = distance < 4 ? (int)distance : 2 * (31 - System.Numerics.BitOperations.LeadingZeroCount(distance)) + (int)((distance >> (30 - System.Numerics.BitOperations.LeadingZeroCount(distance))) & 1);
            BitTree(posSlots, lenState << 6, 6, (uint)slot);
            if (slot >= 4)
            {
                int footerBits = (slot >> 1) - 1;
                uint baseDistance = (uint)(2 | (slot & 1)) << footerBits;
                uint reduced = distance - baseDistance;
                if (slot < EndPosModelIndex)
                    ReverseBitTree(posSpecial, (int)baseDistance - slot, footerBits, reduced);
                else
                {
                    rc.Direct(reduced >> NumAlignBits, footerBits - NumAlignBits);
                    ReverseBitTree(align, 0, NumAlignBits, reduced & ((1 << NumAlignBits) - 1));
                }
            }
            rep0 = distance;
            state = state < 7 ? 7 : 10;
        }

        private void BitTree(ushort[] probs, int offset, int bits, uint symbol)
        {
            uint m = 1;
            for (int i = bits - 1; i >= 0; i--)
            {
                uint b = (symbol >> i) & 1;
                rc.Bit(probs, offset + (int)m, b);
                m = (m << 1) | b;
            }
        }

        private void ReverseBitTree(ushort[] probs, int offset, int bits, uint symbol)
        {
            uint m = 1;
            for (int i = 0; i < bits; i++)
            {
                uint b = symbol & 1;
                symbol >>= 1;
                rc.Bit(probs, offset + (int)m, b);
                m = (m << 1) | b;
            }
        }

        /// <summary>Match lengths less two: 0-7 low, 8-15 middle (per position state), 16-271 high.</summary>
        private sealed class LengthCoder
        {
            private readonly ushort[] choice = Probs(2), low = Probs(16 << 3), mid = Probs(16 << 3), high = Probs(256);

            internal void Encode(RangeEncoder rc, int length, int posState)
            {
                if (length < 8)
                {
                    rc.Bit(choice, 0, 0);
                    Tree(rc, low, posState << 3, 3, (uint)length);
                }
                else if (length < 16)
                {
                    rc.Bit(choice, 0, 1);
                    rc.Bit(choice, 1, 0);
                    Tree(rc, mid, posState << 3, 3, (uint)(length - 8));
                }
                else
                {
                    rc.Bit(choice, 0, 1);
                    rc.Bit(choice, 1, 1);
                    Tree(rc, high, 0, 8, (uint)(length - 16));
                }
            }

            private static void Tree(RangeEncoder rc, ushort[] probs, int offset, int bits, uint symbol)
            {
                uint m = 1;
                for (int i = bits - 1; i >= 0; i--)
                {
                    uint b = (symbol >> i) & 1;
                    rc.Bit(probs, offset + (int)m, b);
                    m = (m << 1) | b;
                }
            }
        }
    }

    /// <summary>LZMA's range encoder: 11-bit probabilities adapted by a shift of 5, and direct bits.</summary>
    private sealed class RangeEncoder(Stream output)
    {
        private readonly byte[] pending = new byte[64 * 1024];
        private int filled;
        private ulong low;
        private uint range = 0xFFFFFFFF;
        private byte cache;
        private long cacheSize = 1;

        internal void Bit(ushort[] probs, int index, uint bit)
        {
            uint prob = probs[index];
            uint bound = (range >> 11) * prob;
            if (bit == 0)
            {
                range = bound;
                probs[index] = (ushort)(prob + ((2048 - prob) >> 5));
            }
            else
            {
                low += bound;
                range -= bound;
                probs[index] = (ushort)(prob - (prob >> 5));
            }
            Normalize();
        }

        internal void Direct(uint value, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                range >>= 1;
                if (((value >> i) & 1) != 0) low += range;
                Normalize();
            }
        }

        private void Normalize()
        {
            while (range < 1u << 24)
            {
                range <<= 8;
                ShiftLow();
            }
        }

        private void ShiftLow()
        {
            if ((uint)low < 0xFF000000u || (low >> 32) != 0)
            {
                byte temp = cache;
                do
                {
                    Put((byte)(temp + (byte)(low >> 32)));
                    temp = 0xFF;
                }
                while (--cacheSize != 0);
                cache = (byte)((uint)low >> 24);
            }
            cacheSize++;
            low = (uint)((uint)low << 8);
        }

        private void Put(byte value)
        {
            pending[filled++] = value;
            if (filled == pending.Length)
            {
                output.Write(pending, 0, filled);
                filled = 0;
            }
        }

        internal void Flush()
        {
            for (int i = 0; i < 5; i++) ShiftLow();
            output.Write(pending, 0, filled);
            filled = 0;
        }
    }
}
