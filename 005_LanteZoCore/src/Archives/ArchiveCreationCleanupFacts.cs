/*
 * Records the step-by-step removal of the sidecar artifacts left beside a newly created archive as
 * a chain of immutable facts. Begin builds the first record from the preparation transaction and
 * the published archive observation. Advance builds the next record for a phase, and ValidateAfter
 * checks that a record follows its predecessor by an allowed transition with every fixed field
 * unchanged. ToJson and Parse move a record to and from a JSON object with exact key sets. Every
 * path ends in the private constructor, so built and loaded records pass the same invariants.
 */
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Archives;

public sealed class ArchiveCreationCleanupFacts
{
    /// <summary>
    /// Written as the "t" key and required back by Parse, so records of other kinds are rejected.
    /// </summary>
    internal const string RecordType = "archive-creation-cleanup";
    public const int SchemaVersion = 1;
    /// <summary>
    /// Upper bound on Sequence; each Advance adds one, so a chain holds at most 128 records
    /// counting the first.
    /// </summary>
    public const int MaximumTransitions = 128;

    /// <summary>
    /// Only way to get an instance, so these checks hold for Begin, Advance and Parse alike; any
    /// breach throws the ArgumentException from Invalid.
    /// </summary>
    private ArchiveCreationCleanupFacts(
        Guid nonce,
        int sequence,
        ArchiveCreationCleanupPhase phase,
        string scope,
        ArchiveObjectVersion target,
        string metadata,
        string origin,
        int reviewed,
        uint deleted,
        uint absent,
        IReadOnlyList<ArchiveContentCleanupArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Artifacts are reviewed in list order, one mask bit each: every bit below reviewed is set
        // in exactly one mask, and no bit above it is set. Example: reviewed 3 gives (1U << 3) - 1
        // = 7, so deleted 0b101 with absent 0b010 passes, while absent 0b011 overlaps and fails.
        // The cap of 16 artifacts keeps the shift inside 32 bits. DeleteIntent needs an unreviewed
        // artifact left, and Completed needs all of them reviewed.
        if (nonce == Guid.Empty || sequence is < 1 or > MaximumTransitions ||
            !Enum.IsDefined(phase) || artifacts.Count is < 4 or > 16 ||
            reviewed < 0 || reviewed > artifacts.Count ||
            phase == ArchiveCreationCleanupPhase.DeleteIntent && reviewed == artifacts.Count ||
            phase == ArchiveCreationCleanupPhase.Completed && reviewed != artifacts.Count ||
            (deleted & absent) != 0 || (deleted | absent) != (1U << reviewed) - 1)
            throw Invalid();
        ArchiveWritePolicy.ValidateDigest(scope);
        ArchiveWritePolicy.ValidateDigest(metadata);
        ArchiveWritePolicy.ValidateDigest(origin);
        // Artifact paths must be distinct, and no artifact may share a version identity with
        // another artifact or with the archive, which seeds the set.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        var versions = new HashSet<string>(StringComparer.Ordinal) { target.Identity };
        foreach (var artifact in artifacts)
            if (artifact is null || !paths.Add(artifact.Path) ||
                !versions.Add(artifact.Version.Identity)) throw Invalid();
        Nonce = nonce;
        Sequence = sequence;
        Phase = phase;
        ScopeSha256 = scope;
        Target = target;
        TargetMetadataSha256 = metadata;
        TargetOriginSha256 = origin;
        ReviewedCount = reviewed;
        DeletedMask = deleted;
        AbsentMask = absent;
        // Copied into a new array so later changes to the caller's list do not reach the record.
        Artifacts = Array.AsReadOnly(artifacts.ToArray());
    }

    public Guid Nonce { get; }
    public int Sequence { get; }
    public ArchiveCreationCleanupPhase Phase { get; }
    public string ScopeSha256 { get; }
    public ArchiveObjectVersion Target { get; }
    public string TargetMetadataSha256 { get; }
    public string TargetOriginSha256 { get; }
    public int ReviewedCount { get; }
    public uint DeletedMask { get; }
    public uint AbsentMask { get; }
    public IReadOnlyList<ArchiveContentCleanupArtifact> Artifacts { get; }
    /// <summary>
    /// Only Completed counts as resolved; NeedsReview does not.
    /// </summary>
    public bool IsResolved => Phase == ArchiveCreationCleanupPhase.Completed;

    /// <summary>
    /// Starts a chain at sequence 1 in Cataloged with nothing reviewed. The published leaf must
    /// carry the archive path's file name and sit under the destination parent, which falls back to
    /// the preparation's parent when none is given.
    /// </summary>
    internal static ArchiveCreationCleanupFacts Begin(
        ArchiveTransactionFacts preparation,
        ArchiveFileObservation published,
        IReadOnlyList<ArchiveContentCleanupArtifact> artifacts,
        string? destinationParentIdentity = null)
    {
        if (published.ParentIdentity != (destinationParentIdentity ?? preparation.ParentIdentity) ||
            published.LeafName != Path.GetFileName(preparation.ArchivePath)) throw Invalid();
        var first = new ArchiveCreationCleanupFacts(preparation.Nonce, 1,
            ArchiveCreationCleanupPhase.Cataloged, Scope(preparation), published.Version,
            published.MetadataDigest, published.Origin.Digest, 0, 0, 0, artifacts);
        // Also requires the preparation to be in its Cleaning phase.
        first.ValidateAfter(preparation, null);
        return first;
    }

    /// <summary>
    /// Builds the successor without checking the transition; ValidateAfter does that. Deleted or
    /// Absent reviews the next artifact: with ReviewedCount 2, Advance(Deleted) sets bit 4 in
    /// DeletedMask and makes ReviewedCount 3. Other phases copy the counts and masks unchanged.
    /// </summary>
    internal ArchiveCreationCleanupFacts Advance(ArchiveCreationCleanupPhase phase)
    {
        var reviewable = phase is ArchiveCreationCleanupPhase.Deleted or ArchiveCreationCleanupPhase.Absent;
        return new(Nonce, Sequence + 1, phase, ScopeSha256, Target, TargetMetadataSha256,
            TargetOriginSha256, ReviewedCount + (reviewable ? 1 : 0),
            phase == ArchiveCreationCleanupPhase.Deleted ? DeletedMask | 1U << ReviewedCount : DeletedMask,
            phase == ArchiveCreationCleanupPhase.Absent ? AbsentMask | 1U << ReviewedCount : AbsentMask,
            Artifacts);
    }

    /// <summary>
    /// With previous null this record must be a valid chain start; otherwise it must be the direct
    /// successor of previous. Anything else throws.
    /// </summary>
    internal void ValidateAfter(ArchiveTransactionFacts preparation,
        ArchiveCreationCleanupFacts? previous)
    {
        ValidatePreparation(preparation);
        if (previous is null)
        {
            if (Sequence != 1 || Phase != ArchiveCreationCleanupPhase.Cataloged ||
                ReviewedCount != 0 || DeletedMask != 0 || AbsentMask != 0 ||
                preparation.Phase != ArchiveTransactionPhase.Cleaning) throw Invalid();
            return;
        }
        // Allowed moves: DeleteIntent to Deleted; Cataloged, DeleteIntent, Deleted or Absent to
        // Absent; Cataloged, Deleted or Absent to DeleteIntent, or to Completed once all artifacts
        // are reviewed; any phase but Completed or NeedsReview to NeedsReview; NeedsReview back to
        // Cataloged. The or pattern binds before &&, so each flag tests the previous phase set and
        // then the current phase.
        var delete = previous.Phase == ArchiveCreationCleanupPhase.DeleteIntent &&
            Phase == ArchiveCreationCleanupPhase.Deleted;
        var absent = previous.Phase is ArchiveCreationCleanupPhase.Cataloged or
            ArchiveCreationCleanupPhase.DeleteIntent or ArchiveCreationCleanupPhase.Deleted or
            ArchiveCreationCleanupPhase.Absent && Phase == ArchiveCreationCleanupPhase.Absent;
        var intent = previous.Phase is ArchiveCreationCleanupPhase.Cataloged or
            ArchiveCreationCleanupPhase.Deleted or ArchiveCreationCleanupPhase.Absent &&
            Phase == ArchiveCreationCleanupPhase.DeleteIntent;
        var complete = previous.Phase is ArchiveCreationCleanupPhase.Cataloged or
            ArchiveCreationCleanupPhase.Deleted or ArchiveCreationCleanupPhase.Absent &&
            Phase == ArchiveCreationCleanupPhase.Completed &&
            ReviewedCount == Artifacts.Count;
        var damage = previous.Phase is not (ArchiveCreationCleanupPhase.Completed or
            ArchiveCreationCleanupPhase.NeedsReview) && Phase == ArchiveCreationCleanupPhase.NeedsReview;
        var resume = previous.Phase == ArchiveCreationCleanupPhase.NeedsReview &&
            Phase == ArchiveCreationCleanupPhase.Cataloged;
        // The sequence must step by one, identity fields and artifacts must be unchanged, and
        // counts and masks must equal what Advance would compute, so resuming from NeedsReview
        // keeps the progress already recorded.
        if ((!delete && !absent && !intent && !complete && !damage && !resume) ||
            Sequence != previous.Sequence + 1 || Nonce != previous.Nonce ||
            ScopeSha256 != previous.ScopeSha256 || Target != previous.Target ||
            TargetMetadataSha256 != previous.TargetMetadataSha256 ||
            TargetOriginSha256 != previous.TargetOriginSha256 ||
            !Artifacts.SequenceEqual(previous.Artifacts) ||
            ReviewedCount != previous.ReviewedCount + (delete || absent ? 1 : 0) ||
            DeletedMask != (delete ? previous.DeletedMask | 1U << previous.ReviewedCount : previous.DeletedMask) ||
            AbsentMask != (absent ? previous.AbsentMask | 1U << previous.ReviewedCount : previous.AbsentMask))
            throw Invalid();
    }

    /// <summary>
    /// Ties the record to a creation preparation: record version 5, no original file, the same
    /// nonce and scope hash, published and verified stage both equal to Target, a security snapshot
    /// present, and one sidecar per artifact, matched by position.
    /// </summary>
    internal void ValidatePreparation(ArchiveTransactionFacts preparation)
    {
        if (preparation.RecordVersion != 5 ||
            preparation.Original is not null || preparation.Nonce != Nonce ||
            preparation.Published != Target || preparation.VerifiedStage != Target ||
            Scope(preparation) != ScopeSha256 || preparation.SecuritySnapshotSha256 is null ||
            preparation.Sidecars.Count != Artifacts.Count) throw Invalid();
        var destination = Path.GetDirectoryName(preparation.ArchivePath);
        var stageParent = Path.GetDirectoryName(preparation.StagePath);
        // When the stage file lives in a ".lantezo-archive-stage-" directory directly inside the
        // destination, helper files must be in that directory. Otherwise they must sit beside the
        // archive.
        var directory = stageParent != destination && Path.GetDirectoryName(stageParent) == destination &&
            Path.GetFileName(stageParent)!.StartsWith(".lantezo-archive-stage-", StringComparison.Ordinal)
            ? stageParent : destination;
        // Each pair must agree on path and version. Origin-evidence sidecars map to OriginEvidence
        // and every other role to HiddenCopy, and no artifact may be the archive path itself.
        for (var index = 0; index < Artifacts.Count; index++)
        {
            var sidecar = preparation.Sidecars[index];
            var artifact = Artifacts[index];
            if (sidecar.Version is null || artifact.Path != sidecar.Path ||
                artifact.Version != sidecar.Version ||
                artifact.Kind != (sidecar.Role == ArchiveSidecarRole.OriginEvidence
                    ? ArchiveArtifactKind.OriginEvidence : ArchiveArtifactKind.HiddenCopy) ||
                Path.GetDirectoryName(artifact.Path) != directory ||
                artifact.Path == preparation.ArchivePath) throw Invalid();
        }
    }

    /// <summary>
    /// Masks are written as plain numbers and artifact kinds as integers, the forms Parse reads
    /// back.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["t"] = RecordType, ["v"] = SchemaVersion, ["nonce"] = Nonce.ToString("N"),
        ["sequence"] = Sequence, ["phase"] = Phase.ToString(), ["scope"] = ScopeSha256,
        ["target"] = new JsonObject
        {
            ["identity"] = Target.Identity, ["length"] = Target.Length, ["sha256"] = Target.Sha256
        },
        ["metadata"] = TargetMetadataSha256, ["origin"] = TargetOriginSha256,
        ["reviewed"] = ReviewedCount, ["deleted"] = DeletedMask, ["absent"] = AbsentMask,
        ["artifacts"] = new JsonArray([.. Artifacts.Select(artifact => new JsonObject
        {
            ["path"] = artifact.Path, ["kind"] = (int)artifact.Kind,
            ["identity"] = artifact.Version.Identity, ["length"] = artifact.Version.Length,
            ["sha256"] = artifact.Version.Sha256, ["metadata"] = artifact.MetadataSha256,
            ["origin"] = artifact.OriginSha256
        })])
    };

    /// <summary>
    /// Every object must hold exactly its listed keys. The phase must be spelled as ToString writes
    /// it, so a numeric string that TryParse accepts fails the round-trip comparison. Range and
    /// consistency checks are left to the constructor.
    /// </summary>
    internal static ArchiveCreationCleanupFacts Parse(JsonObject node)
    {
        Keys(node, "t", "v", "nonce", "sequence", "phase", "scope", "target", "metadata",
            "origin", "reviewed", "deleted", "absent", "artifacts");
        if (Text(node, "t") != RecordType || Number<int>(node, "v") != SchemaVersion ||
            !Guid.TryParseExact(Text(node, "nonce"), "N", out var nonce) ||
            !Enum.TryParse<ArchiveCreationCleanupPhase>(Text(node, "phase"), out var phase) ||
            phase.ToString() != Text(node, "phase") ||
            node["target"] is not JsonObject target || node["artifacts"] is not JsonArray artifacts ||
            artifacts.Count is < 4 or > 16)
            throw Invalid();
        Keys(target, "identity", "length", "sha256");
        var parsed = new ArchiveContentCleanupArtifact[artifacts.Count];
        for (var index = 0; index < parsed.Length; index++)
        {
            if (artifacts[index] is not JsonObject item) throw Invalid();
            Keys(item, "path", "kind", "identity", "length", "sha256", "metadata", "origin");
            parsed[index] = new(Text(item, "path"), (ArchiveArtifactKind)Number<int>(item, "kind"),
                new(Text(item, "identity"), Number<long>(item, "length"), Text(item, "sha256")),
                Text(item, "metadata"), Text(item, "origin"));
        }
        return new ArchiveCreationCleanupFacts(nonce, Number<int>(node, "sequence"), phase,
            Text(node, "scope"), new(Text(target, "identity"), Number<long>(target, "length"),
                Text(target, "sha256")), Text(node, "metadata"), Text(node, "origin"),
            Number<int>(node, "reviewed"), Number<uint>(node, "deleted"),
            Number<uint>(node, "absent"), parsed);
    }

    /// <summary>
    /// Hashes the preparation's JSON without its sequence, phase and unresolved keys, so the value
    /// stays fixed as the transaction changes phase but changes when any other field does.
    /// Convert.ToHexString gives uppercase hex.
    /// </summary>
    private static string Scope(ArchiveTransactionFacts preparation)
    {
        var scope = preparation.ToJson();
        scope.Remove("sequence");
        scope.Remove("phase");
        scope.Remove("unresolved");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope.ToJsonString())));
    }

    /// <summary>
    /// An equal count plus the presence of every expected key means the object has exactly these
    /// keys and no extras.
    /// </summary>
    private static void Keys(JsonObject node, params string[] expected)
    {
        if (node.Count != expected.Length || expected.Any(key => !node.ContainsKey(key))) throw Invalid();
    }

    /// <summary>
    /// Throws for a missing key, a JSON null, or a value that is not a string.
    /// </summary>
    private static string Text(JsonObject node, string key) => (node[key] as JsonValue)?.TryGetValue(out string? value) == true &&
        value is not null ? value : throw Invalid();

    /// <summary>
    /// Throws unless the stored value can be read as T.
    /// </summary>
    private static T Number<T>(JsonObject node, string key) => (node[key] as JsonValue)?.TryGetValue(out T? value) == true &&
        value is not null ? value : throw Invalid();

    private static ArgumentException Invalid() => new("Invalid or inconsistent archive creation cleanup facts.");
}
