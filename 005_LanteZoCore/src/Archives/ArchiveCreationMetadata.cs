/*
 * Builds and checks the evidence recorded when a new archive is published from a verified stage
 * file. A review binds a stage observation, target leaf, platform backend and witness bytes to the
 * object that issued it. ArchiveCreationMetadata combines a review with a transaction in its
 * Verifying phase into a fixed binary record with a SHA-256 digest; the record can be written,
 * read back byte for byte, and matched to a transaction scope. ArchiveCreationOrigin merges the
 * origin marks of the captured inputs into the single mark the archive may carry, and rejects
 * marks the policy cannot represent.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>
/// The constructor ties the stage's origin format to the backend: NTFS with zone identifiers, ext4
/// with origin URLs, APFS with quarantine marks.
/// </summary>
internal abstract class ArchiveCreatePublicationReview
{
    /// <summary>
    /// Compared by reference in RequireIssuer, so only the exact issuing object is accepted.
    /// </summary>
    private readonly object issuer;
    private readonly byte[] witness;

    protected ArchiveCreatePublicationReview(object issuer, ArchiveFileObservation stage,
        string targetLeaf, ArchiveCreationBackend backend, byte[] witness)
    {
        ArgumentNullException.ThrowIfNull(issuer);
        ArgumentNullException.ThrowIfNull(stage);
        // An undefined backend fails IsDefined before the switch runs. The switch's throwing arm
        // is reached only by a defined value with no listed format.
        if (!Enum.IsDefined(backend) || witness.Length > ArchiveCreationMetadata.MaximumWitnessBytes ||
            stage.Origin.Format != backend switch
            {
                ArchiveCreationBackend.WindowsNtfs => ArchiveOriginFormat.WindowsZoneIdentifier,
                ArchiveCreationBackend.LinuxExt4 => ArchiveOriginFormat.LinuxOriginUrl,
                ArchiveCreationBackend.MacApfs => ArchiveOriginFormat.MacQuarantine,
                _ => throw new ArgumentOutOfRangeException(nameof(backend))
            })
            throw new ArgumentException("Invalid private creation witness.");
        ArchiveCreationOrigin.RequireSupported(stage.Origin);
        ArchiveTransactionFacts.ValidateText(targetLeaf, 1024);
        this.issuer = issuer;
        Stage = stage;
        TargetLeaf = targetLeaf;
        Backend = backend;
        // Copied so later changes to the caller's array cannot alter the witness.
        this.witness = [.. witness];
    }

    internal ArchiveFileObservation Stage { get; }
    internal ArchiveCreationBackend Backend { get; }
    internal string TargetLeaf { get; }
    internal string? DestinationParentIdentity { get; init; }
    internal ReadOnlySpan<byte> Witness => witness;
    internal void RequireIssuer(object? expected)
    {
        if (issuer != expected) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
            "The creation review belongs to another native stage.");
    }
}

internal sealed class ArchiveCreationMetadata
{
    internal const int MaximumBytes = 512 * 1024;
    /// <summary>
    /// Total budget is 512 KiB. The witness may take seven eighths of it, 458752 bytes, which
    /// leaves 65536 bytes for the other fields.
    /// </summary>
    internal const int MaximumWitnessBytes = 7 * MaximumBytes / 8;
    private readonly byte[] bytes;
    private readonly Guid nonce;
    private readonly ArchiveWriteProfile profile;
    private readonly ArchiveObjectVersion stage;
    private readonly string parent;
    private readonly string archive;

    internal long Length => bytes.Length;
    internal string Sha256 { get; }
    internal ArchiveCreationMetadata(ArchiveTransactionFacts facts,
        ArchiveCreatePublicationReview review)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(review);
        // Only a first creation with no original file, in the Verifying phase, qualifies. The
        // stage must be the verified version in the same parent, and leaf names must match the
        // stage and archive paths.
        if (facts.RecordVersion != 5 || facts.Original is not null ||
            facts.Phase != ArchiveTransactionPhase.Verifying || facts.VerifiedStage != review.Stage.Version ||
            facts.ParentIdentity != review.Stage.ParentIdentity || Path.GetFileName(facts.StagePath) != review.Stage.LeafName ||
            Path.GetFileName(facts.ArchivePath) != review.TargetLeaf)
            throw new ArgumentException("Creation evidence differs from its verified stage scope.");
        nonce = facts.Nonce; profile = facts.Profile; stage = review.Stage.Version;
        parent = facts.ParentIdentity; archive = facts.ArchivePath;
        using var buffer = new BoundedBuffer(MaximumBytes);
        using var writer = new BinaryWriter(buffer, ArchiveWritePolicy.Utf8, true);
        // Phase code: 1 when the stage has no present origin mark, 2 for a present mark on NTFS, 3
        // for a present mark on any other backend. It is written as a 16-bit header field and
        // again as a 32-bit value.
        var phase = review.Stage.Origin.State != ArchiveOriginState.Present ? 1 :
            review.Backend == ArchiveCreationBackend.WindowsNtfs ? 2 : 3;
        // Layout: start marker, phase, a zero 16-bit field, big-endian nonce bytes, profile,
        // phase, backend, four length-prefixed strings, stage length, raw stage and metadata hash
        // bytes, length-prefixed witness, end marker.
        writer.Write("FCCMETA1"u8); writer.Write((ushort)phase); writer.Write((ushort)0);
        writer.Write(facts.Nonce.ToByteArray(true));
        ArchiveWriteProfileEncoding.Write(writer, facts.Profile);
        writer.Write(phase); writer.Write((int)review.Backend);
        Text(review.Stage.ParentIdentity); Text(review.Stage.LeafName); Text(review.TargetLeaf);
        Text(review.Stage.Version.Identity);
        writer.Write(review.Stage.Version.Length);
        writer.Write(Convert.FromHexString(review.Stage.Version.Sha256));
        writer.Write(Convert.FromHexString(review.Stage.MetadataDigest));
        writer.Write(review.Witness.Length); writer.Write(review.Witness);
        writer.Write("FCCMEND1"u8);
        // A write past MaximumBytes throws from the buffer, so an oversized record never gets a
        // digest.
        writer.Flush(); bytes = buffer.ToArray();
        Sha256 = Convert.ToHexString(SHA256.HashData(bytes));
        // Writes a 32-bit UTF-8 byte count and then the bytes; a string over 16384 bytes throws
        // the budget limit.
        void Text(string value)
        {
            var count = ArchiveWritePolicy.Utf8.GetByteCount(value);
            if (count > 16384) throw ArchiveWriteBudget.Limit();
            writer.Write(count); writer.Write(ArchiveWritePolicy.Utf8.GetBytes(value));
        }
    }

    /// <summary>
    /// The transaction must match the stored nonce, profile, verified stage, parent and archive
    /// path, and still have no original.
    /// </summary>
    internal void RequireScope(ArchiveTransactionFacts facts)
    {
        if (facts.Nonce != nonce || facts.Profile != profile || facts.VerifiedStage != stage ||
            facts.ParentIdentity != parent || facts.ArchivePath != archive || facts.Original is not null)
            throw new ArgumentException("The creation metadata belongs to another transaction scope.");
    }

    internal void Write(Stream stream, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); stream.Write(bytes); ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Compares in chunks of up to 64 KiB: a 150000-byte record is checked as 65536, 65536 and
    /// 18928 bytes. A short stream makes ReadExactly throw, and a mismatch or a byte past the end
    /// raises NeedsReview.
    /// </summary>
    internal void Readback(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024]; var offset = 0;
        while (offset < bytes.Length)
        {
            ct.ThrowIfCancellationRequested();
            var count = Math.Min(buffer.Length, bytes.Length - offset);
            stream.ReadExactly(buffer.AsSpan(0, count));
            if (!buffer.AsSpan(0, count).SequenceEqual(bytes.AsSpan(offset, count)))
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The native creation metadata evidence changed.");
            offset += count;
        }
        if (stream.ReadByte() != -1)
            throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                "The creation metadata has trailing evidence.");
    }
    /// <summary>
    /// The cap matches the review constructor's length check, so any witness returned here passes
    /// it.
    /// </summary>
    internal static byte[] EncodeWitness(Action<BinaryWriter> encode)
    {
        using var buffer = new BoundedBuffer(MaximumWitnessBytes);
        using var writer = new BinaryWriter(buffer, ArchiveWritePolicy.Utf8, true);
        encode(writer); writer.Flush(); return buffer.ToArray();
    }
    /// <summary>
    /// Refuses to grow past its maximum. Check compares Position with maximum minus count so the
    /// sum cannot overflow: at position 524280 with maximum 524288, a 16-byte write fails because
    /// 524280 exceeds 524272.
    /// </summary>
    private sealed class BoundedBuffer : MemoryStream
    {
        public BoundedBuffer(int maximum) { this.maximum = maximum; }
        private readonly int maximum;
        private void Check(long count) { if (count < 0 || Position > maximum - count) throw ArchiveWriteBudget.Limit(); }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        public override void SetLength(long value) { if (value < 0 || value > maximum) throw ArchiveWriteBudget.Limit(); base.SetLength(value); }
    }
}

internal static class ArchiveCreationOrigin
{
    /// <summary>
    /// Owns and disposes the evidence stream. Records must match the captured sources in order and
    /// count, each with the same kind, version and origin digest and the requested format, and none
    /// may be Unavailable.
    /// </summary>
    internal static ArchiveOriginSnapshot Review(Stream ownedEvidence,
        ArchiveOriginEvidenceInfo evidence, ArchiveOriginEvidenceScope scope,
        IEnumerable<ArchiveFileObservation> captured, ArchiveOriginFormat format,
        CancellationToken ct, IEnumerable<ArchiveDirectoryObservation>? directories = null)
    {
        using var stream = ownedEvidence;
        if (scope.Operation != ArchiveOriginOperation.Create ||
            !Enum.IsDefined(format)) throw Invalid();
        using var reader = new ArchiveOriginEvidenceReader(stream, evidence, scope, ct);
        using var expected = ArchiveCapturedOriginSources.Enumerate(captured, directories).GetEnumerator();
        var sawWindowsZone = false; var differentMarks = false;
        var zone = 0; var read = 0;
        ArchiveOriginSnapshot? mark = null;
        while (reader.ReadNext() is { } record)
        {
            ct.ThrowIfCancellationRequested();
            if (!expected.MoveNext() || record.Kind != expected.Current.Kind ||
                record.Source != expected.Current.Version ||
                record.Origin.Digest != expected.Current.Origin.Digest ||
                record.Origin.Format != format || record.Origin.State == ArchiveOriginState.Unavailable) throw Invalid();
            read++;
            /// <summary>
            /// Windows marks combine by taking the highest declared zone: declared zones 3 and 4
            /// yield a zone-only mark for 4, and no declared zone yields Absent. Other formats need
            /// every present mark to share one digest; absent inputs are skipped, and with none
            /// present the result is Absent.
            /// </summary>
            if (format == ArchiveOriginFormat.WindowsZoneIdentifier)
            {
                var info = ArchiveWindowsOriginZone.Parse(record.Origin);
                if (info.DeclaredZone is { } value) { sawWindowsZone = true; zone = Math.Max(zone, value); }
            }
            else if (record.Origin.State == ArchiveOriginState.Present)
            {
                if (mark is not null && mark.Digest != record.Origin.Digest) differentMarks = true;
                else mark = record.Origin;
            }
        }
        // This check runs before the conflicting-mark check, so incomplete evidence reports
        // NeedsReview, not PublicationUnavailable.
        if (!reader.IsComplete || reader.VerifiedInfo != evidence || read != scope.Sources || expected.MoveNext())
            throw Invalid();
        if (differentMarks)
            throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                "The selected files have different origin marks that cannot be combined into one archive mark.");
        return format == ArchiveOriginFormat.WindowsZoneIdentifier ?
            sawWindowsZone ? ArchiveWindowsOriginZone.ZoneOnly(zone) : ArchiveOriginSnapshot.Absent(format) :
            mark ?? ArchiveOriginSnapshot.Absent(format);
    }
    /// <summary>
    /// Accepts an absent mark, or a present Linux or macOS mark. A present Windows mark passes only
    /// if it equals the zone-only mark for its own declared zone, so a Windows mark with any other
    /// content is refused.
    /// </summary>
    internal static void RequireSupported(ArchiveOriginSnapshot origin)
    {
        if (origin.State == ArchiveOriginState.Absent) return;
        if (origin.Format == ArchiveOriginFormat.WindowsZoneIdentifier &&
            origin.State == ArchiveOriginState.Present && ArchiveWindowsOriginZone.Parse(origin).DeclaredZone is { } zone &&
            ArchiveWindowsOriginZone.ZoneOnly(zone).Digest == origin.Digest) return;
        if (origin.Format is ArchiveOriginFormat.LinuxOriginUrl or ArchiveOriginFormat.MacQuarantine &&
            origin.State == ArchiveOriginState.Present) return;
        throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                "The new archive origin policy cannot represent this mark.");
    }
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.NeedsReview,
        "The complete origin evidence does not match the captured archive inputs.");
}
