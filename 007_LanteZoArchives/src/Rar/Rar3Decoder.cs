/*
 * Decodes RAR 3.x member data into a RarWindow and can resume across calls when the window stops
 * taking output. StartMember must run before Decode for each member. A non-solid member gets a
 * full reset. A solid member keeps the tables, distances and PPMd model from the one before it.
 * Decode reads byte-aligned block headers and runs either the LZ loop or the PPMd loop, and both
 * write through EmitLiteral and EmitMatch. A literal or match that finds the window full is held
 * as pending and written first on the next call. Filter records from either block kind become
 * RarFilter entries queued on the window.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanteZo.Archives.Rar;

/// <summary>Decodes RAR 3.x compression (LZSS over Huffman, with RAR's standard filters and an optional PPMd-H mode).</summary>
internal sealed class Rar3Decoder : RarDecoder
{
    /// <summary>
    /// Symbol counts of the four Huffman tables, whose code lengths sit back to back in _lengths in
    /// this order: main, offset, low offset, length.
    /// </summary>
    private const int MainSize = 299;
    private const int OffsetSize = 60;
    private const int LowOffsetSize = 17;
    private const int LengthSize = 28;

    /// <summary>
    /// Capacity of the shared record buffer, flags byte included; FilterRecord rejects any record
    /// whose length plus one exceeds it.
    /// </summary>
    private const int MaxFilterRecord = 0x10000;
    private const int MaxCodeSize = 0x10000;
    /// <summary>
    /// Upper bound on a filter number after ReadFilter subtracts one from it.
    /// </summary>
    private const int MaxUniqueFilters = 1024;
    /// <summary>
    /// Limit on a filter's global data, which ReadFilter reads and discards.
    /// </summary>
    private const int MaxGlobalData = 8128;

    /// <summary>
    /// With LengthExtraBits, each length slot covers base up to base + 2^extra - 1; for example,
    /// slot 12 has base 16 and 2 extra bits, so DecodeMatch yields 16 + 3 + (0..3) = 19..22.
    /// </summary>
    private static ReadOnlySpan<byte> LengthBase => [0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 14, 16, 20, 24, 28, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224];
    private static ReadOnlySpan<byte> LengthExtraBits => [0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5];
    /// <summary>
    /// Offset slots with 4 or more extra bits take their lowest 4 bits from the low-offset table
    /// rather than as raw bits.
    /// </summary>
    private static ReadOnlySpan<byte> OffsetExtraBits => [0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14, 15, 15, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 18, 18, 18, 18, 18, 18, 18, 18, 18, 18, 18, 18];
    private static readonly int[] s_offsetBase =
    [
        0, 1, 2, 3, 4, 6, 8, 12, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024, 1536, 2048, 3072,
        4096, 6144, 8192, 12288, 16384, 24576, 32768, 49152, 65536, 98304, 131072, 196608, 262144, 327680, 393216, 458752, 524288, 589824,
        655360, 720896, 786432, 851968, 917504, 983040, 1048576, 1310720, 1572864, 1835008, 2097152, 2359296, 2621440, 2883584, 3145728, 3407872, 3670016, 3932160
    ];

    /// <summary>
    /// Short-match distance bases; index 3 has base 16 and 4 extra bits, so DecodeShortMatch yields
    /// distances 17..32.
    /// </summary>
    private static ReadOnlySpan<byte> ShortOffsetBase => [0, 4, 8, 16, 32, 64, 128, 192];
    private static ReadOnlySpan<byte> ShortOffsetExtraBits => [2, 2, 3, 4, 5, 6, 6, 6];

    /// <summary>The fingerprints of RAR 3.x's standard filters.</summary>
    private static readonly (uint Crc, int Length, RarFilterType Type)[] s_standardFilters =
    [
        (0xAD576887u, 53, RarFilterType.E8),
        (0x3CD7E57Eu, 57, RarFilterType.E8E9),
        (0x3769893Fu, 120, RarFilterType.Itanium),
        (0x0E06077Du, 29, RarFilterType.Delta),
        (0x1C2C5DC8u, 149, RarFilterType.Rgb),
        (0xBC85E701u, 216, RarFilterType.Audio)
    ];

    /// <summary>
    /// Holds all four tables' code lengths and is cleared only by a non-solid StartMember, so
    /// ReadLengthTable receives the previous block's lengths along with the keep flag.
    /// </summary>
    private readonly byte[] _lengths = new byte[MainSize + OffsetSize + LowOffsetSize + LengthSize];
    private readonly RarHuffman _main = new(), _offset = new(), _lowOffset = new(), _length = new();
    /// <summary>
    /// The four most recent match distances, newest first; repeat symbols select one of them and
    /// each new distance shifts the rest down.
    /// </summary>
    private readonly int[] _distances = new int[4];
    /// <summary>
    /// _lastLength is the latest match length, which symbol 258 reuses; _lowDistance is the last
    /// explicit low-offset value, and _lowDistanceRepeats counts the later matches that will still
    /// reuse it.
    /// </summary>
    private int _lastLength, _lowDistance, _lowDistanceRepeats;

    /// <summary>
    /// PPMd escape byte; a block header with flag 0x40 replaces it, and only a non-solid
    /// StartMember sets it back to 2.
    /// </summary>
    private byte _escape = 2;
    private Rar3Ppmd? _ppmd;

    /// <summary>
    /// Filter types and their last block lengths, indexed by filter number; when _filterNumber
    /// equals the count, the record defines a new filter.
    /// </summary>
    private readonly List<RarFilterType> _filterTypes = [];
    private readonly List<int> _filterLengths = [];
    private int _filterNumber;
    /// <summary>
    /// Scratch buffers, each allocated at full size on first use and reused afterwards.
    /// </summary>
    private byte[] _filterRecord = Array.Empty<byte>();
    private byte[] _filterCode = Array.Empty<byte>();
    private RarBitReader? _filterBits;
    private readonly uint[] _registers = new uint[7];

    // A literal or a match that had to wait for output space.
    private int _pendingLiteral = -1, _pendingLength;
    /// <summary>
    /// Distance of a pending match, meaningful only while _pendingLength is above zero.
    /// </summary>
    private int _pendingDistance;

    private RarBitReader _input = new();
    /// <summary>
    /// _failed stays true while Decode runs, so an exception thrown from inside leaves it set and
    /// every later Decode call throws.
    /// </summary>
    private bool _started, _fresh, _blockStarted, _ppm, _finished, _cleanEnd, _runBroken, _failed;

    public override bool EndsWithMarker => true;

    public override void StartMember(RarBitReader input, bool solid)
    {
        // _fresh lets the first Decode of this member finish at once when there is no input.
        _input = input;
        _fresh = true;

        if (solid && _started)
        {
            // A PPMd model and a block's Huffman tables carry over between members.
            if (!_finished || !_cleanEnd || HasPending) _runBroken = true;
            _finished = false;
            return;
        }

        // A first member or a non-solid one drops all state carried between members.
        _started = true;
        _finished = false;
        _cleanEnd = true;
        _runBroken = false;
        _failed = false;
        _pendingLiteral = -1;
        _pendingLength = 0;
        _blockStarted = false;
        _filterNumber = 0;
        _filterTypes.Clear();
        _filterLengths.Clear();
        Array.Clear(_distances);
        _lastLength = 0;
        Array.Clear(_lengths);
        _escape = 2;
        // The model object is kept, but after Forget a PPMd block that does not reset is treated
        // as corrupt.
        _ppmd?.Forget();
    }

    /// <summary>
    /// Returns true once the member's data is done, or false when the window stops accepting
    /// output; the caller drains the window and calls again.
    /// </summary>
    public override bool Decode(RarWindow window)
    {
        if (_runBroken) throw RarData.Corrupt("a solid member whose predecessor's data did not end cleanly");
        if (_failed) throw RarData.Corrupt("data after an earlier error");
        if (_finished) return true;

        _failed = true;

        if (_fresh)
        {
            _fresh = false;
            // A member with no compressed input finishes without changing _cleanEnd.
            if (_input.AtEnd)
            {
                _finished = true;
                _failed = false;
                return true;
            }
        }

        while (true)
        {
            if (HasPending)
            {
                // Pending output goes first so the order is kept; if the window is still full,
                // Decode returns false with the item still held.
                if (!window.ShouldDecode) break;
                WritePending(window);
            }

            BlockEnd block;
            if (_blockStarted) block = _ppm ? DecodePpmd(window) : DecodeLz(window);
            else if (ReadBlockHeader()) continue;
            else block = BlockEnd.DataEnded;

            // A full window: the next pass sees HasPending and returns false.
            if (block == BlockEnd.Pending) continue;

            if (block == BlockEnd.Block)
            {
                _blockStarted = false;
                continue;
            }

            // File leaves _blockStarted set, so a following solid member continues inside the same
            // block with the same tables; BlockAndFile makes it read a new header; running out of
            // data marks the end as unclean, which makes Decode reject the next solid member.
            switch (block)
            {
                case BlockEnd.File: _cleanEnd = true; break;
                case BlockEnd.BlockAndFile: _blockStarted = false; _cleanEnd = true; break;
                default: _cleanEnd = false; break;
            }

            _finished = true;
            _failed = false;
            return true;
        }

        _failed = false;
        return false;
    }

    private bool HasPending => _pendingLiteral >= 0 || _pendingLength > 0;

    private void WritePending(RarWindow window)
    {
        if (_pendingLiteral >= 0) window.Put((byte)_pendingLiteral);
        else window.Copy(_pendingLength, _pendingDistance);
        _pendingLiteral = -1;
        _pendingLength = 0;
    }

    private bool EmitLiteral(RarWindow window, byte value)
    {
        // On false, the caller must return BlockEnd.Pending so that nothing is decoded past the
        // held byte.
        if (!window.ShouldDecode) { _pendingLiteral = value; return false; }
        window.Put(value);
        return true;
    }

    private bool EmitMatch(RarWindow window, int length, int distance)
    {
        if (!window.ShouldDecode) { _pendingLength = length; _pendingDistance = distance; return false; }
        window.Copy(length, distance);
        return true;
    }

    // ---- blocks ----

    private bool ReadBlockHeader()
    {
        // Block headers begin on a byte boundary; input ending here means there are no more
        // blocks.
        _input.AlignToByte();
        if (_input.AtEnd) return false;

        // The first header bit picks the block kind: 1 for PPMd, 0 for LZ.
        _ppm = _input.ReadBit();
        if (_ppm) StartPpmdBlock();
        else StartLzBlock();
        _blockStarted = true;
        return true;
    }

    private void StartLzBlock()
    {
        // Low-offset reuse never carries from one block into the next.
        _lowDistance = 0;
        _lowDistanceRepeats = 0;

        bool keepTable = _input.ReadBit();
        RarHuffman.ReadLengthTable(_input, _lengths, keepTable);

        Span<byte> l = _lengths.AsSpan();
        _main.Build(l.Slice(0, MainSize));
        _offset.Build(l.Slice(MainSize, OffsetSize));
        _lowOffset.Build(l.Slice(MainSize + OffsetSize, LowOffsetSize));
        _length.Build(l.Slice(MainSize + OffsetSize + LowOffsetSize, LengthSize));
    }

    private BlockEnd DecodeLz(RarWindow window)
    {
        while (true)
        {
            // Main symbols: 0-255 are literals, 256 ends the block, 257 is a filter, 258 repeats
            // the last match, 259-262 reuse a stored distance, 263-270 are short matches and 271
            // and above are full matches. A failed decode is treated as the end of data.
            if (!_main.TryDecode(_input, out int symbol)) return BlockEnd.DataEnded;

            if (symbol < 256)
            {
                if (!EmitLiteral(window, (byte)symbol)) return BlockEnd.Pending;
                continue;
            }

            if (symbol == 258)
            {
                // Symbol 258 before any match has been decoded is skipped.
                if (_lastLength == 0) continue;
                if (!EmitMatch(window, _lastLength, _distances[0])) return BlockEnd.Pending;
                continue;
            }

            // Each helper only sets _lastLength and _distances[0]; the copy happens below.
            if (symbol >= 271) DecodeMatch(symbol - 271);
            else if (symbol >= 263) DecodeShortMatch(symbol - 263);
            else if (symbol >= 259) DecodeRepeat(symbol - 259);
            else if (symbol == 256) return ReadEndOfBlock();
            else { ReadFilter(window, ReadLzFilterRecord()); continue; }

            if (!EmitMatch(window, _lastLength, _distances[0])) return BlockEnd.Pending;
        }
    }

    private BlockEnd ReadEndOfBlock()
    {
        // Two flag bits: 1 means another block follows; 0 then 0 ends the file inside this block;
        // 0 then 1 ends both the block and the file.
        if (_input.ReadBit()) return BlockEnd.Block;            // another block follows
        if (!_input.ReadBit()) return BlockEnd.File;            // no data after this file
        return BlockEnd.BlockAndFile;                           // a new file starts a new block
    }

    /// <summary>
    /// Moves the chosen distance to the front and shifts the newer ones back, so [a, b, c, d] with
    /// index 2 becomes [c, a, b, d]; the length then comes from the length table.
    /// </summary>
    private void DecodeRepeat(int index)
    {
        int distance = _distances[index];
        for (int i = index; i > 0; i--) _distances[i] = _distances[i - 1];
        _distances[0] = distance;

        int slot = _length.Decode(_input);
        // For example, slot 9 has base 10 and 1 extra bit, giving a length of 12 or 13.
        _lastLength = LengthBase[slot] + 2 + (int)_input.Read(LengthExtraBits[slot]);
    }

    private void DecodeShortMatch(int index)
    {
        for (int i = _distances.Length - 1; i > 0; i--) _distances[i] = _distances[i - 1];
        // Length is always 2; index 0 has base 0, +1 and 2 extra bits, so the distance is 1..4.
        _distances[0] = ShortOffsetBase[index] + 1 + (int)_input.Read(ShortOffsetExtraBits[index]);
        _lastLength = 2;
    }

    private void DecodeMatch(int lengthSlot)
    {
        // Full matches add 3 to the length base, where repeats add 2.
        int length = LengthBase[lengthSlot] + 3 + (int)_input.Read(LengthExtraBits[lengthSlot]);

        int slot = _offset.Decode(_input);
        int distance = s_offsetBase[slot] + 1;
        int extra = OffsetExtraBits[slot];

        // Such distances are split: the high bits are read raw above the low 4, and the low 4 come
        // from the low-offset table.
        if (extra >= 4)
        {
            if (extra > 4) distance += (int)_input.Read(extra - 4) << 4;

            if (_lowDistanceRepeats > 0)
            {
                _lowDistanceRepeats--;
                distance += _lowDistance;
            }
            else
            {
                int low = _lowOffset.Decode(_input);
                // Low symbol 16 reuses the previous low value for this match and the next 15. For
                // example, slot 10 gives 32 + 1 = 33 with 4 extra bits, so there are no raw bits,
                // and low symbol 5 makes the distance 38.
                if (low == 16) { _lowDistanceRepeats = 15; distance += _lowDistance; }
                else { distance += low; _lowDistance = low; }
            }
        }
        else if (extra > 0)
        {
            distance += (int)_input.Read(extra);
        }

        // Long distances raise the length by 1 at 0x2000 or more and by 2 at 0x40000 or more.
        if (distance >= 0x2000)
        {
            length++;
            if (distance >= 0x40000) length++;
        }

        for (int i = _distances.Length - 1; i > 0; i--) _distances[i] = _distances[i - 1];
        _distances[0] = distance;
        _lastLength = length;
    }

    // ---- PPMd ----

    private void StartPpmdBlock()
    {
        // The low 5 flag bits give the order minus one; 0x20 resets the model and is followed by a
        // size byte; 0x40 is followed by a new escape byte.
        uint flags = _input.Read(7);
        bool reset = (flags & 0x20) != 0;
        // Memory in megabytes is the size byte plus one, from 1 to 256.
        int megabytes = reset ? _input.ReadByte() + 1 : 0;
        if ((flags & 0x40) != 0) _escape = _input.ReadByte();

        int maxOrder = ((int)flags & 0x1F) + 1;
        // Orders above 16 grow in steps of 3: low bits 20 give 21, which becomes 16 + 5 × 3 = 31,
        // and the largest value, 32, becomes 64.
        if (maxOrder > 16) maxOrder = 16 + (maxOrder - 16) * 3;

        _ppmd ??= new Rar3Ppmd();
        _ppmd.StartBlock(_input, reset, maxOrder, megabytes);
    }

    private BlockEnd DecodePpmd(RarWindow window)
    {
        Rar3Ppmd ppmd = _ppmd!;

        while (true)
        {
            byte value = ppmd.DecodeByte();
            if (value != _escape)
            {
                if (!EmitLiteral(window, value)) return BlockEnd.Pending;
                continue;
            }

            // After an escape byte: 0 ends the block, 2 ends block and file, 3 is a filter, 4 is a
            // long match and 5 is a run; any other value writes the escape byte itself.
            switch (ppmd.DecodeByte())
            {
                case 0:
                    return BlockEnd.Block;
                case 2:
                    return BlockEnd.BlockAndFile;
                case 3:
                    ReadFilter(window, ReadPpmdFilterRecord());
                    break;
                case 4:
                    {
                        int distance = 0;
                        // A big-endian 3-byte distance: bytes 0, 1, 0 with length byte 5 give
                        // distance 256 + 2 = 258 and length 5 + 32 = 37.
                        for (int i = 0; i < 3; i++) distance = (distance << 8) | ppmd.DecodeByte();
                        int length = ppmd.DecodeByte();
                        if (!EmitMatch(window, length + 32, distance + 2)) return BlockEnd.Pending;
                        break;
                    }
                case 5:
                    {
                        int length = ppmd.DecodeByte();
                        // Distance 1 repeats the previous byte length + 4 times.
                        if (!EmitMatch(window, length + 4, 1)) return BlockEnd.Pending;
                        break;
                    }
                default:
                    if (!EmitLiteral(window, _escape)) return BlockEnd.Pending;
                    break;
            }
        }
    }

    // ---- filters ----

    /// <summary>Reads a filter from an LZ block into the scratch buffer, returning its length.</summary>
    private int ReadLzFilterRecord()
    {
        // Flags: the low 3 bits encode the record length, 0x80 carries a filter number, 0x40 adds
        // 258 to the offset, 0x20 carries a new length, 0x10 carries registers and 0x08 carries
        // global data.
        int flags = (int)_input.Read(8);

        // Length codes 1-6 are direct, 7 reads a byte and adds 7 (a byte of 10 gives 17), and 8
        // reads a 16-bit length.
        int length = (flags & 7) + 1;
        if (length == 7) length = (int)_input.Read(8) + 7;
        else if (length == 8) length = (int)_input.Read(16);

        // The record keeps the flags byte at index 0 followed by length body bytes, so length + 1
        // is returned.
        Span<byte> record = FilterRecord(length);
        record[0] = (byte)flags;
        for (int i = 1; i < record.Length; i++) record[i] = _input.ReadByte();
        return record.Length;
    }

    /// <summary>Reads a filter from a PPMd block into the scratch buffer, returning its length.</summary>
    private int ReadPpmdFilterRecord()
    {
        Rar3Ppmd ppmd = _ppmd!;

        int flags = ppmd.DecodeByte();

        int length = (flags & 7) + 1;
        if (length == 7) length = ppmd.DecodeByte() + 7;
        else if (length == 8) length = (ppmd.DecodeByte() << 8) | ppmd.DecodeByte();

        Span<byte> record = FilterRecord(length);
        record[0] = (byte)flags;
        for (int i = 1; i < record.Length; i++) record[i] = ppmd.DecodeByte();
        return record.Length;
    }

    private Span<byte> FilterRecord(int length)
    {
        if (length + 1 > MaxFilterRecord) throw RarData.Corrupt("RAR 3 filter record size");
        if (_filterRecord.Length == 0) _filterRecord = new byte[MaxFilterRecord];
        return _filterRecord.AsSpan(0, length + 1);
    }

    /// <summary>Turns a filter record into a queued <see cref="RarFilter"/>.</summary>
    private void ReadFilter(RarWindow window, int recordLength)
    {
        // Parses the record body, from after the flags byte, with a separate bit reader and queues
        // one filter on the window.
        int flags = _filterRecord[0];
        var bits = _filterBits ?? (_filterBits = new());
        // The bit reader keeps its own stream, so this allocation is deliberately unowned.
        bits.Reset(new MemoryStream(_filterRecord, 1, recordLength - 1, false));

        // Number 0 clears all known filters and starts filter 0 anew; any other n selects filter n
        // - 1, where n - 1 equal to the count defines a new one; a record without 0x80 reuses the
        // previous number.
        int numberDelta = flags & 0x80;
        if (numberDelta != 0)
        {
            uint number = bits.ReadRar3UInt32();
            if (number == 0)
            {
                _filterTypes.Clear();
                _filterLengths.Clear();
            }
            else
            {
                number--;
                if (number > MaxUniqueFilters || number > _filterTypes.Count) throw RarData.Corrupt("RAR 3 filter number");
            }
            _filterNumber = (int)number;
        }

        bool newFilter = _filterNumber == _filterTypes.Count;
        uint windowOffset = bits.ReadRar3UInt32();
        // The offset counts from the current write position.
        if ((flags & 0x40) != 0) windowOffset += 258;

        // A reused filter keeps its last block length unless 0x20 gives a new one; a new filter
        // without it gets 0.
        int blockLength = newFilter ? 0 : _filterLengths[_filterNumber];
        if ((flags & 0x20) != 0)
        {
            uint newLength = bits.ReadRar3UInt32();
            if (newLength > 0x400000) throw RarData.Corrupt("filter block size");
            blockLength = (int)newLength;
        }

        Array.Clear(_registers);
        if ((flags & 0x10) != 0)
        {
            // A 7-bit mask, lowest bit first; each set bit reads one register value, and the rest
            // stay 0.
            uint mask = bits.Read(_registers.Length);
            for (int i = 0; i < _registers.Length; i++, mask >>= 1)
                if ((mask & 1) != 0) _registers[i] = bits.ReadRar3UInt32();
        }

        RarFilterType type;
        if (newFilter)
        {
            type = ReadFilterProgram(bits);
            _filterTypes.Add(type);
            _filterLengths.Add(blockLength);
        }
        else
        {
            type = _filterTypes[_filterNumber];
            _filterLengths[_filterNumber] = blockLength;
        }

        if ((flags & 8) != 0)
        {
            uint globalSize = bits.ReadRar3UInt32();
            if (globalSize > MaxGlobalData) throw RarData.Corrupt("RAR 3 filter data size");
            for (uint i = 0; i < globalSize; i++) bits.ReadByte();   // global data is accepted and ignored
        }

        // RGB, AUDIO and DELTA take their parameters from the registers.
        long start = window.Written + windowOffset;
        // Rgb takes its width as register 0 minus 3 and PosR from register 1; Delta and Audio take
        // their channel count from register 0; ToInt clamps each of these values.
        window.AddFilter(type switch
        {
            RarFilterType.Rgb => new RarFilter { Type = type, Start = start, Length = blockLength, Width = ToInt(_registers[0] - 3L), PosR = ToInt(_registers[1]) },
            RarFilterType.Delta or RarFilterType.Audio => new RarFilter { Type = type, Start = start, Length = blockLength, Channels = ToInt(_registers[0]) },
            _ => new RarFilter { Type = type, Start = start, Length = blockLength }
        });
    }

    private RarFilterType ReadFilterProgram(RarBitReader bits)
    {
        // The size must be 1..65536 bytes; the first byte must equal the XOR of all the bytes
        // after it.
        uint codeLength = bits.ReadRar3UInt32();
        if (codeLength == 0 || codeLength > MaxCodeSize) throw RarData.Corrupt("RAR 3 filter program size");

        if (_filterCode.Length == 0) _filterCode = new byte[MaxCodeSize];
        var code = _filterCode.AsSpan(0, (int)codeLength);
        for (int i = 0; i < code.Length; i++) code[i] = bits.ReadByte();

        byte checksum = 0;
        foreach (byte b in code.Slice(1)) checksum ^= b;
        if (checksum != code[0]) throw RarData.Corrupt("RAR 3 filter program checksum");

        // Only RAR's standard filters are recognised, by the CRC and length of their code.
        uint crc = LanteZo.Core.Jobs.Crc32.HashToUInt32(code);
        foreach (var (knownCrc, length, type) in s_standardFilters)
            if (knownCrc == crc && length == code.Length) return type;
        throw RarData.Unsupported("a RAR 3 filter that is not one of RAR's standard filters");
    }

    /// <summary>
    /// Clamps into int range, so a value like 0 - 3 stays -3.
    /// </summary>
    private static int ToInt(long value) => (int)Math.Clamp(value, int.MinValue, int.MaxValue);

    /// <summary>
    /// Pending means the window is full; Block means another block follows; File ends the data
    /// inside the current block; BlockAndFile ends both; DataEnded means the input ran out with no
    /// end marker.
    /// </summary>
    private enum BlockEnd
    {
        Pending,
        Block,
        File,
        BlockAndFile,
        DataEnded
    }
}
