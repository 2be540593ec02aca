/*
 * Encodes and decodes the binary messages exchanged between the UI and the assessment worker: an
 * assessment request, the catalog summary, per-member records and a table of CAB folder witnesses.
 * Writers build each message through Encode with a BinaryWriter, which writes little-endian, and
 * readers walk it with the Packet cursor, which consumes fields in the same order and rejects
 * short, oversized or trailing data. Reading errors surface as the single ProtocolViolation from
 * Fault, but budget-exceeded errors pass through unchanged. For CAB results, ReadCatalog,
 * ReadCabMember and ReadFolderWitnesses feed ValidateCabResponse, which cross-checks them, and
 * VerifyComplete compares the catalog with the locally observed manifest.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>Deterministic wire protocol shared by the UI and assessment worker.</summary>
public static class ArchiveAssessmentWire
{
    /// <summary>
    /// Fixed protocol-version-1 greetings that HelloFor returns; version 2 greetings are built
    /// inline in HelloFor.
    /// </summary>
    public static ReadOnlySpan<byte> Hello => [1, 0, 2, 0, 0, 0, 0, 0];
    public static ReadOnlySpan<byte> VerificationHello => [1, 0, 2, 0, 3, 0, 0, 0];

    /// <summary>
    /// Version 1 maps to the two static greetings and version 2 has its own pair, so any other
    /// version throws ProtocolViolation rather than returning a greeting.
    /// </summary>
    public static ReadOnlySpan<byte> HelloFor(bool verification, ushort protocolVersion) =>
        protocolVersion switch
        {
            1 => verification ? VerificationHello : Hello,
            2 when verification => [2, 0, 2, 0, 3, 0, 0, 0],
            2 => [2, 0, 2, 0, 1, 0, 0, 0],
            _ => throw Fault()
        };

    /// <summary>
    /// Hashes exactly the bytes Request emits, so equal request fields always give the same
    /// uppercase hex digest; an invalid request throws before hashing.
    /// </summary>
    public static string RequestDigest(ArchiveAssessmentRequest request) =>
        Convert.ToHexString(SHA256.HashData(Request(request)));

    public static void Validate(ArchiveAssessmentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Profile);
        ArchiveWritePolicy.ValidateDigest(request.SourceSha256);
        // 85_899_345_920 is 80 × 2^30; the bound is inclusive and ValidateCabResponse uses the
        // same limit.
        if (request.SourceLength is < 0 or > 85_899_345_920L)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "The assessed source length is invalid.");
        }
    }

    public static byte[] Request(ArchiveAssessmentRequest request)
    {
        // Validating first keeps an invalid request from ever being encoded.
        Validate(request);
        return Encode(writer =>
        {
            // Schema marker 1, which Packet.Schema demands on the reading side.
            writer.Write((ushort)1);
            Profile(writer, request.Profile);
            writer.Write(request.SourceLength);
            Digest(writer, request.SourceSha256);
        });
    }

    public static ArchiveAssessmentRequest ReadRequest(ReadOnlySpan<byte> data)
    {
        try
        {
            // Field order must mirror Request exactly: schema, profile, length, digest.
            var packet = new Packet(data);
            packet.Schema();
            var profile = packet.Profile();
            var sourceLength = packet.Long();
            var digest = packet.Digest();
            // End rejects any trailing bytes, so the packet must be consumed exactly.
            packet.End();
            var request = new ArchiveAssessmentRequest(profile, sourceLength, digest);
            // Decoded values are revalidated, and any ArchiveWriteException from here or from
            // Packet is replaced by the uniform Fault.
            Validate(request);
            return request;
        }
        catch (ArchiveWriteException)
        {
            throw Fault();
        }
    }

    public static byte[] Catalog(ArchiveAssessment result)
    {
        // The field order written here is the order ReadCatalog reads back.
        var manifest = result.Manifest;
        ArchiveWritePolicy.ValidateDigest(result.CatalogRevision);
        ArchiveWritePolicy.ValidateDigest(result.SourceSha256);
        return Encode(writer =>
        {
            writer.Write((ushort)1);
            Profile(writer, manifest.Profile);
            writer.Write(manifest.Members.Count);
            writer.Write(manifest.LogicalBytes);
            Digest(writer, result.CatalogRevision);
            Digest(writer, result.SourceSha256);
            Digest(writer, manifest.Digest);
            Digest(writer, manifest.ContentDigest);
            Digest(writer, manifest.MetadataDigest);
            // BinaryWriter.Write(byte[]) writes raw bytes with no length, so the int prefix is
            // written explicitly to match Packet.Blob.
            writer.Write(manifest.Features.Length);
            writer.Write(manifest.Features);
        });
    }

    public static ArchiveCatalogEnvelope ReadCatalog(
        ReadOnlySpan<byte> data,
        ArchiveAssessmentRequest expected,
        ArchiveWriteBudget budget)
    {
        try
        {
            var packet = new Packet(data);
            packet.Schema();
            var profile = packet.Profile();
            var members = packet.Integer();
            var logicalBytes = packet.Long();
            var observedRevision = packet.Digest();
            var observedSource = packet.Digest();
            var manifestDigest = packet.Digest();
            var contentDigest = packet.Digest();
            var metadataDigest = packet.Digest();
            // Because && binds tighter than ||, the CAB member limit and the revision check only
            // apply to their formats. For Tar and CAB the revision digest must equal the source
            // digest, the source must match the request, members must be 0..100,000 (CAB 65,535)
            // and logical bytes at most 2^36.
            if (profile != expected.Profile || members is < 0 or > 100_000 ||
                profile.Format == ArchiveWriteFormat.Cab && members > 65_535 ||
                logicalBytes is < 0 or > 68_719_476_736L ||
                observedSource != expected.SourceSha256 ||
                profile.Format is ArchiveWriteFormat.Tar or ArchiveWriteFormat.Cab &&
                    observedRevision != observedSource)
            {
                throw Fault();
            }
            // Features are read only after the header passes and are capped at 65,536 bytes.
            var features = packet.Blob(65_536);
            if (profile.Format == ArchiveWriteFormat.Cab)
            {
                ArchiveCabFeatures.Validate(features, members);
            }
            // Charges the features against the budget before copying them; BudgetExceeded escapes
            // the catch filter so callers can tell a spent budget from a bad packet.
            budget.AddMetadata(features.Length, features.Length);
            // ToArray copies out of the input span so the envelope does not depend on the caller's
            // buffer.
            var retainedFeatures = features.ToArray();
            packet.End();
            return new(profile, members, logicalBytes, observedRevision, observedSource,
                manifestDigest, contentDigest, metadataDigest, retainedFeatures);
        }
        catch (ArchiveWriteException exception) when (exception.Reason != ArchiveWriteReason.BudgetExceeded)
        {
            throw Fault();
        }
    }

    public static byte[] Member(ArchiveManifestMember member)
    {
        // Byte count is needed both for the capacity estimate and for the length prefix.
        var nameBytes = ArchiveWritePolicy.Utf8.GetByteCount(member.Name);
        // 6 covers the 2-byte schema and 4-byte name length, then type 4, occurrence 4, length 8,
        // digest 32 and metadata length 4; a 10-byte name with no metadata gives 68. checked
        // throws on int overflow.
        var capacity = checked(6 + nameBytes + 4 + 4 + 8 + 32 + 4 + member.Metadata.Length);
        // Same 1 MiB ceiling that Encode and ReadMember enforce.
        if (capacity > 1 << 20)
        {
            throw ArchiveWriteBudget.Limit();
        }
        return Encode(writer =>
        {
            writer.Write((ushort)1);
            writer.Write(nameBytes);
            // Raw name bytes follow the length prefix written just above.
            writer.Write(ArchiveWritePolicy.Utf8.GetBytes(member.Name));
            writer.Write((int)member.Type);
            writer.Write(member.Occurrence);
            writer.Write(member.Length);
            Digest(writer, member.Sha256);
            writer.Write(member.Metadata.Length);
            writer.Write(member.Metadata);
        }, capacity);
    }

    public static ArchiveManifestMember ReadMember(ReadOnlySpan<byte> data, ArchiveWriteBudget budget)
    {
        try
        {
            // Rejects over-1 MiB input before parsing, matching Member's cap.
            if (data.Length > 1 << 20)
            {
                throw Fault();
            }
            var packet = new Packet(data);
            packet.Schema();
            // The name may occupy up to 128,000 bytes but must decode to 1..32,000 characters.
            var nameBytes = packet.Blob(128_000);
            int nameCharacters;
            try
            {
                // A decoding failure reported as DecoderFallbackException becomes a protocol
                // fault.
                nameCharacters = ArchiveWritePolicy.Utf8.GetCharCount(nameBytes);
            }
            catch (DecoderFallbackException)
            {
                throw Fault();
            }
            if (nameCharacters is <= 0 or > 32_000)
            {
                throw Fault();
            }
            var type = (ArchiveMemberType)packet.Integer();
            var occurrence = packet.Integer();
            var length = packet.Long();
            var sha256 = packet.Digest();
            // Type must be a defined enum value, occurrence 0..99,999, length 0..8 GiB, and a
            // directory must have zero length.
            if (!Enum.IsDefined(type) || occurrence is < 0 or >= 100_000 ||
                length is < 0 or > 8L << 30 || type == ArchiveMemberType.Directory && length != 0)
            {
                throw Fault();
            }
            var metadata = packet.Blob(1 << 20);
            packet.End();
            // The budget is charged only after the whole packet, including End, has parsed.
            ArchiveWriteManifest.Reserve(budget, nameCharacters, nameBytes.Length, metadata.Length, length);
            return new(ArchiveWritePolicy.Utf8.GetString(nameBytes), type, occurrence, length,
                sha256, metadata);
        }
        catch (ArchiveWriteException exception) when (exception.Reason != ArchiveWriteReason.BudgetExceeded)
        {
            throw Fault();
        }
    }

    public static ArchiveManifestMember ReadCabMember(ReadOnlySpan<byte> data, ArchiveWriteBudget budget)
    {
        try
        {
            // Adds CAB rules on top of ReadMember: files only, length at most 2_147_450_880 (2^31
            // − 32,768), and metadata that decodes against the name.
            var member = ReadMember(data, budget);
            if (member.Type != ArchiveMemberType.File || member.Length > 2_147_450_880L)
            {
                throw Fault();
            }
            ArchiveCabMetadata.Decode(member.Metadata, member.Name);
            return member;
        }
        catch (ArchiveWriteException exception) when (exception.Reason != ArchiveWriteReason.BudgetExceeded)
        {
            throw Fault();
        }
    }

    /// <summary>
    /// Layout is a 2-byte version 1, a 4-byte count, then 44-byte records of digest, 8-byte run
    /// bytes and two 2-byte counters; three witnesses give 6 + 132 = 138 bytes.
    /// </summary>
    public static byte[] FolderWitnesses(IReadOnlyList<ArchiveCabFolderWitness> witnesses)
    {
        ArgumentNullException.ThrowIfNull(witnesses);
        if (witnesses.Count > 1024)
        {
            throw Fault();
        }
        var data = new byte[6 + 44 * witnesses.Count];
        BinaryPrimitives.WriteUInt16LittleEndian(data, 1);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(2), witnesses.Count);
        for (var index = 0; index < witnesses.Count; index++)
        {
            // A null entry faults instead of throwing NullReferenceException.
            var witness = witnesses[index] ?? throw Fault();
            ArchiveWritePolicy.ValidateDigest(witness.Sha256);
            if (witness.RunBytes < 0 || witness.BlocksWithoutChecksum is < 0 or > ushort.MaxValue ||
                witness.IncorrectZeroChecksums is < 0 || witness.IncorrectZeroChecksums > witness.BlocksWithoutChecksum)
            {
                throw Fault();
            }
            var slice = data.AsSpan(6 + 44 * index, 44);
            // The decoded digest is copied to the start of the record; the reader takes the first
            // 32 bytes as the digest.
            Convert.FromHexString(witness.Sha256).CopyTo(slice);
            BinaryPrimitives.WriteInt64LittleEndian(slice[32..], witness.RunBytes);
            BinaryPrimitives.WriteUInt16LittleEndian(slice[40..], (ushort)witness.BlocksWithoutChecksum);
            BinaryPrimitives.WriteUInt16LittleEndian(slice[42..], (ushort)witness.IncorrectZeroChecksums);
        }
        return data;
    }

    public static IReadOnlyList<ArchiveCabFolderWitness> ReadFolderWitnesses(
        ReadOnlySpan<byte> data,
        int expectedCount)
    {
        // A negative or over-1024 expectedCount faults, so 44 × count below cannot overflow.
        if (data.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(data) != 1 ||
            expectedCount is < 0 or > 1024)
        {
            throw Fault();
        }
        var count = BinaryPrimitives.ReadInt32LittleEndian(data[2..]);
        // The count in the data must equal the caller's expectation and the length must match
        // exactly, so a negative stored count also faults.
        if (count != expectedCount || data.Length != 6 + 44 * count)
        {
            throw Fault();
        }
        var witnesses = new ArchiveCabFolderWitness[count];
        for (var index = 0; index < count; index++)
        {
            var slice = data.Slice(6 + 44 * index, 44);
            var run = BinaryPrimitives.ReadInt64LittleEndian(slice[32..]);
            var blocks = BinaryPrimitives.ReadUInt16LittleEndian(slice[40..]);
            var invalid = BinaryPrimitives.ReadUInt16LittleEndian(slice[42..]);
            // The counters are ushort, so only a negative run or more invalid checksums than
            // blocks can fail here.
            if (run < 0 || invalid > blocks)
            {
                throw Fault();
            }
            witnesses[index] = new(Convert.ToHexString(slice[..32]), run, blocks, invalid);
        }
        return Array.AsReadOnly(witnesses);
    }

    /// <summary>
    /// Checks that the CAB feature table, members and witnesses describe the same runs, consuming
    /// members in order across runs.
    /// </summary>
    public static void ValidateCabResponse(
        ArchiveCatalogEnvelope catalog,
        IReadOnlyList<ArchiveManifestMember> members,
        IReadOnlyList<ArchiveCabFolderWitness> witnesses,
        long sourceLength)
    {
        if (catalog.Profile.Format != ArchiveWriteFormat.Cab || sourceLength is < 0 or > 85_899_345_920L ||
            members.Count != catalog.Members)
        {
            throw Fault();
        }
        ReadOnlySpan<byte> features = catalog.Features;
        try
        {
            // Feature validation errors become Fault, as do all other failures here.
            ArchiveCabFeatures.Validate(features, members.Count);
        }
        catch (ArchiveWriteException)
        {
            throw Fault();
        }
        // Run count is at offset 44; run records of 10 bytes start at 46: folder, block count,
        // uncompressed size and member count.
        var workerRuns = BinaryPrimitives.ReadUInt16LittleEndian(features[44..]);
        if (witnesses.Count != workerRuns)
        {
            throw Fault();
        }
        var memberIndex = 0;
        long encryptedBytes = 0;
        for (var index = 0; index < workerRuns; index++)
        {
            var run = features.Slice(46 + 10 * index, 10);
            var folder = BinaryPrimitives.ReadUInt16LittleEndian(run);
            var blocks = BinaryPrimitives.ReadUInt16LittleEndian(run[2..]);
            var uncompressed = BinaryPrimitives.ReadUInt32LittleEndian(run[4..]);
            var memberCount = BinaryPrimitives.ReadUInt16LittleEndian(run[8..]);
            long represented = 0;
            // Each run's member lengths must sum exactly to its uncompressed size; for a 300-byte
            // run, members of 100 and 200 pass, while 100 then 250 fault on the second.
            for (var item = 0; item < memberCount; item++)
            {
                if (memberIndex >= members.Count)
                {
                    throw Fault();
                }
                var member = members[memberIndex++];
                if (member.Type != ArchiveMemberType.File || member.Length > 2_147_450_880L)
                {
                    throw Fault();
                }
                try
                {
                    ArchiveCabMetadata.Decode(member.Metadata, member.Name);
                }
                catch (ArchiveWriteException)
                {
                    throw Fault();
                }
                represented += member.Length;
                if (represented > uncompressed)
                {
                    throw Fault();
                }
            }
            if (represented != uncompressed)
            {
                throw Fault();
            }
            var witness = witnesses[index];
            // Bounds scale with block count: 4 blocks with features[11] = 0 give a minimum of 32
            // bytes, and the maximum adds FdiBlockLimit(folder) per block.
            var minimum = blocks * (long)(8 + features[11]);
            var maximum = blocks * (long)(8 + features[11] +
                LanteZo.Core.Archives.Cab.CabFormat.FdiBlockLimit(folder));
            // encryptedBytes holds earlier runs' total, so with a 1,000-byte source and 900
            // already used, a 150-byte run faults.
            if (witness.RunBytes < minimum || witness.RunBytes > maximum ||
                witness.BlocksWithoutChecksum is < 0 or > ushort.MaxValue ||
                witness.IncorrectZeroChecksums is < 0 ||
                witness.IncorrectZeroChecksums > witness.BlocksWithoutChecksum ||
                witness.BlocksWithoutChecksum > blocks ||
                witness.RunBytes > sourceLength - encryptedBytes)
            {
                throw Fault();
            }
            encryptedBytes += witness.RunBytes;
        }
        // Members left over after all runs mean the lists disagree.
        if (memberIndex != members.Count)
        {
            throw Fault();
        }
    }

    /// <summary>
    /// Digest comparison is ordinal and case-sensitive, so the observed digests must use the same
    /// hex case as the envelope.
    /// </summary>
    public static void VerifyComplete(ArchiveCatalogEnvelope envelope, ArchiveWriteManifest observed)
    {
        if (envelope.Members != observed.Members.Count ||
            envelope.LogicalBytes != observed.LogicalBytes ||
            envelope.ManifestDigest != observed.Digest ||
            envelope.ContentDigest != observed.ContentDigest ||
            envelope.MetadataDigest != observed.MetadataDigest)
        {
            throw Fault();
        }
    }

    /// <summary>
    /// Capacity is only the initial buffer size; the writer is disposed before Length is read, with
    /// leaveOpen so the stream stays usable.
    /// </summary>
    private static byte[] Encode(Action<BinaryWriter> write, int capacity = 256)
    {
        using var stream = new MemoryStream(capacity);
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            write(writer);
        }
        // Output over 1 MiB throws the budget limit instead of being returned.
        if (stream.Length > 1 << 20)
        {
            throw ArchiveWriteBudget.Limit();
        }
        return stream.ToArray();
    }

    private static void Profile(BinaryWriter writer, ArchiveWriteProfile profile) =>
        ArchiveWriteProfileEncoding.Write(writer, profile);

    /// <summary>
    /// Validates before converting, so a malformed digest throws rather than writing partial bytes.
    /// </summary>
    private static void Digest(BinaryWriter writer, string digest)
    {
        ArchiveWritePolicy.ValidateDigest(digest);
        writer.Write(Convert.FromHexString(digest));
    }

    /// <summary>
    /// Returns rather than throws, so call sites write "throw Fault()" and every contract failure
    /// carries ProtocolViolation.
    /// </summary>
    internal static ArchiveWriteException Fault() => new(
        ArchiveWriteReason.ProtocolViolation,
        "The archive worker's assessment contract is invalid.");

    /// <summary>
    /// Forward-only cursor over the packet; each read advances _data, and as a ref struct it cannot
    /// outlive the span it reads.
    /// </summary>
    private ref struct Packet
    {
        private ReadOnlySpan<byte> _data;

        public Packet(ReadOnlySpan<byte> data) => _data = data;

        public ReadOnlySpan<byte> Take(int count)
        {
            // A truncated packet faults here instead of raising a slicing exception.
            if (count is < 0 || count > _data.Length)
            {
                throw Fault();
            }
            var value = _data[..count];
            _data = _data[count..];
            return value;
        }

        public int Integer() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long Long() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

        public void Schema()
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(Take(2)) != 1)
            {
                throw Fault();
            }
        }

        public string Digest() => Convert.ToHexString(Take(32));

        /// <summary>
        /// Passing _data by ref lets the profile decoder advance this same cursor.
        /// </summary>
        public ArchiveWriteProfile Profile() => ArchiveWriteProfileEncoding.Read(ref _data);

        public ReadOnlySpan<byte> Blob(int maximum)
        {
            // Length-prefixed field: an int32 length checked against maximum, then that many
            // bytes.
            var length = Integer();
            if (length is < 0 || length > maximum)
            {
                throw Fault();
            }
            return Take(length);
        }

        public void End()
        {
            if (_data.Length != 0)
            {
                throw Fault();
            }
        }
    }
}
