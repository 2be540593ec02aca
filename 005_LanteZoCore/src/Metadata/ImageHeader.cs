/*
 * Reads the width and height of PNG, GIF, BMP, WebP, ICO and JPEG images from their headers
 * without decoding pixels. `TryRead` reads up to 32 leading bytes from a file. A JPEG start marker
 * sends it to a marker walk that seeks through the stream. Any other header goes to `Parse`, which
 * checks each signature in turn and reads fields at fixed offsets. If the span starts with a JPEG
 * marker, `Parse` runs the same walk inside the span. Unrecognised or truncated input gives null.
 */
using System.Buffers.Binary;
using System.IO;

namespace LanteZo.Core.Metadata;

/// <summary>Reads image dimensions from a bounded header without decoding pixels.</summary>
public static class ImageHeader
{
    /// <summary>
    /// 32 bytes covers the furthest fixed-offset read, the WebP VP8X height ending at byte 29.
    /// </summary>
    private const int HeadBytes = 32;
    /// <summary>
    /// The JPEG walk gives up after 512 markers or beyond 16 MiB, which bounds the work on damaged
    /// files. Each step inspects a 64-byte window.
    /// </summary>
    private const int MaxJpegSteps = 512, JpegWindow = 64;
    private const long MaxJpegOffset = 16 * 1024 * 1024;

    public static (int Width, int Height)? TryRead(string path, CancellationToken ct)
    {
        // The share flags let it open files that other processes are writing or deleting.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            4096, FileOptions.RandomAccess);
        Span<byte> head = stackalloc byte[HeadBytes];
        int n = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // JPEG gets an empty span plus the stream, so the walk can seek past the 32 header bytes.
        return n >= 2 && head[0] == 0xFF && head[1] == 0xD8 ? Jpeg(default, file, ct) : Parse(head[..n], ct);
    }

    public static (int Width, int Height)? Parse(ReadOnlySpan<byte> b, CancellationToken ct = default)
    {
        if (b.Length >= 24 && b[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            return (BinaryPrimitives.ReadInt32BigEndian(b[16..]), BinaryPrimitives.ReadInt32BigEndian(b[20..]));
        if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return (BinaryPrimitives.ReadUInt16LittleEndian(b[6..]), BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));
        if (b.Length >= 26 && b[0] == 'B' && b[1] == 'M')
            return (BinaryPrimitives.ReadInt32LittleEndian(b[18..]),
                Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(b[22..])));
        if (b.Length >= 30 && b[..4].SequenceEqual("RIFF"u8) && b[8..12].SequenceEqual("WEBP"u8))
        {
            var kind = b[12..16];
            if (kind.SequenceEqual("VP8 "u8) && b.Length >= 30)
                return ((BinaryPrimitives.ReadUInt16LittleEndian(b[26..]) & 0x3FFF),
                    (BinaryPrimitives.ReadUInt16LittleEndian(b[28..]) & 0x3FFF));
            if (kind.SequenceEqual("VP8L"u8) && b.Length >= 25)
            {
                uint bits = BinaryPrimitives.ReadUInt32LittleEndian(b[21..]);
                // VP8L packs width-1 in bits 0–13 and height-1 in bits 14–27 starting at byte 21.
                // For example, a low field of 255 gives width 256.
                return (((int)bits & 0x3FFF) + 1, ((int)(bits >> 14) & 0x3FFF) + 1);
            }
            if (kind.SequenceEqual("VP8X"u8) && b.Length >= 30)
                return (1 + (b[24] | (b[25] << 8) | (b[26] << 16)),
                    1 + (b[27] | (b[28] << 8) | (b[29] << 16)));
        }
        if (b.Length >= 8 && b[..4].SequenceEqual(new byte[] { 0, 0, 1, 0 }))
            return (b[6] == 0 ? 256 : b[6], b[7] == 0 ? 256 : b[7]);
        return b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8 ? Jpeg(b, null, ct) : null;
    }

    private static (int W, int H)? Jpeg(ReadOnlySpan<byte> b, Stream? file, CancellationToken ct)
    {
        Span<byte> window = stackalloc byte[JpegWindow];
        // The walk starts just past the two-byte start-of-image marker.
        long position = 2;
        for (int iteration = 0; iteration < MaxJpegSteps && position <= MaxJpegOffset; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            scoped ReadOnlySpan<byte> part;
            if (file == null)
                part = position < b.Length ? b.Slice((int)position, (int)Math.Min(JpegWindow, b.Length - position)) : default;
            else
            {
                file.Position = position;
                part = window[..file.ReadAtLeast(window, window.Length, throwOnEndOfStream: false)];
            }
            // Fewer than two bytes left means the data ended without a frame header.
            if (part.Length < 2) return null;
            if (part[0] != 0xFF)
            {
                // Between markers, it jumps to the next 0xFF, or past the whole window if none is
                // found.
                int stop = part.IndexOf((byte)0xFF);
                position += stop < 0 ? part.Length : stop;
                continue;
            }
            // Repeated 0xFF fill bytes are skipped until `part[1]` is the marker code. If the
            // whole window is fill, it advances one byte short of the window so the last 0xFF
            // starts the next step.
            int fill = part[1..].IndexOfAnyExcept((byte)0xFF);
            if (fill != 0)
            {
                position += fill < 0 ? part.Length - 1 : fill;
                continue;
            }
            byte code = part[1];
            // Stuffed zero bytes, TEM, a repeated SOI and the restart markers D0–D7 have no length
            // field, so only the two marker bytes are skipped.
            if (code <= 1 || code == 0xD8 || code is >= 0xD0 and <= 0xD7)
            {
                position += 2;
                continue;
            }
            if (code == 0xD9 || part.Length < 4)
                return null;
            int segment = BinaryPrimitives.ReadUInt16BigEndian(part[2..]);
            if (segment < 2) return null;
            // Start-of-frame markers C0–CF, except DHT, JPG and DAC, hold the height at offset 5
            // and the width at offset 7 of the marker.
            if (code is >= 0xC0 and <= 0xCF && code is not (0xC4 or 0xC8 or 0xCC))
            {
                if (segment < 8 || part.Length < 9) return null;
                int height = BinaryPrimitives.ReadUInt16BigEndian(part[5..]);
                int width = BinaryPrimitives.ReadUInt16BigEndian(part[7..]);
                return width > 0 && height > 0 ? (width, height) : null;
            }
            // The segment length counts its own two bytes, so the marker's two bytes are added on
            // top.
            position += 2 + segment;
        }
        return null;
    }
}
