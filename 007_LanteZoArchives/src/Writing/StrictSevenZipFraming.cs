using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// The physical layer of a 7z archive: its format minor version, its raw streams (and whether the
/// header holds a main streams block) and file records (decoded from the encoded header when there
/// is one), the encoded header's own streams, the archive's length and SHA-256, and the heap the
/// catalog keeps.
/// </summary>
internal sealed record SevenZipPhysicalCatalog(
    byte MinorVersion,
    bool MainStreamsPresent,
    SevenZipRawStreams Streams,
    SevenZipRawFiles Files,
    SevenZipRawStreams? EncodedHeader,
    bool EncodedHeaderEndVerified,
    long Length,
    string Revision,
    long RetainedHeapBytes);

/// <summary>
/// Reads the framing of a 7z archive strictly: the signature header and its CRC, a next header
/// that ends the file exactly and matches its CRC, an optional encoded header (one folder of one
/// packed stream, decoded and checked against its CRC), and packed streams that lie between the
/// signature header and the next header.
/// </summary>
internal static class StrictSevenZipFraming
{
    private const int SignatureHeaderBytes = 32;

    /// <summary>The largest next header read as it is stored; a decoded header is held to the decoder's own limit.</summary>
    private const long MaximumNextHeaderBytes = 64L << 20;

    private static ReadOnlySpan<byte> Signature => [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C];

    internal static SevenZipPhysicalCatalog Read(Stream source, CancellationToken ct, SevenZipReadPasswordSession? password = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ct.ThrowIfCancellationRequested();
        if (!source.CanRead || !source.CanSeek) throw Invalid("The 7z source must be readable from its start.");
        long length = source.Length;
        if (length < SignatureHeaderBytes) throw Invalid("The file is too short to be a 7z archive.");
        string revision = WholeHash(source, length, ct);
        source.Position = 0;
        Span<byte> start = stackalloc byte[SignatureHeaderBytes];
        source.ReadExactly(start);
        // Versions 0.2 to 0.4 share this layout.
        if (!start[..6].SequenceEqual(Signature) || start[6] != 0 || start[7] is < 2 or > 4)
            throw Invalid("The file does not start with a 7z signature header of a known version.");
        if (ArchiveCrc32.Compute(start[12..]) != BinaryPrimitives.ReadUInt32LittleEndian(start[8..]))
            throw Invalid("The 7z signature header fails its CRC.");
        ulong nextOffset = BinaryPrimitives.ReadUInt64LittleEndian(start[12..]);
        ulong nextSize = BinaryPrimitives.ReadUInt64LittleEndian(start[20..]);
        uint nextCrc = BinaryPrimitives.ReadUInt32LittleEndian(start[28..]);
        var budget = new ArchiveWriteBudget();
        if (nextSize == 0)
        {
            // An empty archive is the signature header alone.
            if (nextOffset != 0 || nextCrc != 0 || length != SignatureHeaderBytes)
                throw Invalid("The empty 7z archive carries bytes after its signature header.");
            return new SevenZipPhysicalCatalog(start[7], false, SevenZipRawStreams.Empty, new SevenZipRawFiles([], 0, 0), null, true,
                length, revision, budget.RetainedHeapBytes);
        }
        ulong room = (ulong)(length - SignatureHeaderBytes);
        if (nextOffset > room || nextSize > room - nextOffset)
            throw Invalid("The 7z next header lies outside the file.");
        if (nextOffset + nextSize != room)
            throw Invalid("The 7z archive has bytes after its next header.");
        if (nextSize > MaximumNextHeaderBytes) throw Limit();
        budget.AddMetadata(0, (long)nextSize);
        long headerStart = SignatureHeaderBytes + (long)nextOffset;
        var stored = new byte[(int)nextSize];
        source.Position = headerStart;
        source.ReadExactly(stored);
        if (ArchiveCrc32.Compute(stored) != nextCrc) throw Invalid("The 7z next header fails its CRC.");

        byte[] header = stored;
        SevenZipRawStreams? encoded = null;
        bool endVerified = true;
        if (stored[0] == 0x17)
        {
            var reader = new SevenZipStrictHeaderReader(stored);
            reader.Require(0x17);
            encoded = SevenZipStrictMetadata.Streams(ref reader, budget, ct);
            reader.End();
            if (encoded.Folders.Count != 1 || encoded.Packed.Count != 1 || encoded.Folders[0].PackedInputs.Count != 1)
                throw Unsupported("A 7z encoded header must be one folder of one packed stream.");
            var folder = encoded.Folders[0];
            var pack = encoded.Packed[0];
            if (pack.Offset + pack.Length > headerStart) throw Invalid("The 7z encoded header's packed stream overlaps its next header.");
            budget.AddMetadata(0, folder.Length);
            source.Position = pack.Offset;
            header = new byte[folder.Length];
            using (var decoder = new StrictSevenZipHeaderDecoder(source, pack.Length, folder, password, budget, ct))
            {
                decoder.ReadExactly(header);
                endVerified = decoder.ReadByte() == -1;
            }
            if (folder.Crc32 is uint crc && ArchiveCrc32.Compute(header) != crc)
                throw folder.Encrypted
                    ? new ArchiveWriteException(ArchiveWriteReason.InvalidPassword, "The 7z password does not open the archive's header.")
                    : Invalid("The decoded 7z header fails its CRC.");
            if (pack.Crc32 is uint packCrc)
            {
                var packed = new byte[pack.Length];
                source.Position = pack.Offset;
                source.ReadExactly(packed);
                if (ArchiveCrc32.Compute(packed) != packCrc) throw Invalid("The 7z encoded header's packed stream fails its CRC.");
            }
        }
        var (streams, files, mainStreams) = SevenZipStrictMetadata.Header(header, budget, ct);
        foreach (var pack in streams.Packed)
            if (pack.Offset + pack.Length > headerStart)
                throw Invalid("A 7z packed stream overlaps the archive's header.");
        return new SevenZipPhysicalCatalog(start[7], mainStreams, streams, files, encoded, endVerified, length, revision, budget.RetainedHeapBytes);
    }

    /// <summary>
    /// The SHA-256 (upper-case hex) of the source's first <paramref name="length"/> bytes, read from
    /// its start; the source must be exactly that long.
    /// </summary>
    internal static string WholeHash(Stream source, long length, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanSeek || source.Length != length) throw Changed();
        source.Position = 0;
        var scratch = new byte[65536 - 12];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long left = length;
        while (left > 0)
        {
            ct.ThrowIfCancellationRequested();
            int read = source.Read(scratch.AsSpan(0, (int)Math.Min(scratch.Length, left)));
            if (read <= 0) throw Changed();
            hash.AppendData(scratch, 0, read);
            left -= read;
        }
        if (source.ReadByte() != -1) throw Changed();
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.InvalidArchive, message);

    private static ArchiveWriteException Unsupported(string message) => new(ArchiveWriteReason.UnsupportedProfile, message);

    private static ArchiveWriteException Limit() =>
        new(ArchiveWriteReason.ResourceLimit, "The 7z catalog exceeds the strict write profile's resource limits.");

    private static ArchiveWriteException Changed() =>
        new(ArchiveWriteReason.SourceChanged, "The 7z source changed while it was read.");
}
