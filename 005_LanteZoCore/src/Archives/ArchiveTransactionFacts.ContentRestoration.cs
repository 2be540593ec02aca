/*
 * Holds the immutable, journaled record of restoring a retained snapshot over the published
 * archive content. Each record is bound to one content update and its cleanup by nonce and by
 * SHA-256 digests of their JSON. Begin builds the first record of an attempt from fresh
 * commit-intent update facts and observed files, and Advance derives the next phase of the same
 * attempt. ValidateAfter checks a record against its sources and against the record before it.
 * ToJson and Parse round-trip the record with strict key and type checks, and every construction
 * path runs the validating constructor.
 */
namespace LanteZo.Core.Archives;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class ArchiveContentRestorationFacts
{
    internal const string RecordType = "archive-content-restoration";
    public const int SchemaVersion = 1;
    /// <summary>
    /// The constructor rejects any Attempt above this value, so a Begin that would create a
    /// seventeenth attempt throws. Sequence is capped separately at 64.
    /// </summary>
    public const int MaximumAttempts = 16;
    public Guid Nonce { get; }
    public int Sequence { get; }
    public int Attempt { get; }
    public ArchiveContentRestorationPhase Phase { get; }
    public string ContentSha256 { get; }
    public string CleanupSha256 { get; }
    public Guid RestoreNonce { get; }
    public string RestoreJournalPath { get; }
    public Guid NativeTransactionId { get; }
    public ArchiveObjectVersion Before { get; }
    public string BeforeMetadataSha256 { get; }
    public string BeforeOriginSha256 { get; }
    public ArchiveObjectVersion Restored { get; }
    public string RestoredMetadataSha256 { get; }
    public string RestoredOriginSha256 { get; }

    /// <summary>
    /// Every record, whether parsed or derived, passes these checks: nonzero nonces with
    /// RestoreNonce distinct from Nonce, Sequence from 1 to 64, Attempt from 1 to MaximumAttempts,
    /// a nonzero transaction id, a defined phase, a valid journal path and digests, and the same
    /// object identity before and after.
    /// </summary>
    private ArchiveContentRestorationFacts(
        Guid nonce,
        int sequence,
        int attempt,
        ArchiveContentRestorationPhase phase,
        string content,
        string cleanup,
        Guid restoreNonce,
        string restoreJournalPath,
        Guid transactionId,
        ArchiveObjectVersion before,
        string beforeMetadata,
        string beforeOrigin,
        ArchiveObjectVersion restored,
        string restoredMetadata,
        string restoredOrigin)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(restored);
        ArchiveTransactionFacts.ValidatePath(restoreJournalPath);
        if (nonce == Guid.Empty || restoreNonce == Guid.Empty || restoreNonce == nonce
            || sequence is < 1 or > 64 || attempt is < 1 or > MaximumAttempts
            || transactionId == Guid.Empty
            || !Enum.IsDefined(phase)
            || before.Identity != restored.Identity)
        {
            throw Invalid();
        }
        foreach (var digest in new[] { content, cleanup, beforeMetadata, beforeOrigin,
            restoredMetadata, restoredOrigin })
        {
            ArchiveWritePolicy.ValidateDigest(digest);
        }
        (Nonce, Sequence, Attempt, Phase, ContentSha256, CleanupSha256) =
            (nonce, sequence, attempt, phase, content, cleanup);
        (RestoreNonce, RestoreJournalPath, NativeTransactionId, Before,
            BeforeMetadataSha256, BeforeOriginSha256, Restored,
            RestoredMetadataSha256, RestoredOriginSha256) =
            (restoreNonce, restoreJournalPath, transactionId, before,
                beforeMetadata, beforeOrigin, restored, restoredMetadata,
                restoredOrigin);
    }

    /// <summary>
    /// Starts a restoration attempt. The fresh update facts must be at CommitIntent with a native
    /// transaction and must describe the restored observation as their private output. The snapshot
    /// observation must equal both the content update's snapshot and the last cleanup artifact. The
    /// before and restored observations must both be the archive's leaf in the prepared parent.
    /// </summary>
    internal static ArchiveContentRestorationFacts Begin(
        ArchiveTransactionFacts preparation,
        ArchiveContentUpdateFacts content,
        ArchiveContentCleanupFacts cleanup,
        ArchiveContentRestorationFacts? previous,
        ArchiveContentUpdateFacts fresh,
        string restoreJournalPath,
        ArchiveFileObservation before,
        ArchiveFileObservation snapshot,
        ArchiveFileObservation restored)
    {
        var cleanupArtifact = cleanup.Artifacts[^1];
        if (fresh.Phase != ArchiveContentUpdatePhase.CommitIntent
            || fresh.NativeTransactionId is not { } transactionId
            || fresh.PrivateOutput != restored.Version
            || fresh.PrivateMetadataSha256 != restored.MetadataDigest
            || fresh.RequiredOriginSha256 != restored.Origin.Digest
            || fresh.OriginalMetadataSha256 != before.MetadataDigest
            || snapshot.Version != content.Snapshot
            || snapshot.Version != cleanupArtifact.Version
            || snapshot.MetadataDigest != cleanupArtifact.MetadataSha256
            || snapshot.Origin.Digest != cleanupArtifact.OriginSha256
            || before.ParentIdentity != preparation.ParentIdentity
            || before.LeafName != Path.GetFileName(preparation.ArchivePath)
            || restored.ParentIdentity != before.ParentIdentity
            || restored.LeafName != before.LeafName)
        {
            throw Invalid();
        }
        // Sequence and Attempt continue from previous: a previous record with Sequence 3 and
        // Attempt 1 gives Sequence 4 and Attempt 2. With no previous record, both are 1.
        var result = new ArchiveContentRestorationFacts(
            content.Nonce,
            (previous?.Sequence ?? 0) + 1,
            (previous?.Attempt ?? 0) + 1,
            ArchiveContentRestorationPhase.CommitIntent,
            Digest(content.ToJson()),
            Digest(cleanup.ToJson()),
            fresh.Nonce,
            restoreJournalPath,
            transactionId,
            before.Version,
            before.MetadataDigest,
            before.Origin.Digest,
            restored.Version,
            restored.MetadataDigest,
            restored.Origin.Digest);
        // Checking against previous here rejects fresh facts that reuse the prior attempt's
        // restore nonce, journal path or transaction id.
        result.ValidateAfter(preparation, content, cleanup, previous);
        return result;
    }

    /// <summary>
    /// Keeps the attempt and every identifier, changing only the phase and raising Sequence by one.
    /// Only Committed needs evidence: the published observation must match Restored in version,
    /// metadata and origin. Transition rules are enforced by ValidateAfter, not here.
    /// </summary>
    internal ArchiveContentRestorationFacts Advance(
        ArchiveContentRestorationPhase phase,
        ArchiveFileObservation? published = null)
    {
        if (phase == ArchiveContentRestorationPhase.Committed
            && (published is null
                || published.Version != Restored
                || published.MetadataDigest != RestoredMetadataSha256
                || published.Origin.Digest != RestoredOriginSha256))
        {
            throw Invalid();
        }
        return new(
            Nonce,
            Sequence + 1,
            Attempt,
            phase,
            ContentSha256,
            CleanupSha256,
            RestoreNonce,
            RestoreJournalPath,
            NativeTransactionId,
            Before,
            BeforeMetadataSha256,
            BeforeOriginSha256,
            Restored,
            RestoredMetadataSha256,
            RestoredOriginSha256);
    }

    internal bool MatchesRestored(ArchiveFileObservation observed)
        => observed.Version == Restored
            && observed.MetadataDigest == RestoredMetadataSha256
            && observed.Origin.Digest == RestoredOriginSha256;

    /// <summary>
    /// Checks this record against its sources. These include the shared nonce and unchanged content
    /// and cleanup JSON digests. They also require an unresolved cleanup whose last artifact is the
    /// snapshot and a Before equal to the update's private output. Restored must carry the
    /// snapshot's length and hash yet be a version different from Before.
    /// </summary>
    internal void ValidateAfter(
        ArchiveTransactionFacts preparation,
        ArchiveContentUpdateFacts content,
        ArchiveContentCleanupFacts cleanup,
        ArchiveContentRestorationFacts? previous)
    {
        if (Nonce != preparation.Nonce || Nonce != content.Nonce
            || Nonce != cleanup.Nonce || content.Snapshot is null
            || content.PrivateOutput is null
            || ContentSha256 != Digest(content.ToJson())
            || CleanupSha256 != Digest(cleanup.ToJson())
            || cleanup.IsResolved
            || cleanup.Artifacts[^1].Version != content.Snapshot
            || Before != content.PrivateOutput
            || BeforeMetadataSha256 != content.PrivateMetadataSha256
            || BeforeOriginSha256 != content.RequiredOriginSha256
            || Restored.Length != content.Snapshot.Length
            || Restored.Sha256 != content.Snapshot.Sha256
            || Restored == Before)
        {
            throw Invalid();
        }
        if (previous is null)
        {
            // A first record must have Sequence 1 and Attempt 1 and be in the CommitIntent phase.
            if (Sequence != 1 || Attempt != 1
                || Phase != ArchiveContentRestorationPhase.CommitIntent)
            {
                throw Invalid();
            }
            return;
        }
        // A fresh attempt follows a CommitIntent or NeedsReview record with the next Attempt and a
        // new restore nonce, journal path and transaction id. Only in this case may the restored
        // metadata digest differ from the previous record.
        var fresh = Attempt == previous.Attempt + 1
            && Phase == ArchiveContentRestorationPhase.CommitIntent
            && previous.Phase is ArchiveContentRestorationPhase.CommitIntent
                or ArchiveContentRestorationPhase.NeedsReview
            && RestoreNonce != previous.RestoreNonce
            && RestoreJournalPath != previous.RestoreJournalPath
            && NativeTransactionId != previous.NativeTransactionId;
        // Within one attempt, only CommitIntent may advance, and only to CommitUncertain or
        // Committed, keeping all identifiers. For example, Sequence 4 CommitIntent can be followed
        // by Sequence 5 Committed.
        var after = Attempt == previous.Attempt
            && RestoreNonce == previous.RestoreNonce
            && RestoreJournalPath == previous.RestoreJournalPath
            && NativeTransactionId == previous.NativeTransactionId
            && previous.Phase == ArchiveContentRestorationPhase.CommitIntent
            && Phase is ArchiveContentRestorationPhase.CommitUncertain
                or ArchiveContentRestorationPhase.Committed;
        // Both cases require Sequence to be exactly one more than in previous, and the nonce,
        // source digests, versions and origin digests to be unchanged.
        if (!(fresh || after)
            || Sequence != previous.Sequence + 1
            || Nonce != previous.Nonce || ContentSha256 != previous.ContentSha256
            || CleanupSha256 != previous.CleanupSha256
            || Before != previous.Before
            || BeforeMetadataSha256 != previous.BeforeMetadataSha256
            || BeforeOriginSha256 != previous.BeforeOriginSha256
            || Restored != previous.Restored
            || (!fresh && RestoredMetadataSha256 != previous.RestoredMetadataSha256)
            || RestoredOriginSha256 != previous.RestoredOriginSha256)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Digest of this record's own JSON, in the same form as ContentSha256 and CleanupSha256.
    /// </summary>
    internal string Sha256 => Digest(ToJson());

    /// <summary>
    /// The keys must match the list in Parse. Because the digests hash the ToJsonString output,
    /// renaming or reordering keys changes Sha256.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["t"] = RecordType,
        ["v"] = SchemaVersion,
        ["nonce"] = Nonce.ToString("N"),
        ["sequence"] = Sequence,
        ["attempt"] = Attempt,
        ["phase"] = Phase.ToString(),
        ["content"] = ContentSha256,
        ["cleanup"] = CleanupSha256,
        ["restoreNonce"] = RestoreNonce.ToString("N"),
        ["restoreJournal"] = RestoreJournalPath,
        ["transaction"] = NativeTransactionId.ToString("N"),
        ["before"] = Version(Before),
        ["beforeMetadata"] = BeforeMetadataSha256,
        ["beforeOrigin"] = BeforeOriginSha256,
        ["restored"] = Version(Restored),
        ["restoredMetadata"] = RestoredMetadataSha256,
        ["restoredOrigin"] = RestoredOriginSha256
    };

    /// <summary>
    /// Requires exactly the seventeen listed keys, the expected record type and schema version, and
    /// GUIDs in 32-digit N form. The phase text must round-trip through ToString, which rejects a
    /// numeric form of a defined phase.
    /// </summary>
    internal static ArchiveContentRestorationFacts Parse(JsonObject node)
    {
        string[] keys = ["t", "v", "nonce", "sequence", "attempt", "phase", "content",
            "cleanup", "restoreNonce", "restoreJournal", "transaction", "before",
            "beforeMetadata", "beforeOrigin", "restored", "restoredMetadata",
            "restoredOrigin"];
        if (node.Count != keys.Length || keys.Any(key => !node.ContainsKey(key))
            || Text(node, "t") != RecordType || Number(node, "v") != SchemaVersion
            || !Guid.TryParseExact(Text(node, "nonce"), "N", out var nonce)
            || !Guid.TryParseExact(Text(node, "restoreNonce"), "N", out var restoreNonce)
            || !Guid.TryParseExact(Text(node, "transaction"), "N", out var transaction)
            || !Enum.TryParse<ArchiveContentRestorationPhase>(Text(node, "phase"), out var phase)
            || phase.ToString() != Text(node, "phase"))
        {
            throw Invalid();
        }
        // Range, digest, path and identity checks on these values happen in the constructor.
        return new(
            nonce,
            Number(node, "sequence"),
            Number(node, "attempt"),
            phase,
            Text(node, "content"),
            Text(node, "cleanup"),
            restoreNonce,
            Text(node, "restoreJournal"),
            transaction,
            ReadVersion(node["before"]),
            Text(node, "beforeMetadata"),
            Text(node, "beforeOrigin"),
            ReadVersion(node["restored"]),
            Text(node, "restoredMetadata"),
            Text(node, "restoredOrigin"));
    }

    private static JsonObject Version(ArchiveObjectVersion version) => new()
    {
        ["identity"] = version.Identity,
        ["length"] = version.Length,
        ["sha256"] = version.Sha256
    };

    /// <summary>
    /// Accepts only an object with exactly the keys identity, length and sha256, where length reads
    /// as a long. Identity and sha256 must be strings, or Text throws.
    /// </summary>
    private static ArchiveObjectVersion ReadVersion(JsonNode? node)
    {
        if (node is not JsonObject value || value.Count != 3
            || !value.ContainsKey("identity") || !value.ContainsKey("sha256")
            || value["length"] is not JsonValue length
            || !length.TryGetValue<long>(out var bytes))
        {
            throw Invalid();
        }
        return new(Text(value, "identity"), bytes, Text(value, "sha256"));
    }

    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the compact UTF-8 JSON text.
    /// </summary>
    private static string Digest(JsonObject node) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(node.ToJsonString())));

    /// <summary>
    /// Throws the same ArgumentException for a missing key, a non-value node or a non-string value.
    /// </summary>
    private static string Text(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue<string>(out var text)
            ? text : throw Invalid();

    /// <summary>
    /// A JSON number with a fraction or outside the int range fails TryGetValue&lt;int&gt; and
    /// throws.
    /// </summary>
    private static int Number(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue<int>(out var number)
            ? number : throw Invalid();

    /// <summary>
    /// Every validation failure shares this one message, so the exception does not show which rule
    /// failed.
    /// </summary>
    private static ArgumentException Invalid()
        => new("Invalid retained-content restoration history.");
}
