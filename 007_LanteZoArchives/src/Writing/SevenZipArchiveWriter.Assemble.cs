using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class SevenZipArchiveWriter
{
    /// <summary>
    /// Writes the planned 7z into the empty stage: a signature header, then each member's packed
    /// streams in plan order (a kept member's copied as they are from the source, a new member's
    /// encoded from its captured input with the profile's codec and, when its graph is encrypted,
    /// the destination password), then the header, and finally the signature header again with the
    /// header's place and CRC. Every member must come out with its planned digest; a kept branch
    /// must match its catalogued witness. Returns the expected manifest and the bytes written.
    /// </summary>
    internal static SevenZipAssemblyResult Assemble(Stream stage, ArchiveSevenZipTransformPlan plan, SevenZipLogicalCatalog? catalog,
        Func<int, Stream> openCaptured, Func<int, int, Stream> openPacked, CancellationToken ct,
        SevenZipEncryptionSession? encryption = null)
    {
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(openCaptured);
        ArgumentNullException.ThrowIfNull(openPacked);
        ct.ThrowIfCancellationRequested();
        if (!stage.CanWrite || !stage.CanSeek || stage.Length != 0 || stage.Position != 0)
            throw Invalid("The 7z stage must be empty, writable and seekable.");
        // The session's ciphers serve this one output only.
        encryption?.ClaimArchive();
        var expected = plan.Expected.Members;
        if (plan.Members.Count != expected.Count) throw Invalid("The 7z plan and its manifest disagree on the members.");
        var features = ArchiveSevenZipFeatures.Decode(plan.Expected.Features);
        var options = ArchiveWriterProfileAdapter.SevenZip(plan.Expected.Profile);
        var metadata = new ArchiveSevenZipMetadata[expected.Count];
        var contents = new SevenZipEncodedContent[expected.Count];
        var sink = new StageSink(stage, ct);
        // The signature header is written last, over these placeholder bytes.
        sink.Write(new byte[32]);
        var buffer = new byte[64 * 1024];
        for (int i = 0; i < expected.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var member = expected[i];
            var planned = plan.Members[i];
            metadata[i] = ArchiveSevenZipMetadata.Decode(member.Metadata);
            if (metadata[i].Graph is not { } graph) continue;
            SevenZipEncodedContent content;
            if (planned.SourceIndex is int source)
                content = CopyKept(catalog ?? throw Invalid("A kept 7z member has no source catalog."), source, sink, openPacked, buffer, ct);
            else if (planned.InputId is int id && plan.Inputs.TryGetValue(id, out var input))
            {
                var session = graph.Encrypted ? encryption ?? throw Invalid("An encrypted 7z member needs the destination password.") : null;
                content = options.Filter == SevenZipFilter.Bcj2
                    ? SevenZipBcj2Packing.Encode(() => openCaptured(id), input.Length, input.Sha256, sink, options, ct, session)
                    : EncodeInput(openCaptured(id), input.Length, sink, options, ct, session);
            }
            else throw Invalid("A 7z member with content has neither a source nor a captured input.");
            if (content.Sha256 != member.Sha256 || content.Length != member.Length) throw Changed();
            contents[i] = content;
        }
        var (offset, length, crc) = AssemblyHeader(sink, plan, metadata, contents, features, ct, encryption);
        sink.Flush();

        // The signature header: signature, version 0.minor, its own CRC, then where the header lies.
        Span<byte> start = stackalloc byte[32];
        start[0] = 0x37; start[1] = 0x7A; start[2] = 0xBC; start[3] = 0xAF; start[4] = 0x27; start[5] = 0x1C;
        start[6] = 0;
        start[7] = features.MinorVersion;
        BinaryPrimitives.WriteUInt64LittleEndian(start[12..], (ulong)(offset - 32));
        BinaryPrimitives.WriteUInt64LittleEndian(start[20..], (ulong)length);
        BinaryPrimitives.WriteUInt32LittleEndian(start[28..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(start[8..], ArchiveCrc32.Compute(start[12..]));
        long end = sink.Bytes;
        stage.Position = 0;
        stage.Write(start);
        stage.Position = end;
        stage.Flush();
        return new SevenZipAssemblyResult(plan.Expected, end);
    }

    private static SevenZipEncodedContent EncodeInput(Stream input, long length, Stream sink, SevenZipCodecOptions options,
        CancellationToken ct, SevenZipEncryptionSession? session)
    {
        using (input) return SevenZipCodecEncoder.Encode(input, length, sink, options, ct, session);
    }

    /// <summary>
    /// Copies a kept member's packed streams from the source in folder order; each must have its
    /// catalogued length and SHA-256. The folder's coders, bindings and sizes stay as they were.
    /// </summary>
    private static SevenZipEncodedContent CopyKept(SevenZipLogicalCatalog catalog, int index, Stream sink,
        Func<int, int, Stream> openPacked, byte[] buffer, CancellationToken ct)
    {
        if ((uint)index >= (uint)catalog.Members.Count) throw Invalid("A kept 7z member is not in the source.");
        var member = catalog.Members[index];
        var raw = member.Physical;
        if (raw.Folder is not int folderIndex) throw Invalid("A kept 7z member without data is planned with content.");
        var folder = catalog.Physical.Streams.Folders[folderIndex];
        if (member.Packed.Count != folder.PackedInputs.Count) throw Invalid("A kept 7z member's witnesses do not cover its folder.");
        var packed = new List<SevenZipPackedStream>(member.Packed.Count);
        for (int branch = 0; branch < member.Packed.Count; branch++)
        {
            var witness = member.Packed[branch];
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var crc = new ArchiveCrc32();
            long copied = 0;
            using (var view = openPacked(index, branch))
            {
                int read;
                while ((read = view.Read(buffer)) != 0)
                {
                    ct.ThrowIfCancellationRequested();
                    copied += read;
                    if (copied > witness.Physical.Length) throw Changed();
                    hash.AppendData(buffer, 0, read);
                    crc.Append(buffer.AsSpan(0, read));
                    sink.Write(buffer, 0, read);
                }
            }
            if (copied != witness.Physical.Length || Convert.ToHexString(hash.GetHashAndReset()) != witness.Sha256
                || witness.Physical.Crc32 is uint stored && stored != crc.Value)
                throw Changed();
            packed.Add(new SevenZipPackedStream(copied, crc.Value));
        }
        return new SevenZipEncodedContent(null, folder.Coders, folder.Bindings, folder.UnpackedSizes, packed, raw.Length,
            raw.Crc32 ?? folder.Crc32 ?? 0, member.Sha256);
    }
}
