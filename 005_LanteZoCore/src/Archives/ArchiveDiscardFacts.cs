/*
 * Records, step by step, the durable state of discarding the leftover local files of an archive
 * transaction whose record shows nothing published, retired or retained. Begin takes an eligible
 * transaction record, splits its stage file and sidecars into artifacts with a recorded identity
 * and unrecorded paths, hashes the record into a scope digest and starts at sequence 1 in
 * Cataloged. Advance builds each next state, and ValidateAfter rechecks it against the transaction
 * record and the previous state. ToJson and Parse round-trip the state, and the private
 * constructor enforces the per-state invariants on both paths.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanteZo.Core.Archives;

/// <summary>
/// One exact local artifact authorized only for deletion after the complete
/// discard domain commits.
/// </summary>
public sealed record ArchiveDiscardArtifact(
    string Path,
    string Identity,
    ArchiveObjectVersion? Version);

/// <summary>
/// Durable authority for deleting commit-uncertainty artifacts in one exact
/// private stage folder. These facts are not deletion proof.
/// </summary>
public sealed class ArchiveDiscardFacts
{
    /// <summary>
    /// Written as "t" and required by Parse, with SchemaVersion as "v".
    /// </summary>
    internal const string RecordType = "archive-discard";
    public const int SchemaVersion = 1;
    /// <summary>
    /// Upper bound on Sequence, so one discard can record at most 128 states including the first.
    /// </summary>
    public const int MaximumTransitions = 128;

    public Guid Nonce { get; }
    public int Sequence { get; }
    public ArchiveDiscardPhase Phase { get; }
    public string ScopeSha256 { get; }
    public int ReviewedCount { get; }
    /// <summary>
    /// Bit i is set when artifact i, in Artifacts order, was reviewed as deleted; AbsentMask marks
    /// those found missing. The masks never overlap and together cover exactly the low
    /// ReviewedCount bits, e.g. ReviewedCount 3 with DeletedMask 0b101 and AbsentMask 0b010.
    /// </summary>
    public uint DeletedMask { get; }
    public uint AbsentMask { get; }
    public IReadOnlyList<ArchiveDiscardArtifact> Artifacts { get; }
    /// <summary>
    /// Stage or sidecar paths that had no recorded identity; they share the path-uniqueness check
    /// with Artifacts.
    /// </summary>
    public IReadOnlyList<string> Unrecorded { get; }
    public bool IsResolved => Phase == ArchiveDiscardPhase.Completed;

    private ArchiveDiscardFacts(
        Guid nonce,
        int sequence,
        ArchiveDiscardPhase phase,
        string scope,
        int reviewed,
        uint deleted,
        uint absent,
        IReadOnlyList<ArchiveDiscardArtifact> artifacts,
        IReadOnlyList<string> unrecorded)
    {
        // Artifacts are reviewed strictly in list order, so DeleteIntent needs at least one
        // unreviewed artifact and Completed needs all of them reviewed. The last clause builds the
        // low-bit mask for reviewed, e.g. reviewed 2 requires deleted | absent == 0b11.
        if (nonce == Guid.Empty || sequence is < 1 or > MaximumTransitions ||
            !Enum.IsDefined(phase) || artifacts.Count > 16 || unrecorded.Count > 16 ||
            reviewed < 0 || reviewed > artifacts.Count ||
            phase == ArchiveDiscardPhase.DeleteIntent && reviewed == artifacts.Count ||
            phase == ArchiveDiscardPhase.Completed && reviewed != artifacts.Count ||
            (deleted & absent) != 0 ||
            (deleted | absent) != (reviewed == 32 ? uint.MaxValue : (1u << reviewed) - 1))
            throw Invalid();
        ArchiveWritePolicy.ValidateDigest(scope);
        // The path set is reused for Unrecorded below, so a path may appear only once across both
        // lists; identities need only be unique among artifacts.
        HashSet<string> paths = new(StringComparer.Ordinal), identities = new(StringComparer.Ordinal);
        foreach (ArchiveDiscardArtifact artifact in artifacts)
        {
            if (artifact is null || !paths.Add(artifact.Path) ||
                !identities.Add(artifact.Identity) ||
                artifact.Version is not null && artifact.Version.Identity != artifact.Identity)
                throw Invalid();
            ArchiveTransactionFacts.ValidatePath(artifact.Path);
            ArchiveTransactionFacts.ValidateText(artifact.Identity, 4096);
        }
        foreach (string path in unrecorded)
        {
            ArchiveTransactionFacts.ValidatePath(path);
            if (!paths.Add(path)) throw Invalid();
        }
        (Nonce, Sequence, Phase, ScopeSha256, ReviewedCount, DeletedMask, AbsentMask) =
            (nonce, sequence, phase, scope, reviewed, deleted, absent);
        // Copying means a caller changing its lists afterwards cannot alter validated state.
        Artifacts = Array.AsReadOnly(artifacts.ToArray());
        Unrecorded = Array.AsReadOnly(unrecorded.ToArray());
    }

    /// <summary>
    /// Only a version 5 record qualifies. In an intent or finalizing phase nothing may be
    /// unresolved; in NeedsReview there must be no original, at least one unresolved artifact, each
    /// one the stage path or a sidecar path, and never the archive path itself.
    /// </summary>
    internal static bool IsDiscardable(ArchiveTransactionFacts preparation) =>
        preparation.RecordVersion == 5 &&
        preparation.Published is null && preparation.Retired is null &&
        preparation.RetainedPath is null &&
        (preparation.Phase is ArchiveTransactionPhase.DeleteIntent or
            ArchiveTransactionPhase.RetireIntent or
            ArchiveTransactionPhase.PublishIntent or
            ArchiveTransactionPhase.Finalizing
            ? preparation.UnresolvedArtifacts.Count == 0
            : preparation.Phase == ArchiveTransactionPhase.NeedsReview &&
                preparation.Original is null && preparation.UnresolvedArtifacts.Count != 0 &&
                preparation.Sidecars.Select(sidecar => sidecar.Path).Append(preparation.StagePath)
                    .ToHashSet(StringComparer.Ordinal).IsSupersetOf(preparation.UnresolvedArtifacts) &&
                !preparation.UnresolvedArtifacts.Contains(preparation.ArchivePath, StringComparer.Ordinal));

    /// <summary>
    /// The first state always has sequence 1, Cataloged and empty masks, and reuses the transaction
    /// nonce so later states can be matched to their record.
    /// </summary>
    internal static ArchiveDiscardFacts Begin(ArchiveTransactionFacts preparation)
    {
        if (!IsDiscardable(preparation)) throw Invalid();
        (ArchiveDiscardArtifact[] localArtifacts, string[] names) = Derive(preparation);
        ArchiveDiscardFacts facts = new(
            preparation.Nonce, 1, ArchiveDiscardPhase.Cataloged,
            Scope(preparation), 0, 0, 0, localArtifacts, names);
        facts.ValidateAfter(preparation, null);
        return facts;
    }

    /// <summary>
    /// The constructor checks only per-state invariants, so a transition is validated only when
    /// ValidateAfter is called on the result. Deleted or Absent marks the next unreviewed artifact,
    /// e.g. from ReviewedCount 2 a Deleted step sets bit 4 in DeletedMask and moves ReviewedCount
    /// to 3; other phases leave count and masks unchanged.
    /// </summary>
    internal ArchiveDiscardFacts Advance(ArchiveDiscardPhase phase)
    {
        bool review = phase is ArchiveDiscardPhase.Deleted or ArchiveDiscardPhase.Absent;
        return new(Nonce, Sequence + 1, phase, ScopeSha256,
            ReviewedCount + (review ? 1 : 0),
            phase == ArchiveDiscardPhase.Deleted ? DeletedMask | 1u << ReviewedCount : DeletedMask,
            phase == ArchiveDiscardPhase.Absent ? AbsentMask | 1u << ReviewedCount : AbsentMask,
            Artifacts, Unrecorded);
    }

    internal void ValidateAfter(ArchiveTransactionFacts preparation, ArchiveDiscardFacts? previous)
    {
        // Every state is rechecked against the current transaction record, not only the first one.
        ValidatePreparation(preparation);
        if (previous is null)
        {
            if (Sequence != 1 || Phase != ArchiveDiscardPhase.Cataloged ||
                ReviewedCount != 0 || DeletedMask != 0 || AbsentMask != 0)
                throw Invalid();
            return;
        }
        // Allowed moves: DeleteIntent to Deleted; any open phase to Absent or NeedsReview;
        // Cataloged, Deleted or Absent to DeleteIntent, or to Completed once all artifacts are
        // reviewed; and NeedsReview back to Cataloged. Completed has no successor.
        bool deletion = previous.Phase == ArchiveDiscardPhase.DeleteIntent &&
            Phase == ArchiveDiscardPhase.Deleted;
        bool absence = previous.Phase is not (ArchiveDiscardPhase.Completed or
            ArchiveDiscardPhase.NeedsReview) && Phase == ArchiveDiscardPhase.Absent;
        bool intent = previous.Phase is ArchiveDiscardPhase.Cataloged or
            ArchiveDiscardPhase.Deleted or ArchiveDiscardPhase.Absent &&
            Phase == ArchiveDiscardPhase.DeleteIntent;
        bool completion = previous.Phase is ArchiveDiscardPhase.Cataloged or
            ArchiveDiscardPhase.Deleted or ArchiveDiscardPhase.Absent &&
            Phase == ArchiveDiscardPhase.Completed &&
            ReviewedCount == Artifacts.Count;
        bool conflict = previous.Phase is not (ArchiveDiscardPhase.Completed or
            ArchiveDiscardPhase.NeedsReview) && Phase == ArchiveDiscardPhase.NeedsReview;
        // Returning to Cataloged keeps ReviewedCount and both masks, so already reviewed artifacts
        // stay reviewed.
        bool restored = previous.Phase == ArchiveDiscardPhase.NeedsReview &&
            Phase == ArchiveDiscardPhase.Cataloged;
        // Beyond the phase move, a step must keep nonce, scope and both lists, raise Sequence by
        // exactly one, and change count and masks only as Advance would for a Deleted or Absent
        // step.
        if ((!deletion && !absence && !intent && !completion && !conflict && !restored) ||
            Sequence != previous.Sequence + 1 || Nonce != previous.Nonce ||
            ScopeSha256 != previous.ScopeSha256 ||
            !Artifacts.SequenceEqual(previous.Artifacts) ||
            !Unrecorded.SequenceEqual(previous.Unrecorded) ||
            ReviewedCount != previous.ReviewedCount + (deletion || absence ? 1 : 0) ||
            DeletedMask != (deletion ? previous.DeletedMask | 1u << previous.ReviewedCount : previous.DeletedMask) ||
            AbsentMask != (absence ? previous.AbsentMask | 1u << previous.ReviewedCount : previous.AbsentMask))
            throw Invalid();
    }

    internal void ValidatePreparation(ArchiveTransactionFacts preparation)
    {
        // The scope digest ties these facts to the exact serialized transaction record, so any
        // change to that record is rejected here.
        if (preparation.Nonce != Nonce || !IsDiscardable(preparation) ||
            Scope(preparation) != ScopeSha256)
            throw Invalid();
        (ArchiveDiscardArtifact[] localArtifacts, string[] names) = Derive(preparation);
        if (!localArtifacts.SequenceEqual(Artifacts) ||
            !names.SequenceEqual(Unrecorded, StringComparer.Ordinal))
            throw Invalid();
    }

    /// <summary>
    /// Returns the stage folder only when it is a direct child of the archive's folder named with
    /// the stage prefix, e.g. archive /a/x with stage /a/.lantezo-archive-stage-1/x gives
    /// /a/.lantezo-archive-stage-1; otherwise null.
    /// </summary>
    internal static string? PrivateFolder(ArchiveTransactionFacts preparation)
    {
        string? destination = Path.GetDirectoryName(preparation.ArchivePath);
        string? folder = Path.GetDirectoryName(preparation.StagePath);
        return folder != destination &&
            Path.GetDirectoryName(folder) == destination &&
            Path.GetFileName(folder!).StartsWith(".lantezo-archive-stage-", StringComparison.Ordinal)
            ? folder : null;
    }

    private static (ArchiveDiscardArtifact[], string[]) Derive(ArchiveTransactionFacts preparation)
    {
        List<ArchiveDiscardArtifact> artifacts = [];
        List<string> unrecorded = [];
        // Without a private stage folder, every path must sit directly beside the archive.
        string folder = PrivateFolder(preparation) ?? Path.GetDirectoryName(preparation.ArchivePath)!;
        // The stage comes first, then sidecars in record order; this order fixes the mask bit of
        // each artifact and must stay stable for ValidatePreparation's sequence comparisons.
        if (preparation.StageIdentity is { } stage) artifacts.Add(new(preparation.StagePath, stage, null));
        else unrecorded.Add(preparation.StagePath);
        foreach (ArchiveSidecarFacts sidecar in preparation.Sidecars)
            if (sidecar.Identity is { } identity)
                artifacts.Add(new(sidecar.Path, identity, sidecar.Version));
            else unrecorded.Add(sidecar.Path);
        // Any path outside the chosen folder, or equal to the archive path, rejects the whole
        // record.
        if (artifacts.Any(artifact =>
                Path.GetDirectoryName(artifact.Path) != folder ||
                artifact.Path == preparation.ArchivePath) ||
            unrecorded.Any(path => Path.GetDirectoryName(path) != folder ||
                path == preparation.ArchivePath))
            throw Invalid();
        return (artifacts.ToArray(), unrecorded.ToArray());
    }

    /// <summary>
    /// Short keys are fixed; Parse demands exactly this key set, and a missing version is written
    /// as JSON null.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["t"] = RecordType,
        ["v"] = SchemaVersion,
        ["nonce"] = Nonce.ToString("N"),
        ["sequence"] = Sequence,
        ["phase"] = Phase.ToString(),
        ["scope"] = ScopeSha256,
        ["reviewed"] = ReviewedCount,
        ["deleted"] = DeletedMask,
        ["absent"] = AbsentMask,
        ["artifacts"] = new JsonArray(Artifacts.Select(artifact =>
            new JsonObject { ["path"] = artifact.Path, ["identity"] = artifact.Identity,
                ["version"] = artifact.Version is null ? null : new JsonObject
                {
                    ["identity"] = artifact.Version.Identity,
                    ["length"] = artifact.Version.Length,
                    ["sha256"] = artifact.Version.Sha256
                }}).ToArray()),
        ["unrecorded"] = new JsonArray(Unrecorded.Select(path => (JsonNode)path).ToArray())
    };

    internal static ArchiveDiscardFacts Parse(JsonObject node)
    {
        Keys(node, "t", "v", "nonce", "sequence", "phase", "scope",
            "reviewed", "deleted", "absent", "artifacts", "unrecorded");
        // The round-trip check on phase rejects anything Enum.TryParse accepts that is not the
        // exact member name, such as a numeric string.
        if (Text(node, "t") != RecordType || Number<int>(node, "v") != SchemaVersion ||
            !Guid.TryParseExact(Text(node, "nonce"), "N", out Guid nonce) ||
            !Enum.TryParse(Text(node, "phase"), out ArchiveDiscardPhase phase) ||
            phase.ToString() != Text(node, "phase") ||
            node["artifacts"] is not JsonArray artifacts || artifacts.Count > 16 ||
            node["unrecorded"] is not JsonArray unrecorded || unrecorded.Count > 16)
            throw Invalid();
        ArchiveDiscardArtifact[] localArtifacts = new ArchiveDiscardArtifact[artifacts.Count];
        for (int index = 0; index < localArtifacts.Length; index++)
        {
            if (artifacts[index] is not JsonObject item) throw Invalid();
            Keys(item, "path", "identity", "version");
            ArchiveObjectVersion? version = null;
            // Version must be an object or JSON null; any other value is rejected.
            if (item["version"] is JsonObject archived)
            {
                Keys(archived, "identity", "length", "sha256");
                version = new(Text(archived, "identity"), Number<long>(archived, "length"),
                    Text(archived, "sha256"));
            }
            else if (item["version"] is not null) throw Invalid();
            localArtifacts[index] = new(Text(item, "path"), Text(item, "identity"), version);
        }
        // Each unrecorded entry must be a non-null string value.
        string[] names = unrecorded.Select(name =>
            name is JsonValue value && value.TryGetValue(out string? text) && text is not null
                ? text : throw Invalid()).ToArray();
        // Remaining checks on ranges, masks, digest and paths happen in the constructor.
        return new(nonce, Number<int>(node, "sequence"), phase, Text(node, "scope"),
            Number<int>(node, "reviewed"), Number<uint>(node, "deleted"),
            Number<uint>(node, "absent"), localArtifacts, names);
    }

    /// <summary>
    /// Hex SHA-256 of the record's compact JSON, so the digest follows ToJsonString's exact output.
    /// </summary>
    private static string Scope(ArchiveTransactionFacts preparation) =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(preparation.ToJson().ToJsonString())));

    private static void Keys(JsonObject node, params string[] expected)
    {
        // Equal counts plus presence of every expected key rule out both missing and extra keys.
        if (node.Count != expected.Length || expected.Any(key => !node.ContainsKey(key)))
            throw Invalid();
    }

    /// <summary>
    /// A missing key or JSON null yields a null node and fails the pattern.
    /// </summary>
    private static string Text(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue(out string? text) && text is not null
            ? text : throw Invalid();

    private static T Number<T>(JsonObject node, string key) where T : struct
    {
        // The value must convert to T, e.g. a negative number cannot be read as uint for the
        // masks.
        if (node[key] is not JsonValue value || !value.TryGetValue(out T number)) throw Invalid();
        return number;
    }

    /// <summary>
    /// Every check throws the same exception type and message, whatever failed.
    /// </summary>
    private static ArgumentException Invalid() =>
        new("Invalid or inconsistent archive discard facts.");
}
