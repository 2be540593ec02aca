namespace LanteZo.Archives.Writing;

using System.Buffers.Binary;
using System.IO.Compression;

/// <summary>MSZIP block encoding: "CK" plus raw Deflate laid end to end.
/// Incompressible blocks still use the smallest exact MSZIP representation.</summary>
internal static class CabMszipEncoder
{
    /// <summary>
    /// "CK", a five-byte stored header and a full 32768-byte frame add up to 32775 bytes.
    /// </summary>
    internal const int MaxBlock = 2 + 32768 + 5;

    internal static CompressionLevel Level(int level) => level switch
    {
        1 => CompressionLevel.Fastest,
        2 => CompressionLevel.Optimal,
        3 => CompressionLevel.SmallestSize,
        _ => throw new ArgumentOutOfRangeException(nameof(level)),
    };

    /// <summary>Writes one exact MSZIP block and returns its length.</summary>
    internal static int EncodeFrame(ReadOnlySpan<byte> frame, int level, Span<byte> payload)
    {
        if (frame.Length is < 1 or > 32768 ||
            payload.Length < MaxBlock || level is < 1 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(frame));
        }

        // Disposing the Deflate stream flushes its final block before Length is read.
        using var compressed = new MemoryStream();
        using (var deflate = new DeflateStream(compressed, Level(level), leaveOpen: true))
            deflate.Write(frame);
        "CK"u8.CopyTo(payload);
        // A stored block costs the frame plus five bytes. Deflate output that is not smaller than
        // that is replaced by a stored block.
        if (compressed.Length >= frame.Length + 5)
        {
            payload[2] = 1; // final stored block
            BinaryPrimitives.WriteUInt16LittleEndian(payload[3..], (ushort)frame.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(payload[5..], (ushort)~frame.Length);
            frame.CopyTo(payload[7..]);
            return frame.Length + 7;
        }
        // written stays below frame.Length + 5, so it fits after "CK" within MaxBlock.
        int written = checked((int)compressed.Length);
        compressed.GetBuffer().AsSpan(0, written).CopyTo(payload[2..]);
        return written + 2;
    }
}
