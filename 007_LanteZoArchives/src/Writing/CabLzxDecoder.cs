using System.Buffers.Binary;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Writing;

// The LZX decoder for the data blocks of a cabinet: matches against a window of up to 2 MiB of
// output already written, in verbatim, aligned-offset and uncompressed blocks. One value, one
// stream, fed block by block in the order a folder keeps them.
internal sealed partial class CabLzxDecoder
{
    /// <summary>
    /// Bounds how many block headers one call may read, so a run of tiny blocks cannot keep a
    /// single frame parsing headers.
    /// </summary>
    internal const int MaxHeadersPerFrame = 64;

    private const int Verbatim = 1;
    private const int Aligned = 2;
    private const int Uncompressed = 3;
    private const int MainSymbols256 = 256;
    private const int LengthSymbols = 249;
    private const int PretreeSymbols = 20;

    private static readonly int[] SlotBases = BuildSlotBases();

    private byte[] _window = Array.Empty<byte>();
    /// <summary>
    /// Room for the largest main tree: 256 + 8 × 50 = 656 widths at a 21-bit window.
    /// </summary>
    private readonly byte[] _mainLengths = new byte[MainSymbols256 + 8 * 50];
    private readonly byte[] _lengthLengths = new byte[LengthSymbols];
    private readonly DecodeTable _main = new(16);
    private readonly DecodeTable _length = new(16);
    /// <summary>
    /// Each table spans the widest code its widths can name: 3-bit aligned widths reach 7, 4-bit
    /// pretree widths reach 15, and the mod-17 deltas reach 16.
    /// </summary>
    private readonly DecodeTable _aligned = new(7);
    private readonly DecodeTable _pretree = new(15);
    /// <summary>
    /// The three recent offsets start at 1 for each stream, and Reset restores that.
    /// </summary>
    private uint _r0 = 1, _r1 = 1, _r2 = 1;
    private int _windowSize;
    private int _windowMask;
    private int _mainCount;
    private long _produced;
    private int _position;
    private int _blocks;
    private int _blockType;
    private int _blockSize;
    private int _remaining;
    private uint _translationSize;
    private bool _headerRead;
    private bool _translate;
    // An uncompressed block of odd length is followed by one alignment byte that no block header
    // knows of; set while that byte is still to be skipped.
    internal bool PadPending { get; private set; }

    // The payload bytes the decoder's syntax took to make its last output.
    internal int LastConsumed { get; private set; }

    // The window is 2^windowBits bytes, 15 to 21 bits; any other size is refused.
    internal CabLzxDecoder(int windowBits)
        => Reset(windowBits);

    internal void Reset(int windowBits)
    {
        // Position slots for each window size. The main tree has 256 literals plus eight length
        // headers per slot, so 15 bits gives 256 + 8 × 30 = 496 symbols.
        var mainBits = windowBits switch
        {
            15 => 30,
            16 => 32,
            17 => 34,
            18 => 36,
            19 => 38,
            20 => 42,
            21 => 50,
            _ => throw new ArgumentOutOfRangeException(nameof(windowBits)),
        };

        _windowSize = 1 << windowBits;
        // The window only grows across resets and is never cleared. No match may reach behind what
        // this stream has produced, so earlier contents are never read.
        if (_window.Length < _windowSize)
        {
            _window = new byte[_windowSize];
        }

        _windowMask = _windowSize - 1;
        _mainCount = MainSymbols256 + 8 * mainBits;
        // Widths are read as deltas against the table in force, so a new stream must start from
        // all zeros.
        Array.Clear(_mainLengths);
        Array.Clear(_lengthLengths);
        _position = _blocks = _blockType = _blockSize = _remaining = 0;
        _produced = 0;
        _r0 = _r1 = _r2 = 1;
        _translationSize = 0;
        _headerRead = _translate = false;
        PadPending = false;
        LastConsumed = 0;
    }

    // Interprets one block's stored bytes into its output, which the caller reserves for the whole
    // block: at least one output byte and no more than the 32768 that fit in a block.
    internal void DecodeBlock(ReadOnlySpan<byte> payload, Span<byte> output)
    {
        var count = output.Length;
        if (count is < 1 or > CabFormat.MaximumFrameBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(output));
        }
        var reader = new CabBitReader(payload, 0, words: true);
        // The translation flag, and the size when the flag is set, lead only the first block of
        // the stream.
        if (!_headerRead)
        {
            _translate = Read(ref reader, 1) != 0;
            if (_translate)
            {
                _translationSize = Read(ref reader, 32);
            }

            _headerRead = true;
        }

        var headers = 0;
        // A frame may end inside an LZX block or hold several; _remaining carries an unfinished
        // block into the next call.
        for (var decoded = 0; decoded < output.Length;)
        {
            if (_remaining == 0)
            {
                if (PadPending)
                {
                    var pad = reader.Position;                              // the alignment byte after an uncompressed block of odd length
                    RequireBytes(payload, pad, 1);
                    reader = new CabBitReader(payload, pad + 1, words: true);
                    PadPending = false;
                }
                if (++headers > MaxHeadersPerFrame)
                {
                    throw new InvalidDataException("The cabinet's LZX data is damaged: a block header is not valid.");
                }
                ReadHeader(ref reader);
                if (_blockType == Uncompressed)
                {
                    // An uncompressed block sets the three recent offsets from twelve
                    // little-endian bytes that follow its aligned header.
                    var registers = reader.Position;
                    RequireBytes(payload, registers, 12);
                    _r0 = BinaryPrimitives.ReadUInt32LittleEndian(payload[registers..]);
                    _r1 = BinaryPrimitives.ReadUInt32LittleEndian(payload[(registers + 4)..]);
                    _r2 = BinaryPrimitives.ReadUInt32LittleEndian(payload[(registers + 8)..]);
                    reader = new CabBitReader(payload, registers + 12, words: true);
                }
            }

            var run = Math.Min(_remaining, output.Length - decoded);
            if (_blockType == Uncompressed)
            {
                var data = reader.Position;
                RequireBytes(payload, data, run);
                var chunk = payload.Slice(data, run);
                chunk.CopyTo(output[decoded..]);
                // Kept in the window for the matches that may reference what an uncompressed block
                // wrote, wrapping at the window's end.
                var untilWrap = Math.Min(run, _windowSize - _position);
                // With a 32768-byte window at position 32760, a 20-byte run puts 8 bytes at the
                // window's end and 12 at its start.
                chunk[..untilWrap].CopyTo(_window.AsSpan(_position));
                chunk[untilWrap..].CopyTo(_window);
                _position = (_position + run) & _windowMask;
                _produced += run;
                reader = new CabBitReader(payload, data + run, words: true);
                // An uncompressed block of odd size is followed by a pad byte, skipped before the
                // next block's header.
                PadPending = run == _remaining && (_blockSize & 1) != 0;
            }
            else
            {
                DecodeTokens(ref reader, output.Slice(decoded, run));
            }

            _remaining -= run;
            decoded += run;
        }
        if (_blockType != Uncompressed)
        {
            reader.AlignWord();                     // a compressed block's payload ends on a word boundary
            RequireBits(ref reader);                 // a word the alignment could not find is a short payload
        }

        // Measured at the point the reader has finished its own syntax, not at the buffer's end.
        LastConsumed = reader.Position;

        if (_translate)
        {
            // The window keeps the untranslated bytes, so later matches copy those. _produced
            // already counts this frame, so subtracting its length gives the stream offset of its
            // first byte; _blocks numbers the frames.
            Untranslate(output, _produced - output.Length, _blocks, _translationSize);
        }
        _blocks++;
    }

    // End of folder: a folder that stops in the middle of a block ends early.
    internal void FinishFolder()
    {
        if (_remaining != 0)
        {
            throw new InvalidDataException("The cabinet's LZX data ends early.");
        }
    }

    private void ReadHeader(ref CabBitReader reader)
    {
        _blockType = (int)Read(ref reader, 3);
        // A 24-bit size. _remaining counts down across frames, while _blockSize keeps the
        // odd-length test for the pad byte.
        _remaining = _blockSize = (int)Read(ref reader, 24);
        // Types 0 and 4 to 7, or a size of zero, are damage.
        if (_blockType is < Verbatim or > Uncompressed || _remaining == 0)
        {
            throw new InvalidDataException("The cabinet's LZX data is damaged: a block header is not valid.");
        }

        if (_blockType == Uncompressed)
        {
            // The byte-stream short reads produce zero padding when they reach the end. That is
            // acceptable before matching, but an uncompressed block's raw bytes do not pass through
            // Huffman decoding to reveal the mistake later.
            reader.AlignWord(skipAlignedWord: true);
            RequireBits(ref reader);
            return;
        }

        if (_blockType == Aligned)
        {
            Span<byte> lengths = stackalloc byte[8];        // the aligned table's eight code widths
            for (var index = 0; index < lengths.Length; index++)
            {
                lengths[index] = (byte)Read(ref reader, 3);
            }

            _aligned.Build(lengths);
        }

        // The main tree comes in two runs, literals first and then match symbols, each with its
        // own pretree. Widths past _mainCount stay zero and are not built.
        ReadLengths(ref reader, _mainLengths.AsSpan(0, MainSymbols256));
        ReadLengths(ref reader, _mainLengths.AsSpan(256, _mainCount - MainSymbols256));
        _main.Build(_mainLengths.AsSpan(0, _mainCount));
        ReadLengths(ref reader, _lengthLengths);
        _length.Build(_lengthLengths);
    }

    // Code widths as deltas mod 17 against the table already in force, with runs of zeros (17, 18)
    // and of one repeated delta (19), read through a twenty-symbol pretree; a run past the table's
    // end is reported as damage.
    private void ReadLengths(ref CabBitReader reader, Span<byte> lengths)
    {
        Span<byte> lengthsOfTokens = stackalloc byte[PretreeSymbols];
        for (var index = 0; index < lengthsOfTokens.Length; index++)
        {
            lengthsOfTokens[index] = (byte)Read(ref reader, 4);
        }
        _pretree.Build(lengthsOfTokens);

        for (var index = 0; index < lengths.Length;)
        {
            var token = _pretree.ReadSymbol(ref reader);
            int repeat, value;
            switch (token)
            {
                // Tokens 17 and 18 give runs of 4 to 19 and 20 to 51 zeros.
                case 17:
                    repeat = 4 + (int)Read(ref reader, 4);
                    value = 0;
                    break;
                case 18:
                    repeat = 20 + (int)Read(ref reader, 5);
                    value = 0;
                    break;
                // Four or five copies of one delta, taken against the width at the run's first
                // position. For example, an old width of 3 and a delta of 5 give (3 - 5 + 17) % 17
                // = 15.
                case 19:
                    repeat = 4 + (int)Read(ref reader, 1);
                    var next = _pretree.ReadSymbol(ref reader);
                    if (next > 16)
                    {
                        throw new InvalidDataException("The cabinet's LZX data is damaged: a code table is not valid.");
                    }

                    value = (lengths[index] - next + 17) % 17;
                    break;
                // Tokens 0 to 16 change a single width by that delta mod 17.
                default:
                    repeat = 1;
                    value = (lengths[index] - token + 17) % 17;
                    break;
            }

            if (repeat > lengths.Length - index)
            {
                throw new InvalidDataException("The cabinet's LZX data is damaged: a code table is not valid.");
            }

            lengths.Slice(index, repeat).Fill((byte)value);
            index += repeat;
        }
    }

    private void DecodeTokens(ref CabBitReader reader, Span<byte> output)
    {
        for (var written = 0; written < output.Length;)
        {
            var symbol = _main.ReadSymbol(ref reader);
            if (symbol < MainSymbols256)
            {
                PutByte((byte)symbol, output, written++);
                _produced++;
                continue;
            }

            var slot = symbol - MainSymbols256;
            // The low three bits of the symbol give lengths 2 to 9. A length of 9 adds a
            // length-tree symbol, reaching up to 257.
            var length = (slot & 7) + 2;
            if (length == 9)
            {
                length += _length.ReadSymbol(ref reader);
            }

            // The bits above the length header are the position slot.
            var offset = ReadOffset(ref reader, slot >> 3);
            // A match must fit in this output, and its offset must reach no further back than the
            // window less three bytes, nor behind what has been produced.
            if (length > output.Length - written || offset == 0
                || offset > _windowSize - 3 || offset > _produced)
            {
                throw new InvalidDataException("The cabinet's LZX data is damaged: a reference points outside the data.");
            }

            var source = (_position - (int)offset) & _windowMask;
            for (var index = 0; index < length; index++)
            {
                // Copied a byte at a time so that an offset shorter than the length repeats
                // itself: offset 1 with length 5 gives five copies of the previous byte.
                PutByte(_window[(source + index) & _windowMask], output, written++);
            }

            _produced += length;
        }
    }

    private void PutByte(byte value, Span<byte> output, int index)
    {
        output[index] = value;
        _window[_position] = value;
        _position = (_position + 1) & _windowMask;
    }

    // A position slot: slots zero through two are the three recently used offsets (with no extra
    // bits), and the rest name a base offset whose extra bits the block carries as a footer of
    // verbatim bits, an aligned-offset block reading the low three of them through its aligned
    // table; the offset that was used last takes slot zero, and the recent ones shift toward slot two.
    private uint ReadOffset(ref CabBitReader reader, int slot)
    {
        if (slot == 0)
        {
            return _r0;
        }

        if (slot == 1)
        {
            (_r0, _r1) = (_r1, _r0);
            return _r0;
        }

        if (slot == 2)
        {
            (_r0, _r2) = (_r2, _r0);
            return _r0;
        }

        var footer = FooterBits(slot);
        // In an aligned block, a footer of three or more bits reads its high part verbatim and its
        // low three bits from the aligned tree. A three-bit footer reads no verbatim bits.
        var extra = _blockType == Aligned && footer >= 3
            ? (Read(ref reader, footer - 3) << 3) | (uint)_aligned.ReadSymbol(ref reader)
            : Read(ref reader, footer);
        _r2 = _r1;
        _r1 = _r0;
        // Slot 3 gives offset 3 - 2 + 0 = 1, and slot 8 with extra 5 gives 16 - 2 + 5 = 19. The
        // new offset becomes the most recent one and the older ones shift down.
        return _r0 = (uint)SlotBases[slot] - 2 + extra;
    }

    // The extra bits of a position slot: none for the first four, then one more for every two
    // slots, up to seventeen.
    private static int FooterBits(int slot)
        => slot < 4 ? 0 : Math.Min(17, slot / 2 - 1);

    // The base offset each slot adds its footer to: zero for slot zero, and each slot's base is the
    // previous one plus the range of the previous slot's footer.
    private static int[] BuildSlotBases()
    {
        // Fifty slots, the most any window size uses.
        var bases = new int[50];
        for (var slot = 1; slot < bases.Length; slot++)
        {
            // Bases run 0, 1, 2, 3, 4, 6, 8, 12, 16 for slots 0 to 8.
            bases[slot] = bases[slot - 1] + (1 << FooterBits(slot - 1));
        }
        return bases;
    }

    private static uint Read(ref CabBitReader reader, int count)
    {
        var value = reader.Read(count);
        // The bit reader fills with zeros past the payload's end, so every read is checked for an
        // overrun.
        RequireBits(ref reader);
        return value;
    }

    private static void RequireBits(ref CabBitReader reader)
    {
        if (reader.Overrun)
        {
            throw new InvalidDataException("The cabinet's LZX data ends early.");
        }
    }

    // A raw run must lie inside the payload: a wrong header ends with a damage message, not a read
    // past the payload.
    private static void RequireBytes(ReadOnlySpan<byte> payload, int start, int count)
    {
        // Kept as a subtraction so that start plus count cannot overflow.
        if (count > payload.Length - start)
        {
            throw new InvalidDataException("The cabinet's LZX data ends early.");
        }
    }

    // Undoes the E8 call translation over one block's output: the four bytes after each E8 byte, an
    // absolute target within the translation size, become the relative one again. Blocks from
    // 32768 on are left as they are.
    internal static void Untranslate(Span<byte> frame, long frameOffset, int blockIndex, uint size)
    {
        if (blockIndex >= 32768)
        {
            return;
        }
        // An E8 in a frame's last ten bytes is never examined, so a candidate's four bytes always
        // lie inside the frame.
        for (var index = 0; index < frame.Length - 10;)
        {
            if (frame[index] != 0xE8)
            {
                index++;
                continue;
            }

            var candidate = frame.Slice(index + 1, 4);
            var displacement = BinaryPrimitives.ReadInt32LittleEndian(candidate);
            // The stream offset of the E8 byte itself.
            var origin = frameOffset + index;
            // Only a target that lands inside the translation size is rewritten.
            if (displacement >= -origin && displacement < size)
            {
                // With the E8 at offset 100, a value of 400 becomes 300, and a value of -50
                // becomes -50 plus the translation size.
                BinaryPrimitives.WriteUInt32LittleEndian(candidate,
                    (uint)(displacement >= 0 ? displacement - origin : displacement + size));
            }
            index += 5;     // the displacement's own bytes never start another encoding over the same span
        }
    }

    // A single-level lookup table: the next width bits index an entry holding the symbol above five
    // bits and its code's length below them.
    private sealed partial class DecodeTable(int maximumWidth)
    {
        private readonly ushort[] _entries = new ushort[1 << maximumWidth];
        private int _width;

        internal int ReadSymbol(ref CabBitReader reader)
        {
            // With a width of zero there is no table to index, so a read is refused as damage.
            if (_width == 0)
            {
                throw new InvalidDataException("The cabinet's LZX data is damaged: a code table is not valid.");
            }

            var entry = _entries[(int)reader.Peek(_width)];
            reader.Skip(entry & 31);
            RequireBits(ref reader);
            return entry >> 5;
        }
    }
}
