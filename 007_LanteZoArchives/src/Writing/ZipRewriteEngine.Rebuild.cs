/*
 * Rebuilds a ZIP archive into an empty, seekable stage from an optional source archive, a list of
 * edits and additions, and captured inputs. Rebuild first reads the source catalog and checks it
 * against the given digest. It then pairs each source member with its edit, appends the additions,
 * and checks that list index by index against the transform plan's expected members. Kept members
 * go through CopyKept, which copies their compressed bytes to the stage while inflating them to
 * verify. Input members go through Encode, whose local header is written with placeholders and
 * patched once the data is out. The entries collected on the way then produce the central
 * directory and the end records.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class ZipRewriteEngine
{
    /// <summary>
    /// Writes the planned ZIP into the empty stage in one forward pass: the source's members in
    /// their order, each kept (its compressed bytes copied as they are), renamed, replaced from a
    /// captured input or removed as its edit says, then the additions in request order, then the
    /// central directory and the end record (ZIP64 where sizes, offsets or the count need it). Kept
    /// content must still decode to the catalogued digest and input content must hash to the
    /// input's digest. Returns the plan's expected manifest.
    /// </summary>
    internal static ArchiveWriteManifest Rebuild(Stream? source, string? sourceSha256, ArchiveWriteProfile profile, Stream stage,
        IReadOnlyList<ArchiveTransformEdit> edits, IReadOnlyList<ArchiveTransformAddition> additions,
        IReadOnlyList<ArchiveTransformInput> inputs, Func<int, Stream> open, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(open);
        ct.ThrowIfCancellationRequested();
        // The stage must be writable, seekable (headers are patched after their data), empty and
        // separate from the source. A source and its digest must come together, so exactly one of
        // them being null is rejected.
        if (!stage.CanWrite || !stage.CanSeek || stage.Length != 0 || ReferenceEquals(stage, source)
            || source is null != (sourceSha256 is null))
            throw Invalid("The ZIP rebuild needs an empty stage of its own and a source only with its digest.");
        ZipWriteCatalog? catalog = null;
        ArchiveAssessment? assessment = null;
        if (source is not null)
        {
            ArchiveWritePolicy.ValidateDigest(sourceSha256);
            if (!source.CanRead || !source.CanSeek) throw Invalid("The ZIP source must be seekable.");
            catalog = StrictZipCatalog.Read(source, ct);
            // The catalog's revision must equal the digest the caller supplied; a mismatch means
            // the source is not the archive the edits were made for.
            if (catalog.Revision != sourceSha256) throw Changed();
            assessment = new ArchiveAssessment(StrictZipCatalog.Manifest(profile, catalog, ct), catalog.Revision, catalog.Length,
                catalog.Revision);
        }
        // The plan is built from the same profile, assessment, inputs, edits and additions, and
        // its expected members are what the loop below checks each written member against.
        var plan = ArchiveZipTransformPlan.Create(profile, assessment, inputs, edits, additions, ct);
        var level = ArchiveZipFeatures.Level(profile);
        // ToDictionary throws on a repeated input id, so each id names one input.
        var byId = inputs.ToDictionary(static input => input.Id);

        // The members in the plan's order: the source's, as their edits leave them, then the additions.
        var byKey = edits.ToDictionary(static edit => (edit.Key.RawPath, edit.Key.Type, edit.Key.Occurrence));
        var planned = new List<Planned>();
        foreach (var member in catalog?.Members ?? [])
        {
            // A member with no edit leaves edit null and falls into the Keep case.
            byKey.TryGetValue((member.Name, member.Type, member.Occurrence), out var edit);
            switch (edit?.Kind ?? ArchiveChangeKind.Keep)
            {
                case ArchiveChangeKind.Keep:
                    planned.Add(new Planned(member.Name, member.Type, member.Metadata, member, null!));
                    break;
                case ArchiveChangeKind.Rename:
                    // A rename keeps the source member, its stored bytes and its metadata; only
                    // the written name changes, normalised by Name for the member's type.
                    planned.Add(new Planned(ArchiveZipTransformPlan.Name(edit!.NewName!, member.Type), member.Type, member.Metadata,
                        member, null!));
                    break;
                case ArchiveChangeKind.Replace:
                    planned.Add(new Planned(member.Name, member.Type, member.Metadata, null!,
                        byId.GetValueOrDefault(edit!.InputId ?? 0) ?? throw Invalid("A replacement names no captured input.")));
                    break;
                case ArchiveChangeKind.Delete:
                    break;
                default:
                    throw Invalid("A ZIP edit asks for a change the rebuild does not make.");
            }
        }
        foreach (var addition in additions)
            planned.Add(new Planned(ArchiveZipTransformPlan.Name(addition.Name, addition.Type), addition.Type, null!, null!,
                addition.InputId is int id ? byId.GetValueOrDefault(id) ?? throw Invalid("An addition names no captured input.") : null!));
        var expected = plan.Expected.Members;
        // The counts must agree before the loop pairs planned[i] with expected[i].
        if (planned.Count != expected.Count) throw Invalid("The ZIP rebuild and its plan disagree on the members.");

        var output = new Output(stage);
        var written = new List<Written>(planned.Count);
        var buffer = new byte[64 * 1024];
        try
        {
            for (int index = 0; index < planned.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var item = planned[index];
                var member = expected[index];
                // Both names pass through Name for their type before comparing, so only the type
                // and the normalised name have to match.
                if (member.Type != item.Type
                    || ArchiveZipTransformPlan.Name(member.Name, member.Type) != ArchiveZipTransformPlan.Name(item.Name, item.Type))
                    throw Invalid("The ZIP rebuild and its plan disagree on a member.");
                // Metadata and name are taken from the plan's member rather than the source, so
                // the written entry is the one the plan expects.
                var metadata = ArchiveZipMetadata.Decode(member.Metadata);
                var name = ArchivePathBytes(ArchiveZipTransformPlan.Name(member.Name, member.Type));
                var comment = ArchiveWritePolicy.Utf8.GetBytes(metadata.Comment);
                // The UTF-8 flag (0x0800) is left off only when both the name and the comment pass
                // Plain.
                ushort utf8 = Plain(name, false) && Plain(comment, true) ? (ushort)0 : (ushort)0x0800;
                long offset = output.Written;
                if (item.Source is { } kept)
                {
                    // The compressed bytes are copied as they are; only the data-descriptor bit
                    // goes, since the local header now carries the sizes.
                    ushort flags = (ushort)(kept.Flags & 0x0006 | utf8);
                    // A size equal to uint.MaxValue also takes ZIP64, because the 32-bit field
                    // cannot carry that value as a real size.
                    bool zip64 = kept.Length >= uint.MaxValue || kept.CompressedLength >= uint.MaxValue;
                    ushort needed = Needed(zip64, kept.Method, item.Type);
                    WriteLocal(output, needed, flags, kept.Method, metadata, kept.Crc, kept.CompressedLength, kept.Length, zip64, name);
                    // CopyKept writes the compressed bytes to the stage while decoding them, so
                    // the digest check below runs after the bytes are already written. A mismatch
                    // throws and ends the rebuild.
                    var digest = CopyKept(source!, kept, output, buffer, ct);
                    // The decoded digest must match both the plan's member and the catalog's
                    // record of that member.
                    if (digest != member.Sha256 || digest != kept.Sha256) throw Changed();
                    written.Add(new Written(name, needed, flags, kept.Method, kept.Crc, kept.CompressedLength, kept.Length, offset,
                        metadata, comment));
                }
                else if (item.Input is { } input && input.Length != 0)
                {
                    if (input.Sha256 != member.Sha256 || input.Length != member.Length) throw Invalid("A captured input disagrees with the plan.");
                    // A null compression level means stored (method 0); any level means deflate
                    // (method 8).
                    ushort method = level is null ? (ushort)0 : (ushort)8;
                    // The worker reads each input once: the local header is written first and its
                    // CRC and sizes are filled in after the data. ZIP64 is taken wherever deflate's
                    // worst-case growth could reach 4 GiB.
                    bool zip64 = input.Length + (method == 8 ? (input.Length >> 12) + (input.Length >> 14) + 64 : 0) >= uint.MaxValue;
                    ushort needed = Needed(zip64, method, item.Type);
                    // The placeholder header carries zero CRC and compressed size but the real
                    // uncompressed length. WriteLocal gets the same name, metadata and ZIP64
                    // choice here and for the final header.
                    WriteLocal(output, needed, utf8, method, metadata, 0, 0, input.Length, zip64, name);
                    // open is called once for this input, and Encode disposes the stream it is
                    // given.
                    var (crc, compressed) = Encode(open(input.Id), input, method, level, new Unclosed(output), buffer, ct);
                    // Without ZIP64 the header's 32-bit compressed size cannot hold the result, so
                    // the rebuild stops rather than write a wrong size.
                    if (!zip64 && compressed >= uint.MaxValue) throw Changed();
                    using (var header = new MemoryStream())
                    {
                        // The final header is built in memory with the real CRC and compressed
                        // length, then written over the placeholder at the member's offset.
                        WriteLocal(header, needed, utf8, method, metadata, crc, compressed, input.Length, zip64, name);
                        output.Patch(offset, header.GetBuffer().AsSpan(0, (int)header.Length));
                    }
                    written.Add(new Written(name, needed, utf8, method, crc, compressed, input.Length, offset, metadata, comment));
                }
                else
                {
                    // Folders and empty files carry no data; an empty input must still be empty.
                    if (member.Length != 0) throw Invalid("A ZIP member without data is planned with content.");
                    // An empty captured input is still opened and handed to Confirm, though none
                    // of it is written.
                    if (item.Input is { } empty) Confirm(open(empty.Id), empty, buffer, ct);
                    // With no data the method is stored and there is no ZIP64, so Needed gives 20
                    // for a folder and 10 for an empty file.
                    ushort needed = Needed(false, 0, item.Type);
                    WriteLocal(output, needed, utf8, 0, metadata, 0, 0, 0, false, name);
                    written.Add(new Written(name, needed, utf8, 0, 0, 0, 0, offset, metadata, comment));
                }
            }

            // The central directory starts right after the last member's data; its offset and size
            // feed the end records.
            long centralStart = output.Written;
            foreach (var entry in written) WriteCentral(output, entry);
            long centralSize = output.Written - centralStart;
            var archiveComment = ArchiveZipFeatures.Comment(plan.Expected.Features);
            // ZIP64 end records are added when the count reaches 0xFFFF or the directory's offset
            // or size reaches uint.MaxValue. For example, 70,000 members need them.
            bool zip64End = written.Count >= 0xFFFF || centralStart >= uint.MaxValue || centralSize >= uint.MaxValue;
            // One 56-byte buffer holds the ZIP64 end record and is then cleared and reused for the
            // 22-byte end record.
            Span<byte> record = stackalloc byte[56];
            if (zip64End)
            {
                long zip64Offset = output.Written;
                BinaryPrimitives.WriteUInt32LittleEndian(record, 0x06064B50u);
                // The record's size field counts the bytes after its first 12: 56 - 12 = 44.
                BinaryPrimitives.WriteUInt64LittleEndian(record[4..], 44);
                // Version made by and version needed are both 45, matching what Needed gives for
                // ZIP64.
                BinaryPrimitives.WriteUInt16LittleEndian(record[12..], 45);
                BinaryPrimitives.WriteUInt16LittleEndian(record[14..], 45);
                BinaryPrimitives.WriteUInt32LittleEndian(record[16..], 0);
                BinaryPrimitives.WriteUInt32LittleEndian(record[20..], 0);
                // Entries on this disk and entries in total are the same count, since the archive
                // is a single disk.
                BinaryPrimitives.WriteUInt64LittleEndian(record[24..], (ulong)written.Count);
                BinaryPrimitives.WriteUInt64LittleEndian(record[32..], (ulong)written.Count);
                BinaryPrimitives.WriteUInt64LittleEndian(record[40..], (ulong)centralSize);
                BinaryPrimitives.WriteUInt64LittleEndian(record[48..], (ulong)centralStart);
                output.Write(record);
                Span<byte> locator = stackalloc byte[20];
                BinaryPrimitives.WriteUInt32LittleEndian(locator, 0x07064B50u);
                BinaryPrimitives.WriteUInt32LittleEndian(locator[4..], 0);
                // The locator points at the ZIP64 end record just written and states one disk in
                // total.
                BinaryPrimitives.WriteUInt64LittleEndian(locator[8..], (ulong)zip64Offset);
                BinaryPrimitives.WriteUInt32LittleEndian(locator[16..], 1);
                output.Write(locator);
            }
            var end = record[..22];
            end.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(end, 0x06054B50u);
            // Values that overflow their fields are capped at the field maximum, which points
            // readers to the ZIP64 record written above.
            BinaryPrimitives.WriteUInt16LittleEndian(end[8..], (ushort)Math.Min(written.Count, 0xFFFF));
            BinaryPrimitives.WriteUInt16LittleEndian(end[10..], (ushort)Math.Min(written.Count, 0xFFFF));
            BinaryPrimitives.WriteUInt32LittleEndian(end[12..], (uint)Math.Min(centralSize, uint.MaxValue));
            BinaryPrimitives.WriteUInt32LittleEndian(end[16..], (uint)Math.Min(centralStart, uint.MaxValue));
            // checked makes an archive comment longer than 65,535 bytes throw instead of writing a
            // truncated length.
            BinaryPrimitives.WriteUInt16LittleEndian(end[20..], checked((ushort)archiveComment.Length));
            output.Write(end);
            output.Write(archiveComment);
            output.Flush();
        }
        finally
        {
            output.Clear();
        }
        // The returned manifest is the plan's expectation, which every written member was checked
        // against above.
        return plan.Expected;
    }

    private static byte[] ArchivePathBytes(string name) => ArchiveWritePolicy.Utf8.GetBytes(name);

    /// <summary>The version needed to extract: 4.5 for ZIP64, 2.0 for deflate and folders, 1.0 otherwise.</summary>
    private static ushort Needed(bool zip64, ushort method, ArchiveMemberType type) =>
        zip64 ? (ushort)45 : method == 8 || type == ArchiveMemberType.Directory ? (ushort)20 : (ushort)10;

    /// <summary>Copies a kept member's compressed bytes and returns the SHA-256 of what they decode to.</summary>
    private static string CopyKept(Stream source, ZipWriteMember kept, Output output, byte[] buffer, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var checksum = new ArchiveCrc32();
        long produced = 0;
        // The section is opened over the member's DataOffset and CompressedLength in the source.
        using (var section = new StrictZipCatalog.Section(source, kept.DataOffset, kept.CompressedLength))
        {
            // Copying writes every byte read from the section to the stage, so the stage gets
            // exactly the compressed bytes, however the inflater chunks its reads.
            var copied = new Copying(section, output);
            // Members with any method other than 8 are read straight through the tee. leaveOpen
            // keeps copied usable for the drain after the inflater is disposed.
            using (Stream content = kept.Method == 8 ? new DeflateStream(copied, CompressionMode.Decompress, leaveOpen: true) : copied)
            {
                int read;
                while ((read = content.Read(buffer)) != 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // produced counts decoded bytes, which under deflate differ from the
                    // compressed bytes being copied.
                    produced += read;
                    hash.AppendData(buffer, 0, read);
                    checksum.Append(buffer.AsSpan(0, read));
                }
            }
            // Whatever the inflater did not need is still part of the member's stored bytes.
            while (copied.Read(buffer) != 0) ct.ThrowIfCancellationRequested();
        }
        // The decoded length and CRC-32 must equal the catalog's values; otherwise the stored
        // bytes no longer decode to the recorded member.
        if (produced != kept.Length || checksum.Value != kept.Crc) throw Changed();
        // Convert.ToHexString gives uppercase hex, the form this digest is compared in.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Reads a captured input to its end (closing it), compressing it into <paramref name="target"/>;
    /// returns its CRC-32 and the compressed length. The input must hold exactly its captured
    /// length and digest.
    /// </summary>
    private static (uint Crc, long Compressed) Encode(Stream input, ArchiveTransformInput expected, ushort method,
        CompressionLevel? level, Stream target, byte[] buffer, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var checksum = new ArchiveCrc32();
        // Counting sits beneath the compressor, so it counts the compressed bytes that reach the
        // target.
        var counted = new Counting(target);
        long read = 0;
        using (input)
        {
            // Rebuild chooses method 8 only when level is non-null, so the null-forgiving access
            // holds for its calls.
            using (Stream sink = method == 8 ? new DeflateStream(counted, level!.Value, leaveOpen: true) : counted)
            {
                int count;
                while ((count = input.Read(buffer)) != 0)
                {
                    ct.ThrowIfCancellationRequested();
                    read += count;
                    // An input longer than captured fails at the chunk that crosses the captured
                    // length, before that chunk is written.
                    if (read > expected.Length) throw Changed();
                    hash.AppendData(buffer, 0, count);
                    checksum.Append(buffer.AsSpan(0, count));
                    sink.Write(buffer, 0, count);
                }
            }
        }
        // This check runs after the input is consumed: a short input or a different digest fails
        // here.
        if (read != expected.Length || Convert.ToHexString(hash.GetHashAndReset()) != expected.Sha256) throw Changed();
        // Bytes is read after the DeflateStream has been disposed, so its final block is already
        // counted.
        return (checksum.Value, counted.Bytes);
    }

    /// <summary>Passes reads on and writes every byte read to the output as well.</summary>
    private sealed class Copying(Stream source, Stream output) : Stream
    {
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        /// <summary>
        /// A zero-byte read writes nothing, so the end of the source passes through unchanged.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            int read = source.Read(buffer);
            output.Write(buffer[..read]);
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Counts the bytes written through it; disposing leaves the target open.</summary>
    private sealed class Counting(Stream target) : Stream
    {
        /// <summary>
        /// Bytes counts every byte passed on to the target through either Write overload.
        /// </summary>
        internal long Bytes { get; private set; }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            target.Write(buffer);
            Bytes += buffer.Length;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Bytes;
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
