/*
 * Records and checks each step of cleaning up the artifacts left by a journaled content update.
 * Begin classifies the observed archive target against the update, cleanup and optional
 * restoration facts, and it creates the first record. Advance derives the next immutable record
 * for one phase change, and ValidateAfter checks a record against those facts and against its
 * predecessor. ToJson and Parse give the journal form. The content and cleanup facts are bound by
 * SHA-256 digests of their own JSON. Artifacts from InitialCount up to ReviewedCount each carry
 * exactly one outcome bit, in DeletedMask or in AbsentMask.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Journaled cleanup recovery facts: the deletion and absence masks advance with every validated
/// outcome. Recovery of a restored target is bound to the committed restoration record.
/// </summary>
public sealed class ArchiveContentRecoveryFacts
{
    /// <summary>
    /// Parse writes and requires this as the "t" key, so a record of any other type is rejected.
    /// </summary>
    internal const string RecordType = "archive-content-recovery";
    public const int SchemaVersion = 2;
    /// <summary>
    /// The constructor rejects a Sequence above this value, which caps one recovery at this many
    /// records.
    /// </summary>
    public const int MaximumTransitions = 128;

    /// <summary>
    /// This is 1 or 2. Only version 2 can be RestoredIntact, and only version 2 serializes a
    /// "restoration" key.
    /// </summary>
    public int RecordVersion { get; }
    public Guid Nonce { get; }
    /// <summary>
    /// Begin sets this to 1, and ValidateAfter accepts only a step of exactly one from the previous
    /// record.
    /// </summary>
    public int Sequence { get; }
    public ArchiveContentRecoveryPhase Phase { get; }
    public string ContentSha256 { get; }
    public string CleanupSha256 { get; }
    /// <summary>
    /// This is non-null exactly when TargetState is RestoredIntact, as the constructor enforces.
    /// </summary>
    public string? RestorationSha256 { get; }
    public ArchiveContentRecoveryTarget TargetState { get; }
    public ArchiveObjectVersion Target { get; }
    public string TargetMetadataSha256 { get; }
    public string TargetOriginSha256 { get; }
    public int ArtifactCount { get; }
    /// <summary>
    /// This is the cleanup's DeletedCount. The constructor forbids mask bits for these first
    /// artifacts.
    /// </summary>
    public int InitialCount { get; }
    /// <summary>
    /// This is the index of the next artifact to settle. Advance only moves it forward on a Deleted
    /// or Absent phase.
    /// </summary>
    public int ReviewedCount { get; }
    /// <summary>
    /// Bit i set means artifact i was deleted during recovery. It never overlaps AbsentMask.
    /// </summary>
    public uint DeletedMask { get; }
    public uint AbsentMask { get; }
    public bool IsResolved => Phase == ArchiveContentRecoveryPhase.Completed;

    private ArchiveContentRecoveryFacts(Guid nonce, int sequence, ArchiveContentRecoveryPhase phase,
        string content, string cleanup, ArchiveContentRecoveryTarget state, ArchiveObjectVersion target,
        string metadata, string origin, int count, int initial, int reviewed, uint deletedMask,
        uint absentMask, int recordVersion = 2, string? restorationSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        // DeleteIntent needs at least one artifact still unsettled, and Completed needs all of
        // them settled. The count range 2..16 keeps every artifact index within a uint mask bit.
        if (recordVersion is not (1 or 2)
            || (state == ArchiveContentRecoveryTarget.RestoredIntact) != (restorationSha256 is not null)
            || (recordVersion == 1 && state == ArchiveContentRecoveryTarget.RestoredIntact)
            || nonce == Guid.Empty || sequence is < 1 or > MaximumTransitions
            || !Enum.IsDefined(phase) || !Enum.IsDefined(state) || count is < 2 or > 16
            || initial < 0 || initial > count || reviewed < initial || reviewed > count
            || (phase == ArchiveContentRecoveryPhase.DeleteIntent && reviewed == count)
            || (phase == ArchiveContentRecoveryPhase.Completed && reviewed != count))
        {
            throw Invalid();
        }
        // This sets bits initial through reviewed-1. Example: initial 1 and reviewed 3 give 0b111
        // & ~0b001 = 0b110. Artifacts 1 and 2 must then each appear in exactly one mask, and
        // artifact 0 in neither.
        uint retainedMask = (1u << reviewed) - 1u & ~((1u << initial) - 1u);
        if ((deletedMask & absentMask) != 0 || (deletedMask | absentMask) != retainedMask)
        {
            throw Invalid();
        }
        // Each digest is checked by the shared write policy before it is stored. The restoration
        // digest is checked only when present.
        ArchiveWritePolicy.ValidateDigest(content);
        ArchiveWritePolicy.ValidateDigest(cleanup);
        ArchiveWritePolicy.ValidateDigest(metadata);
        ArchiveWritePolicy.ValidateDigest(origin);
        if (restorationSha256 is not null)
        {
            ArchiveWritePolicy.ValidateDigest(restorationSha256);
        }
        (RecordVersion, RestorationSha256) = (recordVersion, restorationSha256);
        (Nonce, Sequence, Phase) = (nonce, sequence, phase);
        (ContentSha256, CleanupSha256) = (content, cleanup);
        TargetState = state;
        Target = target;
        TargetMetadataSha256 = metadata;
        TargetOriginSha256 = origin;
        ArtifactCount = count;
        InitialCount = initial;
        ReviewedCount = reviewed;
        DeletedMask = deletedMask;
        AbsentMask = absentMask;
    }

    internal static ArchiveContentRecoveryFacts Begin(
        ArchiveTransactionFacts preparation, ArchiveContentUpdateFacts content,
        ArchiveContentCleanupFacts cleanup, ArchiveFileObservation observed,
        ArchiveContentRestorationFacts? restoration = null)
    {
        // The observation must describe the same directory entry as the preparation: the same
        // parent identity and the file name of the prepared archive path.
        if (observed.ParentIdentity != preparation.ParentIdentity
            || observed.LeafName != Path.GetFileName(preparation.ArchivePath))
        {
            throw Invalid();
        }
        // A matching restoration wins first. Next comes the private output, matched on version,
        // metadata and origin. Last comes the prepared original, matched on version and metadata
        // only. Any other target throws, so recovery never starts against an unrecognized file.
        ArchiveContentRecoveryTarget state = restoration?.MatchesRestored(observed) == true
            ? ArchiveContentRecoveryTarget.RestoredIntact
            : observed.Version == content.PrivateOutput
                && observed.MetadataDigest == content.PrivateMetadataSha256
                && observed.Origin.Digest == content.RequiredOriginSha256
                ? ArchiveContentRecoveryTarget.PublishedIntact
                : observed.Version == preparation.Original
                    && observed.MetadataDigest == content.OriginalMetadataSha256
                    ? ArchiveContentRecoveryTarget.OriginalIntact
                    : throw Invalid();
        // The first record is sequence 1 in phase Reviewed, with the already-deleted count as both
        // initial and reviewed and with empty masks. For example, a cleanup of 4 artifacts with 1
        // deleted starts at initial 1 and reviewed 1.
        var facts = new ArchiveContentRecoveryFacts(content.Nonce, 1,
            ArchiveContentRecoveryPhase.Reviewed, Digest(content.ToJson()), Digest(cleanup.ToJson()),
            state, observed.Version, observed.MetadataDigest, observed.Origin.Digest,
            cleanup.Artifacts.Count, cleanup.DeletedCount, cleanup.DeletedCount, 0, 0,
            restorationSha256: state == ArchiveContentRecoveryTarget.RestoredIntact
                ? restoration!.Sha256 : null);
        // This applies the same input bindings and first-record rules that ValidateAfter uses on
        // journaled records.
        facts.ValidateAfter(preparation, content, cleanup, null, restoration);
        return facts;
    }

    internal ArchiveContentRecoveryFacts Advance(ArchiveContentRecoveryPhase phase)
    {
        // A Deleted or Absent phase settles the artifact at ReviewedCount. Its bit goes into the
        // matching mask, and ReviewedCount grows by one. Example: reviewed 2 followed by Deleted
        // gives DeletedMask | 0b100 and reviewed 3. Other phases keep counts and masks. The
        // constructor rejects illegal combinations, but only ValidateAfter checks which phase may
        // follow which.
        bool outcome = phase is ArchiveContentRecoveryPhase.Deleted or ArchiveContentRecoveryPhase.Absent;
        return new ArchiveContentRecoveryFacts(Nonce, Sequence + 1, phase, ContentSha256,
            CleanupSha256, TargetState, Target, TargetMetadataSha256, TargetOriginSha256,
            ArtifactCount, InitialCount, ReviewedCount + (outcome ? 1 : 0),
            phase == ArchiveContentRecoveryPhase.Deleted ? DeletedMask | (1u << ReviewedCount) : DeletedMask,
            phase == ArchiveContentRecoveryPhase.Absent ? AbsentMask | (1u << ReviewedCount) : AbsentMask,
            RecordVersion, RestorationSha256);
    }

    internal void ValidateAfter(ArchiveTransactionFacts preparation, ArchiveContentUpdateFacts content,
        ArchiveContentCleanupFacts? cleanup, ArchiveContentRecoveryFacts? previous,
        ArchiveContentRestorationFacts? restoration = null)
    {
        // This binds the record to its inputs: a matching nonce, digests of the exact content and
        // cleanup JSON, the artifact and initial counts, and a target equal to what its state
        // claims. That target is the restoration record's output, the prepared original, or the
        // private output.
        if (Nonce != preparation.Nonce || Nonce != content.Nonce || Nonce != cleanup.Nonce
            || Digest(content.ToJson()) != ContentSha256
            || Digest(cleanup.ToJson()) != CleanupSha256
            || ArtifactCount != cleanup.Artifacts.Count || InitialCount != cleanup.DeletedCount
            || (TargetState == ArchiveContentRecoveryTarget.RestoredIntact
                ? restoration is null || RestorationSha256 != restoration.Sha256
                    || Target != restoration.Restored
                    || TargetMetadataSha256 != restoration.RestoredMetadataSha256
                    || TargetOriginSha256 != restoration.RestoredOriginSha256
                : TargetState == ArchiveContentRecoveryTarget.OriginalIntact
                    ? Target != preparation.Original || TargetMetadataSha256 != content.OriginalMetadataSha256
                    : Target != content.PrivateOutput || TargetMetadataSha256 != content.PrivateMetadataSha256
                        || TargetOriginSha256 != content.RequiredOriginSha256))
        {
            throw Invalid();
        }
        if (previous is null)
        {
            // Without a predecessor, the record must be exactly the one Begin creates.
            if (Sequence != 1 || Phase != ArchiveContentRecoveryPhase.Reviewed
                || ReviewedCount != InitialCount || DeletedMask != 0 || AbsentMask != 0)
            {
                throw Invalid();
            }
            return;
        }
        // Deleted may follow only DeleteIntent. Absent may follow Reviewed, DeleteIntent, Deleted
        // or Absent. DeleteIntent and Completed may follow Reviewed, Deleted or Absent, and
        // Completed only once every artifact is settled. NeedsReview may follow any phase except
        // NeedsReview and Completed. Reviewed may follow only NeedsReview.
        bool delete = previous.Phase == ArchiveContentRecoveryPhase.DeleteIntent
            && Phase == ArchiveContentRecoveryPhase.Deleted;
        bool absentWork = previous.Phase is ArchiveContentRecoveryPhase.Reviewed
                or ArchiveContentRecoveryPhase.DeleteIntent or ArchiveContentRecoveryPhase.Deleted
                or ArchiveContentRecoveryPhase.Absent
            && Phase == ArchiveContentRecoveryPhase.Absent;
        bool intent = previous.Phase is ArchiveContentRecoveryPhase.Reviewed
                or ArchiveContentRecoveryPhase.Deleted or ArchiveContentRecoveryPhase.Absent
            && Phase == ArchiveContentRecoveryPhase.DeleteIntent;
        bool complete = previous.Phase is ArchiveContentRecoveryPhase.Reviewed
                or ArchiveContentRecoveryPhase.Deleted or ArchiveContentRecoveryPhase.Absent
            && Phase == ArchiveContentRecoveryPhase.Completed && ReviewedCount == ArtifactCount;
        bool review = previous.Phase is not (ArchiveContentRecoveryPhase.NeedsReview
                or ArchiveContentRecoveryPhase.Completed)
            && Phase == ArchiveContentRecoveryPhase.NeedsReview;
        bool repair = previous.Phase == ArchiveContentRecoveryPhase.NeedsReview
            && Phase == ArchiveContentRecoveryPhase.Reviewed;
        // Besides a legal phase pair, every field fixed by Begin must be unchanged. Only a Deleted
        // or Absent step may move ReviewedCount, by exactly one, and it adds the single bit at the
        // previous ReviewedCount to its mask.
        if ((!delete && !absentWork && !intent && !complete && !review && !repair)
            || Sequence != previous.Sequence + 1 || Nonce != previous.Nonce
            || RecordVersion != previous.RecordVersion || RestorationSha256 != previous.RestorationSha256
            || ContentSha256 != previous.ContentSha256
            || CleanupSha256 != previous.CleanupSha256 || TargetState != previous.TargetState
            || Target != previous.Target || TargetMetadataSha256 != previous.TargetMetadataSha256
            || TargetOriginSha256 != previous.TargetOriginSha256
            || ArtifactCount != previous.ArtifactCount || InitialCount != previous.InitialCount
            || ReviewedCount != previous.ReviewedCount + (delete || absentWork ? 1 : 0)
            || DeletedMask != (delete ? previous.DeletedMask | (1u << previous.ReviewedCount) : previous.DeletedMask)
            || AbsentMask != (absentWork ? previous.AbsentMask | (1u << previous.ReviewedCount) : previous.AbsentMask))
        {
            throw Invalid();
        }
    }

    internal JsonObject ToJson()
    {
        // The nonce is written as 32 hex digits without hyphens ("N"), and the enums by name.
        // Parse requires both forms back exactly.
        var node = new JsonObject
        {
            ["t"] = RecordType,
            ["v"] = RecordVersion,
            ["nonce"] = Nonce.ToString("N"),
            ["sequence"] = Sequence,
            ["phase"] = Phase.ToString(),
            ["content"] = ContentSha256,
            ["cleanup"] = CleanupSha256,
            ["state"] = TargetState.ToString(),
            ["target"] = new JsonObject
            {
                ["identity"] = Target.Identity,
                ["length"] = Target.Length,
                ["sha256"] = Target.Sha256
            },
            ["metadata"] = TargetMetadataSha256,
            ["origin"] = TargetOriginSha256,
            ["count"] = ArtifactCount,
            ["initial"] = InitialCount,
            ["reviewed"] = ReviewedCount,
            ["deletedMask"] = DeletedMask,
            ["absentMask"] = AbsentMask
        };
        // Version 1 has no restoration key. Version 2 always writes the key, as JSON null when
        // there is no restoration.
        if (RecordVersion >= 2)
        {
            node["restoration"] = RestorationSha256;
        }
        return node;
    }

    internal static ArchiveContentRecoveryFacts Parse(JsonObject node)
    {
        string[] names = ["t", "v", "nonce", "sequence", "phase", "content", "cleanup", "state",
            "target", "metadata", "origin", "count", "initial", "reviewed", "deletedMask", "absentMask"];
        int recordVersion = Number<int>(node, "v");
        // A version 2 record must carry the restoration key even when its value is null.
        if (recordVersion == 2)
        {
            names = [.. names, "restoration"];
        }
        // The exact key count plus a presence check for each name rejects both missing and extra
        // keys. Each enum must round-trip to the same text, so a numeric form such as "1" is
        // refused even though it parses.
        if ((recordVersion is 1 or 2) && node.Count == names.Length
            && !names.Any(key => !node.ContainsKey(key))
            && Text(node, "t") == RecordType
            && Guid.TryParseExact(Text(node, "nonce"), "N", out Guid nonce)
            && Enum.TryParse(Text(node, "phase"), out ArchiveContentRecoveryPhase phase)
            && phase.ToString() == Text(node, "phase")
            && Enum.TryParse(Text(node, "state"), out ArchiveContentRecoveryTarget state)
            && state.ToString() == Text(node, "state")
            && node["target"] is JsonObject target && target.Count == 3
            && target.ContainsKey("identity") && target.ContainsKey("length")
            && target.ContainsKey("sha256"))
        {
            // Range, mask and digest rules are left to the constructor, which throws the same
            // exception type.
            return new ArchiveContentRecoveryFacts(nonce, Number<int>(node, "sequence"), phase,
                Text(node, "content"), Text(node, "cleanup"), state,
                new ArchiveObjectVersion(Text(target, "identity"), Number<long>(target, "length"), Text(target, "sha256")),
                Text(node, "metadata"), Text(node, "origin"), Number<int>(node, "count"),
                Number<int>(node, "initial"), Number<int>(node, "reviewed"),
                Number<uint>(node, "deletedMask"), Number<uint>(node, "absentMask"), recordVersion,
                recordVersion == 2 && node["restoration"] is not null ? Text(node, "restoration") : null);
        }
        throw Invalid();
    }

    /// <summary>
    /// This is the uppercase hex SHA-256 of the compact UTF-8 JSON, so it depends on key order as
    /// well as values.
    /// </summary>
    private static string Digest(JsonObject node)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(node.ToJsonString())));

    /// <summary>
    /// Only a non-null JSON string is accepted. Numbers, objects and null all throw.
    /// </summary>
    private static string Text(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue(out string? result) && result is not null
            ? result : throw Invalid();

    /// <summary>
    /// This throws when the key is missing or its value cannot be read as T.
    /// </summary>
    private static T Number<T>(JsonObject node, string key) where T : struct
        => node[key] is JsonValue value && value.TryGetValue(out T result) ? result : throw Invalid();

    private static ArgumentException Invalid()
        => new("Invalid, stale or inconsistent archive recovery observations.");
}
