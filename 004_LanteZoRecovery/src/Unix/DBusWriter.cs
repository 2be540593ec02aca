using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Recovery.Unix;

/// <summary>Writes aligned little-endian D-Bus wire-format values; alignment counts from the first byte written.</summary>
internal sealed class DBusWriter
{
    private byte[] _buffer = new byte[256];

    public int Length { get; private set; }

    private Span<byte> Take(int count)
    {
        if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        var span = _buffer.AsSpan(Length, count);
        Length += count;
        return span;
    }

    /// <summary>Zero bytes up to the next multiple of <paramref name="align"/>.</summary>
    public void Pad(int align) => Take((align - Length % align) % align).Clear();

    public void Byte(byte value) => Take(1)[0] = value;
    public void UInt16(ushort value) { Pad(2); BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value); }
    public void UInt32(uint value) { Pad(4); BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value); }
    public void UInt64(ulong value) { Pad(8); BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value); }

    /// <summary>An array of bytes: its length, then the bytes.</summary>
    public void ByteArray(ReadOnlySpan<byte> value) { UInt32((uint)value.Length); value.CopyTo(Take(value.Length)); }

    /// <summary>A string (or object path): its UTF-8 length, the bytes and a NUL.</summary>
    public void String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        UInt32((uint)bytes.Length);
        bytes.CopyTo(Take(bytes.Length + 1));
        _buffer[Length - 1] = 0;
    }

    /// <summary>A signature: a one-byte length, the ASCII text and a NUL, with no padding.</summary>
    public void Signature(string value)
    {
        if (value.Length > 255) throw new ArgumentException("A D-Bus signature is at most 255 characters.", nameof(value));
        Byte((byte)value.Length);
        Encoding.ASCII.GetBytes(value).CopyTo(Take(value.Length + 1));
        _buffer[Length - 1] = 0;
    }

    /// <summary>Writes the 32-bit length of an array later, once its end is known: call with what <see cref="BeginArray"/> returned.</summary>
    public int BeginArray(int elementAlign)
    {
        UInt32(0);
        var lengthAt = Length - 4;
        Pad(elementAlign);
        return lengthAt;
    }

    public void EndArray(int lengthAt, int elementAlign)
    {
        var start = lengthAt + 4;
        start += (elementAlign - start % elementAlign) % elementAlign;
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer.AsSpan(lengthAt), (uint)(Length - start));
    }

    public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, Length);
}
