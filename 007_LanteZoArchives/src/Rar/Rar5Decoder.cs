/*
 * Decodes RAR 5.0 and later member data into a RarWindow. StartMember sets up each member, and a
 * non-solid member also loses its distances and tables. Decode loops while the window accepts
 * output. It reads byte-aligned block headers that give each block's bit count and may carry new
 * Huffman tables. It then turns main symbols into literals, matches, repeats or filters, each
 * written straight to the window. Decode returns false when the window stops accepting output and
 * goes on from the same point on the next call. Strict mode adds checks on block flags, block
 * endings and truncation.
 */
using System;

namespace LanteZo.Archives.Rar;

/// <summary>
/// RAR 5.0+ compression: block headers, Huffman tables, and the filters, including
/// RAR 7's larger distance table.
/// </summary>
internal sealed class Rar5Decoder : RarDecoder
{
    /// <summary>
    /// Table sizes; their code lengths sit back to back in _lengths, with the offset part sized by
    /// _offsetSize.
    /// </summary>
    private const int MainSize = 306;
    private const int OffsetSize5 = 64;
    private const int OffsetSize7 = 80;   // RAR 7.0 added more distance slots
    private const int LowOffsetSize = 16;
    private const int LengthSize = 44;

    private readonly int _offsetSize;
    private readonly byte[] _lengths;
    private readonly RarHuffman _main = new(), _offset = new(), _lowOffset = new(), _length = new();
    /// <summary>
    /// Distances are stored as long because distance slots can exceed int range.
    /// </summary>
    private readonly long[] _distances = new long[4];
    private int _lastLength;

    private RarBitReader _input = null!;
    /// <summary>
    /// _lastBlock comes from header flag 0x40 and stops Decode once that block's bits are used up.
    /// </summary>
    private bool _inBlock, _lastBlock, _finished;
    private readonly bool _strict;
    private readonly System.Threading.CancellationToken _ct;
    /// <summary>
    /// Tells a member with no compressed data apart from one cut off after its first header.
    /// </summary>
    private bool _sawHeader;

    /// <summary>Records which filters the member's data used.</summary>
    internal Rar5FilterFeatures Filters { get; private set; }

    public override bool EndsWithMarker => _strict;

    public Rar5Decoder(bool rar7, bool strict = false, System.Threading.CancellationToken ct = default)
    {
        _strict = strict;
        _ct = ct;
        _offsetSize = rar7 ? OffsetSize7 : OffsetSize5;
        _lengths = new byte[MainSize + _offsetSize + LowOffsetSize + LengthSize];
    }

    public override void StartMember(RarBitReader input, bool solid)
    {
        _input = input;
        _inBlock = false;
        _lastBlock = false;
        _finished = false;
        _sawHeader = false;
        Filters = Rar5FilterFeatures.None;

        // A solid member keeps the previous distances, last length and tables.
        if (solid) return;

        Array.Clear(_distances);
        _lastLength = 0;
        Array.Clear(_lengths);
        foreach (var table in new RarHuffman[] { _main, _offset, _lowOffset, _length })
            table.Build(default);   // an empty block must not reuse the previous member's table
    }

    /// <summary>
    /// Returns true once the member is finished, or false when the window stopped accepting output.
    /// </summary>
    public override bool Decode(RarWindow window)
    {
        while (window.ShouldDecode)
        {
            _ct.ThrowIfCancellationRequested();
            if (_finished) return true;

            if (!_inBlock)
            {
                if (_lastBlock) { _finished = true; return true; }
                if (!ReadBlockHeader()) { _finished = true; return true; }   // no data for this member
            }
            else if (!_main.TryDecode(_input, out int symbol))
            {
                if (_strict && !_input.BlockComplete) throw RarData.Corrupt("incomplete RAR 5 block ending");
                _input.EndBlock();
                _inBlock = false;
            }
            else if (symbol < 256) window.Put((byte)symbol);
            else if (symbol >= 262) DecodeMatch(window, symbol - 262);
            else if (symbol >= 258) DecodeRepeat(window, symbol - 258);
            else if (symbol == 257) { if (_lastLength > 0) window.Copy(_lastLength, _distances[0]); }
            else ReadFilter(window);
        }

        return false;
    }

    private bool ReadBlockHeader()
    {
        if (!_input.TryReadAlignedByte(out byte flags))
        {
            if (_strict) throw RarData.Truncated();
            if (!_sawHeader) return false;    // a member with no compressed data
            throw RarData.Truncated();        // the data ended inside the member
        }

        _sawHeader = true;
        if (_strict && (flags & 0x20) != 0) throw RarData.Unsupported("unknown RAR 5 block flags");

        // Flag bits 0-2 give the used bits in the last byte minus one, bits 3-4 give the number of
        // size bytes minus one, 0x80 means tables follow and 0x20 is rejected in strict mode.
        int sizeBytes = ((flags >> 3) & 3) + 1;
        if (sizeBytes == 4) throw RarData.Corrupt("RAR 5 block header");

        // The checksum byte must equal 0x5A XOR flags XOR every size byte; size is little-endian.
        int checksum = 0x5A ^ flags;
        byte checksumByte = NextHeaderByte();
        long size = 0;
        for (int i = 0; i < sizeBytes; i++)
        {
            byte b = NextHeaderByte();
            checksum ^= b;
            size |= (long)b << (8 * i);
        }
        if ((byte)checksum != checksumByte) throw RarData.Corrupt("RAR 5 block header checksum");

        // For example, size 3 with flags & 7 = 4 gives 5 + 2 × 8 = 21 bits of block data.
        long bits = (flags & 7) + 1 + (size - 1) * 8;
        _input.BeginBlock(bits);
        _inBlock = true;
        _lastBlock = (flags & 0x40) != 0;

        if ((flags & 0x80) != 0)
        {
            RarHuffman.ReadLengthTable(_input, _lengths, false);
            Span<byte> l = _lengths.AsSpan();
            _main.Build(l.Slice(0, MainSize));
            _offset.Build(l.Slice(MainSize, _offsetSize));
            _lowOffset.Build(l.Slice(MainSize + _offsetSize, LowOffsetSize));
            _length.Build(l.Slice(MainSize + _offsetSize + LowOffsetSize, LengthSize));
        }
        else if (!_main.IsBuilt || !_offset.IsBuilt)
        {
            // A block that reuses tables needs tables — possible for a member's first block.
            throw RarData.Corrupt("RAR 5 block without code tables");
        }
        return true;
    }

    private byte NextHeaderByte()
    {
        if (!_input.TryReadAlignedByte(out byte b)) throw RarData.Truncated();
        return b;
    }

    /// <summary>Decodes a RAR 5.0+ length slot: slots below 8 are direct, the rest are <c>(4 | low bits) &lt;&lt; extra</c> plus extra bits, all plus 2.</summary>
    private int SlotToLength(int slot)
    {
        // For example, slot 8 gives extra 1 and (4 | 0) << 1 = 8, so length 10 or 11; slot 12
        // gives 16 + (0..3) + 2 = 18..21.
        if (slot < 8) return slot + 2;
        int extra = slot / 4 - 1;
        return ((4 | (slot & 3)) << extra) + (int)_input.Read(extra) + 2;
    }

    private void DecodeRepeat(RarWindow window, int index)
    {
        long distance = _distances[index];
        for (int i = index; i > 0; i--) _distances[i] = _distances[i - 1];
        _distances[0] = distance;

        // The moved distance is reused with a newly decoded length.
        _lastLength = SlotToLength(_length.Decode(_input));
        window.Copy(_lastLength, distance);
    }

    private void DecodeMatch(RarWindow window, int lengthSlot)
    {
        int length = SlotToLength(lengthSlot);

        int slot = _offset.Decode(_input);
        long distance = 1;
        // Slots 0-3 give distances 1-4. For example, slot 10 has extra 4 and (2 + 0) << 4 = 32, so
        // 33 plus low offset 0..15 gives 33..48.
        if (slot < 4)
        {
            distance += slot;
        }
        else
        {
            int extra = slot / 2 - 1;
            distance += ((long)(2 + (slot & 1)) << extra);
            if (extra >= 4)
            {
                if (extra > 4) distance += ReadLong(_input, extra - 4) << 4;
                distance += _lowOffset.Decode(_input);
            }
            else
            {
                distance += _input.Read(extra);
            }
        }

        // The length grows by 1 above 0x100, by 2 above 0x2000 and by 3 above 0x40000.
        if (distance > 0x100)
        {
            length++;
            if (distance > 0x2000)
            {
                length++;
                if (distance > 0x40000) length++;
            }
        }

        for (int i = _distances.Length - 1; i > 0; i--) _distances[i] = _distances[i - 1];
        _distances[0] = distance;
        _lastLength = length;

        window.Copy(length, distance);
    }

    private long ReadFilterData()
    {
        // Two bits give a byte count of 1-4, then the bytes come little-endian: count 2 with bytes
        // 0x10, 0x02 gives 0x0210 = 528.
        int bytes = (int)_input.Read(2) + 1;
        long value = 0;
        for (int i = 0; i < bytes; i++) value |= (long)_input.Read(8) << (8 * i);
        return value;
    }

    private void ReadFilter(RarWindow window)
    {
        long offset = ReadFilterData();
        long length = ReadFilterData();
        // Type 0 is Delta, whose channel count comes from 5 more bits plus 1; 1 is E8, 2 is E8E9
        // and 3 is Arm.
        int type = (int)_input.Read(3);

        if (length > 0x400000) throw RarData.Corrupt("filter block size");

        RarFilter filter;
        switch (type)
        {
            case 0:
                filter = new RarFilter { Type = RarFilterType.Delta, Start = window.Written + offset, Length = (int)length, Channels = (int)_input.Read(5) + 1, Rar5 = true };
                break;
            case 1: filter = new RarFilter { Type = RarFilterType.E8, Start = window.Written + offset, Length = (int)length, Rar5 = true }; break;
            case 2: filter = new RarFilter { Type = RarFilterType.E8E9, Start = window.Written + offset, Length = (int)length, Rar5 = true }; break;
            case 3: filter = new RarFilter { Type = RarFilterType.Arm, Start = window.Written + offset, Length = (int)length, Rar5 = true }; break;
            default: throw RarData.Unsupported("an unknown RAR 5 filter");
        }

        window.AddFilter(filter);
        // Sets one bit per filter type, bit n for type n, in the member's record of filters used.
        Filters |= (Rar5FilterFeatures)(1 << type);
    }
}
