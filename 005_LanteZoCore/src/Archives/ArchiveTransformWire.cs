/*
 * Encodes and checks the fixed binary records that carry an archive transform request and its
 * receipt between parent and worker, and computes per-format output ceilings for those requests.
 * Prepare turns a container plan into an invocation by renumbering host input ids into dense child
 * ids and attaching a format-specific output bound. WriteRequest sends one header record, then
 * input, edit and addition records in that order, and ReadRequest consumes the same sequence
 * through the Packet cursor, validating every field and charging a metadata budget as it goes.
 * RequestDigest hashes the request by routing WriteRequest's output into SHA-256 instead of a
 * pipe. Every protocol error surfaces as the same ProtocolViolation ArchiveWriteException from
 * Fault.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>
/// Fixed-layout transform records between parent and worker.
/// Their explicit schemas differ from product IPC and persisted databases.
/// </summary>
public static class ArchiveTransformWire
{
    /// <summary>
    /// Write-only stream that feeds every written byte into the incremental hash, so the record
    /// writer can serialize straight into a digest; Flush has nothing to do because nothing is
    /// buffered, and every read, seek or length member throws NotSupportedException.
    /// </summary>
    private sealed class DigestSink(IncrementalHash hash) : Stream
    {
        public override void Write(ReadOnlySpan<byte> bytes) => hash.AppendData(bytes);
        public override void Write(byte[] bytes, int offset, int count)
            => hash.AppendData(bytes, offset, count);
        public override void Flush() { }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] bytes, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Forward-only cursor over one record: each read consumes bytes from the front, running past
    /// the end throws Fault, and End rejects trailing bytes, so a record must match its schema
    /// exactly.
    /// </summary>
    private ref struct Packet(ReadOnlySpan<byte> data)
    {
        private ReadOnlySpan<byte> _data = data;

        private ReadOnlySpan<byte> Take(int count)
        {
            // A negative or oversized count, such as a corrupted length prefix, becomes a protocol
            // Fault instead of a slicing exception.
            if (count < 0 || count > _data.Length) throw Fault();
            var value = _data[..count];
            _data = _data[count..];
            return value;
        }

        public int Integer() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long Long() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        /// <summary>
        /// The profile decoder receives the cursor by reference, so it advances the same remaining
        /// span that later reads continue from.
        /// </summary>
        public ArchiveWriteProfile Profile() => ArchiveWriteProfileEncoding.Read(ref _data);
        /// <summary>
        /// Digests travel as 32 raw bytes and come back as 64 uppercase hex characters; later
        /// string comparisons against SourceSha256 depend on this form.
        /// </summary>
        public string Digest() => Convert.ToHexString(Take(32));

        public bool Flag()
        {
            var value = Take(1)[0];
            // Only 0 and 1 are accepted, so each boolean has exactly one encoding.
            if (value > 1) throw Fault();
            return value == 1;
        }

        /// <summary>
        /// Every record begins with a two-byte little-endian schema number; callers pass the value
        /// their record type uses, and the default of 1 applies to edits and receipts.
        /// </summary>
        public void Schema(ushort expected = 1)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(Take(2)) != expected) throw Fault();
        }

        public int Count()
        {
            var value = Integer();
            // This 100,000 ceiling matches the cap Alias in Prepare enforces on dense input ids.
            if (value is < 0 or > 100_000) throw Fault();
            return value;
        }

        /// <summary>
        /// Reads a length-prefixed UTF-8 string of 1 to 128,000 bytes that must decode to at most
        /// 32,000 characters, then charges the budget before allocating it.
        /// </summary>
        public string Text(ArchiveWriteBudget budget)
        {
            var length = Integer();
            if (length is <= 0 or > 128_000)
                throw Fault();
            var bytes = Take(length);
            int characters;
            try { characters = ArchiveWritePolicy.Utf8.GetCharCount(bytes); }
            catch (DecoderFallbackException) { throw Fault(); }
            if (characters > 32_000) throw Fault();

            budget.AddNameChars(characters);
            // Charges two bytes per character plus a fixed 128, so a 100-character name reserves
            // 328 bytes of metadata before GetString allocates the string.
            budget.AddMetadata(0, 2L * characters + 128, 0);
            return ArchiveWritePolicy.Utf8.GetString(bytes);
        }

        public void End()
        {
            if (_data.Length != 0) throw Fault();
        }
    }

    /// <summary>
    /// Fixed eight-byte greeting for protocol version 1.
    /// </summary>
    public static ReadOnlySpan<byte> Hello => [1, 0, 5, 0, 2, 0, 0, 0];

    /// <summary>
    /// Versions 1 and 2 have greetings that differ only in their first byte; any other version is a
    /// protocol Fault.
    /// </summary>
    public static ReadOnlySpan<byte> HelloFor(ushort protocolVersion) => protocolVersion switch
    {
        1 => Hello,
        2 => [2, 0, 5, 0, 2, 0, 0, 0],
        _ => throw Fault()
    };

    /// <summary>
    /// Unpacks the plan and computes its output bound before building anything, so an over-limit
    /// plan fails early; only CAB plans supply extra CPU time, and every other plan type passes the
    /// default zero.
    /// </summary>
    public static ArchiveTransformInvocation Prepare(
        ArchiveContainerTransformPlan plan,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var original = plan.Source;
        var captures = plan.Inputs;
        var sourceEdits = plan.Edits;
        var sourceAdditions = plan.Additions;
        var expected = plan.Expected;
        return Prepare(original, captures, sourceEdits, sourceAdditions, expected,
            OutputBound(plan, ct), ct,
            plan is ArchiveCabTransformPlan cab ? cab.ExtraCpu : default);
    }

    /// <summary>
    /// Exact safe output ceiling for above-zero archive generation. The final manifest is included, where
    /// source members do not inflate it; source bytes can arrive decompressed at most once.
    /// </summary>
    internal static long OutputBound(ArchiveContainerTransformPlan plan, CancellationToken ct)
        => plan switch
        {
            ArchiveTarTransformPlan => OutputBound(plan.Expected, ct),
            ArchiveRar5TransformPlan rar => Rar5OutputBound(rar, ct),
            ArchiveSevenZipTransformPlan sevenZip => SevenZipOutputBound(sevenZip, ct),
            ArchiveStandaloneTransformPlan standalone => ArchiveStandaloneTransformPlan.OutputBound(standalone),
            ArchiveZipTransformPlan zip => ArchiveZipTransformPlan.OutputBound(zip, ct),
            ArchiveCabTransformPlan cab => ArchiveCabTransformPlan.OutputBound(cab),
            _ => throw Fault()
        };

    /// <summary>
    /// Builds a request whose input ids are renumbered for the child, keeping the mapping back to
    /// host ids in the invocation.
    /// </summary>
    private static ArchiveTransformInvocation Prepare(
        ArchiveAssessment original,
        IReadOnlyDictionary<int, ArchiveTransformInput> captures,
        IReadOnlyList<ArchiveTransformEdit> sourceEdits,
        IReadOnlyList<ArchiveTransformAddition> sourceAdditions,
        ArchiveWriteManifest expected,
        long outputBound,
        CancellationToken ct,
        TimeSpan extraCpu)
    {
        ct.ThrowIfCancellationRequested();
        var inputs = new Dictionary<int, ArchiveTransformInput>();
        var captured = new Dictionary<int, int>();
        // Each non-null host id gets the next dense child id in visiting order, edits first and
        // then additions; host ids 40, 7 and 12 become 1, 2 and 3 with captured {1:40, 2:7, 3:12}.
        // A host id referenced twice gets two child ids, so each child id is referenced once, as
        // ReadRequest requires.
        int? Alias(int? id)
        {
            if (id is null) return null;
            // Stops at 100,000 aliases, the same count ReadRequest accepts for inputs.
            if (inputs.Count == 100_000) throw ArchiveWriteBudget.Limit();
            // Keep the host-correlated identifier separate from the child's dense identifier.
            var capture = captures[id.Value];
            var child = checked(inputs.Count + 1);
            inputs.Add(child, new ArchiveTransformInput(
                child,
                capture.Length,
                capture.Sha256,
                capture.ModifiedTimestamp,
                capture.Mode,
                capture.LocalOffsetMinutes,
                capture.DosAttributes));
            captured.Add(child, id.Value);
            return child;
        }

        var edits = new ArchiveTransformEdit[sourceEdits.Count];
        var additions = new ArchiveTransformAddition[sourceAdditions.Count];
        for (var index = 0; index < edits.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            var edit = sourceEdits[index];
            edits[index] = new ArchiveTransformEdit(edit.Kind, edit.Key, edit.NewName, Alias(edit.InputId));
        }

        for (var index = 0; index < additions.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            var addition = sourceAdditions[index];
            // Directory additions carry their own metadata and no input, so only non-directory
            // additions are aliased.
            additions[index] = addition.DirectoryMetadata is { } directory
                ? new ArchiveTransformAddition(addition.Name, directory)
                : new ArchiveTransformAddition(addition.Name, addition.Type, Alias(addition.InputId));
        }

        // With no original assessment the request has no source, and ReadRequest then rejects any
        // edits. The last argument is zero here; ReadRequest fills that position with the budget's
        // retained heap bytes.
        var request = new ArchiveTransformRequest(
            original is null
                ? null
                : new ArchiveAssessmentRequest(
                    original.Manifest.Profile,
                    original.SourceLength,
                    original.SourceSha256),
            inputs,
            edits,
            additions,
            outputBound,
            expected.Profile,
            0);
        // The captured map lets the caller translate the worker's child ids back to host-side
        // inputs.
        return new ArchiveTransformInvocation(request, expected, captured, extraCpu);
    }

    /// <summary>
    /// Output bound for RAR5: 512 bytes of headers and trailers, at most one full copy of the
    /// source, and per-member name, metadata and archived-input allowances.
    /// </summary>
    private static long Rar5OutputBound(ArchiveRar5TransformPlan plan, CancellationToken ct)
    {
        const long HeadersAndTrailers = 512;
        var bound = HeadersAndTrailers;
        foreach (var planned in plan.Members)
        {
            ct.ThrowIfCancellationRequested();
            var member = planned.Expected;
            var metadata = ArchiveRar5Metadata.Decode(member.Metadata);
            // A retained source file that is non-empty, or whose three-bit field at bit 7 of the
            // compression value is non-zero, may need the whole source stream; the loop breaks
            // after adding it because the source is counted only once.
            if (planned.SourceIndex is not null && member.Type == ArchiveMemberType.File &&
                (member.Length != 0 || ((metadata.Compression >> 7) & 7) != 0))
            {
                // A retained source member can require the whole source stream once.
                bound = checked(bound + plan.Source.SourceLength);
                break;
            }
        }
        foreach (var planned in plan.Members)
        {
            ct.ThrowIfCancellationRequested();
            var member = planned.Expected;
            // Each member reserves its UTF-8 name bytes, twice its metadata length and a fixed
            // 1024.
            bound = checked(bound + ArchiveWritePolicy.Utf8.GetByteCount(member.Name) +
                2L * member.Metadata.Length + 1024);
            if (planned.InputId is { } id)
            {
                var length = plan.Inputs[id].Length;
                // Exact archived storage, worst-case service filler/header, and its CRC32.
                bound = checked(bound + length + (length + 7L) / 8 + (length + 32_767L) / 32_768 * 256);
            }
            // Checked per member so an oversized plan stops early; the check after the loop covers
            // plans with no members.
            if (bound > ArchiveWriteManifest.ContainerLimit) throw ArchiveWriteBudget.Limit();
        }
        if (bound > ArchiveWriteManifest.ContainerLimit) throw ArchiveWriteBudget.Limit();
        return bound;
    }

    /// <summary>
    /// Output bound for 7z: a 32-byte signature, a content estimate per codec and filter, and a
    /// header estimate that can itself be compressed.
    /// </summary>
    private static long SevenZipOutputBound(ArchiveSevenZipTransformPlan plan, CancellationToken ct)
    {
        const long Signature = 32;
        var profile = plan.Expected.Profile;
        var options = profile.SevenZip;
        var features = ArchiveSevenZipFeatures.Decode(plan.Expected.Features);
        var contents = 0L;
        var header = checked(4096L + features.DummyBytes);
        // Retained members with a coder graph may copy source data, so the whole source length is
        // reserved once.
        if (plan.Members.Any(member =>
            member.SourceIndex is not null &&
            ArchiveSevenZipMetadata.Decode(member.Expected.Metadata).Graph is not null))
            contents = plan.Source.SourceLength;
        // Worst-case coded size for one stream. For example, LZMA2 with length 100,000 gives
        // 100,000 + 6 × 2 + 65,536 = 165,548. PPMd uses 4 × (order + 2) × length + 65,536, where
        // order 0 falls back to 4 at level 1, 8 at level 3 and 6 otherwise.
        long CodecBound(long length, int codec) => (ArchiveSevenZipCodec)codec switch
        {
            ArchiveSevenZipCodec.Copy => length,
            ArchiveSevenZipCodec.Lzma => checked(9L * length + 65_536),
            ArchiveSevenZipCodec.Lzma2 => checked(length + 6L * ((length + 65_535) / 65_536) + 65_536),
            ArchiveSevenZipCodec.Deflate => checked(2L * length + 65_536),
            ArchiveSevenZipCodec.Zstandard => checked(length + (length + 7) / 8 + 65_536),
            ArchiveSevenZipCodec.Bzip2 => checked(4L * length + ((5L * length / 4 + 99_979) / 99_980 + 1) * 65_536 + 32),
            ArchiveSevenZipCodec.Ppmd7 => checked(4L * ((options.ModelOrder == 0
                ? (profile.CompressionLevel == 1 ? 4 : profile.CompressionLevel == 3 ? 8 : 6)
                : options.ModelOrder) + 2) * length + 65_536),
            _ => throw Fault()
        };
        foreach (var planned in plan.Members)
        {
            ct.ThrowIfCancellationRequested();
            var member = planned.Expected;
            // Reserves two bytes per UTF-16 name unit, four per metadata byte and 128 per member,
            // whether or not the member has an input.
            header = checked(header + member.Name.Length * 2L + member.Metadata.Length * 4L + 128);
            if (planned.InputId is not { } id) continue;
            var length = plan.Inputs[id].Length;
            // Empty inputs produce no coded stream, so they add nothing to contents.
            if (length == 0) continue;
            contents = checked(contents + CodecBound(length, (int)options.Codec));
            // BCJ2 reserves another full copy of the input plus 131,072 bytes on top of the codec
            // bound.
            if (options.Filter == ArchiveSevenZipFilter.Bcj2)
                contents = checked(contents + length + 131_072);
            // Ciphertext ends with the validator. Random salt/IV are bounded by the header reserve.
            if (profile.Encryption.Mode != ArchiveEncryptionMode.None) contents = checked(contents + 64);
        }

        // When the header is itself encoded, its size is passed through the bound of the last
        // coder in the validated order: method 0x030101 uses the LZMA formula, 0x21 uses LZMA2,
        // and any other method keeps the size unchanged before the extra 4,112 bytes are added.
        if (features.HeaderGraph is { } headerGraph)
        {
            var order = ArchiveSevenZipEncoding.ValidateHeader(headerGraph);
            // Exact-size output: a BCJ2 filter type can never reach the header. Its largest possible
            // LZMA/LZMA2 descendant remains represented, while audited/rejected compressed metadata
            // still reserves one copy of its own bounded compressed bytes.
            var headerMethod = headerGraph.Coders[order[^1]].Method;
            header = headerMethod == 0x030101
                ? CodecBound(header, (int)ArchiveSevenZipCodec.Lzma)
                : headerMethod == 0x21
                    ? CodecBound(header, (int)ArchiveSevenZipCodec.Lzma2)
                    : header;
            // Fixed header, folder/info tables, computed digests and exact expanded encoded-header reserve.
            header = checked(header + 4096 + 16);
        }

        const long AbsoluteMaximum = ArchiveWriteManifest.ContainerLimit;
        // Unlike the RAR5 and tar bounds, this result is clamped to the container limit instead of
        // throwing when it is exceeded.
        return Math.Min(AbsoluteMaximum, checked(Signature + contents + header));
    }

    /// <summary>
    /// Computes the SHA-256 binding of a request by writing it through the normal record writer
    /// into the hash, so the digest covers the same encoding WriteRequest produces, prefixed by a
    /// fixed domain string.
    /// </summary>
    public static string RequestDigest(
        ArchiveTransformRequest request,
        CancellationToken ct = default)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData("LanteZo archive transform request binding 1"u8);
        using var sink = new DigestSink(hash);
        // Uses a fixed protocol descriptor so the digest depends only on the request.
        WriteRequest(new ArchiveWorkerRecords(
            new ArchiveWorkerProtocol(new Guid("00000000-0000-0000-0000-000000000001"), 134_217_728L, 1), sink, true),
            request, ct);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Exact risk-site output bound; assessment already enforces the member-count contract.</summary>
    public static long OutputBound(
        ArchiveWriteManifest expected,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Validates the tar features first; the Pax branch below reads Features[1].
        ArchiveTarFeatures.Validate(expected.Profile, expected.Features);
        // Rounds up to a whole tar block: a length of 0 stays 0, and a length of 1 becomes one
        // block.
        static long Align(long value) => checked((value + ArchiveTar.BlockSize - 1) / ArchiveTar.BlockSize
            * ArchiveTar.BlockSize);
        // Starts with two blocks, the same minimum MinimumOutputLength gives for plain tar.
        var bound = 2L * ArchiveTar.BlockSize;
        foreach (var member in expected.Members)
        {
            ct.ThrowIfCancellationRequested();
            // Each member adds one header block plus its data padded to whole blocks.
            bound = checked(bound + ArchiveTar.BlockSize + Align(member.Length));
            // Pax output also reserves an extended-header block and padded room for the UTF-8
            // name, the metadata and 4,096 further bytes.
            if (expected.Features[1] == (byte)TarFormat.Pax)
                bound = checked(bound + ArchiveTar.BlockSize +
                    Align(ArchiveWritePolicy.Utf8.GetByteCount(member.Name) +
                        member.Metadata.Length + 4096L));
            if (bound > ArchiveWriteManifest.ContainerLimit) throw ArchiveWriteBudget.Limit();
        }
        if (expected.Profile.Format == ArchiveWriteFormat.TarGzip)
            bound = checked(bound + (bound + 7) / 8 + 65_536 + 2 + 16);
        if (expected.Profile.Format == ArchiveWriteFormat.TarZstd)
            bound = checked(bound + (bound + 7) / 8 + 65_536 + 22);
        if (expected.Profile.Format == ArchiveWriteFormat.TarBzip2)
        {
            // bzip2 can expand incompressible input well beyond its input length.
            var steps = checked(((5L * bound + 3) / 4 + 99_979) / 99_980 + 1);
            bound = Math.Min(ArchiveWriteManifest.ContainerLimit, checked(4L * bound + steps * 65_536 + 32));
        }
        if (bound > ArchiveWriteManifest.ContainerLimit) throw ArchiveWriteBudget.Limit();
        return bound;
    }

    /// <summary>
    /// Serializes a request as one header record followed by inputs, edits and additions;
    /// ReadRequest expects exactly this order and these schema numbers.
    /// </summary>
    public static void WriteRequest(
        ArchiveWorkerRecords records,
        ArchiveTransformRequest request,
        CancellationToken ct = default,
        Action? progress = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();
        // The reader rebuilds the source with the request's own profile, so a source carrying a
        // different profile could not survive the round trip.
        if (request.Source is not null && request.Source.Profile != request.Profile)
            throw Fault();

        records.Write(ArchiveControlRecord.TransformRequest, Encode(w =>
        {
            // The header layout is schema 3, profile, source flag, optional length and digest,
            // three counts and the output bound, read back in that order by ReadRequest.
            w.Write((ushort)3);
            ArchiveWriteProfileEncoding.Write(w, request.Profile);
            w.Write(request.Source is not null);
            if (request.Source is { } source)
            {
                w.Write(source.SourceLength);
                Digest(w, source.SourceSha256);
            }
            w.Write(request.Inputs.Count);
            w.Write(request.Edits.Count);
            w.Write(request.Additions.Count);
            w.Write(request.OutputLengthBound);
        }));
        // Progress is reported after each record is written.
        progress?.Invoke();
        // Inputs are sent in ascending id order because the reader requires ids 1 to n
        // consecutively.
        foreach (var input in request.Inputs.Values.OrderBy(i => i.Id))
        {
            ct.ThrowIfCancellationRequested();
            records.Write(ArchiveControlRecord.TransformInput, Encode(w =>
            {
                w.Write((ushort)4);
                w.Write(input.Id);
                w.Write(input.Length);
                Digest(w, input.Sha256);
                w.Write(input.ModifiedTimestamp.Seconds);
                w.Write(input.ModifiedTimestamp.Nanoseconds);
                w.Write(input.Mode);
                w.Write(input.LocalOffsetMinutes);
                // A missing DOS attribute value is sent as -1, which the reader maps back to null.
                w.Write(input.DosAttributes ?? -1);
            }));
            progress?.Invoke();
        }
        foreach (var edit in request.Edits)
        {
            ct.ThrowIfCancellationRequested();
            records.Write(ArchiveControlRecord.TransformEdit, Encode(w =>
            {
                w.Write((ushort)1);
                w.Write((int)edit.Kind);
                Digest(w, edit.Key.CatalogRevision);
                Text(w, edit.Key.RawPath);
                w.Write((int)edit.Key.Type);
                w.Write(edit.Key.Occurrence);
                w.Write(edit.NewName is not null);
                if (edit.NewName is not null) Text(w, edit.NewName);
                // An input id of 0 means no input; the reader's Input helper returns null for it.
                w.Write(edit.InputId ?? 0);
            }));
            progress?.Invoke();
        }
        foreach (var addition in request.Additions)
        {
            ct.ThrowIfCancellationRequested();
            records.Write(ArchiveControlRecord.TransformAddition, Encode(w =>
            {
                w.Write((ushort)3);
                Text(w, addition.Name);
                w.Write((int)addition.Type);
                w.Write(addition.InputId ?? 0);
                w.Write(addition.DirectoryMetadata is not null);
                if (addition.DirectoryMetadata is { } directoryMetadata)
                {
                    w.Write(directoryMetadata.Modified.Seconds);
                    w.Write(directoryMetadata.Modified.Nanoseconds);
                    w.Write(directoryMetadata.Mode);
                    w.Write(directoryMetadata.LocalOffsetMinutes);
                }
            }));
            progress?.Invoke();
        }
    }

    /// <summary>
    /// Reads and validates a complete request record sequence, enforcing counts, id order, single
    /// use of each input and memory budgets.
    /// </summary>
    public static ArchiveTransformRequest ReadRequest(
        ArchiveWorkerRecords records,
        CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var p = new Packet(records.Read(ArchiveControlRecord.TransformRequest));
            p.Schema(3);
            var profile = p.Profile();
            if (profile.Format is not (ArchiveWriteFormat.Tar or ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.TarBzip2
                or ArchiveWriteFormat.TarZstd or ArchiveWriteFormat.Rar5 or ArchiveWriteFormat.SevenZip or
                ArchiveWriteFormat.Cab or
                ArchiveWriteFormat.Gzip or ArchiveWriteFormat.Bzip2 or ArchiveWriteFormat.Zstd or ArchiveWriteFormat.Zip))
                throw Fault();
            // The source length and digest are present only when the flag is set, and the source
            // reuses the request profile.
            var source = p.Flag() ? new ArchiveAssessmentRequest(profile, p.Long(), p.Digest()) : null;
            if (source is not null) ArchiveAssessmentWire.Validate(source);
            var inputCount = p.Count();
            var editCount = p.Count();
            var additionCount = p.Count();
            var outputBound = p.Long();
            p.End();
            // Edits need a source, and the output bound must lie between the format's minimum
            // length and the container limit.
            if (source is null && editCount != 0 ||
                outputBound < MinimumOutputLength(profile.Format) || outputBound > ArchiveWriteManifest.ContainerLimit)
                throw Fault();

            // CAB requests get a 256 MiB metadata budget; every other format gets 512 MiB.
            var budget = new ArchiveWriteBudget(profile.Format == ArchiveWriteFormat.Cab
                ? 268_435_456L
                : 536_870_912L);
            // Reserve records before materializing a record's owned copy.
            budget.AddMetadata(0, 512L * inputCount + 256L * editCount + 192L * additionCount, 0);
            var inputs = new Dictionary<int, ArchiveTransformInput>();
            var inputBytes = 0L;
            for (var expected = 1; expected <= inputCount; expected++)
            {
                ct.ThrowIfCancellationRequested();
                var bytes = records.Read(ArchiveControlRecord.TransformInput);
                // Each record's raw size is charged as well, in addition to the estimate reserved
                // above.
                budget.AddMetadata(bytes.Length, 0, 0);
                var r = new Packet(bytes);
                r.Schema(4);
                var id = r.Integer();
                var length = r.Long();
                var sha = r.Digest();
                var timestamp = new ArchiveTimestamp(r.Long(), r.Integer());
                var mode = r.Integer();
                var offset = r.Integer();
                var dos = r.Integer();
                r.End();
                // Ids must run 1, 2, 3 in order, and each input is limited to 8 GiB.
                if (id != expected || length is < 0 or > 8_589_934_592L) throw Fault();
                // The running total, this length and a 64 GiB ceiling go to Reserve before the
                // total is advanced.
                ArchiveWriteBudget.Reserve(inputBytes, length, 68_719_476_736L);
                inputBytes += length;
                inputs.Add(id, new ArchiveTransformInput(
                    id, length, sha, timestamp, mode, offset, dos == -1 ? null : dos));
            }

            var used = new HashSet<int>();
            // Zero means no input; a non-zero id must be declared and not yet used, so no input is
            // referenced twice.
            int? Input(int identifier)
            {
                if (identifier == 0) return null;
                if (!inputs.ContainsKey(identifier) || !used.Add(identifier)) throw Fault();
                return identifier;
            }

            var seen = new HashSet<ArchiveMemberKey>();
            var edits = new List<ArchiveTransformEdit>();
            for (var i = 0; i < editCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                var bytes = records.Read(ArchiveControlRecord.TransformEdit);
                budget.AddMetadata(bytes.Length, 0, 0);
                var r = new Packet(bytes);
                r.Schema();
                var kind = (ArchiveChangeKind)r.Integer();
                var revision = r.Digest();
                var raw = r.Text(budget);
                var type = (ArchiveMemberType)r.Integer();
                var occurrence = r.Integer();
                var name = r.Flag() ? r.Text(budget) : null;
                var inputId = Input(r.Integer());
                r.End();
                var key = new ArchiveMemberKey(revision, raw, type, occurrence);
                // Every edit key must name the source digest as its catalog revision, and
                // duplicate keys are rejected.
                if (source is null || key.CatalogRevision != source.SourceSha256 || !seen.Add(key)) throw Fault();
                edits.Add(new ArchiveTransformEdit(kind, key, name, inputId));
            }

            var additions = new List<ArchiveTransformAddition>();
            for (var i = 0; i < additionCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                var bytes = records.Read(ArchiveControlRecord.TransformAddition);
                budget.AddMetadata(bytes.Length, 0, 0);
                var r = new Packet(bytes);
                r.Schema(3);
                var name = r.Text(budget);
                var type = (ArchiveMemberType)r.Integer();
                var inputId = Input(r.Integer());
                var hasDirectoryMetadata = r.Flag();
                // Parsed as (type == Directory) != flag: a directory must carry metadata, a
                // non-directory must not, and a directory may not also reference an input.
                if (type == ArchiveMemberType.Directory != hasDirectoryMetadata ||
                    (hasDirectoryMetadata && inputId is not null))
                    throw Fault();
                var directoryMetadata = hasDirectoryMetadata
                    ? new ArchiveTransformDirectoryMetadata(
                        new ArchiveTimestamp(r.Long(), r.Integer()), r.Integer(), r.Integer())
                    : null;
                r.End();
                additions.Add(directoryMetadata is null
                    ? new ArchiveTransformAddition(name, type, inputId)
                    : new ArchiveTransformAddition(name, directoryMetadata));
            }

            // Together with the single-use check in Input, this makes every declared input
            // referenced exactly once.
            if (used.Count != inputs.Count) throw Fault();
            return new ArchiveTransformRequest(
                source,
                inputs,
                edits.ToArray(),
                additions.ToArray(),
                outputBound,
                profile,
                budget.RetainedHeapBytes);
        }
        catch (ArchiveWriteException exception) when (
            exception.Reason != ArchiveWriteReason.BudgetExceeded) { throw Fault(); }
    }

    /// <summary>
    /// Validates the receipt, then encodes schema 1, the output length and three raw digests.
    /// </summary>
    public static byte[] Receipt(ArchiveTransformReceipt receipt)
    {
        Validate(receipt);
        return Encode(w =>
        {
            w.Write((ushort)1);
            w.Write(receipt.Length);
            Digest(w, receipt.ManifestDigest);
            Digest(w, receipt.ContentDigest);
            Digest(w, receipt.MetadataDigest);
        });
    }

    /// <summary>
    /// Parses the fixed receipt layout, rejects trailing bytes, and converts any validation failure
    /// into a protocol Fault.
    /// </summary>
    public static ArchiveTransformReceipt ReadReceipt(ReadOnlySpan<byte> data)
    {
        var p = new Packet(data);
        p.Schema();
        var receipt = new ArchiveTransformReceipt(p.Long(), p.Digest(), p.Digest(), p.Digest());
        p.End();
        try { Validate(receipt); }
        catch (ArchiveWriteException) { throw Fault(); }
        return receipt;
    }

    private static void Validate(ArchiveTransformReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var length = receipt.Length;
        // The lower limit of 9 equals the smallest value MinimumOutputLength returns.
        if (length < 9 || length > ArchiveWriteManifest.ContainerLimit) throw Fault();
        ArchiveWritePolicy.ValidateDigest(receipt.ManifestDigest);
        ArchiveWritePolicy.ValidateDigest(receipt.ContentDigest);
        ArchiveWritePolicy.ValidateDigest(receipt.MetadataDigest);
    }

    /// <summary>
    /// The writer leaves the stream open and is disposed before ToArray, so all written bytes are
    /// flushed first; BinaryWriter writes integers little-endian, matching Packet.
    /// </summary>
    private static byte[] Encode(Action<BinaryWriter> encode)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) encode(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a four-byte byte-length prefix and then the UTF-8 bytes; the writer does not enforce
    /// limits, but the reader rejects empty strings and those over 128,000 bytes.
    /// </summary>
    private static void Text(BinaryWriter writer, string value)
    {
        var bytes = ArchiveWritePolicy.Utf8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Converts the hex digest back to raw bytes; the reader takes exactly 32 bytes, so other
    /// lengths desynchronize the record and leave it rejected.
    /// </summary>
    private static void Digest(BinaryWriter writer, string digest) => writer.Write(Convert.FromHexString(digest));

    /// <summary>
    /// Every violation shares one reason and message, so callers cannot tell which check failed.
    /// </summary>
    private static ArchiveWriteException Fault() => new(
        ArchiveWriteReason.ProtocolViolation, "The archive worker's transform contract is invalid.");

    /// <summary>
    /// Smallest accepted output per format, used to reject request bounds that are too small; an
    /// unknown format is a protocol Fault.
    /// </summary>
    internal static int MinimumOutputLength(ArchiveWriteFormat format) => format switch
    {
        ArchiveWriteFormat.Tar => ArchiveTar.BlockSize * 2,
        ArchiveWriteFormat.TarGzip => 10 + 10,
        ArchiveWriteFormat.TarBzip2 => 10 + 4,
        ArchiveWriteFormat.TarZstd => 9,
        ArchiveWriteFormat.Rar5 => 24,
        ArchiveWriteFormat.SevenZip => 32,
        ArchiveWriteFormat.Cab => 36,
        ArchiveWriteFormat.Gzip => 10 + 10,
        ArchiveWriteFormat.Bzip2 => 10 + 4,
        ArchiveWriteFormat.Zstd => 9,
        ArchiveWriteFormat.Zip => 22,
        _ => throw Fault()
    };
}
