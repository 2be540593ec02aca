/*
 * Serializes the 7z archive header, either raw or as an encoded header whose body is compressed
 * and optionally AES-encrypted into a packed stream, followed by a short record describing that
 * stream. AssemblyHeader follows a planned coder graph and feature flags, while WriteHeader uses a
 * fixed layout for raw, stored or LZMA2 headers. Each writes the header body through a local
 * callback that calls AssemblyStreams/WriteStreams and AssemblyFiles/WriteFiles to emit 7z
 * property records. All bytes pass through HeaderWriter, which buffers them, enforces a size
 * budget and keeps a running CRC-32 and SHA-256, and reach the archive through StageSink, which
 * counts physical bytes. Both entry points return the offset, length and CRC of the header record
 * they wrote last.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class SevenZipArchiveWriter
{
    /// <summary>
    /// Little-endian UTF-16 without a byte-order mark that throws on invalid surrogates, so each
    /// name is written at two bytes per code unit, matching the size arithmetic for the names
    /// record.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    /// <summary>
    /// The FILETIME epoch expressed in Unix seconds; subtracting it turns a Unix-based second count
    /// into seconds since the FILETIME origin.
    /// </summary>
    private const long FileTimeEpochSeconds = -11644473600L;

    private static (long Offset, long Length, uint Crc) AssemblyHeader(StageSink sink,
        ArchiveSevenZipTransformPlan plan, ArchiveSevenZipMetadata[] metadata, SevenZipEncodedContent[] contents,
        ArchiveSevenZipFeatures features, CancellationToken ct, SevenZipEncryptionSession? encryption)
    {
        // Pairs each non-null content with the coder graph of the member at the same index; null
        // entries are members without a data stream and get no folder.
        var rows = new List<(SevenZipEncodedContent Content, ArchiveSevenZipGraph Graph)>();
        for (var i = 0; i < contents.Length; i++)
        {
            var content = contents[i];
            if (content is not null)
                rows.Add((content, metadata[i].Graph!));
        }

        // Captured before anything is written, because an encoded header's packed position is
        // computed from it.
        var start = sink.Bytes;
        if (features.HeaderGraph is null)
        {
            // Raw case: the record starts at start, and its length and CRC are those of the body
            // itself.
            using var raw = new HeaderWriter(sink, ct);
            Raw(raw);
            return (start, raw.Bytes, raw.Crc32);
        }

        var graph = features.HeaderGraph!;
        // The returned index list is used below: its last entry selects the coder that compresses
        // the body, and its first entry is replaced by the AES coder when encrypting.
        var logical = ArchiveSevenZipEncoding.ValidateHeader(graph);
        var packInner = new SevenZipCodecEncoder.PackedSink(sink, ct);
        (ArchiveAesCbcWriteStream Stream, byte[] Properties)? cipher =
            graph.Encrypted ? encryption!.CreateCipher(packInner, true, 134_217_728L, ct) : null;
        try
        {
            // Bytes flow HeaderWriter, compressor if any, packOuter, cipher, packInner, sink. So
            // packOuter counts the bytes entering the cipher and packInner counts the bytes
            // actually stored.
            var packOuter = cipher is null ? packInner : new SevenZipCodecEncoder.PackedSink(cipher.Value.Stream, ct);
            var final = graph.Coders[logical[^1]];
            // Any method other than the two below leaves the body uncompressed and writes it
            // straight into packOuter.
            Stream inner = packOuter;
            if (final.Method == 0x21UL)
            {
                // The dictionary size comes from the LZMA2 property byte: 16 gives (2|0) << (8+11)
                // = 1 MiB, and 17 gives 3 << 19 = 1.5 MiB.
                var dictionaryId = (2 | (final.Properties[0] & 1)) << ((final.Properties[0] >> 1) + 11);
                inner = new LanteZo.Stubs.SharpCompress.LZMA.Lzma2EncoderStream(packOuter, dictionaryId, 32);
            }
            else if (final.Method == 0x030101UL)
            {
                // LZMA properties are one byte followed by a little-endian dictionary size. The
                // byte is split into p % 9, p / 9 % 5 and p / 45; for example 93 gives 3, 0 and 2.
                // The dictionary is floored at 4096.
                ReadOnlySpan<byte> properties = final.Properties;
                var propertyByte = properties[0];
                var literalContextBits = propertyByte % 9;
                var positionBits = propertyByte / 9 % 5;
                var literalPositionBits = propertyByte / 45;
                var dictionary = (int)Math.Max(4096, BinaryPrimitives.ReadUInt32LittleEndian(properties[1..]));
                inner = new LanteZo.Stubs.SharpCompress.LZMA.LzmaEncoderStream(true, dictionary, 32,
                        literalPositionBits, literalContextBits, positionBits, packOuter);
            }
            string digest;
            long logicalBytes;
            uint logicalCrc;
            // Leaving this block disposes the writer and then the compressor, so the compressed
            // tail is already in packOuter when it is finished below.
            using (inner)
            using (var raw = new HeaderWriter(inner, ct))
            {
                Raw(raw);
                logicalBytes = raw.Bytes;
                logicalCrc = raw.Crc32;
                // SHA-256 of the uncompressed body, read before the writer is disposed;
                // FinishDigest also resets the hash.
                digest = raw.FinishDigest();
            }
            // Layers are finished in the direction the data flows, so each layer's buffered tail
            // reaches the next layer before that one is finished.
            packOuter.Finish();
            if (cipher is not null)
            {
                cipher.Value.Stream.Finish();
                packInner.Finish();
            }
            // Rejects a body over 64 MiB that is more than 1000 times its stored size. For
            // example, a 70 MiB body (73,400,320 bytes) stored in 60 KiB fails, because 61,440 ×
            // 1000 = 61,440,000 is smaller. The floor of 1 guards against a zero stored size.
            if (logicalBytes > 67_108_864L &&
                logicalBytes > Math.Max(1L, packInner.Bytes) * 1000L)
                throw ArchiveWriteBudget.Limit();
            // Rebuilds coder records from the graph with minimal big-endian method ids. Every
            // coder output starts with the body size as its unpacked size.
            var coders = graph.Coders.Select(c => new SevenZipCoder(MethodBytes(c.Method), c.Properties.ToArray(), c.Inputs, 1)).ToArray();
            var unpacked = Enumerable.Repeat(logicalBytes, coders.Length).ToArray();
            if (cipher is not null)
            {
                var aes = cipher.Value;
                // The AES coder takes the first logical slot. Its unpacked size is the byte count
                // fed into the cipher, which is what decryption yields.
                coders[logical[0]] = new SevenZipCoder([0x06, 0xf1, 0x07, 0x01], aes.Properties, 1, 1);
                unpacked[logical[0]] = packOuter.Bytes;
            }
            // One folder with one packed stream, using the stored size and CRC; the folder CRC and
            // digest cover the uncompressed body.
            var content = new SevenZipEncodedContent(null, coders,
                graph.Bindings.Select(b => new SevenZipBinding(b.Input, b.Output)).ToArray(), unpacked,
                [new SevenZipPackedStream(packInner.Bytes, packInner.Crc32)],
                logicalBytes, logicalCrc, digest);
            // The encoded-header record follows the packed bytes, so its offset is taken only
            // after they are all written.
            var end = sink.Bytes;
            using var header = new HeaderWriter(sink, ct);
            // In 7z, 0x17 marks an encoded header whose real body must be unpacked from the
            // streams described next.
            header.Byte(0x17);
            // 7z pack positions are relative to the end of the 32-byte start header, which is why
            // 32 is subtracted from the body's start offset.
            AssemblyStreams(header, new[] { (content, graph) }, (ulong)(start - 32L),
                features.HeaderSubstreamsPresent, features.HeaderSubstreamCountsPresent,
                features.HeaderSubstreamSizesPresent, features.HeaderSubstreamCrcPresent);
            header.Finish();
            return (end, header.Bytes, header.Crc32);
        }
        finally { cipher?.Stream.Dispose(); }

        // Writes header id 0x01, the optional main streams info (0x04), the files info and a
        // closing 0x00. Finish flushes the buffered bytes to the writer's output but does not
        // close it.
        void Raw(HeaderWriter writer)
        {
            writer.Byte(0x01);
            if (features.MainStreamsPresent)
            {
                writer.Byte(0x04);
                AssemblyStreams(writer, rows, 0, features.SubstreamsPresent, features.SubstreamCountsPresent,
                    features.SubstreamSizesPresent, features.SubstreamCrcPresent);
            }
            AssemblyFiles(writer, plan.Expected.Members, metadata, features, ct);
            writer.Byte(0x00);
            writer.Finish();
        }
    }

    /// <summary>
    /// Returns the shortest big-endian form and keeps at least one byte: 0x030101 becomes 03 01 01,
    /// 0x21 becomes 21, and 0 becomes 00.
    /// </summary>
    private static byte[] MethodBytes(ulong value)
    {
        Span<byte> all = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(all, value);
        var first = 0;
        while (first < 7 && all[first] == 0) first++;
        return all[first..].ToArray();
    }
    /// <summary>
    /// Emits streams info for one or more folders in 7z order: pack info (0x06), unpack info (0x07)
    /// with folders (0x0B), optional substreams info (0x08) and a closing 0x00. Whether CRCs appear
    /// follows the graph flags.
    /// </summary>
    private static void AssemblyStreams(HeaderWriter h, IReadOnlyList<(SevenZipEncodedContent Content, ArchiveSevenZipGraph Graph)> rows,
        ulong packedPosition, bool substreams, bool counts, bool sizes, bool crcs)
    {
        h.Byte(0x06);
        h.Number(packedPosition);
        h.Number((ulong)rows.Sum(r => r.Content.PackedStreams.Count));
        h.Byte(0x09);
        foreach (var (content, _) in rows) foreach (var p in content.PackedStreams) h.Number((ulong)p.Length);
        // Pairs each packed stream with the graph's CRC-present flag at the same index, across all
        // folders in order.
        var packCrcs = rows.SelectMany(r => r.Content.PackedStreams.Select((p, i) => (r.Graph.PackedCrcPresent[i], p.Crc32))).ToArray();
        if (packCrcs.Any(p => p.Item1)) { h.Byte(0x0A); Bits(packCrcs); }
        h.Byte(0x00);
        h.Byte(0x07);
        h.Byte(0x0B);
        h.Number((ulong)rows.Count);
        // The zero after the folder count is the external flag, meaning folder definitions follow
        // inline.
        h.Byte(0x00);
        foreach (var (content, graph) in rows)
        {
            h.Number((ulong)content.Coders.Count);
            foreach (var coder in content.Coders)
            {
                var extended = coder.Inputs != 1 || coder.Outputs != 1;
                // Flag byte layout: the low nibble is the method id length, 0x10 marks a coder
                // that is not 1-in/1-out, and 0x20 means properties follow. LZMA2 with one
                // property byte gives 0x21.
                h.Byte((byte)(coder.MethodId.Length | (extended ? 0x10 : 0) | (coder.Properties.Length == 0 ? 0 : 0x20)));
                h.Write(coder.MethodId);
                if (extended) { h.Number((ulong)coder.Inputs); h.Number((ulong)coder.Outputs); }
                if (coder.Properties.Length != 0) { h.Number((ulong)coder.Properties.Length); h.Write(coder.Properties); }
            }
            foreach (var binding in content.Bindings) { h.Number((ulong)binding.Input); h.Number((ulong)binding.Output); }
            // Packed input indexes are listed only for folders with several packed inputs; with
            // one, a reader infers it.
            if (graph.PackedInputs.Count > 1)
                foreach (var input in graph.PackedInputs) h.Number((ulong)input);
        }
        h.Byte(0x0C);
        // One unpacked size per coder output, folder by folder in the same order as the coders.
        foreach (var (content, _) in rows) foreach (var size in content.UnpackedSizes) h.Number((ulong)size);
        var folderCrcs = rows.Select(r => (r.Graph.FolderCrcPresent, r.Content.Crc32)).ToArray();
        if (folderCrcs.Any(f => f.Item1)) { h.Byte(0x0A); Bits(folderCrcs); }
        h.Byte(0x00);
        if (substreams)
        {
            h.Byte(0x08);
            // Each folder holds exactly one substream.
            if (counts) { h.Byte(0x0D); foreach (var _ in rows) h.Number(1); }
            // The sizes marker carries no values, since a folder's single substream takes the
            // folder's unpacked size.
            if (sizes) h.Byte(0x09);
            // CRCs are listed only for folders without a folder CRC, because the others are
            // already covered by it.
            if (crcs) { h.Byte(0x0A); Bits(rows.Where(r => !r.Graph.FolderCrcPresent).Select(r => (r.Graph.MemberCrcPresent, r.Content.Crc32)).ToArray()); }
            h.Byte(0x00);
        }
        h.Byte(0x00);

        // Digest list format: a 1 byte when every entry is present, otherwise 0 followed by a
        // presence bitmap. Then comes a little-endian CRC for each present entry only.
        void Bits((bool Present, uint Crc)[] values)
        {
            var all = values.All(v => v.Present);
            h.Byte(all ? (byte)1 : (byte)0);
            if (!all) h.Bits(values.Select(v => v.Present));
            foreach (var value in values) if (value.Present) h.UInt32(value.Crc);
        }
    }
    /// <summary>
    /// Emits files info (0x05) and writes property id n only when bit n of FilePropertyMask is set.
    /// Each property is its id, a byte size and its payload, and the block closes with 0x00.
    /// </summary>
    private static void AssemblyFiles(HeaderWriter h, IReadOnlyList<ArchiveManifestMember> members,
        ArchiveSevenZipMetadata[] metadata, ArchiveSevenZipFeatures features, CancellationToken ct)
    {
        h.Byte(0x05);
        h.Number((ulong)members.Count);
        var mask = features.FilePropertyMask;
        bool Has(int tag) => (mask & (1u << tag)) != 0;
        // Metadata without a graph marks a member with no data stream.
        var emptyStream = metadata.Count(m => m.Graph is null);
        // Id 14 is the empty-stream bitmap over all members, 15 flags files among those empty
        // members, and 16 is an anti bitmap that is all false. Sizes are bitmap bytes, so 10
        // members give 2.
        if (Has(14)) { h.Byte(14); h.Number((ulong)((members.Count + 7) / 8)); h.Bits(metadata.Select(m => m.Graph is null)); }
        if (Has(15)) { h.Byte(15); h.Number((ulong)((emptyStream + 7) / 8)); h.Bits(metadata.Where(m => m.Graph is null).Select(m => m.Type == ArchiveMemberType.File)); }
        if (Has(16)) { h.Byte(16); h.Number((ulong)((emptyStream + 7) / 8)); h.Bits(Enumerable.Repeat(false, emptyStream)); }
        if (Has(17))
        {
            // One external byte, plus two bytes per UTF-16 code unit and a two-byte terminator per
            // name: "a" and "bc" give 1 + 4 + 6 = 11. The checked block throws on overflow.
            var names = checked(1L + members.Sum(m => m.Name.Length * 2L + 2L));
            h.Byte(0x11);
            h.Number((ulong)names);
            h.Byte(0x00);
            foreach (var member in members)
            {
                ct.ThrowIfCancellationRequested();
                h.Write(Utf16.GetBytes(member.Name));
                h.Byte(0x00);
                h.Byte(0x00);
            }
        }
        // Ids 18, 19 and 20 carry creation, access and modification times as FILETIME values
        // already held in metadata.
        FileTimes(18, m => m.CreatedFileTime);
        FileTimes(19, m => m.AccessedFileTime);
        FileTimes(20, m => m.ModifiedFileTime);
        if (Has(21))
        {
            var present = metadata.Select(m => m.Attributes.HasValue).ToArray();
            var count = present.Count(v => v);
            var all = count == members.Count;
            h.Byte(0x15);
            // The 2 covers the all-defined and external bytes. With 10 members and 7 attributes
            // the size is 2 + 28 + 2 = 32.
            h.Number(checked((ulong)(2 + count * 4L + (all ? 0 : (members.Count + 7) / 8))));
            h.Byte(all ? (byte)1 : (byte)0);
            if (!all) h.Bits(present);
            h.Byte(0x00);
            foreach (var attribute in metadata) if (attribute.Attributes is { } value) h.UInt32(value);
        }
        // Property 25 pads the header with DummyBytes zero bytes, written from one reused chunk so
        // the size never needs a large buffer.
        if (Has(25)) { h.Byte(25); h.Number((ulong)features.DummyBytes); var chunk = new byte[65524]; for (var remaining = features.DummyBytes; remaining > 0;) { var count = (int)Math.Min(remaining, chunk.Length); h.Write(chunk.AsSpan(0, count)); remaining -= count; } }
        h.Byte(0x00);

        // The record is written whenever the mask bit is set, even if no member has a value. With
        // 10 members and 7 times the size is 2 + 56 + 2 = 60.
        void FileTimes(int kind, Func<ArchiveSevenZipMetadata, ulong?> select)
        {
            if (!Has(kind)) return;
            var included = metadata.Select(select).ToArray();
            var count = included.Count(v => v is not null);
            var all = count == members.Count;
            var size = checked(2 + count * 8L + (all ? 0 : checked(members.Count + 7) / 8));
            h.Byte((byte)kind);
            h.Number((ulong)size);
            h.Byte(all ? (byte)1 : (byte)0);
            if (!all) h.Bits(included.Select(v => v is not null));
            h.Byte(0x00);
            foreach (var value in included) if (value is { } ticks) h.UInt64(ticks);
        }
    }
    /// <summary>
    /// Fixed-layout counterpart of AssemblyHeader. It writes raw unless names are hidden; otherwise
    /// the body is stored or LZMA2-compressed with a 1 MiB dictionary, and AES-encrypted when
    /// hiding names.
    /// </summary>
    private static (long Offset, long Length, uint Crc) WriteHeader(StageSink sink, List<SevenZipWrittenMember> members,
        SevenZipHeaderMode mode, CancellationToken ct, SevenZipEncryptionSession? encryption)
    {
        // Folders are created only for members with content, in member order, which matches the
        // empty-stream bitmap WriteFiles emits.
        var streams = members.Where(member => member.Content is not null).Select(member => member.Content!).ToArray();
        void WriteRaw(HeaderWriter h)
        {
            h.Byte(0x01);
            if (streams.Length > 0) { h.Byte(0x04); WriteStreams(h, streams, 0); }
            WriteFiles(h, members);
            h.Byte(0x00);
            h.Finish();
        }

        var start = sink.Bytes;
        var encryptName = encryption?.HideNames ?? false;
        // Hiding names forces an encoded, encrypted header even in Raw mode.
        if (mode == SevenZipHeaderMode.Raw && !encryptName)
        {
            using var raw = new HeaderWriter(sink, ct);
            WriteRaw(raw);
            return (start, raw.Bytes, raw.Crc32);
        }
        var packInner = new SevenZipCodecEncoder.PackedSink(sink, ct);
        (ArchiveAesCbcWriteStream Stream, byte[] Properties)? cipher =
            encryptName ? encryption!.CreateCipher(packInner, true, 134_217_728L, ct) : null;
        try
        {
            var packOuter = cipher is null ? packInner : new SevenZipCodecEncoder.PackedSink(cipher.Value.Stream, ct);
            var propertyBytes = Array.Empty<byte>();
            long logicalBytes;
            uint logicalCrc;
            string digest;
            if (mode == SevenZipHeaderMode.Lzma2)
            {
                using var codec = new LanteZo.Stubs.SharpCompress.LZMA.Lzma2EncoderStream(packOuter, 1 << 20, 32);
                using var h = new HeaderWriter(codec, ct);
                // The encoder's property bytes are copied so the coder record holds its own array.
                propertyBytes = (byte[])codec.Properties.Clone();
                WriteRaw(h);
                logicalBytes = h.Bytes; logicalCrc = h.Crc32; digest = h.FinishDigest();
            }
            else
            {
                using var h = new HeaderWriter(packOuter, ct);
                WriteRaw(h);
                logicalBytes = h.Bytes; logicalCrc = h.Crc32; digest = h.FinishDigest();
            }
            packOuter.Finish();
            if (cipher is not null)
            {
                cipher.Value.Stream.Finish();
                packInner.Finish();
            }
            // Same expansion guard, done with integer division: a body over 64 MiB is rejected
            // when the whole part of its ratio to the stored size exceeds 1000.
            if (logicalBytes > 67_108_864L &&
                logicalBytes / Math.Max(1, packInner.Bytes) > 1000L)
                throw new ArchiveWriteException(ArchiveWriteReason.Limit, "The compressed 7z header exceeds the reader's expansion policy.");
            var coders = new List<SevenZipCoder>();
            var unpacked = new List<long>();
            var bindings = new List<SevenZipBinding>();
            // AES comes first so it reads the packed stream. LZMA2 follows, and its input is bound
            // to output 0 (the AES output); without a cipher, LZMA2 is coder 0 and reads the
            // packed stream directly.
            if (cipher is not null)
            {
                coders.Add(new SevenZipCoder([0x06, 0xf1, 0x07, 0x01], cipher.Value.Properties, 1, 1));
                unpacked.Add(packOuter.Bytes);
            }
            if (mode == SevenZipHeaderMode.Lzma2)
            {
                var codecIndex = coders.Count;
                coders.Add(new SevenZipCoder([0x21], propertyBytes, 1, 1));
                unpacked.Add(logicalBytes);
                if (codecIndex != 0)
                    bindings.Add(new SevenZipBinding(codecIndex, 0));
            }
            var content = new SevenZipEncodedContent(mode == SevenZipHeaderMode.Lzma2 ? SevenZipCodec.Lzma2 : SevenZipCodec.None,
                coders, bindings, unpacked, new[] { new SevenZipPackedStream(packInner.Bytes, packInner.Crc32) },
                logicalBytes, logicalCrc, digest);
            var offset = sink.Bytes;
            using var header = new HeaderWriter(sink, ct);
            header.Byte(0x17);
            // The checked cast throws instead of wrapping when start is below 32.
            WriteStreams(header, new[] { content }, checked((ulong)(start - 32L)));
            header.Finish();
            return (offset, header.Bytes, header.Crc32);
        }
        finally { cipher?.Stream.Dispose(); }
    }

    /// <summary>
    /// Streams info for the fixed layout. Packed and folder CRCs are always marked all-defined, and
    /// substreams info is empty.
    /// </summary>
    private static void WriteStreams(HeaderWriter h, IReadOnlyList<SevenZipEncodedContent> contents,
        ulong packedPosition)
    {
        var totalPacked = contents.Sum(content => content.PackedStreams.Count);
        h.Byte(0x06);
        h.Number(packedPosition);
        h.Number((ulong)totalPacked);
        h.Byte(0x09);
        foreach (var content in contents)
            foreach (var packed in content.PackedStreams) h.Number((ulong)packed.Length);
        h.Byte(0x0A);
        h.Byte(0x01);
        foreach (var content in contents)
            foreach (var packed in content.PackedStreams) h.UInt32(packed.Crc32);
        h.Byte(0x00);
        h.Byte(0x07);
        h.Byte(0x0B);
        h.Number((ulong)contents.Count);
        h.Byte(0x00);
        foreach (var content in contents)
        {
            h.Number((ulong)content.Coders.Count);
            foreach (var coder in content.Coders)
            {
                var extended = coder.Inputs != 1 || coder.Outputs != 1;
                var flags = coder.MethodId.Length | (coder.Properties.Length == 0 ? 0 : 0x20) |
                            (extended ? 0x10 : 0x00);
                h.Byte((byte)flags);
                h.Write(coder.MethodId);
                if (extended)
                {
                    h.Number((ulong)coder.Inputs);
                    h.Number((ulong)coder.Outputs);
                }
                if (coder.Properties.Length != 0)
                {
                    h.Number((ulong)coder.Properties.Length);
                    h.Write(coder.Properties);
                }
            }
            foreach (var binding in content.Bindings)
            {
                h.Number((ulong)binding.Input);
                h.Number((ulong)binding.Output);
            }
            // With several packed streams, every coder input not fed by a binding is listed as a
            // packed input, counting inputs across all coders.
            if (content.PackedStreams.Count > 1)
                for (var input = 0; input < content.Coders.Sum(c => c.Inputs); input++)
                    if (!content.Bindings.Any(binding => binding.Input == input)) h.Number((ulong)input);
        }
        h.Byte(0x0C);
        foreach (var content in contents)
            foreach (var size in content.UnpackedSizes) h.Number((ulong)size);
        h.Byte(0x0A);
        h.Byte(0x01);
        foreach (var content in contents) h.UInt32(content.Crc32);
        h.Byte(0x00);
        // An empty substreams block means each folder is a single stream whose CRC is the folder
        // CRC written above.
        h.Byte(0x08);
        h.Byte(0x00);
        h.Byte(0x00);
    }

    private static void WriteFiles(HeaderWriter h, List<SevenZipWrittenMember> members)
    {
        h.Byte(0x05);
        h.Number((ulong)members.Count);
        // An empty member list yields only the count and the closing byte.
        if (members.Count == 0) { h.Byte(0x00); return; }
        var emptyStreams = members.Count(member => member.Content is null);
        // The empty-stream and empty-file bitmaps appear only when at least one member has no
        // content.
        if (emptyStreams > 0)
        {
            h.Byte(0x0E);
            h.Number((ulong)((members.Count + 7) / 8));
            h.Bits(members.Select(m => m.Content is null));
            h.Byte(0x0F);
            h.Number((ulong)((emptyStreams + 7) / 8));
            h.Bits(members.Where(m => m.Content is null).Select(m => m.Entry.Type == ArchiveMemberType.File));
        }
        var namesSize = 1L;
        foreach (var member in members) namesSize = checked(namesSize + member.Entry.Name.Length * 2L + 2L);
        h.Byte(0x11);
        h.Number((ulong)namesSize);
        h.Byte(0x00);
        foreach (var member in members)
        {
            h.Write(Utf16.GetBytes(member.Entry.Name));
            h.Byte(0x00);
            h.Byte(0x00);
        }
        WriteFileTimes(0x12, member => member.Entry.Created);
        WriteFileTimes(0x13, member => member.Entry.Accessed);
        WriteFileTimes(0x14, member => member.Entry.Modified);
        // Attributes are always all defined: 2 bytes for the flags plus 4 per member.
        h.Byte(0x15);
        h.Number(checked((ulong)members.Count * 4UL + 2UL));
        h.Byte(0x01); // all defined
        h.Byte(0x00); // external data
        foreach (var member in members)
        {
            var isDirectory = member.Entry.Type == ArchiveMemberType.Directory;
            // POSIX type bits (0x4000 directory, 0x8000 regular) are OR-ed into Mode and truncated
            // to 16 bits. A 0644 file gives 0x81A4 and the stored value 0x81A48020, with the
            // Windows directory or archive bit in the low byte.
            var portable = (ushort)(member.Entry.Mode | (isDirectory ? 0x4000 : 0x8000));
            h.UInt32((uint)portable << 16 | 0x8000U | (uint)(isDirectory ? 0x10 : 0x20));
        }
        h.Byte(0x00);

        // Skipped entirely when no member has this time. Otherwise it writes the size, the
        // all-defined byte or a bitmap, the external byte and one 8-byte FILETIME per present
        // time.
        void WriteFileTimes(byte kind, Func<SevenZipWrittenMember, ArchiveTimestamp?> select)
        {
            var times = members.Count(m => select(m) is not null);
            if (times == 0) return;
            var all = times == members.Count;
            var bitmapSize = checked((members.Count + 7) / 8);
            var payload = checked(2L + times * 8L + (all ? 0L : bitmapSize));
            h.Byte(kind);
            h.Number((ulong)payload);
            h.Byte(all ? (byte)1 : (byte)0);
            if (!all) h.Bits(members.Select(member => select(member) is not null));
            h.Byte(0x00);
            foreach (var member in members)
                if (select(member) is { } time) h.UInt64(FileTime(time));
        }
    }

    private static ulong FileTime(ArchiveTimestamp time)
    {
        if (time.Seconds < FileTimeEpochSeconds || !time.FitsTicks)
            throw new ArchiveWriteException(ArchiveWriteReason.AdapterDefect,
                "This 7z timestamp cannot be represented exactly as 100 ns FILETIME.");
        // The value counts 100 ns ticks since the FILETIME epoch: Seconds 0 with 150 ns gives
        // 11,644,473,600 × 10,000,000 + 1 = 116,444,736,000,000,001.
        return checked((ulong)((time.Seconds - FileTimeEpochSeconds) * 10_000_000L + time.Nanoseconds / 100));
    }

    /// <summary>
    /// Factory for invalid-input write errors.
    /// </summary>
    private static ArchiveWriteException Invalid(string message) =>
        new(ArchiveWriteReason.Invalid, message);

    /// <summary>
    /// Factory for the error raised when captured input differs from what was reviewed.
    /// </summary>
    private static ArchiveWriteException Changed() =>
        new(ArchiveWriteReason.Changed, "The captured 7z input changed after review.");

    /// <summary>
    /// Write-only, non-seekable wrapper that forwards to output, checks cancellation and counts
    /// bytes. Position reports the count, so it serves as the archive offset. It does not dispose
    /// output.
    /// </summary>
    private sealed class StageSink(Stream output, CancellationToken ct) : Stream
    {
        internal long Bytes { get; private set; }
        public override bool CanRead => false; public override bool CanSeek => false;
        public override bool CanWrite => true; public override long Length => throw new NotSupportedException();
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            // Comparing against the remaining budget of 80 GiB (85,899,345,920 bytes) avoids
            // overflowing Bytes. A rejected write sends nothing to output.
            if (buffer.Length > 85_899_345_920L - Bytes)
                throw new ArchiveWriteException(ArchiveWriteReason.Limit,
                    "The 7z stage exceeded its physical-byte budget.");
            output.Write(buffer);
            Bytes += buffer.Length;
        }
        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private sealed class HeaderWriter : IDisposable
    {
        /// <summary>
        /// Output is written only when the 65,524-byte buffer fills or Finish is called.
        /// </summary>
        private Stream _output; private CancellationToken _ct; private readonly byte[] _pending;
        private int _count; private ArchiveCrc32 _crc; private readonly IncrementalHash _hash;

        public HeaderWriter(Stream output, CancellationToken ct)
        {
            _output = output; _ct = ct; _pending = new byte[65524];
            _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }
        internal long Bytes { get; private set; }
        internal uint Crc32 => _crc.Value;
        internal void Write(ReadOnlySpan<byte> bytes)
        {
            _ct.ThrowIfCancellationRequested();
            // The budget is 128 MiB of header bytes. CRC and hash are updated before buffering, so
            // they cover every accepted byte even if it is not yet flushed.
            if (bytes.Length > 134_217_728L - Bytes)
                throw new ArchiveWriteException(ArchiveWriteReason.Limit, "The 7z header exceeded its metadata budget.");
            _crc.Append(bytes); _hash.AppendData(bytes);
            Bytes += bytes.Length;
            while (!bytes.IsEmpty)
            {
                var count = Math.Min(_pending.Length - _count, bytes.Length);
                bytes[..count].CopyTo(_pending.AsSpan(_count));
                _count += count; bytes = bytes[count..];
                if (_count == _pending.Length) Finish();
            }
        }
        internal void Byte(byte value) { Span<byte> one = stackalloc byte[1]; one[0] = value; Write(one); }
        internal void UInt32(uint value) { Span<byte> four = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(four, value); Write(four); }
        internal void UInt64(ulong value) { Span<byte> eight = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(eight, value); Write(eight); }
        /// <summary>
        /// 7z variable-length number: each leading 1 bit of the first byte adds one little-endian
        /// byte, and the first byte's remaining bits hold the high part. 5 encodes as 05, 200 as 80
        /// C8, and values needing 8 extra bytes use FF.
        /// </summary>
        internal void Number(ulong value)
        {
            Span<byte> encoded = stackalloc byte[9];
            byte first = 0; byte mask = 0x80;
            var extra = 0;
            for (; extra < 8; extra++)
            {
                if (value < (1UL << (7 * (extra + 1)))) { first |= (byte)(value >> (8 * extra)); break; }
                first |= mask; mask >>= 1;
            }
            encoded[0] = first;
            for (var i = 0; i < extra; i++) encoded[i + 1] = (byte)(value >> (8 * i));
            Write(encoded[..(extra + 1)]);
        }
        /// <summary>
        /// Packs the values most significant bit first, zero-padding the final partial byte.
        /// </summary>
        internal void Bits(IEnumerable<bool> values)
        {
            byte current = 0, mask = 0x80;
            foreach (var value in values)
            {
                if (value) current |= mask;
                mask >>= 1;
                if (mask == 0) { Byte(current); current = 0; mask = 0x80; }
            }
            if (mask != 0x80) Byte(current);
        }
        /// <summary>
        /// Flushes buffered bytes without closing the output.
        /// </summary>
        internal void Finish()
        {
            _ct.ThrowIfCancellationRequested();
            if (_count > 0) { _output.Write(_pending.AsSpan(0, _count)); _count = 0; }
        }
        /// <summary>
        /// Returns the uppercase hex SHA-256 of every byte written so far and resets the hash.
        /// </summary>
        internal string FinishDigest() => Convert.ToHexString(_hash.GetHashAndReset());
        /// <summary>
        /// Does not flush, so Finish must come first or buffered bytes are lost. The buffer is
        /// zeroed so unflushed header bytes do not stay in memory.
        /// </summary>
        public void Dispose()
        {
            _hash.Dispose(); CryptographicOperations.ZeroMemory(_pending);
        }
    }
}
