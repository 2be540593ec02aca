using System.Buffers.Binary;

namespace LanteZo.Recovery;

/// <summary>LZNT1 — the compression the NTFS driver applies to every non-resident file flagged as compressed
/// (the same scheme the <c>RtlDecompressBuffer</c> API exposes). Compressed data is a run of 4 KiB chunks, each
/// preceded by a two-byte header; the decoder keeps only the bytes these chunks inflate to, so a unit that mixes
/// compressed and stored chunks still yields whole output.</summary>
public static class Lznt1
{
    private const int ChunkSize = 4096;

    /// <summary>Decompresses an LZNT1 stream to at most <paramref name="output"/>'s length and returns how many
    /// bytes were produced — chunks that run past the end of either buffer stop the decode rather than throw.</summary>
    public static int Decompress(ReadOnlySpan<byte> input, Span<byte> output)
    {
        var reading = 0;
        var produced = 0;
        while (reading + 2 <= input.Length && produced < output.Length)
        {
            var header = BinaryPrimitives.ReadUInt16LittleEndian(input[reading..]);
            // A zero header ends the stream, even when input is left.
            if (header == 0)
            {
                break;
            }
            // The low 12 bits hold the chunk's size less three, counting its two-byte header:
            // 0x123 gives a chunk of 294 bytes from the header on. A size that runs past the input
            // is cut to what is there.
            var chunkEnd = Math.Min(reading + (header & 0x0FFF) + 3, input.Length);
            reading += 2;
            var chunkStart = produced;
            // Bit 15 set marks a compressed chunk; clear marks a stored one.
            if ((header & 0x8000) == 0)
            {
                // Stored chunk: bytes straight from the archive.
                var length = Math.Min(Math.Min(chunkEnd - reading, ChunkSize), output.Length - produced);
                input.Slice(reading, length).CopyTo(output[produced..]);
                produced += length;
                // Stored bytes beyond the output's room are skipped along with the rest of the
                // chunk.
                reading = chunkEnd;
                continue;
            }
            // No chunk inflates past 4096 bytes, whatever its tokens say.
            while (reading < chunkEnd && produced < output.Length && produced - chunkStart < ChunkSize)
            {
                var flags = input[reading++];
                for (var token = 0; token < 8 && reading < chunkEnd && produced < output.Length
                                    && produced - chunkStart < ChunkSize; token++)
                {
                    if ((flags & (1 << token)) == 0)
                    {
                        // A literal byte.
                        output[produced++] = input[reading++];
                        continue;
                    }
                    if (reading + 2 > chunkEnd)
                    {
                        throw new InvalidDataException("A compressed chunk ends inside a back-reference.");
                    }
                    var tuple = BinaryPrimitives.ReadUInt16LittleEndian(input[reading..]);
                    reading += 2;
                    // The split between offset and length depends on how far into the chunk the reference reaches.
                    var producedInChunk = produced - chunkStart;
                    var displacementBits = 12;
                    // The further into the chunk, the fewer low bits go to the length. At 100
                    // bytes in, the limit steps 99, 49, 24, 12, leaving 9 low bits for the length
                    // and 7 high bits for a distance of up to 128.
                    for (var limit = producedInChunk - 1; limit >= 16; limit >>= 1)
                    {
                        displacementBits--;
                    }
                    var distance = (tuple >> displacementBits) + 1;
                    var copyLength = (tuple & ((1 << displacementBits) - 1)) + 3;
                    // References never reach into an earlier chunk, so the distance is checked
                    // against this chunk's output alone.
                    if (distance > produced - chunkStart)
                    {
                        throw new InvalidDataException("A back-reference points before the start of its chunk.");
                    }
                    // Byte by byte, overlap included.
                    for (var copied = 0; copied < copyLength && produced < output.Length
                                          && produced - chunkStart < ChunkSize; copied++, produced++)
                    {
                        // Copying one byte at a time lets a distance shorter than the length
                        // repeat a pattern: distance 1 with length 5 writes the previous byte five
                        // times.
                        output[produced] = output[produced - distance];
                    }
                }
            }
            // Whatever is left of the chunk is skipped.
            reading = chunkEnd;
        }
        // This can be short of the output's length when the input ends first.
        return produced;
    }
}
