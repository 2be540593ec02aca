/*
 * Decodes little-endian D-Bus wire values from a byte array by moving one shared Position forward
 * from the given start toward an end index. Each numeric read first pads to its own size, so
 * fields must be read in the order the message lays them out. Reads that would pass the end throw
 * IOException.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Recovery.Unix;

/// <summary>Reads aligned D-Bus wire-format values from a message buffer.</summary>
internal sealed class DBusReader
{
    private byte[] _message;
    private readonly int _end;
    /// <summary>
    /// The limit is an absolute end index, not a length.
    /// </summary>
    public DBusReader(byte[] message, int start, int? limit = null) { _message = message; _end = limit ?? _message.Length; Position = start; }
    public int Position { get; set; }
    public int Remaining => _end - Position;
    /// <summary>
    /// Rounds up to the next multiple of align, e.g. Position 5 with align 4 gives (5+3)/4*4 = 8.
    /// </summary>
    public void Pad(int align) => Position = ((Position + align - 1) / align) * align;
    public byte Byte() => Position < _end ? _message[Position++] : throw new IOException("A D-Bus message ended early.");
    public uint UInt32() { Pad(4); if (Remaining < 4) throw new IOException("A D-Bus message ended early."); var value = BinaryPrimitives.ReadUInt32LittleEndian(_message.AsSpan(Position)); Position += 4; return value; }
    public ushort UInt16() { Pad(2); if (Remaining < 2) throw new IOException("A D-Bus message ended early."); var value = BinaryPrimitives.ReadUInt16LittleEndian(_message.AsSpan(Position)); Position += 2; return value; }
    public ulong UInt64() { Pad(8); if (Remaining < 8) throw new IOException("A D-Bus message ended early."); var value = BinaryPrimitives.ReadUInt64LittleEndian(_message.AsSpan(Position)); Position += 8; return value; }
    /// <summary>
    /// The result is a span over the message array, not a copy.
    /// </summary>
    public ReadOnlySpan<byte> ByteArray(int maximum) { var count = UInt32(); if (count > (uint)maximum || Remaining < 0 || count > (uint)Remaining) throw new IOException("A D-Bus byte array was incomplete or exceeded its limit."); var value = _message.AsSpan(Position, (int)count); Position += (int)count; return value; }
    /// <summary>
    /// The NUL terminator must lie before the end, and Position moves past it.
    /// </summary>
    public string String() { int count = (int)UInt32(); if (count < 0 || count >= Remaining || _message[Position + count] != 0) throw new IOException("A D-Bus message ended early."); string value = Encoding.UTF8.GetString(_message, Position, count); Position += count + 1; return value; }
    /// <summary>
    /// The length is one unaligned byte.
    /// </summary>
    public string Signature() { int count = Byte(); if (count >= Remaining || _message[Position + count] != 0) throw new IOException("A D-Bus message ended early."); string value = Encoding.ASCII.GetString(_message, Position, count); Position += count + 1; return value; }
}
