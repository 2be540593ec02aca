/*
 * Rebuilds a CAB archive into an empty, seekable stage stream from an optional source archive plus
 * caller-supplied inputs, following a captured transform plan. When a source is given, its
 * physical digest must match the expected revision before a strict catalog is read and wrapped as
 * the assessment the plan is built against. The writer emits the tables first and then each
 * planned folder in order. Raw folders copy the source's data records unchanged and check them
 * against the folder witness. Other folders stream decoded source members and fresh inputs through
 * a FrameSink that re-encodes them, and each member's recomputed SHA-256 must equal the plan's
 * expected manifest or a Changed error is raised.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Writing;

internal static class CabRewriteEngine
{
    /// <summary>
    /// SHA-256 of zero bytes as uppercase hex, the same form Convert.ToHexString gives every other
    /// digest here, so empty inputs can be checked without running the hash loop.
    /// </summary>
    static readonly string EmptySha256 = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty));

    internal static ArchiveWriteManifest Rebuild(
        Stream? original,
        string? expectedRevision,
        ArchiveWriteProfile profile,
        Stream stage,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        ArchiveTransformInput[] inputs,
        Func<int, Stream> open,
        CancellationToken ct,
        long retainedRequestBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(open);
        // The stage must be empty, writable and seekable, and must not be the source stream
        // itself, because the source is still read while the stage is written.
        if (!stage.CanWrite || !stage.CanSeek || stage.Length != 0 || ReferenceEquals(stage, original))
        {
            throw Invalid();
        }

        CabWriteCatalog? catalog = null;
        ArchiveAssessment? source = null;
        if (original is not null)
        {
            // A source is only usable together with a revision to check it against.
            if (!original.CanRead || !original.CanSeek || expectedRevision is null)
            {
                throw Invalid();
            }

            ArchiveWritePolicy.ValidateDigest(expectedRevision);
            // Hashing the whole physical source ties the catalog read and every later copy to the
            // reviewed bytes; any other digest means the source changed.
            if (ArchiveAssessmentWorker.PhysicalDigest(original, ct) != expectedRevision)
            {
                throw Changed();
            }

            catalog = StrictCabCatalog.Read(original, expectedRevision, ct);
            // The manifest, length and revision of the strict catalog become the plan's source
            // assessment, and the folder witnesses are attached so raw copies can be verified
            // later.
            source = new ArchiveAssessment(StrictCabCatalog.Manifest(profile, catalog, ct), catalog.Revision, catalog.Length, catalog.Revision)
            {
                FolderWitnesses = catalog.Witnesses
            };
        }
        else if (expectedRevision is not null)
        {
            // A revision without a source is contradictory.
            throw Invalid();
        }

        // Heap the catalog retains beyond what the budget attributes to its members and features,
        // floored at zero; for example 10,000 retained against an 8,000 estimate carries 2,000.
        // The checked addition with the caller's retained bytes throws on overflow.
        long sourceUnionRetained = catalog is null ? 0 : Math.Max(
            0,
            catalog.RetainedHeapBytes - ArchiveCabBudget.CatalogRetainedBytes(
                source!.Manifest.Members,
                source.Manifest.Features));
        // The plan fixes the output header, the folder layout, where each output member comes
        // from, and the expected manifest that is returned at the end.
        ArchiveCabTransformPlan plan = ArchiveCabTransformPlan.CreateCaptured(
            profile,
            source!,
            inputs,
            edits,
            additions,
            default,
            ct,
            null,
            null,
            checked(sourceUnionRetained + retainedRequestBytes));
        var writer = new CabArchiveWriter(stage, plan.Header, plan.FolderEntries, plan.Entries, catalog?.Header, ct);
        writer.WriteTables();
        // ToDictionary throws if two inputs share an id.
        Dictionary<int, ArchiveTransformInput> inputById = inputs.ToDictionary(static input => input.Id);
        // A single LZX encoder is created on first need and shared; each FrameSink restarts it for
        // its own folder.
        CabLzxEncoder? lzx = null;
        // One decoder set is shared by every source cursor across folders.
        var decoders = new CabDecoderSet();
        // Prefix table of first member indices: entries f and f+1 bound the catalog members of
        // source folder f. With no source it is empty.
        int[] sourceFirstFiles = catalog is null ? [] : FirstFiles(catalog);
        for (int folderIndex = 0; folderIndex < plan.Folders.Count; folderIndex++)
        {
            ct.ThrowIfCancellationRequested();
            CabOutputFolder folder = plan.Folders[folderIndex];
            writer.BeginFolder(folderIndex);
            if (folder.Raw)
            {
                // Raw folders keep the source's compressed blocks, so no cursor, sink or digest
                // check per member is used.
                CopyRawFolder(original!, catalog!, folder, writer, ct);
            }
            else
            {
                using SourceCursor? sourceCursor = folder.SourceFolder < 0
                    ? null
                    : new(original!, catalog!, folder.SourceFolder, sourceFirstFiles[folder.SourceFolder], sourceFirstFiles[folder.SourceFolder + 1], decoders);
                // Method 3 selects LZX.
                if (CabFormat.Method(folder.TypeCompress) == 3) lzx ??= new(4, 16);
                // A new sink per folder starts each folder with an empty frame and, for LZX, fresh
                // encoder state.
                var sink = new FrameSink(writer, folder.TypeCompress, profile.CompressionLevel, lzx, ct);
                foreach (CabOutputFile file in folder.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    ArchiveManifestMember expected = plan.Expected.Members[file.OutputMember];
                    string digest;
                    if (file.SourceMember >= 0)
                    {
                        // A source member this folder's cursor cannot reach.
                        if (sourceCursor is null || !sourceCursor.Holds(file.SourceMember))
                        {
                            CabCatalogFile source2 = catalog!.Files[file.SourceMember];
                            // Only an empty member may be emitted without reading it from the source folder.
                            if (expected.Length != 0L || source2.Length != 0L) throw Invalid();
                            digest = source2.Sha256;
                        }
                        else digest = sourceCursor.Copy(file.SourceMember, sink, ct);
                    }
                    else digest = CopyInput(inputById[file.InputId], open, sink, ct);
                    // Every member, whether read from the source, emitted as empty or taken from
                    // an input, must hash to the plan's expected digest.
                    if (digest != expected.Sha256) throw Changed();
                }
                // Finish runs the cursor past any members not copied and checks the decoded folder
                // ends exactly, so extra or missing folder data is rejected even when every copied
                // member hashed correctly.
                sourceCursor?.Finish(ct);
                // Completing before EndFolder flushes the partial frame and, for LZX, the
                // encoder's tail into this folder.
                sink.Complete();
            }
            writer.EndFolder();
        }

        writer.Complete();
        return plan.Expected;
    }

    // Copies a folder's data blocks unchanged, hashing every record and checking the run against the catalog's witness.
    static void CopyRawFolder(Stream original, CabWriteCatalog catalog, CabOutputFolder planned, CabArchiveWriter writer, CancellationToken ct)
    {
        int sourceIndex = planned.SourceFolder;
        CabFolderEntry folder = catalog.Header.Folders[sourceIndex];
        ArchiveCabFolderWitness witness = catalog.Witnesses[sourceIndex];
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A tag, then the folder's compression type, data-block count and reserve bytes are hashed
        // ahead of the records, so the witness covers those folder fields as well as the data.
        digest.AppendData("FCCABW1"u8);
        Span<byte> encodedFolder = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(encodedFolder, folder.TypeCompress);
        BinaryPrimitives.WriteUInt16LittleEndian(encodedFolder[2..], folder.CCFData);
        digest.AppendData(encodedFolder);
        digest.AppendData(folder.Reserve.Span);
        long offset = folder.CoffCabStart;
        // Big enough for the largest record: 8 fixed header bytes, up to 255 reserve bytes and up
        // to 65535 compressed bytes.
        var bytes = new byte[8 + byte.MaxValue + ushort.MaxValue];
        for (int block = 0; block < folder.CCFData; block++)
        {
            ct.ThrowIfCancellationRequested();
            // Each CFDATA header is 8 fixed bytes plus the per-block reserve size from the cabinet
            // header.
            int headerLength = 8 + catalog.Header.CbCFData;
            original.Position = offset;
            ReadSource(original, bytes.AsSpan(0, headerLength));
            // The compressed byte count sits at offset 4, after the 4-byte checksum.
            int compressed = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4));
            int recordLength = checked(headerLength + compressed);
            // An empty block, an oversized record, or one reaching past the end of the source is
            // treated as a changed source.
            if (compressed == 0 || recordLength > bytes.Length || offset + recordLength > original.Length) throw Changed();
            ReadSource(original, bytes.AsSpan(headerLength, compressed));
            // The whole record, header and checksum included, is hashed and written byte for byte.
            digest.AppendData(bytes.AsSpan(0, recordLength));
            writer.WriteRawRecord(bytes.AsSpan(0, recordLength));
            offset += recordLength;
        }

        // Both the total run length and the digest must match the witness.
        if (offset - folder.CoffCabStart != witness.RunBytes || Convert.ToHexString(digest.GetHashAndReset()) != witness.Sha256) throw Changed();
    }

    /// <summary>
    /// Counts members per folder and turns the counts into running totals; files in folders
    /// 0,0,1,2,2 give [0,2,3,5], so folder 1 covers index 2 only. Files whose folder index is not
    /// below the folder count are not counted.
    /// </summary>
    static int[] FirstFiles(CabWriteCatalog catalog)
    {
        var counts = new int[catalog.Header.Folders.Count + 1];
        foreach (CabFileEntry file in catalog.Header.Files)
        {
            if (file.IFolder < catalog.Header.Folders.Count) counts[file.IFolder + 1]++;
        }

        for (int folder = 0; folder < catalog.Header.Folders.Count; folder++) counts[folder + 1] += counts[folder];
        return counts;
    }

    static void ReadSource(Stream original, Span<byte> bytes)
    {
        // A source ending early is reported as a changed source.
        try { original.ReadExactly(bytes); } catch (EndOfStreamException) { throw Changed(); }
    }

    static string CopyInput(ArchiveTransformInput input, Func<int, Stream> open, FrameSink encoder, CancellationToken ct)
    {
        using Stream inputStream = open(input.Id);
        // Rejects an unreadable input, or a seekable one whose length differs from the declared
        // length.
        if (!inputStream.CanRead || inputStream.CanSeek && inputStream.Length != input.Length) throw Changed();
        if (input.Length == 0)
        {
            // An empty input must yield no byte and must be declared with the empty digest;
            // nothing reaches the sink.
            if (inputStream.ReadByte() != -1 || input.Sha256 != EmptySha256) throw Changed();
            return EmptySha256;
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var bytes = new byte[65524];
        long remaining = input.Length;
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Reads are capped at the bytes still owed; a zero read before that means the input is
            // shorter than declared.
            int read = inputStream.Read(bytes, 0, (int)Math.Min(bytes.Length, remaining));
            if (read == 0) throw Changed();
            hash.AppendData(bytes.AsSpan(0, read));
            encoder.Append(bytes.AsSpan(0, read));
            remaining -= read;
        }

        string digest = Convert.ToHexString(hash.GetHashAndReset());
        if (digest != input.Sha256) throw Changed();
        return digest;
    }

    static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest, "The CAB transform request is invalid.");
    static ArchiveWriteException Changed() => new(ArchiveWriteReason.Changed, "The reviewed CAB source or input changed.");

    /// <summary>
    /// Collects plain bytes into frames and turns each full frame into CAB data blocks for the
    /// folder's method: 32,768-byte frames for stored and MSZIP, 131,072-byte units for LZX.
    /// </summary>
    sealed class FrameSink
    {
        readonly CabArchiveWriter writer;
        readonly ushort method;
        readonly int level;
        readonly CabLzxEncoder? lzx;
        readonly CancellationToken ct;
        readonly byte[] frame;
        /// <summary>
        /// Output buffer for one MSZIP-encoded frame.
        /// </summary>
        readonly byte[] payload = new byte[32775];
        int filled;

        internal FrameSink(CabArchiveWriter writer, ushort method, int level, CabLzxEncoder? lzx, CancellationToken ct)
        {
            this.writer = writer;
            this.method = method;
            this.level = level;
            this.lzx = lzx;
            this.ct = ct;
            frame = new byte[CabFormat.Method(method) == 3 ? 131072 : 32768];
            // LZX state is restarted with this folder's window and the profile's level.
            if (CabFormat.Method(method) == 3) lzx!.BeginFolder(CabFormat.Window(method), (CabLzxLevel)level);
        }

        internal void Append(ReadOnlySpan<byte> bytes)
        {
            while (!bytes.IsEmpty)
            {
                int take = Math.Min(bytes.Length, frame.Length - filled);
                bytes[..take].CopyTo(frame.AsSpan(filled));
                filled += take;
                bytes = bytes[take..];
                // Flushing only when the frame is full keeps every block but the folder's last at
                // full frame size.
                if (filled == frame.Length) Flush();
            }
        }

        internal void Complete()
        {
            if (filled != 0) Flush();
            // The LZX encoder may hold data after the last unit; Finish writes it through the same
            // block callback.
            if (CabFormat.Method(method) == 3) lzx!.Finish((data, plain) => writer.WriteBlock(data.Span, plain), ct);
        }

        void Flush()
        {
            switch (CabFormat.Method(method))
            {
                case 0:
                    // Stored: the frame is written as-is.
                    writer.WriteBlock(frame.AsSpan(0, filled), filled);
                    break;
                case 1:
                    int stored = CabMszipEncoder.EncodeFrame(frame.AsSpan(0, filled), level, payload);
                    writer.WriteBlock(payload.AsSpan(0, stored), filled);
                    break;
                case 3:
                    // LZX may emit any number of blocks for a unit through the callback.
                    lzx!.EncodeUnit(frame.AsSpan(0, filled), (data, plain) => writer.WriteBlock(data.Span, plain), ct);
                    break;
                // Any other method, such as Quantum, cannot be encoded.
                default: throw new ArchiveWriteException(ArchiveWriteReason.WriterUnavailable, "Encoding this CAB compression method is not available.");
            }

            filled = 0;
        }
    }

    /// <summary>
    /// Decodes one source folder forward only and hands out its members in catalog order; file is
    /// the next member index, and at and available track the position within the current decoded
    /// block.
    /// </summary>
    sealed class SourceCursor : IDisposable
    {
        readonly CabWriteCatalog catalog;
        readonly int first, last;
        readonly CabPhysicalBlockSource blocks;
        readonly CabFolderDecoder decoder;
        readonly byte[] frame = new byte[32768];
        int file, at, available;

        internal SourceCursor(Stream original, CabWriteCatalog catalog, int folderIndex, int first, int last, CabDecoderSet decoders)
        {
            this.catalog = catalog;
            CabFolderEntry folder = catalog.Header.Folders[folderIndex];
            this.first = first;
            this.last = last;
            file = first;
            // The block source ends at the folder start plus the witness run length, so decoding
            // cannot read past the folder's run.
            blocks = new CabPhysicalBlockSource(new SeekSource(original), folder, catalog.Header.CbCFData,
                folder.CoffCabStart + catalog.Witnesses[folderIndex].RunBytes);
            decoder = new CabFolderDecoder(folder.TypeCompress, blocks, folderIndex + 1, false, decoders);
        }

        internal bool Holds(int sourceMember) => sourceMember >= first && sourceMember < last;

        internal string Copy(int sourceMember, FrameSink sink, CancellationToken ct)
        {
            // Members must be requested in ascending order, since the decoder cannot move
            // backwards; skipped members are decoded and discarded.
            if (sourceMember < file || sourceMember >= last) throw Invalid();
            while (file < sourceMember) Skip(catalog.Files[file++].Length, ct);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Consume(catalog.Files[file].Length, span =>
            {
                hash.AppendData(span);
                sink.Append(span);
            }, ct);
            file++;
            string digest = Convert.ToHexString(hash.GetHashAndReset());
            if (digest != catalog.Files[sourceMember].Sha256) throw Changed();
            return digest;
        }

        internal void Finish(CancellationToken ct)
        {
            while (file < last) Skip(catalog.Files[file++].Length, ct);
            // After the remaining members, the current block must be used up, the decoder must
            // give no more data, and the block source must be at its end.
            if (at != available || NextBlock() != 0 || !blocks.AtEnd) throw Changed();
        }

        void Skip(long length, CancellationToken ct) => Consume(length, static _ => { }, ct);

        /// <summary>
        /// Pulls decoded blocks on demand; a 40,000-byte member over 32,768-byte blocks takes one
        /// full block and then 7,232 bytes of the next, leaving at at 7,232. A zero-length block
        /// before the length is met means the folder is truncated.
        /// </summary>
        void Consume(long length, Action<ReadOnlySpan<byte>> consume, CancellationToken ct)
        {
            long remaining = length;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                if (at == available)
                {
                    available = NextBlock();
                    at = 0;
                    if (available == 0) throw Changed();
                }

                int take = (int)Math.Min(remaining, available - at);
                consume(frame.AsSpan(at, take));
                at += take;
                remaining -= take;
            }
        }

        int NextBlock()
        {
            // Malformed or truncated compressed data surfaces as a changed source.
            try { return decoder.ReadBlock(frame); }
            catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException) { throw Changed(); }
        }

        public void Dispose() => decoder.Dispose();
    }

    sealed class SeekSource(Stream source) : ICabSource
    {
        public long Length => source.Length;

        public void ReadExactly(long offset, Span<byte> destination)
        {
            // Out-of-range reads raise EndOfStreamException, which NextBlock reports as a changed
            // source.
            if (offset < 0 || offset > Length || destination.Length > Length - offset) throw new EndOfStreamException();
            source.Position = offset;
            source.ReadExactly(destination);
        }
    }
}
