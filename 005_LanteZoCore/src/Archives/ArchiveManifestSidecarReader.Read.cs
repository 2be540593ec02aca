/*
 * Reads a manifest sidecar in one forward pass and checks it against an expected length, a scope
 * nonce, a purpose and a write profile. The constructor reads and checks the header, the encoded
 * profile image and the feature bytes. ReadNext then returns length-prefixed member records until
 * the declared count is reached, after which Complete finishes the reader. Every byte goes through
 * Take. Each member is charged to budget, checked against occurrences and appended to digests. Any
 * failure sets failed and is raised as a NeedsReview ArchiveWriteException; cancellation passes
 * through as it is.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

public sealed partial class ArchiveManifestSidecarReader
{
    internal ArchiveManifestSidecarReader(Stream ownedInput, ArchiveManifestSidecarInfo expected, Guid nonce,
        ArchiveManifestPurpose purpose, ArchiveWriteProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ownedInput);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(profile);
        ArchiveManifestSidecar.ValidateScope(nonce, purpose);
        input = ownedInput;
        this.expected = expected;
        this.cancellationToken = cancellationToken;
        fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        budget = new ArchiveWriteBudget();
        occurrences = new Dictionary<(string Name, ArchiveMemberType Type), int>();
        try
        {
            // A seekable stream must start at position 0 with exactly the expected length; a
            // stream that cannot seek can only be held to its length as it is read.
            if (!input.CanRead || input.CanSeek && (input.Position != 0 || input.Length != expected.Length))
                throw ArchiveManifestSidecar.Invalid();
            // Header layout: magic at 0, schema at 8, purpose at 10, nonce at 12–27, member count
            // at 28, logical bytes at 32, feature length at 40 and three 32-byte digests at 44, 76
            // and 108, ending at byte 140.
            Span<byte> head = stackalloc byte[ArchiveManifestSidecar.HeaderBytes - 16];
            Take(head);
            int members = Int(head, 28);
            long logical = BinaryPrimitives.ReadInt64LittleEndian(head[32..]);
            int featureLength = Int(head, 40);
            if (!head[..8].SequenceEqual(ArchiveManifestSidecar.Magic)
                || BinaryPrimitives.ReadUInt16LittleEndian(head[8..]) != ArchiveWriteManifest.Schema
                || BinaryPrimitives.ReadUInt16LittleEndian(head[10..]) != (ushort)purpose
                || new Guid(head.Slice(12, 16)) != nonce
                || members is < 0 or > ArchiveWritePolicy.MaxMembers
                || logical is < 0 or > ArchiveWritePolicy.MaxLogicalBytes
                || featureLength is < 0 or > 65_536)
                throw ArchiveManifestSidecar.Invalid();
            // The three expected digests are kept as hex strings so that they can be compared once
            // the reader completes.
            expectedDigests = (Convert.ToHexString(head.Slice(44, 32)), Convert.ToHexString(head.Slice(76, 32)),
                Convert.ToHexString(head.Slice(108, 32)));
            // The profile image must be exactly the requested profile's image.
            Span<byte> wanted = stackalloc byte[ArchiveWriteProfileEncoding.MaximumBytes];
            // The profile is re-encoded here, so the image length comes from the requested profile
            // and not from the stream; a sidecar written for a different profile fails the byte
            // comparison below.
            int imageLength = ArchiveWriteProfileEncoding.Write(profile, wanted);
            Span<byte> image = stackalloc byte[imageLength];
            Take(image);
            if (!image.SequenceEqual(wanted[..imageLength])) throw ArchiveManifestSidecar.Invalid();
            // featureLength has already been limited to 0–65,536, which bounds this allocation.
            features = new byte[featureLength];
            Take(features);
            budget.AddMetadata(featureLength, featureLength, 0);
            Profile = profile;
            DeclaredMembers = members;
            DeclaredLogicalBytes = logical;
            // The digest builder is created last, so if any earlier step throws, digests is still
            // null and the catch skips disposing it.
            digests = new ArchiveManifestDigestBuilder(profile, members, features);
        }
        catch
        {
            // Marks the reader failed so that later calls refuse to read.
            failed = true;
            digests?.Dispose();
            fileHash.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the next member in order; after the last one it completes the reader, checking the
    /// end marker, the exact length and every digest, and returns null.
    /// </summary>
    public ArchiveManifestMember? ReadNext()
    {
        EnsureLive();
        if (IsComplete) return null;
        try
        {
            // The member count comes from the header, so an input with a count of 0 completes on
            // the first call.
            if (index == DeclaredMembers)
            {
                Complete();
                return null;
            }
            Span<byte> prefix = stackalloc byte[4];
            Take(prefix);
            int body = Int(prefix, 0);
            // Record bodies must cover the fixed part and be at most 1 MiB, which bounds the
            // allocation before any record bytes are read.
            if (body < ArchiveManifestSidecar.MemberFixedBytes || body > 1048576) throw ArchiveManifestSidecar.Invalid();
            byte[] record = new byte[body];
            Take(record);
            var fixedPart = record.AsSpan(0, ArchiveManifestSidecar.MemberFixedBytes);
            // Fixed layout: type at 0, occurrence at 4, length at 8, SHA-256 at 16–47, name bytes
            // at 48, metadata bytes at 52, and two bytes at 56–57 that must be zero.
            var type = (ArchiveMemberType)Int(fixedPart, 0);
            int occurrence = Int(fixedPart, 4);
            long length = BinaryPrimitives.ReadInt64LittleEndian(fixedPart[8..]);
            string sha256 = Convert.ToHexString(fixedPart.Slice(16, 32));
            int nameBytes = Int(fixedPart, 48);
            int metadataBytes = Int(fixedPart, 52);
            // The sum is taken as long so that two large counts cannot overflow into a match; the
            // name and metadata must fill the body exactly.
            if (!Enum.IsDefined(type) || fixedPart[56] != 0 || fixedPart[57] != 0 || nameBytes <= 0 || metadataBytes < 0
                || (long)ArchiveManifestSidecar.MemberFixedBytes + nameBytes + metadataBytes != body)
                throw ArchiveManifestSidecar.Invalid();
            string name = ArchiveWritePolicy.Utf8.GetString(record, ArchiveManifestSidecar.MemberFixedBytes, nameBytes);
            var member = new ArchiveManifestMember(name, type, occurrence, length, sha256,
                record.AsSpan(ArchiveManifestSidecar.MemberFixedBytes + nameBytes, metadataBytes));
            // Charges the member to the shared budget before it is accepted, so totals above the
            // limits fail on the member that crosses them.
            ArchiveWriteManifest.Reserve(budget, name.Length, nameBytes, metadataBytes, length);
            var key = (member.Name, member.Type);
            // Occurrences count up from 0 for each name and type pair: a second file with the same
            // name must have occurrence 1, and a repeat of 0 is refused.
            int seen = occurrences.GetValueOrDefault(key);
            if (member.Occurrence != seen) throw ArchiveManifestSidecar.Invalid();
            occurrences[key] = seen + 1;
            digests.Append(member);
            index++;
            return member;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failed = true;
            // A NeedsReview error is rethrown as it is, so it is not wrapped twice.
            if (exception is ArchiveWriteException { Reason: ArchiveWriteReason.NeedsReview }) throw;
            throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                "The archive manifest sidecar is incomplete, changed or unsupported; keep the transaction for review.", exception);
        }
    }
}
