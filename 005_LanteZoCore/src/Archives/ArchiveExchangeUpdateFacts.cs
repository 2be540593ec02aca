/*
 * Records one step in a numbered chain that tracks replacing a public archive with a verified
 * stage file. The stage file sits in a private sibling directory, and the chain goes on through
 * cleanup of that directory's artifacts. Reserve builds the first record from a preparation record
 * in its verifying phase, and Advance derives each later record from the current one.
 * ValidateAfter checks a record against that preparation and against the record before it. Every
 * construction, Parse included, re-runs the full set of invariants, and ToJson and Parse
 * round-trip the exact key set.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteZo.Core.Archives;

/// <summary>
/// Public old object and private verified stage exchange evidence.
/// </summary>
public sealed class ArchiveExchangeUpdateFacts
{
    internal const string RecordType = "archive-exchange-update";
    public const int SchemaVersion = 1;
    /// <summary>
    /// Caps Sequence. A full run with 3 sidecars uses 13 steps: Reserved 1, MetadataApplied 2,
    /// ExchangeIntent 3, Exchanged 4, four CleanupIntent/Cleaned pairs up to 12, then Completed 13.
    /// </summary>
    public const int MaximumTransitions = 42;
    internal const string PrivateDirectoryPrefix = ".lantezo-archive-stage-";
    public Guid Nonce { get; }
    public int Sequence { get; }
    public int PreparationSequence { get; }
    public string PreparationSha256 { get; }
    public ArchiveExchangeUpdatePhase Phase { get; }
    public string ArchivePath { get; }
    public string PublicParentIdentity { get; }
    public string PrivateDirectoryPath { get; }
    public string PrivateDirectoryIdentity { get; }
    public string StagePath { get; }
    public ArchiveObjectVersion Original { get; }
    public string OriginalMetadataSha256 { get; }
    public string PromisedMetadataSha256 { get; }
    public string RequiredOriginSha256 { get; }
    public ArchiveObjectVersion Stage { get; }
    public string StageMetadataSha256 { get; }
    public string? AppliedMetadataSha256 { get; }
    public ArchiveObjectVersion? Published { get; }
    public ArchiveObjectVersion? Retired { get; }
    public string? RetiredMetadataSha256 { get; }
    public ReadOnlyCollection<ArchiveContentCleanupArtifact> Sidecars { get; }
    public int CleanedCount { get; }
    /// <summary>
    /// One cleanup slot for each sidecar plus one for the stage path, so 3 sidecars give 4.
    /// </summary>
    public int CleanupCount => Sidecars.Count + 1;
    public bool IsResolved => Phase == ArchiveExchangeUpdatePhase.Completed;
    public bool WasPublished => Published is not null;

    /// <summary>
    /// Rejects any combination that no legal chain could produce, whether it comes from Reserve,
    /// Advance or Parse.
    /// </summary>
    private ArchiveExchangeUpdateFacts(Guid nonce, int sequence, int preparationSequence,
        string preparationSha256, ArchiveExchangeUpdatePhase phase, string archivePath,
        string publicParent, string privatePath, string privateIdentity, string stagePath,
        ArchiveObjectVersion original, string originalMetadata, string promised,
        string requiredOrigin, ArchiveObjectVersion stage, string stageMetadata,
        string? applied, ArchiveObjectVersion? published, ArchiveObjectVersion? retired,
        string? retiredMetadata, IReadOnlyList<ArchiveContentCleanupArtifact> sidecars, int cleaned)
    {
        ArgumentNullException.ThrowIfNull(original); ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(sidecars);
        // Sidecars must number 3 to 16, and CleanedCount may run from 0 up to CleanupCount.
        if (nonce == Guid.Empty || sequence is < 1 or > MaximumTransitions ||
            preparationSequence is < 1 or > 64 ||
            !Enum.IsDefined(phase) || sidecars.Count is < 3 or > 16 ||
            cleaned < 0 || cleaned > sidecars.Count + 1)
            throw Invalid();
        foreach (string digest in new[] { preparationSha256, originalMetadata, promised, requiredOrigin, stageMetadata })
            ArchiveWritePolicy.ValidateDigest(digest);
        if (applied is not null) ArchiveWritePolicy.ValidateDigest(applied);
        if (retiredMetadata is not null) ArchiveWritePolicy.ValidateDigest(retiredMetadata);
        ArchiveTransactionFacts.ValidatePath(archivePath); ArchiveTransactionFacts.ValidatePath(privatePath);
        ArchiveTransactionFacts.ValidatePath(stagePath);
        ArchiveTransactionFacts.ValidateText(publicParent, 4096); ArchiveTransactionFacts.ValidateText(privateIdentity, 4096);
        string? privateLeaf = Path.GetFileName(privatePath);
        // The private directory must be a sibling of the archive whose name carries the prefix,
        // and the stage must sit directly inside it. The public and private parents must differ,
        // as must the original and stage objects.
        if (Path.GetDirectoryName(privatePath) != Path.GetDirectoryName(archivePath) ||
            privateLeaf is null || !privateLeaf.StartsWith(PrivateDirectoryPrefix, StringComparison.Ordinal) ||
            Path.GetDirectoryName(stagePath) != privatePath ||
            publicParent == privateIdentity || original.Identity == stage.Identity) throw Invalid();
        // Every path and object identity, across archive, stage, private directory and sidecars,
        // must be distinct, and each sidecar must live directly in the private directory.
        var paths = new HashSet<string>(StringComparer.Ordinal) { archivePath, stagePath, privatePath };
        var identities = new HashSet<string>(StringComparer.Ordinal) { original.Identity, stage.Identity };
        foreach (var sidecar in sidecars)
        {
            if (sidecar is null || Path.GetDirectoryName(sidecar.Path) != privatePath ||
                !paths.Add(sidecar.Path) || !identities.Add(sidecar.Version.Identity) ||
                sidecar.Kind == ArchiveArtifactKind.UnrelatedPrivate) throw Invalid();
        }
        bool publishedEvidence = published is not null;
        // Published, Retired and RetiredMetadataSha256 are set together or not at all, and
        // Published must be the stage and Retired the original, as after an exchange. Phases from
        // MetadataApplied to Exchanged need an applied digest, and Exchanged needs publish
        // evidence. The earlier phases and NotPublished carry no cleanup count, CleanupIntent
        // cannot follow a finished cleanup, and Completed needs every slot cleaned.
        if ((published is null) != (retired is null) || (retired is null) != (retiredMetadata is null) ||
            published is not null && published != stage ||
            retired is not null && retired != original ||
            phase is ArchiveExchangeUpdatePhase.MetadataApplied or ArchiveExchangeUpdatePhase.ExchangeIntent or
                ArchiveExchangeUpdatePhase.Exchanged && applied is null ||
            phase == ArchiveExchangeUpdatePhase.Exchanged && !publishedEvidence ||
            phase is ArchiveExchangeUpdatePhase.Reserved or ArchiveExchangeUpdatePhase.MetadataApplied or
                ArchiveExchangeUpdatePhase.ExchangeIntent or ArchiveExchangeUpdatePhase.NotPublished & publishedEvidence ||
            phase is ArchiveExchangeUpdatePhase.Reserved or ArchiveExchangeUpdatePhase.MetadataApplied or
                ArchiveExchangeUpdatePhase.ExchangeIntent or ArchiveExchangeUpdatePhase.Exchanged or
                ArchiveExchangeUpdatePhase.NotPublished && cleaned != 0 ||
            phase == ArchiveExchangeUpdatePhase.CleanupIntent && cleaned == sidecars.Count + 1 ||
            phase == ArchiveExchangeUpdatePhase.Completed && cleaned != sidecars.Count + 1)
            throw Invalid();
        Nonce = nonce; Sequence = sequence; PreparationSequence = preparationSequence;
        PreparationSha256 = preparationSha256; Phase = phase; ArchivePath = archivePath;
        PublicParentIdentity = publicParent; PrivateDirectoryPath = privatePath;
        PrivateDirectoryIdentity = privateIdentity; StagePath = stagePath;
        Original = original; OriginalMetadataSha256 = originalMetadata;
        PromisedMetadataSha256 = promised; RequiredOriginSha256 = requiredOrigin;
        Stage = stage; StageMetadataSha256 = stageMetadata; AppliedMetadataSha256 = applied;
        Published = published; Retired = retired; RetiredMetadataSha256 = retiredMetadata;
        // Copies the caller's list, so later changes to it cannot alter this record.
        Sidecars = Array.AsReadOnly(sidecars.ToArray()); CleanedCount = cleaned;
        // Placed after the assignments because ToJson reads the properties, and it rejects records
        // whose serialized UTF-8 size exceeds the budget.
        if (Encoding.UTF8.GetByteCount(ToJson().ToJsonString()) > 4194294)
            throw ArchiveWriteBudget.Limit();
    }

    /// <summary>
    /// Builds sequence 1 in the Reserved phase and pins the preparation by its digest. The private
    /// directory identity is taken from the preparation's parent identity, because the stage
    /// already lives there.
    /// </summary>
    internal static ArchiveExchangeUpdateFacts Reserve(ArchiveTransactionFacts preparation,
        string publicParentIdentity, string privateDirectoryPath, ArchiveFileObservation original,
        string promised, ArchiveFileObservation verifiedStage,
        IReadOnlyList<ArchiveContentCleanupArtifact> sidecars)
    {
        ArgumentNullException.ThrowIfNull(preparation); ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(verifiedStage);
        var facts = new ArchiveExchangeUpdateFacts(preparation.Nonce, 1, preparation.Sequence,
            Digest(preparation), ArchiveExchangeUpdatePhase.Reserved, preparation.ArchivePath,
            publicParentIdentity, privateDirectoryPath, preparation.ParentIdentity, preparation.StagePath,
            original.Version, original.MetadataDigest, promised, verifiedStage.Origin.Digest,
            verifiedStage.Version, verifiedStage.MetadataDigest, null, null, null, null, sidecars, 0);
        // Each observation must name the expected parent and leaf: the original in the public
        // parent under the archive's name, and the stage in the private parent under the stage
        // name.
        if (original.ParentIdentity != publicParentIdentity ||
            original.LeafName != Path.GetFileName(preparation.ArchivePath) ||
            verifiedStage.ParentIdentity != preparation.ParentIdentity ||
            verifiedStage.LeafName != Path.GetFileName(preparation.StagePath)) throw Invalid();
        facts.ValidateAfter(preparation, null); return facts;
    }

    /// <summary>
    /// A null argument keeps the current value, so an optional field is never cleared. Entering
    /// Cleaned adds one to CleanedCount, and checked arithmetic throws on overflow rather than
    /// wrapping.
    /// </summary>
    internal ArchiveExchangeUpdateFacts Advance(ArchiveExchangeUpdatePhase phase,
        string? applied = null, ArchiveObjectVersion? published = null,
        ArchiveObjectVersion? retired = null, string? retiredMetadata = null) =>
        new(Nonce, checked(Sequence + 1), PreparationSequence, PreparationSha256, phase, ArchivePath,
            PublicParentIdentity, PrivateDirectoryPath, PrivateDirectoryIdentity, StagePath, Original,
            OriginalMetadataSha256, PromisedMetadataSha256, RequiredOriginSha256, Stage,
            StageMetadataSha256, applied ?? AppliedMetadataSha256, published ?? Published, retired ?? Retired,
            retiredMetadata ?? RetiredMetadataSha256, Sidecars,
            phase == ArchiveExchangeUpdatePhase.Cleaned ? checked(CleanedCount + 1) : CleanedCount);
    /// <summary>
    /// Indices below Sidecars.Count address sidecars, and index Sidecars.Count addresses the stage
    /// path. After an exchange that path holds the retired original, so the expected object and
    /// metadata switch to Retired.
    /// </summary>
    internal (string Path, ArchiveObjectVersion Expected, string? Metadata) CleanupTarget(int index)
    {
        // The uint cast makes negative indices huge, so one comparison rejects both ends. With 3
        // sidecars only 0 to 3 pass.
        if ((uint)index > Sidecars.Count) throw new ArgumentOutOfRangeException(nameof(index));
        if (index < Sidecars.Count)
        {
            var version = Sidecars[index];
            return (version.Path, version.Version, version.MetadataSha256);
        }
        return Published is null ? (StagePath, Stage, null)
            : (StagePath, Retired!, RetiredMetadataSha256!);
    }

    internal void ValidateAfter(ArchiveTransactionFacts preparation, ArchiveExchangeUpdateFacts? previous)
    {
        // The preparation must be the exact record-version-5 verifying record this chain was
        // reserved from: same nonce, sequence, SHA-256 digest, paths, original and stage.
        if (preparation.RecordVersion != 5 ||
            preparation.Phase != ArchiveTransactionPhase.Verifying ||
            preparation.Original is null || preparation.VerifiedStage is null || preparation.Manifest is null ||
            preparation.OriginEvidence is null || preparation.Nonce != Nonce ||
            preparation.Sequence != PreparationSequence || Digest(preparation) != PreparationSha256 ||
            preparation.ArchivePath != ArchivePath || preparation.StagePath != StagePath ||
            preparation.ParentIdentity != PrivateDirectoryIdentity || preparation.Original != Original ||
            preparation.VerifiedStage != Stage || preparation.Sidecars.Count != Sidecars.Count)
            throw Invalid();
        for (int index = 0; index < Sidecars.Count; ++index)
        {
            var artifact = preparation.Sidecars[index];
            // Sidecars must match the preparation's in order, path and version, and their kind
            // must follow the role: origin evidence maps to OriginEvidence and every other role to
            // Manifest.
            if (artifact.Version is null || artifact.Path != Sidecars[index].Path ||
                artifact.Version != Sidecars[index].Version ||
                Sidecars[index].Kind != (artifact.Role == ArchiveSidecarRole.OriginEvidence
                    ? ArchiveArtifactKind.OriginEvidence : ArchiveArtifactKind.Manifest))
                throw Invalid();
        }
        // A chain with no predecessor must start at sequence 1 in the Reserved phase.
        if (previous is null) { if (Sequence != 1 || Phase != ArchiveExchangeUpdatePhase.Reserved) throw Invalid(); return; }
        // Everything fixed at reservation must carry over unchanged, and the sequence must rise by
        // exactly one.
        if (Nonce != previous.Nonce || Sequence != previous.Sequence + 1 ||
            PreparationSequence != previous.PreparationSequence ||
            PreparationSha256 != previous.PreparationSha256 || ArchivePath != previous.ArchivePath ||
            PublicParentIdentity != previous.PublicParentIdentity ||
            PrivateDirectoryPath != previous.PrivateDirectoryPath ||
            PrivateDirectoryIdentity != previous.PrivateDirectoryIdentity || StagePath != previous.StagePath ||
            Original != previous.Original || OriginalMetadataSha256 != previous.OriginalMetadataSha256 ||
            PromisedMetadataSha256 != previous.PromisedMetadataSha256 ||
            RequiredOriginSha256 != previous.RequiredOriginSha256 || Stage != previous.Stage ||
            StageMetadataSha256 != previous.StageMetadataSha256 ||
            !Sidecars.SequenceEqual(previous.Sidecars)) throw Invalid();
        var oldPhase = previous.Phase; var newPhase = Phase;
        // Allowed transitions. Reserved goes to MetadataApplied only with an applied digest, then
        // to ExchangeIntent, then to Exchanged. Any pre-exchange phase may drop to NotPublished,
        // and Exchanged, NotPublished or Cleaned may go to CleanupIntent, which leads to Cleaned.
        // Only Cleaned leads to Completed, and any phase except Completed or NeedsReview may move
        // to NeedsReview.
        bool metadata = oldPhase == ArchiveExchangeUpdatePhase.Reserved &&
            newPhase == ArchiveExchangeUpdatePhase.MetadataApplied && AppliedMetadataSha256 is not null;
        bool intent = oldPhase == ArchiveExchangeUpdatePhase.MetadataApplied &&
            newPhase == ArchiveExchangeUpdatePhase.ExchangeIntent;
        bool exchanged = oldPhase == ArchiveExchangeUpdatePhase.ExchangeIntent &&
            newPhase == ArchiveExchangeUpdatePhase.Exchanged;
        bool none = oldPhase is ArchiveExchangeUpdatePhase.Reserved or ArchiveExchangeUpdatePhase.MetadataApplied or
            ArchiveExchangeUpdatePhase.ExchangeIntent && newPhase == ArchiveExchangeUpdatePhase.NotPublished;
        bool cleanupIntent = oldPhase is ArchiveExchangeUpdatePhase.Exchanged or
            ArchiveExchangeUpdatePhase.NotPublished or
            ArchiveExchangeUpdatePhase.Cleaned && newPhase == ArchiveExchangeUpdatePhase.CleanupIntent;
        bool cleaned = oldPhase == ArchiveExchangeUpdatePhase.CleanupIntent &&
            newPhase == ArchiveExchangeUpdatePhase.Cleaned;
        bool completed = oldPhase == ArchiveExchangeUpdatePhase.Cleaned &&
            newPhase == ArchiveExchangeUpdatePhase.Completed;
        bool review = oldPhase is not ArchiveExchangeUpdatePhase.Completed and
            not ArchiveExchangeUpdatePhase.NeedsReview && newPhase == ArchiveExchangeUpdatePhase.NeedsReview;
        // The applied digest may change only on the metadata step and publish evidence only on the
        // exchange step. CleanedCount rises by one only on entering Cleaned.
        if (!(metadata || intent || exchanged || none || cleanupIntent || cleaned || completed || review) ||
            !metadata && AppliedMetadataSha256 != previous.AppliedMetadataSha256 ||
            !exchanged && (Published != previous.Published || Retired != previous.Retired ||
                RetiredMetadataSha256 != previous.RetiredMetadataSha256) ||
            exchanged && Published is null || CleanedCount != previous.CleanedCount + (cleaned ? 1 : 0))
            throw Invalid();
    }
    /// <summary>
    /// Null optional values are written as JSON null rather than left out, because Parse requires
    /// every key to be present.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["t"] = RecordType, ["v"] = 1, ["nonce"] = Nonce.ToString("N"), ["sequence"] = Sequence,
        ["preparationSequence"] = PreparationSequence, ["preparationSha256"] = PreparationSha256,
        ["phase"] = Phase.ToString(), ["archive"] = ArchivePath,
        ["publicParent"] = PublicParentIdentity, ["privateDirectory"] = PrivateDirectoryPath,
        ["privateIdentity"] = PrivateDirectoryIdentity, ["stage"] = StagePath,
        ["original"] = VersionJson(Original), ["originalMetadata"] = OriginalMetadataSha256,
        ["promised"] = PromisedMetadataSha256, ["requiredOrigin"] = RequiredOriginSha256,
        ["stageVersion"] = VersionJson(Stage), ["stageMetadata"] = StageMetadataSha256,
        ["appliedMetadata"] = AppliedMetadataSha256, ["published"] = VersionJson(Published),
        ["retired"] = VersionJson(Retired), ["retiredMetadata"] = RetiredMetadataSha256,
        ["sidecars"] = new JsonArray(Sidecars.Select(a => (JsonNode)new JsonObject
        {
            ["path"] = a.Path, ["kind"] = (int)a.Kind, ["version"] = VersionJson(a.Version),
            ["metadata"] = a.MetadataSha256, ["origin"] = a.OriginSha256
        }).ToArray()),
        ["cleaned"] = CleanedCount
    };

    /// <summary>
    /// Parses strictly: unknown, missing or wrongly typed members throw, and the constructor then
    /// re-checks every invariant.
    /// </summary>
    internal static ArchiveExchangeUpdateFacts Parse(JsonObject node)
    {
        ReadKeys(node, "t", "v", "nonce", "sequence", "preparationSequence", "preparationSha256",
            "phase", "archive", "publicParent", "privateDirectory", "privateIdentity", "stage",
            "original", "originalMetadata", "promised", "requiredOrigin", "stageVersion",
            "stageMetadata", "appliedMetadata", "published", "retired", "retiredMetadata",
            "sidecars", "cleaned");
        // Enum.TryParse also accepts numeric or differently written text, so the round-trip
        // ToString comparison admits only exact member names.
        if (Text(node, "t") != RecordType || Number<int>(node, "v") != SchemaVersion ||
            !Guid.TryParseExact(Text(node, "nonce"), "N", out var nonce) ||
            !Enum.TryParse(Text(node, "phase"), out ArchiveExchangeUpdatePhase phase) ||
            phase.ToString() != Text(node, "phase") ||
            node["sidecars"] is not JsonArray sidecarArray ||
            sidecarArray.Count is < 3 or > 16)
            throw Invalid();
        var sidecars = new ArchiveContentCleanupArtifact[sidecarArray.Count];
        for (int index = 0; index < sidecarArray.Count; ++index)
        {
            if (sidecarArray[index] is not JsonObject item) throw Invalid();
            ReadKeys(item, "path", "kind", "version", "metadata", "origin");
            // Kind is read as an integer and cast to the enum.
            sidecars[index] = new(Text(item, "path"),
                (ArchiveArtifactKind)Number<int>(item, "kind"), ReadVersion(item, "version") ?? throw Invalid(),
                Text(item, "metadata"), Text(item, "origin"));
        }
        return new(nonce, Number<int>(node, "sequence"), Number<int>(node, "preparationSequence"),
            Text(node, "preparationSha256"), phase, Text(node, "archive"), Text(node, "publicParent"),
            Text(node, "privateDirectory"), Text(node, "privateIdentity"), Text(node, "stage"),
            ReadVersion(node, "original") ?? throw Invalid(), Text(node, "originalMetadata"),
            Text(node, "promised"), Text(node, "requiredOrigin"), ReadVersion(node, "stageVersion") ?? throw Invalid(),
            Text(node, "stageMetadata"), OptionalText(node, "appliedMetadata"),
            ReadVersion(node, "published"), ReadVersion(node, "retired"), OptionalText(node, "retiredMetadata"),
            sidecars, Number<int>(node, "cleaned"));
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the preparation's compact JSON. Any change to that record breaks
    /// the PreparationSha256 match.
    /// </summary>
    private static string Digest(ArchiveTransactionFacts facts) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(facts.ToJson().ToJsonString())));
    private static JsonObject? VersionJson(ArchiveObjectVersion? version) => version is null ? null
        : new JsonObject { ["identity"] = version.Identity, ["length"] = version.Length, ["sha256"] = version.Sha256 };
    private static ArchiveObjectVersion? ReadVersion(JsonObject node, string key)
    {
        // JSON null maps to a missing version, and any other non-object value throws.
        if (node[key] is null) return null;
        if (node[key] is not JsonObject item) throw Invalid(); ReadKeys(item, "identity", "length", "sha256");
        return new ArchiveObjectVersion(Text(item, "identity"), Number<long>(item, "length"), Text(item, "sha256"));
    }
    /// <summary>
    /// The node's member count must equal the key list and every key must exist, so extra members
    /// are rejected as well as missing ones.
    /// </summary>
    private static void ReadKeys(JsonObject node, params string[] keys)
    { if (node.Count != keys.Length || keys.Any(key => !node.ContainsKey(key))) throw Invalid(); }
    private static string Text(JsonObject node, string key) => OptionalText(node, key) ?? throw Invalid();
    /// <summary>
    /// JSON null yields null, and a present non-string value throws instead of being converted.
    /// </summary>
    private static string? OptionalText(JsonObject node, string key)
    { if (node[key] is null) return null; if (node[key] is not JsonValue value || !value.TryGetValue<string>(out var text)) throw Invalid(); return text; }
    private static T Number<T>(JsonObject node, string key)
    { if (node[key] is not JsonValue value || !value.TryGetValue<T>(out var result)) throw Invalid(); return result; }
    private static ArgumentException Invalid() => new(
        "Invalid, stale or inconsistent archive exchange-update facts.");
}
