/*
 * Immutable records describe encoded 7z content, including its coder graph, per-stream sizes and
 * checksums, and whole-content length and hashes.
 */
using System.IO.Compression;

namespace LanteZo.Archives.Writing;

internal sealed record SevenZipEncodedContent(
    SevenZipCodec? Codec,
    IReadOnlyList<SevenZipCoder> Coders,
    IReadOnlyList<SevenZipBinding> Bindings,
    IReadOnlyList<long> UnpackedSizes,
    IReadOnlyList<SevenZipPackedStream> PackedStreams,
    long Length,
    uint Crc32,
    string Sha256)
{
    /// <summary>
    /// Sums every packed stream length, computed anew on each read; an empty list gives zero, and
    /// LINQ's long Sum throws on overflow.
    /// </summary>
    internal long PackedLength => PackedStreams.Sum(stream => stream.Length);
}

internal sealed record SevenZipPackedStream(long Length, uint Crc32);
