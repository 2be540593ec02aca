/*
 * Decodes one or more RAR 1.5 members into a 64 KiB circular window and hands the bytes out on
 * demand. StartMember must run before Read; a non-solid member calls Reset, while a solid one
 * keeps the window, the adaptive tables and the running averages from the member before it. Read
 * calls DecodeSymbol, which reads flag bits to pick a literal, long-match or short-match path.
 * Each path updates the running averages that choose the next prefix code, then writes through
 * EmitByte or EmitMatch, which advance _position. CopyOut moves the bytes between _flushed and
 * _position to the caller. Any exception during Read sets _failed, which blocks further reads and
 * any later solid member.
 */
namespace LanteZo.Archives.Rar15;

/// <summary>
/// Implements the RAR 1.5 adaptive Huffman decoder.
/// </summary>
public sealed class Rar15Decoder
{
    private const int WindowSize = 0x10000;
    /// <summary>
    /// The mask works only because WindowSize is a power of two.
    /// </summary>
    private const int WindowMask = WindowSize - 1;
    /// <summary>
    /// This is 266, the longest match EmitMatch accepts; Read keeps at least this much free room so
    /// a match never overwrites bytes that have not been copied out yet.
    /// </summary>
    private const int MaxMatchLength = 0x100 + 10;

    private readonly byte[] _window = new byte[WindowSize];
    private readonly Rar15BitReader _input = new();
    /// <summary>
    /// A ring of the last four match distances; _oldOffsetIndex is the next slot to write.
    /// </summary>
    private readonly int[] _oldOffset = new int[4];
    /// <summary>
    /// Each adaptive table entry keeps its decoded value above bit 8 and a usage count in the low
    /// byte; the matching reverse array gives, for each count, the next slot an entry with that
    /// count moves to (see LookupByte).
    /// </summary>
    private readonly int[] _flagTable = new int[0x100];
    private readonly int[] _flagReverse = new int[0x100];
    private readonly int[] _literalTable = new int[0x100];
    private readonly int[] _literalReverse = new int[0x100];
    private readonly int[] _offsetTable = new int[0x100];
    private readonly int[] _offsetReverse = new int[0x100];
    private readonly int[] _shortOffsetTable = new int[0x100];

    /// <summary>
    /// Counts every byte decoded since the last Reset, so in a solid archive it spans members;
    /// _position - _flushed is the data still waiting in the window.
    /// </summary>
    private long _position;
    private long _flushed;
    private long _memberLeft;
    private bool _started;
    private bool _failed;
    private bool _storedBlock;
    private int _flags;
    private int _flagBits;
    private int _literalWeight;
    private int _matchWeight;
    private int _numRepeatedLiterals;
    private int _numRepeatedLastMatches;
    private int _runningAverageLiteral;
    private int _runningAverageSelector;
    private int _runningAverageLength;
    private int _runningAverageOffset;
    private int _runningAverageBelowMaximum;
    private int _maximumOffset;
    private bool _bugFixFlag;
    private int _lastOffset;
    private int _lastLength;
    private int _oldOffsetIndex;

    /// <summary>
    /// Initializes a new RAR 1.5 decoder.
    /// </summary>
    public Rar15Decoder() => Reset();

    /// <summary>
    /// Starts decoding one archive member.
    /// </summary>
    /// <param name="packed">The packed member stream.</param>
    /// <param name="unpackedSize">The expected unpacked size.</param>
    /// <param name="solid">True when the member continues the previous window.</param>
    public void StartMember(Stream packed, long unpackedSize, bool solid)
    {
        ArgumentNullException.ThrowIfNull(packed);
        ArgumentOutOfRangeException.ThrowIfNegative(unpackedSize);

        if (solid && _started)
        {
            if (_failed)
            {
                throw Rar15Data.Corrupt("an earlier member of this solid archive could not be decoded");
            }

            // A solid member continues from the window, so the previous member must be fully
            // decoded and fully copied out first.
            if (_memberLeft != 0 || _flushed != _position)
            {
                throw new InvalidOperationException("The previous member of the solid archive was not read to its end.");
            }
        }

        if (!solid)
        {
            Reset();
        }

        // These are cleared per member even in solid mode; the window, tables and averages are
        // kept.
        _flagBits = 0;
        _storedBlock = false;
        _numRepeatedLastMatches = 0;

        _input.Reset(packed);
        _memberLeft = unpackedSize;
        _started = true;
    }

    /// <summary>
    /// Produces unpacked bytes from a started member.
    /// </summary>
    /// <param name="destination">The destination buffer.</param>
    /// <returns>The number of bytes written; zero indicates the end of the member.</returns>
    public int Read(Span<byte> destination)
    {
        if (!_started)
        {
            throw new InvalidOperationException("No member has been started.");
        }

        if (_failed)
        {
            throw Rar15Data.Corrupt("an earlier read of this member failed");
        }

        var written = 0;
        try
        {
            while (written < destination.Length)
            {
                // The headroom test keeps pending data at or below 65270 bytes, so even a 266-byte
                // match fills the window to at most 65536 and never overwrites an unflushed byte.
                while (_memberLeft > 0 &&
                       _position - _flushed < destination.Length - written &&
                       _position - _flushed <= WindowSize - MaxMatchLength)
                {
                    DecodeSymbol();
                }

                // DecodeSymbol can emit nothing (for example when the short-match code pair
                // toggles), but the inner loop keeps decoding while pending is zero, so zero here
                // means the member has ended.
                var pending = (int)Math.Min(_position - _flushed, destination.Length - written);
                if (pending == 0)
                {
                    break;
                }

                CopyOut(destination.Slice(written, pending));
                written += pending;
            }
        }
        catch
        {
            // Decoder state may be half-updated after any exception, so the decoder refuses all
            // later reads instead of continuing.
            _failed = true;
            throw;
        }

        return written;
    }

    private void Reset()
    {
        Array.Clear(_window);
        _position = 0;
        _flushed = 0;
        _memberLeft = 0;
        _failed = false;
        _numRepeatedLiterals = 0;
        _bugFixFlag = false;
        _runningAverageSelector = 0;
        _runningAverageLiteral = 0x3500;
        _runningAverageLength = 0;
        _runningAverageOffset = 0;
        _runningAverageBelowMaximum = 0;
        _maximumOffset = 8193;
        _literalWeight = _matchWeight = 128;

        for (var index = 0; index < 0x100; index++)
        {
            // The flag table starts with code i mapped to the byte (-i) & 0xff; for example, code
            // 1 maps to 0xff.
            _flagTable[index] = ((-index) & 0xff) << 8;
            _literalTable[index] = index << 8;
            _offsetTable[index] = index << 8;
            _shortOffsetTable[index] = index;
        }

        // The flag and literal tables start with every count at zero, so every reverse slot starts
        // at 0; only the offset table starts in the grouped layout that ResetTable builds.
        Array.Clear(_flagReverse);
        Array.Clear(_literalReverse);
        ResetTable(_offsetTable, _offsetReverse);

        _lastOffset = 0;
        _lastLength = 0;
        Array.Clear(_oldOffset);
        _oldOffsetIndex = 0;
        _flagBits = 0;
        _storedBlock = false;
        _numRepeatedLastMatches = 0;
    }

    private void DecodeSymbol()
    {
        if (_storedBlock)
        {
            EmitLiteral();
            return;
        }

        // The first flag bit set picks whichever of long match or literal has the higher weight;
        // the bits 0 then 1 pick the other one, and 0 then 0 picks a short match.
        var longMatch = _matchWeight > _literalWeight;
        if (GetFlagBit())
        {
            if (longMatch)
            {
                EmitLongMatch();
            }
            else
            {
                EmitLiteral();
            }
        }
        else if (GetFlagBit())
        {
            if (!longMatch)
            {
                EmitLongMatch();
            }
            else
            {
                EmitLiteral();
            }
        }
        else
        {
            EmitShortMatch();
        }
    }

    private bool GetFlagBit()
    {
        // Flags come eight at a time from one adaptive byte and are consumed from the most
        // significant bit down.
        if (_flagBits == 0)
        {
            var code = Rar15Codes.HuffmanCode2.Decode(_input);
            if (code == 256)
            {
                throw Rar15Data.Corrupt("flag code 256");
            }

            _flags = LookupByte(_flagTable, _flagReverse, 0xff, code);
            _flagBits = 8;
        }

        return ((_flags >> --_flagBits) & 1) != 0;
    }

    private void EmitLiteral()
    {
        Rar15PrefixCode code;
        // The running literal average picks one of five codes; it starts at 0x3500, which selects
        // HuffmanCode1.
        if (_runningAverageLiteral < 0xe00)
        {
            code = Rar15Codes.HuffmanCode0;
        }
        else if (_runningAverageLiteral < 0x3600)
        {
            code = Rar15Codes.HuffmanCode1;
        }
        else if (_runningAverageLiteral < 0x5e00)
        {
            code = Rar15Codes.HuffmanCode2;
        }
        else if (_runningAverageLiteral < 0x7600)
        {
            code = Rar15Codes.HuffmanCode3;
        }
        else
        {
            code = Rar15Codes.HuffmanCode4;
        }

        var literal = code.Decode(_input);

        if (_storedBlock)
        {
            // In a stored block, literal 0 is an escape: a set bit ends the block, otherwise a
            // length of 3 or 4 and a distance made from an 8-bit code and 5 raw bits follow; any
            // other value is shifted down by one.
            if (literal == 0)
            {
                if (_input.ReadBit())
                {
                    _storedBlock = false;
                    _numRepeatedLiterals = 0;
                    return;
                }

                var length = _input.ReadBit() ? 4 : 3;
                var distance = Rar15Codes.HuffmanCode2.Decode(_input) << 5;
                distance |= (int)_input.Read(5);
                EmitMatch(distance, length);
                return;
            }

            literal--;
        }
        else
        {
            literal &= 0xff;
            // After 16 literals in a row the decoder enters stored mode, but only on a flag-byte
            // boundary, because stored mode reads no flag bits.
            var storedLimit = _numRepeatedLiterals >= 16;
            if (!storedLimit)
            {
                _numRepeatedLiterals++;
            }

            if (storedLimit && _flagBits == 0)
            {
                _storedBlock = true;
            }
        }

        // An exponential average with decay 1/256: for example, 0x3500 plus literal 0x20 gives
        // 0x3520, minus 0x35 leaves 0x34EB.
        _runningAverageLiteral += literal;
        _runningAverageLiteral -= _runningAverageLiteral >> 8;

        // When a weight passes 255 it drops to 144 and the other weight is halved, so the
        // comparison in DecodeSymbol tracks recent symbols.
        _literalWeight += 16;
        if (_literalWeight > 255)
        {
            _literalWeight = 144;
            _matchWeight >>= 1;
        }

        EmitByte((byte)LookupByte(_literalTable, _literalReverse, 161, literal));
    }

    private void EmitLongMatch()
    {
        _numRepeatedLiterals = 0;
        _matchWeight += 16;
        if (_matchWeight > 255)
        {
            _matchWeight = 144;
            _literalWeight >>= 1;
        }

        int lengthValue;
        if (_runningAverageLength >= 122)
        {
            lengthValue = Rar15Codes.LengthCode2.Decode(_input);
        }
        else if (_runningAverageLength >= 64)
        {
            lengthValue = Rar15Codes.LengthCode1.Decode(_input);
        }
        else
        {
            lengthValue = 0;
            // With a low length average, the length is unary: it counts zero bits up to 8, and
            // eight zeros switch to an 8-bit literal length.
            while (lengthValue < 8 && !_input.ReadBit())
            {
                lengthValue++;
            }

            if (lengthValue == 8)
            {
                lengthValue = (int)_input.Read(8);
            }
        }

        int highOffset;
        if (_runningAverageOffset < 0x700)
        {
            highOffset = Rar15Codes.HuffmanCode0.Decode(_input);
        }
        else if (_runningAverageOffset < 0x2900)
        {
            highOffset = Rar15Codes.HuffmanCode1.Decode(_input);
        }
        else
        {
            highOffset = Rar15Codes.HuffmanCode2.Decode(_input);
        }

        if (highOffset == 256)
        {
            throw Rar15Data.Corrupt("offset code 256");
        }

        // The distance is an adaptively ranked high part shifted left by 7, plus 7 raw bits.
        var distance = LookupByte(_offsetTable, _offsetReverse, 0xff, highOffset) << 7;
        distance |= (int)_input.Read(7);

        var length = lengthValue + 3;
        // Long distances get one extra length and distances up to 256 get eight more; for example,
        // lengthValue 2 at distance 100 gives 2 + 3 + 8 = 13.
        if (distance >= _maximumOffset)
        {
            length++;
        }

        if (distance <= 256)
        {
            length += 8;
        }

        var previousMaximum = _maximumOffset;
        if (_runningAverageBelowMaximum > 176 ||
            (_runningAverageLiteral >= 0x2a00 && _runningAverageLength < 64))
        {
            _maximumOffset = 0x7f00;
        }
        else
        {
            _maximumOffset = 8193;
        }

        _runningAverageLength += lengthValue;
        _runningAverageLength -= _runningAverageLength >> 5;
        _runningAverageOffset += highOffset;
        _runningAverageOffset -= _runningAverageOffset >> 8;

        // The counter compares against the maximum in force before this match; lengthValues 1 and
        // 4 leave it unchanged.
        if (lengthValue == 0 && distance <= previousMaximum)
        {
            _runningAverageBelowMaximum++;
            _runningAverageBelowMaximum -= _runningAverageBelowMaximum >> 8;
        }
        else if (lengthValue is not (1 or 4))
        {
            if (_runningAverageBelowMaximum > 0)
            {
                _runningAverageBelowMaximum--;
            }
        }

        _lastOffset = PushOldOffset(distance);
        _lastLength = length;
        EmitMatch(_lastOffset, _lastLength);
    }

    private void EmitShortMatch()
    {
        _numRepeatedLiterals = 0;
        // After two repeats of the last match, a single bit can repeat it once more without
        // decoding a selector.
        if (_numRepeatedLastMatches == 2)
        {
            if (_input.ReadBit())
            {
                EmitMatch(_lastOffset, _lastLength);
                return;
            }

            _numRepeatedLastMatches = 0;
        }

        int selector;
        if (_runningAverageSelector < 37)
        {
            selector = (_bugFixFlag ? Rar15Codes.ShortMatchCode0 : Rar15Codes.ShortMatchCode1).Decode(_input);
        }
        else
        {
            selector = (_bugFixFlag ? Rar15Codes.ShortMatchCode2 : Rar15Codes.ShortMatchCode3).Decode(_input);
        }

        // Selectors 0 to 8 give length selector + 2 and a distance ranked in _shortOffsetTable; a
        // used entry swaps with the one above it. For example, rank 3 holding 3 gives distance 4,
        // and that entry moves to rank 2.
        if (selector < 9)
        {
            _numRepeatedLastMatches = 0;
            _runningAverageSelector += selector;
            _runningAverageSelector -= _runningAverageSelector >> 4;

            var rank = Rar15Codes.HuffmanCode2.Decode(_input) & 0xff;
            var offset = _shortOffsetTable[rank];
            if (rank != 0)
            {
                _shortOffsetTable[rank] = _shortOffsetTable[rank - 1];
                _shortOffsetTable[rank - 1] = offset;
            }

            offset++;
            var length = selector + 2;
            _lastOffset = PushOldOffset(offset);
            _lastLength = length;
            EmitMatch(offset, length);
            return;
        }

        if (selector == 9)
        {
            _numRepeatedLastMatches++;
            EmitMatch(_lastOffset, _lastLength);
            return;
        }

        if (selector < 14)
        {
            _numRepeatedLastMatches = 0;
            // Subtraction binds before the mask: selector 10 reads the most recently pushed
            // distance, and 13 reads the oldest of the four; with index 2, selector 10 reads slot
            // 1.
            var offset = _oldOffset[_oldOffsetIndex - (selector - 9) & 3];
            var length = Rar15Codes.LengthCode1.Decode(_input) + 2;

            // This pair is a control code: it flips which short-match code pair is used and emits
            // nothing.
            if (length == 257 && selector == 10)
            {
                _bugFixFlag = !_bugFixFlag;
                return;
            }

            if (offset > 256)
            {
                length++;
            }

            if (offset >= _maximumOffset)
            {
                length++;
            }

            _lastOffset = PushOldOffset(offset);
            _lastLength = length;
            EmitMatch(offset, length);
            return;
        }

        _numRepeatedLastMatches = 0;
        // Selectors from 14 up give a distance of 32768 to 65535 from 15 raw bits; that distance
        // is not pushed into the old-offset ring.
        var previousLength = Rar15Codes.LengthCode2.Decode(_input) + 5;
        var previousOffset = (int)_input.Read(15) + 0x8000;
        _lastOffset = previousOffset;
        _lastLength = previousLength;
        EmitMatch(previousOffset, previousLength);
    }

    private int PushOldOffset(int offset)
    {
        // The ring overwrites the oldest slot; the offset is returned so callers can assign and
        // push in one step.
        _oldOffset[_oldOffsetIndex] = offset;
        _oldOffsetIndex = (_oldOffsetIndex + 1) & 3;
        return offset;
    }

    private static int LookupByte(int[] table, int[] reverse, int limit, int index)
    {
        if ((uint)index > 0xff)
        {
            throw Rar15Data.Corrupt("an adaptive table index");
        }

        // The chosen entry trades places with the slot reverse gives for its count, and its count
        // grows by one, so frequently used values move toward the slots that entries with higher
        // counts fill. A count at the limit triggers a rebuild first.
        var value = table[index];
        var position = reverse[value & 0xff]++;

        if ((value & 0xff) >= limit)
        {
            ResetTable(table, reverse);
            value = table[index];
            position = reverse[value & 0xff]++;
        }

        if ((uint)position > 0xff)
        {
            throw Rar15Data.Corrupt("an adaptive table position");
        }

        table[index] = table[position];
        table[position] = value + 1;
        return value >> 8;
    }

    private static void ResetTable(int[] table, int[] reverse)
    {
        for (var row = 0; row < 8; row++)
        {
            for (var column = 0; column < 32; column++)
            {
                var index = row * 32 + column;
                // Decoded values stay in place; the counts are reset so entries 0 to 31 get 7, 32
                // to 63 get 6, and so on down to 0 for entries 224 to 255.
                table[index] = (table[index] & ~0xff) | (7 - row);
            }
        }

        Array.Clear(reverse);
        for (var row = 0; row < 7; row++)
        {
            // reverse[c] becomes the first slot of the group with count c: reverse[0] is 224,
            // reverse[6] is 32, and reverse[7] stays 0.
            reverse[row] = (7 - row) * 32;
        }
    }

    private void EmitByte(byte value)
    {
        if (_memberLeft <= 0)
        {
            throw Rar15Data.Corrupt("a literal past the end of the member");
        }

        _window[(int)(_position & WindowMask)] = value;
        _position++;
        _memberLeft--;
    }

    private void EmitMatch(int distance, int length)
    {
        if (length == 0)
        {
            return;
        }

        if ((uint)length > MaxMatchLength)
        {
            throw Rar15Data.Corrupt("a match longer than the format allows");
        }

        if (length > _memberLeft)
        {
            throw Rar15Data.Corrupt("a match past the end of the member");
        }

        if (distance <= 0 || distance > _position)
        {
            throw Rar15Data.Corrupt("a match distance before the start of the data");
        }

        if (distance > WindowSize)
        {
            throw Rar15Data.Corrupt("a match distance beyond the window");
        }

        var source = (int)((_position - distance) & WindowMask);
        var target = (int)(_position & WindowMask);
        // The copy goes one byte at a time so overlapping matches repeat a pattern; for example,
        // distance 1 with length 5 writes the previous byte five times.
        for (var index = 0; index < length; index++)
        {
            _window[target] = _window[source];
            target = (target + 1) & WindowMask;
            source = (source + 1) & WindowMask;
        }

        _position += length;
        _memberLeft -= length;
    }

    private void CopyOut(Span<byte> destination)
    {
        var source = (int)(_flushed & WindowMask);
        // The copy is split in two when it wraps; for example, from masked position 65530, ten
        // bytes take six from the end of the window and four from its start. The caller passes no
        // more than the pending count.
        var first = Math.Min(destination.Length, WindowSize - source);
        _window.AsSpan(source, first).CopyTo(destination);
        _window.AsSpan(0, destination.Length - first).CopyTo(destination[first..]);
        _flushed += destination.Length;
    }
}
