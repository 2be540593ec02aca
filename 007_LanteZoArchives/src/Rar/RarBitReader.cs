using System.Runtime.CompilerServices;

namespace LanteZo.Archives.Rar;

/// <summary>
/// Bits are served most-significant first from a 64-bit cache that is refilled a byte at a time
/// from a 64 KiB staging array. An optional block limit counts member bits, not bytes.
/// </summary>
internal sealed class RarBitReader : IDisposable
{
    private readonly byte[] _buffer = new byte[64 * 1024];
    private Stream _source = Stream.Null;
    private int _bufferPos;
    private int _bufferLength;
    private bool _sourceEnded;

    // A block limit or the source's end pads the cache with zero bits, so
    // cache availability and real-member-bit availability are distinct.
    private ulong _cache;
    private int _cacheBits;
    private int _realBits;
    private long _limit = long.MaxValue;
    private long _consumed;
    private bool _disposed;

    public void Reset(Stream source)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Everything buffered or cached from the previous source is dropped, so no stale bits
        // reach the new stream.
        Array.Clear(_buffer);
        _source = source;
        _bufferPos = 0;
        _bufferLength = 0;
        _sourceEnded = false;
        DiscardCache();
        _limit = long.MaxValue;
        _consumed = 0;
    }

    public int BufferedRealBits => _realBits;

    // A codec may have peered past its own material into the next entry's
    // header; only an exhausted block may hand back those buffered bytes.
    internal bool BlockComplete => _limit == 0 && _realBits == 0;

    internal void VerifyPackedEnd(int maximumPadding, CancellationToken ct)
    {
        // Accepts 0 to 15 bytes left after the member. It reads whole bytes, so the cache must be
        // empty and no block limit may be set.
        if ((uint)maximumPadding > 15u)
            throw new ArgumentOutOfRangeException(nameof(maximumPadding));
        int packingBytes = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (!TryReadAlignedByte(out _)) return;
            // With maximumPadding 2, two trailing bytes pass and a third throws.
            if (packingBytes == maximumPadding)
                throw RarData.Corrupt("trailing packed member bytes");
            packingBytes++;
        }
    }

    public bool AtEnd
    {
        get
        {
            if (_realBits == 0) Fill();
            return _realBits == 0;
        }
    }

    public uint Peek(int count)
    {
        if ((uint)count > 32) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return 0;
        if (_cacheBits < count) Fill();
        // Bits past the real data read as zero here; only a skip checks that they are real.
        return (uint)(_cache >> (64 - count));
    }

    public void Skip(int count)
    {
        if (!TrySkip(count)) throw RarData.Truncated();
    }

    public bool TrySkip(int count)
    {
        if ((uint)count > 32) throw new ArgumentOutOfRangeException(nameof(count));
        if (_realBits < count) Fill();
        if (_realBits < count) return false;
        _cache <<= count;
        _cacheBits -= count;
        _realBits -= count;
        _consumed += count;
        return true;
    }

    public uint Read(int count)
    {
        uint value = Peek(count);
        Skip(count);
        return value;
    }

    public bool ReadBit() => Read(1) != 0;

    public byte ReadByte() => (byte)Read(8);

    /// <summary>RAR 3's self-delimiting integer: a 2-bit prefix selects a 4-bit,
    /// 8/12-bit, 16-bit or 32-bit value.</summary>
    public uint ReadRar3UInt32()
    {
        uint prefix = Read(2);
        switch (prefix)
        {
            case 0:
                return Read(4);
            case 1:
                uint middle = Read(4);
                // Prefix 1 with a zero middle nibble gives a small negative value, e.g. byte 0x10
                // gives 0xFFFFFF10. Middle 3 followed by nibble 5 gives 0x35.
                return middle == 0 ? 0xFFFFFF00u | Read(8) : (middle << 4) | Read(4);
            case 2:
                return Read(16);
            default:
                return Read(32);
        }
    }

    /// <summary>COMP padding: members begin on whole bytes, so the writer
    /// discarded whatever was left of the previous member's last byte.</summary>
    public void AlignToByte()
    {
        // Counted from the block start: after 13 consumed bits, 3 are skipped.
        int skip = (int)((8 - (_consumed & 7)) & 7);
        if (skip == 0) return;
        if (_realBits < skip) Fill();
        // At a block's end the padding may run past the real bits. _consumed still advances by the
        // full skip, so the position stays byte-aligned.
        int taken = Math.Min(skip, _realBits);
        _cache <<= skip;
        _cacheBits = Math.Max(0, _cacheBits - skip);
        _realBits -= taken;
        _consumed += skip;
    }

    public void BeginBlock(long bits)
    {
        if (bits < 0) throw RarData.Corrupt("negative block size");
        DiscardCache();
        _limit = bits;
        // Alignment is measured from here, so a block is assumed to begin on a byte boundary.
        _consumed = 0;
    }

    public void EndBlock()
    {
        DiscardCache();
        _limit = long.MaxValue;
        _consumed = 0;
    }

    /// <summary>Reads one source byte directly; only valid while no bits are
    /// cached and no block limit is set.</summary>
    public bool TryReadAlignedByte(out byte value)
    {
        if (_cacheBits != 0 || _limit != long.MaxValue)
            throw new InvalidOperationException("Byte reads need an empty, unlimited cache.");
        return TryNextByte(out value);
    }

    private void DiscardCache()
    {
        _cache = 0;
        _cacheBits = 0;
        _realBits = 0;
    }

    private void Fill()
    {
        // A padded cache is not refilled until it is discarded.
        if (_cacheBits > _realBits) return;
        // At 56 or fewer cached bits, one more byte still fits at shift 56 - _cacheBits.
        while (_cacheBits <= 56)
        {
            if (_limit <= 0 || !TryNextByte(out byte value))
            {
                // The rest of the cache reads as zero bits; only _realBits are data.
                _cacheBits = 64;
                return;
            }
            int bits = _limit >= 8 ? 8 : (int)_limit;
            // With 3 bits left in the limit, (0xFF00 >> 3) & 0xFF is 0xE0, which keeps the byte's
            // top three bits.
            ulong part = bits == 8 ? value : ((ulong)value & (0xFF00u >> bits) & 0xFFu);
            _cache |= part << (56 - _cacheBits);
            _cacheBits += 8;
            _realBits += bits;
            _limit -= bits;
            if (bits < 8)
            {
                // The block limit ends inside this byte; its low bits are dropped.
                _cacheBits = 64;
                return;
            }
        }
    }

    private bool TryNextByte(out byte value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_bufferPos == _bufferLength)
        {
            if (_sourceEnded) { value = 0; return false; }
            _bufferPos = 0;
            _bufferLength = _source.Read(_buffer, 0, Math.Min(_buffer.Length, 65524));
            // End of source is sticky: later calls return false without reading again.
            if (_bufferLength <= 0)
            {
                _bufferLength = 0;
                _sourceEnded = true;
                value = 0;
                return false;
            }
        }
        value = _buffer[_bufferPos++];
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The staging array carries packed member data; clear it like the codec buffer.
        Array.Clear(_buffer);
        DiscardCache();
        _bufferPos = _bufferLength = 0;
        _limit = _consumed = 0;
        _source = Stream.Null;
        _sourceEnded = true;
    }
}

/// <summary>Error vocabulary shared between the codecs.</summary>
internal static class RarData
{
    private const string DamageKey = "LanteZo.Rar.Damage";
    private const string ChecksumKey = "LanteZo.Rar.Checksum";
    private const string UnsupportedKey = "LanteZo.Rar.Unsupported";

    public static InvalidDataException Truncated() =>
        Mark(new InvalidDataException("The archive's compressed data ends early."), DamageKey);

    public static InvalidDataException Corrupt(string what) =>
        Mark(new InvalidDataException($"The archive's compressed data is damaged: {what}."), DamageKey);

    public static InvalidDataException Unsupported(string what)
    {
        var ex = new InvalidDataException($"LanteZo cannot decompress this RAR data: {what}.");
        Mark(ex, DamageKey);
        return Mark(ex, UnsupportedKey);
    }

    public static bool IsUnsupported(Exception ex) => ex.Data.Contains(UnsupportedKey);

    // Integrity failures are reported verbatim, marked apart from damage.
    public static InvalidDataException ChecksumMismatch(string message)
    {
        return Mark(new InvalidDataException(message), ChecksumKey);
    }

    public static bool IsDamage(Exception ex) => ex.Data.Contains(DamageKey);
    public static bool IsChecksum(Exception ex) => ex.Data.Contains(ChecksumKey);

    private static InvalidDataException Mark(InvalidDataException ex, string key)
    {
        ex.Data[key] = true;
        return ex;
    }
}
