/*
 * Records, as one immutable value, each step of replacing an existing archive's content through a
 * native NTFS transaction, and turns it to and from JSON for a crash journal. Reserve creates the
 * first record from verified preparation facts. Each Advance call copies every fixed field, adds
 * at most the evidence for the next phase and raises Sequence by one. ValidateAfter checks a
 * record against the preparation and the previous record, so a journal replay can prove that the
 * chain has no gaps. The constructor enforces the field pairings and ordering rules, so Parse
 * cannot load a record that breaks them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanteZo.Core.Archives;

/// <summary>
/// Durable and independently typed crash evidence for one existing-archive content update.
/// It binds a prepared NTFS object, its pre-created sealed source snapshot,
/// the native transaction, and separately the private output and its publication.
/// </summary>
public sealed class ArchiveContentUpdateFacts
{
    internal const string RecordType = "archive-content-update";
    public const int SchemaVersion = 1;
    public const int MaximumTransitions = 16;

    public Guid Nonce { get; }
    public int Sequence { get; }
    public int PreparationSequence { get; }
    public string PreparationSha256 { get; }
    public ArchiveContentUpdatePhase Phase { get; }
    public string SnapshotPath { get; }
    public long SnapshotMaximumLength { get; }
    public string OriginalMetadataSha256 { get; }
    public string RequiredOriginSha256 { get; }
    public string? SnapshotIdentity { get; }
    public string? SnapshotCreationPolicySha256 { get; }
    public ArchiveObjectVersion? Snapshot { get; }
    public Guid? NativeTransactionId { get; }
    public ArchiveObjectVersion? PrivateOutput { get; }
    public string? PrivateMetadataSha256 { get; }
    public ArchiveObjectVersion? Published { get; }

    private ArchiveContentUpdateFacts(
        Guid nonce, int sequence, int preparationSequence,
        string preparationSha256,
        ArchiveContentUpdatePhase phase, string snapshotPath,
        long maximumLength, string originalMetadata, string requiredOrigin,
        string? snapshotIdentity = null, string? creationPolicy = null,
        Guid? transactionId = null, ArchiveObjectVersion? snapshot = null,
        ArchiveObjectVersion? privateOutput = null, string? privateMetadata = null,
        ArchiveObjectVersion? published = null)
    {
        // Sequence may run from 1 to MaximumTransitions (16) and PreparationSequence from 1 to 64.
        // The length is capped at a fixed upper bound. An empty Guid is rejected both as the nonce
        // and as a supplied transaction id.
        if (nonce == Guid.Empty || sequence is < 1 or > MaximumTransitions
            || preparationSequence is < 1 or > 64
            || !Enum.IsDefined(phase) || maximumLength is < 0
                or > 85899345920L
            || transactionId == Guid.Empty) throw Invalid();
        ArchiveWritePolicy.ValidateDigest(preparationSha256);
        ArchiveWritePolicy.ValidateDigest(originalMetadata);
        ArchiveWritePolicy.ValidateDigest(requiredOrigin);
        ArchiveTransactionFacts.ValidatePath(snapshotPath);
        if (snapshotIdentity is not null)
            ArchiveTransactionFacts.ValidateText(snapshotIdentity, 4096);
        if (creationPolicy is not null)
            ArchiveWritePolicy.ValidateDigest(creationPolicy);
        if (privateMetadata is not null)
            ArchiveWritePolicy.ValidateDigest(privateMetadata);
        // The optional evidence forms a chain: SnapshotIdentity needs NativeTransactionId, which
        // needs Snapshot, which needs PrivateOutput, which needs Published. Each later item needs
        // the earlier ones to be set. The identity and the creation policy come as a pair, and so
        // do the private output and its metadata digest. A sealed snapshot must carry the reserved
        // identity and exactly the maximum length. Published, when set, must equal PrivateOutput.
        if ((snapshotIdentity is null) != (creationPolicy is null)
            || (privateOutput is null) != (privateMetadata is null)
            || ((snapshot is not null)
                && (snapshot.Identity != snapshotIdentity || snapshot.Length != maximumLength))
            || (transactionId is not null && snapshotIdentity is null)
            || (snapshot is not null && transactionId is null)
            || (privateOutput is not null && snapshot is null)
            || (published is not null && published != privateOutput))
            throw Invalid();
        Nonce = nonce;
        Sequence = sequence;
        PreparationSequence = preparationSequence;
        PreparationSha256 = preparationSha256;
        Phase = phase;
        SnapshotPath = snapshotPath;
        SnapshotMaximumLength = maximumLength;
        OriginalMetadataSha256 = originalMetadata;
        RequiredOriginSha256 = requiredOrigin;
        SnapshotIdentity = snapshotIdentity;
        SnapshotCreationPolicySha256 = creationPolicy;
        NativeTransactionId = transactionId;
        Snapshot = snapshot;
        PrivateOutput = privateOutput;
        PrivateMetadataSha256 = privateMetadata;
        Published = published;
    }

    internal static ArchiveContentUpdateFacts Reserve(
        ArchiveTransactionFacts preparation, ArchiveArtifactReservation reservation,
        ArchiveFileObservation original, ArchiveOriginSnapshot requiredOrigin)
    {
        // The observation must be the same object version that the preparation recorded, with the
        // same parent and leaf name. The reservation must be a snapshot reservation made for this
        // nonce in the same directory. It must also be sized to exactly the original's length.
        if (preparation.Original != original.Version
            || original.ParentIdentity != preparation.ParentIdentity
            || original.LeafName != Path.GetFileName(preparation.ArchivePath)
            || reservation.Nonce != preparation.Nonce
            || reservation.Kind != ArchiveArtifactKind.Snapshot
            || reservation.ParentIdentity != preparation.ParentIdentity
            || reservation.MaximumLength != original.Version.Length)
            throw Invalid();
        // The first record always has sequence 1 and phase SnapshotReserved. It binds the
        // preparation by its sequence and by a digest of its JSON form, so any later change to the
        // preparation makes ValidateAfter reject it.
        ArchiveContentUpdateFacts facts = new(
            preparation.Nonce, 1, preparation.Sequence, Digest(preparation),
            ArchiveContentUpdatePhase.SnapshotReserved, reservation.Path,
            reservation.MaximumLength, original.MetadataDigest,
            requiredOrigin.Digest);
        facts.ValidateAfter(preparation, null);
        return facts;
    }

    /// <summary>
    /// Each null argument keeps the current value, so Advance can add evidence but can never clear
    /// it. Whether the phase change and the new fields are legal is left to ValidateAfter.
    /// </summary>
    internal ArchiveContentUpdateFacts Advance(
        ArchiveContentUpdatePhase phase, string? snapshotIdentity = null,
        string? creationPolicy = null, Guid? transactionId = null,
        ArchiveObjectVersion? snapshot = null, ArchiveFileObservation? privateOutput = null,
        ArchiveObjectVersion? published = null)
    {
        // The private output is accepted only if its observed origin digest matches the origin
        // that was required at reservation.
        if (privateOutput is not null
            && privateOutput.Origin.Digest != RequiredOriginSha256) throw Invalid();
        return new(
            Nonce, checked(Sequence + 1), PreparationSequence, PreparationSha256, phase,
            SnapshotPath, SnapshotMaximumLength, OriginalMetadataSha256,
            RequiredOriginSha256, snapshotIdentity ?? SnapshotIdentity,
            creationPolicy ?? SnapshotCreationPolicySha256,
            transactionId ?? NativeTransactionId, snapshot ?? Snapshot,
            privateOutput?.Version ?? PrivateOutput,
            privateOutput?.MetadataDigest ?? PrivateMetadataSha256,
            published ?? Published);
    }

    internal void ValidateAfter(ArchiveTransactionFacts preparation,
        ArchiveContentUpdateFacts? previous)
    {
        // The preparation must be a version-5 record in the Verifying phase. It must hold the
        // original, the verified stage, the manifest and the origin evidence, and it must still
        // hash to PreparationSha256.
        if (preparation.RecordVersion != 5
            || preparation.Phase != ArchiveTransactionPhase.Verifying
            || preparation.Original is null
            || preparation.VerifiedStage is null || preparation.Manifest is null
            || preparation.OriginEvidence is null
            || Nonce != preparation.Nonce || PreparationSequence != preparation.Sequence
            || Digest(preparation) != PreparationSha256
            || SnapshotMaximumLength != preparation.Original.Length)
            throw Invalid();
        // Paths are compared without case on Windows, where NTFS names are usually
        // case-insensitive, and exactly elsewhere.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The snapshot must sit next to the archive and must not reuse the archive, stage or
        // sidecar path or the identity of any of those objects. The sealed snapshot must be a byte
        // copy of the original. The private output must be the original object (same identity)
        // holding the verified stage's content (same length and hash).
        if (!string.Equals(Path.GetDirectoryName(SnapshotPath), Path.GetDirectoryName(preparation.ArchivePath),
                comparison)
            || new[] { preparation.ArchivePath, preparation.StagePath }.Concat(
                preparation.Sidecars.Select(s => s.Path)).Any(
                path => string.Equals(path, SnapshotPath, comparison))
            || (SnapshotIdentity is not null
                && (SnapshotIdentity == preparation.Original.Identity
                    || SnapshotIdentity == preparation.VerifiedStage.Identity
                    || preparation.Sidecars.Any(s => s.Identity == SnapshotIdentity)))
            || (Snapshot is not null && (Snapshot.Length != preparation.Original.Length
                || Snapshot.Sha256 != preparation.Original.Sha256))
            || (PrivateOutput is not null
                && (PrivateOutput.Identity != preparation.Original.Identity
                    || PrivateOutput.Length != preparation.VerifiedStage.Length
                    || PrivateOutput.Sha256 != preparation.VerifiedStage.Sha256)))
            throw Invalid();
        // With no previous record, only the state that Reserve builds is accepted.
        if (previous is null)
        {
            if (Sequence != 1 || Phase != ArchiveContentUpdatePhase.SnapshotReserved
                || SnapshotIdentity is not null || Snapshot is not null
                || NativeTransactionId is not null || PrivateOutput is not null
                || Published is not null) throw Invalid();
            return;
        }
        // The fields fixed at reservation must stay the same, and the sequence must rise by
        // exactly one. A replay with a skipped or repeated record therefore fails.
        if (Nonce != previous.Nonce || Sequence != previous.Sequence + 1
            || PreparationSequence != previous.PreparationSequence
            || PreparationSha256 != previous.PreparationSha256
            || SnapshotPath != previous.SnapshotPath
            || SnapshotMaximumLength != previous.SnapshotMaximumLength
            || OriginalMetadataSha256 != previous.OriginalMetadataSha256
            || RequiredOriginSha256 != previous.RequiredOriginSha256) throw Invalid();
        bool Is(ArchiveContentUpdatePhase from, ArchiveContentUpdatePhase to)
            => previous.Phase == from && Phase == to;
        bool creating = Is(ArchiveContentUpdatePhase.SnapshotReserved,
            ArchiveContentUpdatePhase.SnapshotCreated);
        bool opening = Is(ArchiveContentUpdatePhase.SnapshotCreated,
            ArchiveContentUpdatePhase.TransactionOpened);
        bool sealing = Is(ArchiveContentUpdatePhase.TransactionOpened,
            ArchiveContentUpdatePhase.SnapshotSealed);
        bool reading = Is(ArchiveContentUpdatePhase.SnapshotSealed,
            ArchiveContentUpdatePhase.Ready);
        bool committing = Is(ArchiveContentUpdatePhase.CommitIntent,
            ArchiveContentUpdatePhase.CommittedWithRetainedArtifacts);
        // The pattern is applied to previous.Phase first, and its result is then joined to the
        // Phase test by &&. A rollback is allowed from TransactionOpened, SnapshotSealed, Ready or
        // CommitIntent, but not from SnapshotReserved or SnapshotCreated.
        bool rolledBack = previous.Phase is ArchiveContentUpdatePhase.TransactionOpened
            or ArchiveContentUpdatePhase.SnapshotSealed
            or ArchiveContentUpdatePhase.Ready
            or ArchiveContentUpdatePhase.CommitIntent
            && Phase == ArchiveContentUpdatePhase.RolledBackWithRetainedArtifacts;
        // NeedsReview can follow any phase except itself. No transition leaves NeedsReview, so it
        // ends the chain under this check.
        bool review = Phase == ArchiveContentUpdatePhase.NeedsReview
            && previous.Phase != ArchiveContentUpdatePhase.NeedsReview;
        // The legal steps are
        // Reserved→Created→TransactionOpened→SnapshotSealed→Ready→CommitIntent→CommittedWithRetainedArtifacts,
        // plus the rollback and review exits. For example, Ready to SnapshotSealed throws.
        if (!creating && !opening && !sealing && !reading && !committing
            && !rolledBack && !review
            && !(previous.Phase == ArchiveContentUpdatePhase.Ready
                && Phase == ArchiveContentUpdatePhase.CommitIntent)) throw Invalid();
        // Each optional field may appear only on its own step and must be unchanged on every other
        // step. For example, going from TransactionOpened (sequence 3) to SnapshotSealed (sequence
        // 4) must add Snapshot and keep the identity, the policy, the transaction id, the private
        // output and Published as they were.
        if ((creating ? SnapshotIdentity is null || SnapshotCreationPolicySha256 is null
                : SnapshotIdentity != previous.SnapshotIdentity
                    || SnapshotCreationPolicySha256 != previous.SnapshotCreationPolicySha256)
            || (opening ? NativeTransactionId is null
                : NativeTransactionId != previous.NativeTransactionId)
            || (sealing ? Snapshot is null : Snapshot != previous.Snapshot)
            || (reading ? PrivateOutput is null || PrivateMetadataSha256 is null
                : PrivateOutput != previous.PrivateOutput
                    || PrivateMetadataSha256 != previous.PrivateMetadataSha256)
            || (committing ? Published is null : Published != previous.Published)) throw Invalid();
    }

    /// <summary>
    /// The record type, the schema value 1 and the recipe string are constants that Parse requires.
    /// Absent optional values are written as JSON null, so every key is always present.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["t"] = RecordType,
        ["v"] = 1,
        ["recipe"] = "windows-ntfs-transactional-data",
        ["nonce"] = Nonce.ToString("N"),
        ["sequence"] = Sequence,
        ["preparationSequence"] = PreparationSequence,
        ["preparationSha256"] = PreparationSha256,
        ["phase"] = Phase.ToString(),
        ["snapshotPath"] = SnapshotPath,
        ["snapshotMaximum"] = SnapshotMaximumLength,
        ["originalMetadata"] = OriginalMetadataSha256,
        ["requiredOrigin"] = RequiredOriginSha256,
        ["snapshotIdentity"] = SnapshotIdentity,
        ["creationPolicy"] = SnapshotCreationPolicySha256,
        ["transactionId"] = NativeTransactionId?.ToString("N"),
        ["snapshot"] = VersionJson(Snapshot),
        ["privateOutput"] = VersionJson(PrivateOutput),
        ["privateMetadata"] = PrivateMetadataSha256,
        ["published"] = VersionJson(Published)
    };

    internal static ArchiveContentUpdateFacts Parse(JsonObject node)
    {
        // The keys must be exactly these 19. Optional values are present as JSON null, not left
        // out, so an extra key or a missing key is rejected.
        string[] allowed = ["t", "v", "recipe", "nonce", "sequence",
            "preparationSequence", "preparationSha256", "phase", "snapshotPath",
            "snapshotMaximum", "originalMetadata", "requiredOrigin", "snapshotIdentity",
            "creationPolicy", "transactionId", "snapshot", "privateOutput",
            "privateMetadata", "published"];
        // The phase must round-trip to the same text. This rejects numeric strings such as "3",
        // which Enum.TryParse would otherwise accept.
        if (node.Count != allowed.Length || allowed.Any(k => !node.ContainsKey(k))
            || Text(node, "t") != RecordType || Number<int>(node, "v") != 1
            || Text(node, "recipe") != "windows-ntfs-transactional-data"
            || !Guid.TryParseExact(Text(node, "nonce"), "N", out Guid nonce)
            || !Enum.TryParse(Text(node, "phase"), out ArchiveContentUpdatePhase phase)
            || phase.ToString() != Text(node, "phase")) throw Invalid();
        Guid? transaction = null;
        // The transaction id is stored in the "N" format (32 hex digits, no hyphens), and only
        // that format is accepted back.
        if (OptionalText(node, "transactionId") is string raw)
        {
            if (!Guid.TryParseExact(raw, "N", out Guid parsed)) throw Invalid();
            transaction = parsed;
        }
        // The constructor re-checks the ranges, the digests and the evidence chain. Transition
        // legality still needs ValidateAfter with the preparation.
        return new(
            nonce, Number<int>(node, "sequence"), Number<int>(node, "preparationSequence"),
            Text(node, "preparationSha256"), phase, Text(node, "snapshotPath"),
            Number<long>(node, "snapshotMaximum"), Text(node, "originalMetadata"),
            Text(node, "requiredOrigin"), OptionalText(node, "snapshotIdentity"),
            OptionalText(node, "creationPolicy"), transaction,
            ReadVersion(node, "snapshot"), ReadVersion(node, "privateOutput"),
            OptionalText(node, "privateMetadata"), ReadVersion(node, "published"));
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes of the preparation's compact JSON. The digest
    /// changes whenever any serialized preparation field changes.
    /// </summary>
    private static string Digest(ArchiveTransactionFacts facts)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            facts.ToJson().ToJsonString())));

    private static JsonObject? VersionJson(ArchiveObjectVersion? version) => version is null ? null : new()
    {
        ["identity"] = version.Identity,
        ["length"] = version.Length,
        ["sha256"] = version.Sha256
    };

    /// <summary>
    /// JSON null means no version. Otherwise the object must have exactly the three keys that
    /// VersionJson writes.
    /// </summary>
    private static ArchiveObjectVersion? ReadVersion(JsonObject node, string key)
    {
        if (node[key] is null) return null;
        if (node[key] is not JsonObject version || version.Count != 3
            || !version.ContainsKey("identity") || !version.ContainsKey("length")
            || !version.ContainsKey("sha256")) throw Invalid();
        return new ArchiveObjectVersion(Text(version, "identity"),
            Number<long>(version, "length"), Text(version, "sha256"));
    }

    private static string Text(JsonObject node, string key) => OptionalText(node, key) ?? throw Invalid();
    /// <summary>
    /// JSON null gives null. A value that is not a string throws, so a number in a text field is
    /// rejected, not converted.
    /// </summary>
    private static string? OptionalText(JsonObject node, string key)
        => node[key] is null ? null : node[key] is not JsonValue value || !value.TryGetValue(out string? text)
            ? throw Invalid() : text;
    private static T Number<T>(JsonObject node, string key)
        => node[key] is not JsonValue value || !value.TryGetValue(out T? number) ? throw Invalid() : number;
    /// <summary>
    /// Every rejection uses this one exception, whether the input is malformed, stale or
    /// inconsistent.
    /// </summary>
    private static ArgumentException Invalid()
        => new("Invalid, stale or inconsistent native archive content-update facts.");
}
