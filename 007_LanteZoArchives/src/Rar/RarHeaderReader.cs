using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Archives.Rar;

/// <summary>
/// Reader over one verified header's bytes. Every accessor bounds-checks, so a
/// forged field can neither read past the header nor allocate for a lie.
/// </summary>
internal ref struct RarHeaderReader(ReadOnlySpan<byte> data)
{
    private ReadOnlySpan<byte> _data = data;

    public readonly int Remaining => _data.Length;

    public ulong VarInt()
    {
        ulong value = 0;
        // Seven bits per byte, at most ten bytes. Bytes 0x81 0x01 give 129.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (_data.IsEmpty) throw RarData.Corrupt("header ends inside a number");
            byte b = _data[0];
            _data = _data[1..];

            // The tenth byte may only carry bit 63, so an overflowing value is
            // rejected rather than wrapped.
            if (shift == 63 && (b & 0x7E) != 0)
                throw RarData.Corrupt("header number over 64 bits");

            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        throw RarData.Corrupt("header number over 64 bits");
    }

    public long Size()
    {
        ulong v = VarInt();
        if (v > long.MaxValue) throw RarData.Corrupt("header size out of range");
        return (long)v;
    }

    public int Int(int max = int.MaxValue)
    {
        // Checked against max before the cast, so large values cannot wrap to negative ints.
        ulong v = VarInt();
        if (v > (ulong)max) throw RarData.Corrupt("header value out of range");
        return (int)v;
    }

    public byte Byte()
    {
        if (_data.IsEmpty) throw RarData.Corrupt("header too short");
        byte value = _data[0];
        _data = _data[1..];
        return value;
    }

    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
    public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
    public ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));

    public ReadOnlySpan<byte> Bytes(long count)
    {
        // Compared as long before the int cast, so a forged 64-bit size cannot wrap.
        if (count < 0 || count > _data.Length)
            throw RarData.Corrupt("header field past the end of the header");
        var bytes = _data[..(int)count];
        _data = _data[(int)count..];
        return bytes;
    }

    public ReadOnlySpan<byte> Rest()
    {
        var rest = _data;
        _data = default;
        return rest;
    }

    public static string Utf8(ReadOnlySpan<byte> bytes)
    {
        // The cap applies before trimming; any text after the first NUL is ignored.
        if (bytes.Length > 64 * 1024) throw RarData.Corrupt("name too long");
        int nul = bytes.IndexOf((byte)0);
        if (nul >= 0) bytes = bytes[..nul];
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Windows FILETIME ticks (100 ns units). Values outside the
    /// representable range from a malformed archive are treated as an unknown
    /// date instead of throwing out of the scan.</summary>
    public static DateTime? FileTime(ulong ticks)
    {
        // Rejects tick counts that would push FromFileTimeUtc past DateTime.MaxValue.
        if (ticks > (ulong)(DateTime.MaxValue.Ticks - DateTime.FromFileTimeUtc(0).Ticks))
            return null;
        return DateTime.FromFileTimeUtc((long)ticks);
    }

    /// <summary>Unix timestamp with an optional nanosecond part, kept to 100-ns
    /// precision; impossible timestamps give an unknown date.</summary>
    public static DateTime? UnixTime(long seconds, long nanoseconds = 0)
    {
        try
        {
            var date = DateTime.UnixEpoch.AddSeconds(seconds);
            // Nanoseconds below 100 are dropped: 1,234 ns becomes 12 ticks.
            return date.AddTicks(nanoseconds / 100);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
