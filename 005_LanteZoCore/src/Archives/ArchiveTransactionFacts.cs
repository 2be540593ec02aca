/*
 * Holds the facts of one archive write transaction as an immutable, validated snapshot that moves
 * from reservation through rebuilding, finalizing, verifying, publishing, reconciling and cleaning
 * to an end state. Every instance is built by the private constructor, which checks each field and
 * every cross-field rule for the record's schema version and then caps the serialized size. The
 * Bind and Advance methods produce the next snapshot at the current schema with Sequence + 1.
 * ValidateAfter checks that a snapshot is a legal successor of the previous one, with evidence
 * already recorded kept unchanged. ToJson and Parse round-trip the record with an exact key set
 * per version, so an older record is rebuilt under its own version's rules.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace LanteZo.Core.Archives;

/// <summary>Versioned, bounded reservation and completion facts for one archive transaction.</summary>
public sealed class ArchiveTransactionFacts
{
    /// <summary>
    /// Every instance made through the public constructor or a Bind/Advance method carries this
    /// version. Parse accepts versions 1 through this value, and rules below switch on the
    /// thresholds 2, 3, 4 and 5.
    /// </summary>
    public const int SchemaVersion = 5;
    /// <summary>
    /// Caps unresolved artifacts at 16 inclusive and sidecars at fewer than 16. It also enters the
    /// lower-bound formula for finalized origin evidence.
    /// </summary>
    public const int MaxArtifacts = 16;
    /// <summary>
    /// Sequence must lie in 1..64 and each Bind/Advance step adds one, so a transaction can record
    /// at most 64 snapshots.
    /// </summary>
    public const int MaxTransitions = 64;

    /// <summary>
    /// Must be non-empty, and ValidateAfter requires it to stay equal across all snapshots of one
    /// transaction.
    /// </summary>
    public Guid Nonce { get; }
    /// <summary>
    /// The schema version the record was written or parsed with. It decides which JSON keys exist,
    /// and whether the Finalizing phase, sidecars and the CreationMetadata role are allowed.
    /// </summary>
    public int RecordVersion { get; }
    public int Sequence { get; }
    public ArchiveWriteProfile Profile { get; }
    public ArchiveTransactionPhase Phase { get; }
    public string ArchivePath { get; }
    public string ParentIdentity { get; }
    /// <summary>
    /// Null marks a new-file creation. Non-null marks an update, which later needs a retained path
    /// and, once committed or rolled back, a matching retired object.
    /// </summary>
    public ArchiveObjectVersion Original { get; }
    public string StagePath { get; }
    /// <summary>
    /// May be null only from version 3, and only while Reserved or NeedsReview. BindCreatedStage
    /// fills it in later.
    /// </summary>
    public string StageIdentity { get; }
    /// <summary>
    /// Lies in 0..80 GiB. Neither the verified nor the finalized stage length may exceed it.
    /// </summary>
    public long StageMaximumLength { get; }
    /// <summary>
    /// Fixed at reservation. ValidateAfter compares sidecars by index, so their count and order
    /// must stay the same in every later snapshot.
    /// </summary>
    public ReadOnlyCollection<ArchiveSidecarFacts> Sidecars { get; }
    public ArchiveObjectVersion VerifiedStage { get; }
    /// <summary>
    /// When the public constructor gets no value, it defaults to the verified stage.
    /// </summary>
    public ArchiveObjectVersion FinalizedStage { get; }
    public string RetainedPath { get; }
    public string ManifestPath { get; }
    public ArchiveObjectVersion Manifest { get; }
    public string OriginEvidencePath { get; }
    public string OriginEvidenceIdentity { get; }
    /// <summary>
    /// Present exactly when OriginEvidencePath and OriginEvidenceIdentity are present.
    /// </summary>
    public int? OriginEvidenceSources { get; }
    public ArchiveObjectVersion OriginEvidence { get; }
    public string SecuritySnapshotSha256 { get; }
    public ArchiveObjectVersion Published { get; }
    public ArchiveObjectVersion Retired { get; }
    /// <summary>
    /// Up to 16 distinct absolute paths. The list must be empty in a resolved phase and non-empty
    /// for CommittedWithRetainedArtifacts.
    /// </summary>
    public ReadOnlyCollection<string> UnresolvedArtifacts { get; }
    /// <summary>
    /// CommittedWithRetainedArtifacts and NeedsReview are not counted as resolved, so ValidateAfter
    /// still lets an unresolved snapshot move into NeedsReview.
    /// </summary>
    public bool IsResolved =>
        Phase is ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.NotCommitted or ArchiveTransactionPhase.RolledBack;

    /// <summary>
    /// Always stamps SchemaVersion and forwards to the private constructor. An omitted
    /// finalizedStage falls back to verifiedStage. The default stage bound is 80 × 1024³ =
    /// 85,899,345,920 bytes.
    /// </summary>
    public ArchiveTransactionFacts(
        Guid nonce,
        int sequence,
        ArchiveWriteProfile profile,
        ArchiveTransactionPhase phase,
        string archivePath,
        string parentIdentity,
        ArchiveObjectVersion original,
        string stagePath,
        string stageIdentity,
        ArchiveObjectVersion verifiedStage = null,
        string retainedPath = null,
        string manifestPath = null,
        ArchiveObjectVersion manifest = null,
        string securitySnapshotSha256 = null,
        ArchiveObjectVersion published = null,
        ArchiveObjectVersion retired = null,
        IReadOnlyList<string> unresolvedArtifacts = null,
        string originEvidencePath = null,
        string originEvidenceIdentity = null,
        int? originEvidenceSources = null,
        ArchiveObjectVersion originEvidence = null,
        long stageMaximumLength = 80L * 1024 * 1024 * 1024,
        IReadOnlyList<ArchiveSidecarFacts> sidecars = null,
        ArchiveObjectVersion finalizedStage = null)
        : this(
            SchemaVersion,
            nonce,
            sequence,
            profile,
            phase,
            archivePath,
            parentIdentity,
            original,
            stagePath,
            stageIdentity,
            verifiedStage,
            retainedPath,
            manifestPath,
            manifest,
            securitySnapshotSha256,
            published,
            retired,
            unresolvedArtifacts,
            originEvidencePath,
            originEvidenceIdentity,
            originEvidenceSources,
            originEvidence,
            stageMaximumLength,
            sidecars,
            finalizedStage ?? verifiedStage)
    {
    }

    /// <summary>
    /// Takes an explicit recordVersion so that Parse can rebuild older records under their own
    /// rules. All checks run before any property is set, and the final step rejects records whose
    /// JSON form is over budget.
    /// </summary>
    private ArchiveTransactionFacts(
        int recordVersion,
        Guid nonce,
        int sequence,
        ArchiveWriteProfile profile,
        ArchiveTransactionPhase phase,
        string archivePath,
        string parentIdentity,
        ArchiveObjectVersion original,
        string stagePath,
        string stageIdentity,
        ArchiveObjectVersion verifiedStage,
        string retainedPath,
        string manifestPath,
        ArchiveObjectVersion manifest,
        string securitySnapshotSha256,
        ArchiveObjectVersion published,
        ArchiveObjectVersion retired,
        IReadOnlyList<string> unresolvedArtifacts,
        string originEvidencePath,
        string originEvidenceIdentity,
        int? originEvidenceSources,
        ArchiveObjectVersion originEvidence,
        long stageMaximumLength,
        IReadOnlyList<ArchiveSidecarFacts> sidecars,
        ArchiveObjectVersion finalizedStage)
    {
        // Versions outside 1..SchemaVersion are rejected, so for example a record with v = 0 or v
        // = 6 never gets built.
        if (recordVersion is < 1 or > SchemaVersion)
            throw new ArgumentException("Unsupported archive transaction schema.");
        // The Finalizing phase exists only from version 4 onward.
        if (recordVersion < 4 && phase == ArchiveTransactionPhase.Finalizing)
            throw new ArgumentException("This archive phase is not part of the recorded schema.");
        // Enum.IsDefined rejects integers cast to the phase type that are not named members.
        if (nonce == Guid.Empty || sequence is < 1 or > MaxTransitions || !Enum.IsDefined(phase))
            throw new ArgumentException("The archive transaction phase or sequence is invalid.");
        ArgumentNullException.ThrowIfNull(profile);
        ValidatePath(archivePath);
        // The parent identity is required: it must be non-empty, at most 4096 characters, and
        // contain no NUL.
        ValidateText(parentIdentity, 4096);
        ValidatePath(stagePath);
        if (stageIdentity is not null)
            ValidateText(stageIdentity, 4096);
        // When verifiedStage is null, the lifted comparison yields false, so only a present
        // verified stage is held to the bound.
        if (stageMaximumLength is < 0 or > 80L * 1024 * 1024 * 1024
            || verifiedStage?.Length > stageMaximumLength)
            throw new ArgumentException("The stage exceeds its reserved physical bound.");
        // Before version 3, every record needs a stage identity. From version 3 on, a missing
        // identity is allowed only before the stage is bound (Reserved) or in NeedsReview.
        if (stageIdentity is null && (recordVersion < 3 || phase is not ArchiveTransactionPhase.Reserved and not ArchiveTransactionPhase.NeedsReview))
            throw new ArgumentException("A stage without recorded identity must remain reserved or require review.");
        // Paths are compared ordinally here and below, so paths that differ only in case count as
        // distinct.
        if (string.Equals(archivePath, stagePath, StringComparison.Ordinal))
            throw new ArgumentException("The stage cannot be the archive.");
        // Skipped for a creation, because there is no original to compare against.
        if (original is not null && original.Identity == stageIdentity)
            throw new ArgumentException("The stage cannot alias the original object.");
        if (verifiedStage is not null && verifiedStage.Identity != stageIdentity)
            throw new ArgumentException("The verified stage is a different object.");
        // The finalized stage must be the same object as the stage, fit its bound, and, when a
        // verified stage exists, equal it under ArchiveObjectVersion's == operator.
        if (finalizedStage is not null)
        {
            if (finalizedStage.Identity != stageIdentity
                || finalizedStage.Length > stageMaximumLength
                || verifiedStage is not null && finalizedStage != verifiedStage)
                throw new ArgumentException("The finalized stage differs from its reserved or verified object and bytes.");
        }
        // The retained name must differ from both the archive path and the stage path.
        if (retainedPath is not null)
        {
            ValidatePath(retainedPath);
            if (retainedPath == archivePath || retainedPath == stagePath)
                throw new ArgumentException("The retained name is not distinct.");
        }
        // The manifest path and the manifest version must be both present or both absent.
        if ((manifestPath is null) != (manifest is null))
            throw new ArgumentException("Manifest evidence is incomplete.");
        if (manifestPath is not null)
        {
            ValidatePath(manifestPath);
            // A manifest may not reuse any earlier path and is capped at 128 × 1024² = 134,217,728
            // bytes.
            if (manifestPath == archivePath || manifestPath == stagePath
                || manifestPath == retainedPath || manifest.Length > 128L * 1024 * 1024)
                throw new ArgumentException("Manifest evidence is invalid.");
            // The manifest identity may not equal the identity of the stage or of the original.
            if (manifest.Identity == stageIdentity || manifest.Identity == original?.Identity)
                throw new ArgumentException("The manifest cannot alias an archive object.");
        }
        // The origin path, identity and source count must be all present or all absent. A
        // finalized version is allowed only once that reservation exists.
        if ((originEvidencePath is null) != (originEvidenceIdentity is null)
            || (originEvidencePath is null) != !originEvidenceSources.HasValue
            || originEvidence is not null && originEvidencePath is null)
            throw new ArgumentException("Origin evidence reservation is incomplete.");
        if (originEvidencePath is not null)
        {
            ValidatePath(originEvidencePath);
            ValidateText(originEvidenceIdentity, 4096);
            // For an update, the source count must lie in 1..100,001. For a creation, it must lie
            // in 0..100,000. For example, an update that records 0 sources is rejected.
            if (originEvidencePath == archivePath || originEvidencePath == stagePath
                || originEvidencePath == retainedPath || originEvidencePath == manifestPath
                || originEvidenceIdentity == stageIdentity
                || originEvidenceIdentity == original?.Identity
                || originEvidenceIdentity == manifest?.Identity
                || originEvidenceSources < (original is null ? 0 : 1)
                || originEvidenceSources > 100_000 + (original is null ? 0 : 1))
                throw new ArgumentException("Origin evidence reservation aliases an archive artifact or exceeds its scope.");
            // The finalized evidence must be the reserved identity. Its length must be at least a
            // floor that grows by 61 bytes per source and with the profile encoding length, and at
            // most 128 MiB. The .Value call is reached only after the block above has made the
            // count present.
            if (originEvidence is not null)
                if (originEvidence.Identity != originEvidenceIdentity
                    || originEvidence.Length < 52 + ArchiveWriteProfileEncoding.Length(profile)
                        - MaxArtifacts + 61L * originEvidenceSources.Value
                    || originEvidence.Length > 128L * 1024 * 1024)
                    throw new ArgumentException("Finalized origin evidence is a different or unsupported object.");
        }
        // Only the digest format is checked, through ArchiveWritePolicy.ValidateDigest.
        if (securitySnapshotSha256 is not null)
            ArchiveWritePolicy.ValidateDigest(securitySnapshotSha256);
        // Every phase from ReadyToPublish onward, plus RolledBack, needs the full publication
        // evidence. NeedsReview and NotCommitted are excluded.
        bool requiresPublicationEvidence = phase is ArchiveTransactionPhase.ReadyToPublish
            or ArchiveTransactionPhase.Publishing or ArchiveTransactionPhase.Reconciling
            or ArchiveTransactionPhase.Cleaning or ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.CommittedWithRetainedArtifacts
            or ArchiveTransactionPhase.RolledBack;
        // Origin evidence is required only from version 2. A retained path is required only when
        // an original exists to be moved aside.
        if (requiresPublicationEvidence && (verifiedStage is null || manifest is null || securitySnapshotSha256 is null
            || (recordVersion >= 2 && originEvidence is null)
            || (original is not null && retainedPath is null)))
            throw new ArgumentException("Publication requires complete verified stage, manifest, origin evidence, security and retention facts.");
        // Cleaning and the committed phases need an observed publication. An update additionally
        // needs an observed retired object.
        if (phase is ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.CommittedWithRetainedArtifacts
                    or ArchiveTransactionPhase.Cleaning)
            if (published is null || original is not null && retired is null)
                throw new ArgumentException("A committed archive requires actual publication and retired-object facts.");
        // When both are known, the published object must equal the verified stage under
        // ArchiveObjectVersion's == operator.
        if (published is not null && verifiedStage is not null && published != verifiedStage)
            throw new ArgumentException("The publication is not the verified stage object and bytes.");
        if (retired is not null && original is null)
            throw new ArgumentException("A creation cannot retire an original.");
        // Phases before publication may record neither a published nor a retired object.
        if (phase is ArchiveTransactionPhase.Reserved or ArchiveTransactionPhase.Rebuilding
                    or ArchiveTransactionPhase.Verifying or ArchiveTransactionPhase.ReadyToPublish
                    or ArchiveTransactionPhase.NotCommitted or ArchiveTransactionPhase.Finalizing
            && (published is not null || retired is not null))
            throw new ArgumentException("Publication observations cannot precede publication.");
        // A committed update must have retired exactly the recorded original. For a creation,
        // retired is already forced to be absent by the check above.
        if (phase is ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.CommittedWithRetainedArtifacts
            && original != retired)
            throw new ArgumentException("A committed update must reconcile the exact original object and bytes.");
        // Rollback applies only to updates, and needs the retired original recorded.
        if (phase == ArchiveTransactionPhase.RolledBack && (original is null || retired is null))
            throw new ArgumentException("Rollback requires actual retired-original evidence.");
        // A null list is treated as empty.
        unresolvedArtifacts ??= Array.Empty<string>();
        if (unresolvedArtifacts.Count > MaxArtifacts)
            throw new ArgumentException("Too many unresolved archive artifacts.");
        // Elements are copied into a private array, so later changes to the caller's list do not
        // reach the record.
        var paths = new string[unresolvedArtifacts.Count];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < paths.Length; i++)
        {
            string path = unresolvedArtifacts[i];
            ValidatePath(path);
            // Duplicates are detected ordinally, so two paths that differ only in case are both
            // kept.
            if (!seen.Add(path))
                throw new ArgumentException("Duplicate unresolved archive artifact.");
            paths[i] = path;
        }

        // After the loop, seen.Count equals the number of artifacts, because every duplicate has
        // already thrown.
        if ((phase is ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.NotCommitted or ArchiveTransactionPhase.RolledBack) && seen.Count != 0)
            throw new ArgumentException("A resolved transaction cannot have unresolved artifacts.");
        if (phase == ArchiveTransactionPhase.CommittedWithRetainedArtifacts && seen.Count == 0)
            throw new ArgumentException("A cleanup warning must name its retained artifacts.");
        // A null list is treated as no sidecars.
        sidecars ??= Array.Empty<ArchiveSidecarFacts>();
        // At most 15 sidecars are allowed, and none before version 4.
        if (sidecars.Count >= MaxArtifacts || recordVersion < 4 && sidecars.Count != 0)
            throw new ArgumentException("Too many or unsupported archive sidecars.");
        // Copying to an array freezes the set. It is also what Sidecars wraps.
        ArchiveSidecarFacts[] sidecarsArray = sidecars.ToArray();
        var sidecarRoles = new HashSet<ArchiveSidecarRole>();
        // Seeding these sets with the archive, stage and retained paths, and with the stage and
        // original identities, makes any sidecar that reuses one of them fail the Add checks
        // below.
        var sidecarPaths = new HashSet<string>(StringComparer.Ordinal)
        {
            archivePath,
            stagePath,
        };
        var sidecarIdentities = new HashSet<string>(StringComparer.Ordinal);
        if (retainedPath is not null)
            sidecarPaths.Add(retainedPath);
        if (stageIdentity is not null)
            sidecarIdentities.Add(stageIdentity);
        if (original is not null)
            sidecarIdentities.Add(original.Identity);
        foreach (ArchiveSidecarFacts sidecar in sidecarsArray)
        {
            if (sidecar is null)
                throw new ArgumentException("An archive sidecar reservation is missing.");
            // The CreationMetadata role exists only from version 5.
            if (recordVersion < 5 && sidecar.Role == ArchiveSidecarRole.CreationMetadata)
                throw new ArgumentException("This sidecar role is not part of the recorded schema.");
            // A CreationMetadata sidecar that already has an identity needs a verified stage,
            // unless the transaction is in NeedsReview.
            if (sidecar.Role == ArchiveSidecarRole.CreationMetadata
                && phase != ArchiveTransactionPhase.NeedsReview
                && sidecar.Identity is not null
                && verifiedStage is null)
                throw new ArgumentException("Creation metadata cannot be created before fresh stage verification.");
            // Each role may appear once and each path once. Each non-null identity must also be
            // unique across the sidecars and the seeded identities.
            if (!sidecarRoles.Add(sidecar.Role) || !sidecarPaths.Add(sidecar.Path)
                || sidecar.Identity is not null && !sidecarIdentities.Add(sidecar.Identity))
                throw new ArgumentException("Archive sidecars have duplicate roles or alias another transaction object.");
            // An origin-evidence sidecar uses the same source-count range as the record's origin
            // fields: 1..100,001 for an update and 0..100,000 for a creation.
            if (sidecar.Role == ArchiveSidecarRole.OriginEvidence
                && (sidecar.OriginSources < (original is null ? 0 : 1)
                    || sidecar.OriginSources > 100_000 + (original is null ? 0 : 1)))
                throw new ArgumentException("The sidecar lacks the original archive's provenance scope.");
            // Outside Reserved and NeedsReview, every sidecar must have a version. VerifiedOutput
            // and CreationMetadata are the exception: they need one only once publication evidence
            // is required. For example, a VerifiedOutput sidecar may still lack a version while
            // Verifying.
            bool mustBeResolved = phase is not ArchiveTransactionPhase.Reserved
                and not ArchiveTransactionPhase.NeedsReview
                && (sidecar.Role is not ArchiveSidecarRole.VerifiedOutput
                    and not ArchiveSidecarRole.CreationMetadata
                    || requiresPublicationEvidence);
            if (mustBeResolved && sidecar.Version is null)
                throw new ArgumentException("A transaction cannot advance before its required sidecars are sealed.");
            // In Committed, NotCommitted or RolledBack, every sidecar must have an identity.
            if (phase is ArchiveTransactionPhase.Committed
                    or ArchiveTransactionPhase.NotCommitted
                    or ArchiveTransactionPhase.RolledBack
                && sidecar.Identity is null)
                throw new ArgumentException("An unknown sidecar must remain available for review.");
        }
        // The cross-checks below apply only to records that reserved sidecars, which means version
        // 4 or later.
        if (sidecarsArray.Length != 0)
        {
            // Roles are already unique, so SingleOrDefault finds at most one match and does not
            // throw.
            ArchiveSidecarFacts metadata = sidecarsArray.SingleOrDefault(
                static s => s.Role == ArchiveSidecarRole.CreationMetadata);
            // Creation metadata may appear only when there is no original.
            if (metadata is not null && original is not null)
                throw new ArgumentException("Creation metadata cannot authorize an update.");
            // From version 5, a creation that reaches the publication phases must have a sealed
            // metadata sidecar whose Sha256 equals the security snapshot digest.
            if (recordVersion >= 5 && original is null && requiresPublicationEvidence
                && (metadata?.Version is null || securitySnapshotSha256 != metadata.Version.Sha256))
                throw new ArgumentException("New-file publication requires the sealed reserved creation-metadata evidence.");
            // With sidecars, Verifying and every publication phase need a recorded finalized
            // stage.
            if ((phase == ArchiveTransactionPhase.Verifying || requiresPublicationEvidence) && finalizedStage is null)
                throw new ArgumentException("Fresh verification requires a recorded finalized native stage version.");
            if (verifiedStage is not null)
            {
                // Once the stage is verified, the VerifiedOutput sidecar must already carry a
                // version.
                if (sidecarsArray.Any(static s => s.Role == ArchiveSidecarRole.VerifiedOutput && s.Version is null))
                    throw new ArgumentException("Verified stage evidence requires its reserved observed manifest.");
            }
            ArchiveSidecarFacts manifestSidecar = sidecarsArray.SingleOrDefault(
                static s => s.Role == ArchiveSidecarRole.ExpectedOutput);
            // The manifest fields must mirror the ExpectedOutput sidecar. The path appears only
            // once that sidecar has a version. With no such sidecar, both fields must be null.
            if (manifest != manifestSidecar?.Version
                || manifestPath != (manifestSidecar?.Version is null ? null : manifestSidecar.Path))
                throw new ArgumentException("Final manifest evidence differs from its reserved sidecar.");
            ArchiveSidecarFacts originSidecar = sidecarsArray.SingleOrDefault(
                static s => s.Role == ArchiveSidecarRole.OriginEvidence);
            // The origin fields must mirror the OriginEvidence sidecar. Path and source count
            // appear once the sidecar has an identity, and the version must match that sidecar's
            // version.
            if (originEvidence != originSidecar?.Version
                || originEvidencePath != (originSidecar?.Identity is null ? null : originSidecar.Path)
                || originEvidenceIdentity != originSidecar?.Identity
                || originEvidenceSources != (originSidecar?.Identity is null ? null : originSidecar.OriginSources))
                throw new ArgumentException("Provenance evidence differs from its reserved sidecar.");
        }
        // Properties are set only after every check has passed, because ToJson below reads them.
        RecordVersion = recordVersion;
        Nonce = nonce;
        Sequence = sequence;
        Profile = profile;
        Phase = phase;
        ArchivePath = archivePath;
        ParentIdentity = parentIdentity;
        Original = original;
        StagePath = stagePath;
        StageIdentity = stageIdentity;
        StageMaximumLength = stageMaximumLength;
        VerifiedStage = verifiedStage;
        FinalizedStage = finalizedStage;
        RetainedPath = retainedPath;
        ManifestPath = manifestPath;
        Manifest = manifest;
        OriginEvidencePath = originEvidencePath;
        OriginEvidenceIdentity = originEvidenceIdentity;
        OriginEvidenceSources = originEvidenceSources;
        OriginEvidence = originEvidence;
        SecuritySnapshotSha256 = securitySnapshotSha256;
        Published = published;
        Retired = retired;
        // Read-only wrappers over the private arrays keep the collections unchangeable from
        // outside.
        UnresolvedArtifacts = Array.AsReadOnly(paths);
        Sidecars = Array.AsReadOnly(sidecarsArray);
        // The compact JSON form is encoded as UTF-8 and its byte count compared with a fixed
        // budget. ArchiveWriteBudget.Limit supplies the exception to throw.
        if (Encoding.UTF8.GetByteCount(ToJson().ToJsonString()) > 4_194_294)
            throw ArchiveWriteBudget.Limit();
    }

    /// <summary>
    /// maxChars counts UTF-16 code units. Null, empty, over-long and NUL-containing text is
    /// rejected first. Then the text is encoded with ArchiveWritePolicy.Utf8, and any
    /// EncoderFallbackException raised there becomes an ArgumentException.
    /// </summary>
    internal static void ValidateText(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || text.Length > maxChars || text.IndexOf('\0') >= 0)
            throw new ArgumentException("An archive transaction field is empty or too long.");
        try
        {
            _ = ArchiveWritePolicy.Utf8.GetByteCount(text);
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException("An archive transaction field is not exact UTF-8.");
        }
    }

    /// <summary>
    /// Allows up to 32,000 characters, and requires a fully qualified path. For example, "C:\a" or
    /// "/a" passes, while "a\b", or "C:a" on Windows, fails.
    /// </summary>
    internal static void ValidatePath(string path)
    {
        ValidateText(path, 32_000);
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("An archive transaction path must be absolute.");
    }

    /// <summary>
    /// Checks that this snapshot may follow previous. With no previous snapshot, it must be the
    /// first record: sequence 1 in Reserved.
    /// </summary>
    internal void ValidateAfter(ArchiveTransactionFacts previous)
    {
        if (previous is null)
        {
            if (Sequence != 1 || Phase != ArchiveTransactionPhase.Reserved)
                throw new ArgumentException("An archive transaction must start with reservation.");
            return;
        }
        // The sidecar count is fixed, and sidecars are paired by index.
        if (Sidecars.Count != previous.Sidecars.Count)
            throw new ArgumentException("The initial sidecar reservation set is immutable.");
        // Counts the evidence recorded in this step: 1 if the stage identity was just bound, plus
        // each sidecar's AdvancesFrom result.
        int identityAdvances = previous.StageIdentity is null && StageIdentity is not null ? 1 : 0;
        for (int i = 0; i < Sidecars.Count; i++)
            identityAdvances += Sidecars[i].AdvancesFrom(previous.Sidecars[i]);
        // From version 4, a step that records new identity or version evidence must keep the phase
        // unchanged. Evidence and phase changes therefore happen in separate snapshots.
        if (RecordVersion >= 4 && identityAdvances != 0 && Phase != previous.Phase)
            throw new ArgumentException("Artifact identity/version evidence must be recorded before changing preparation phase.");
        // With sidecars, a finalized stage may first appear only on Finalizing→Verifying. A
        // verified stage may first appear only on Verifying→Verifying.
        if (Sidecars.Count != 0 && (previous.FinalizedStage is null && FinalizedStage is not null
            && (previous.Phase != ArchiveTransactionPhase.Finalizing
                || Phase != ArchiveTransactionPhase.Verifying)
            || previous.VerifiedStage is null && VerifiedStage is not null
            && (previous.Phase != ArchiveTransactionPhase.Verifying
                || Phase != ArchiveTransactionPhase.Verifying)))
            throw new ArgumentException("Finalized or verified stage evidence was recorded in the wrong preparation transition.");
        // True when exactly one item advanced, the stage identity stayed the same, and every
        // changed sidecar is either VerifiedOutput before verification or CreationMetadata after
        // it.
        bool stageRecordAdvances = identityAdvances == 1
            && previous.StageIdentity == StageIdentity
            && Sidecars
                .Where((s, i) => s != previous.Sidecars[i])
                .All(s => s.Role == ArchiveSidecarRole.VerifiedOutput && previous.VerifiedStage is null
                    || s.Role == ArchiveSidecarRole.CreationMetadata && previous.VerifiedStage is not null);
        // Fixed fields must match and Sequence must go up by exactly one. Each optional fact may
        // change from absent to present but, once present, must stay equal.
        bool common = RecordVersion == previous.RecordVersion
            && Nonce == previous.Nonce
            && Sequence == previous.Sequence + 1
            && Profile == previous.Profile
            && ArchivePath == previous.ArchivePath
            && ParentIdentity == previous.ParentIdentity
            && Original == previous.Original
            && StagePath == previous.StagePath
            && StageMaximumLength == previous.StageMaximumLength
            && (previous.StageIdentity is null || StageIdentity == previous.StageIdentity)
            && (previous.RetainedPath is null || RetainedPath == previous.RetainedPath)
            && (previous.VerifiedStage is null || VerifiedStage == previous.VerifiedStage)
            && (previous.FinalizedStage is null || FinalizedStage == previous.FinalizedStage)
            && (previous.Manifest is null || Manifest == previous.Manifest && ManifestPath == previous.ManifestPath)
            && (previous.OriginEvidencePath is null || OriginEvidencePath == previous.OriginEvidencePath
                && OriginEvidenceIdentity == previous.OriginEvidenceIdentity
                && OriginEvidenceSources == previous.OriginEvidenceSources)
            && (previous.OriginEvidence is null || OriginEvidence == previous.OriginEvidence)
            && (previous.SecuritySnapshotSha256 is null || SecuritySnapshotSha256 == previous.SecuritySnapshotSha256)
            && (previous.Published is null || Published == previous.Published)
            && (previous.Retired is null || Retired == previous.Retired);
        if (!common)
            throw new ArgumentException("Archive transaction evidence changed or a transition is missing.");
        // NeedsReview may follow any unresolved phase except CommittedWithRetainedArtifacts and
        // NeedsReview itself. Otherwise the previous phase decides which moves are allowed.
        // Reserved may repeat only from version 3 with exactly one advance. Rebuilding may go to
        // Verifying only without sidecars, and to Finalizing from version 4. Verifying may repeat
        // from version 4 to record one sidecar or the verified stage. The resolved phases and
        // CommittedWithRetainedArtifacts have no successor.
        bool valid = Phase == ArchiveTransactionPhase.NeedsReview
            ? !previous.IsResolved
                && previous.Phase is not ArchiveTransactionPhase.CommittedWithRetainedArtifacts
                    and not ArchiveTransactionPhase.NeedsReview
            : previous.Phase switch
            {
                ArchiveTransactionPhase.Reserved => Phase == ArchiveTransactionPhase.Reserved
                    ? RecordVersion >= 3 && identityAdvances == 1
                    : Phase == ArchiveTransactionPhase.Rebuilding || Phase == ArchiveTransactionPhase.NotCommitted,
                ArchiveTransactionPhase.Rebuilding => Phase == ArchiveTransactionPhase.Verifying
                    ? Sidecars.Count == 0
                    : Phase == ArchiveTransactionPhase.Finalizing
                        ? RecordVersion >= 4
                        : Phase == ArchiveTransactionPhase.NotCommitted,
                ArchiveTransactionPhase.Finalizing => Phase == ArchiveTransactionPhase.Verifying
                    ? RecordVersion >= 4
                    : Phase == ArchiveTransactionPhase.NotCommitted,
                ArchiveTransactionPhase.Verifying => Phase == ArchiveTransactionPhase.Verifying
                    ? RecordVersion >= 4 && (stageRecordAdvances && VerifiedStage == previous.VerifiedStage
                        || identityAdvances == 0 && previous.VerifiedStage is null && VerifiedStage is not null)
                    : Phase == ArchiveTransactionPhase.ReadyToPublish || Phase == ArchiveTransactionPhase.NotCommitted,
                ArchiveTransactionPhase.ReadyToPublish => Phase == ArchiveTransactionPhase.Publishing
                    || Phase == ArchiveTransactionPhase.NotCommitted,
                ArchiveTransactionPhase.Publishing => Phase == ArchiveTransactionPhase.Reconciling
                    || Phase == ArchiveTransactionPhase.NotCommitted,
                ArchiveTransactionPhase.Reconciling => Phase == ArchiveTransactionPhase.Cleaning
                    || Phase == ArchiveTransactionPhase.RolledBack,
                ArchiveTransactionPhase.Cleaning => Phase is ArchiveTransactionPhase.Committed
                    or ArchiveTransactionPhase.CommittedWithRetainedArtifacts,
                _ => false,
            };
        // Every illegal move raises this same exception.
        if (!valid)
            throw new ArgumentException("The archive transaction transition is invalid.");
    }

    /// <summary>
    /// Absent values are written as JSON null, not left out, so the key set always matches the one
    /// Parse expects for the version. The nonce uses the "N" format (32 hex digits, no hyphens).
    /// The phase is written as its enum name.
    /// </summary>
    internal JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["t"] = "archive-transaction",
            ["v"] = RecordVersion,
            ["nonce"] = Nonce.ToString("N"),
            ["sequence"] = Sequence,
            ["profile"] = ArchiveWriteProfileEncoding.ToJson(Profile),
            ["phase"] = Phase.ToString(),
            ["archive"] = ArchivePath,
            ["parent"] = ParentIdentity,
            ["original"] = VersionJson(Original),
            ["stage"] = StagePath,
            ["stageIdentity"] = StageIdentity,
            ["verified"] = VersionJson(VerifiedStage),
            ["retained"] = RetainedPath,
            ["manifestPath"] = ManifestPath,
            ["manifest"] = VersionJson(Manifest),
            ["security"] = SecuritySnapshotSha256,
            ["published"] = VersionJson(Published),
            ["retired"] = VersionJson(Retired),
            ["unresolved"] = new JsonArray(UnresolvedArtifacts.Select(p => (JsonNode)JsonValue.Create(p)).ToArray()),
        };
        // Origin keys are written from version 2, the stage bound from version 3, and sidecars and
        // the finalized stage from version 4. This is the same order in which Parse adds them.
        if (RecordVersion >= 2)
        {
            json["originPath"] = OriginEvidencePath;
            json["originIdentity"] = OriginEvidenceIdentity;
            json["originSources"] = OriginEvidenceSources;
            json["originEvidence"] = VersionJson(OriginEvidence);
        }
        if (RecordVersion >= 3)
            json["stageMaximum"] = StageMaximumLength;
        if (RecordVersion >= 4)
            json["sidecars"] = new JsonArray(Sidecars.Select(s => (JsonNode)new JsonObject
            {
                // The role is stored as its integer value, and ParseSidecars casts it back.
                ["role"] = (int)s.Role,
                ["path"] = s.Path,
                ["maximum"] = s.MaximumLength,
                ["identity"] = s.Identity,
                ["version"] = VersionJson(s.Version),
                ["sources"] = s.OriginSources,
            }).ToArray());
        if (RecordVersion >= 4)
            json["finalized"] = VersionJson(FinalizedStage);
        return json;
    }

    /// <summary>
    /// Allowed only on a current-schema Reserved snapshot with no stage identity. It returns a
    /// Reserved snapshot at Sequence + 1, which matches ValidateAfter's single-advance
    /// Reserved→Reserved rule. The constructor re-checks the identity text and that it does not
    /// alias the original.
    /// </summary>
    internal ArchiveTransactionFacts BindCreatedStage(string identity)
    {
        if (RecordVersion != SchemaVersion || Phase != ArchiveTransactionPhase.Reserved || StageIdentity is not null)
            throw new InvalidOperationException("Only a fresh stage reservation can record its created identity.");
        return new ArchiveTransactionFacts(
            Nonce,
            Sequence + 1,
            Profile,
            Phase,
            ArchivePath,
            ParentIdentity,
            Original,
            StagePath,
            identity,
            VerifiedStage,
            RetainedPath,
            ManifestPath,
            Manifest,
            SecuritySnapshotSha256,
            Published,
            Retired,
            UnresolvedArtifacts,
            OriginEvidencePath,
            OriginEvidenceIdentity,
            OriginEvidenceSources,
            OriginEvidence,
            StageMaximumLength,
            Sidecars,
            FinalizedStage);
    }

    /// <summary>
    /// In Reserved, any role may be recorded. In Verifying, only VerifiedOutput before the stage is
    /// verified, or CreationMetadata after it. The phase is kept, and the new sidecar must advance
    /// its reserved counterpart by exactly one.
    /// </summary>
    internal ArchiveTransactionFacts BindSidecar(ArchiveSidecarFacts sidecar)
    {
        if (RecordVersion != SchemaVersion || (Phase != ArchiveTransactionPhase.Reserved
            && (Phase != ArchiveTransactionPhase.Verifying
                || sidecar.Role != ArchiveSidecarRole.VerifiedOutput && sidecar.Role != ArchiveSidecarRole.CreationMetadata
                || sidecar.Role == ArchiveSidecarRole.VerifiedOutput && VerifiedStage is not null
                || sidecar.Role == ArchiveSidecarRole.CreationMetadata && VerifiedStage is null)))
            throw new InvalidOperationException("The transaction is not reserving sidecars.");
        // Working on a copy leaves this instance's sidecars untouched.
        var list = Sidecars.ToArray();
        // Roles are unique, so at most one reserved slot matches. A role that was never reserved
        // gives -1 and is rejected.
        int index = Array.FindIndex(list, s => s.Role == sidecar.Role);
        if (index < 0 || sidecar.AdvancesFrom(list[index]) != 1)
            throw new ArgumentException("A single reserved sidecar advance is required.");
        list[index] = sidecar;
        // The manifest and origin fields are derived again from the updated sidecars in the same
        // way as the constructor's mirror checks, so those checks hold.
        ArchiveSidecarFacts manifestSidecar = list.SingleOrDefault(s => s.Role == ArchiveSidecarRole.ExpectedOutput);
        ArchiveSidecarFacts originSidecar = list.SingleOrDefault(s => s.Role == ArchiveSidecarRole.OriginEvidence);
        return new ArchiveTransactionFacts(
            Nonce,
            Sequence + 1,
            Profile,
            Phase,
            ArchivePath,
            ParentIdentity,
            Original,
            StagePath,
            StageIdentity,
            VerifiedStage,
            RetainedPath,
            manifestSidecar?.Version is null ? null : manifestSidecar.Path,
            manifestSidecar?.Version,
            SecuritySnapshotSha256,
            Published,
            Retired,
            UnresolvedArtifacts,
            originSidecar?.Identity is null ? null : originSidecar.Path,
            originSidecar?.Identity,
            originSidecar?.Identity is null ? null : originSidecar.OriginSources,
            originSidecar?.Version,
            StageMaximumLength,
            list,
            FinalizedStage);
    }

    /// <summary>
    /// Allows only Reserved→Rebuilding, Rebuilding→Finalizing, Finalizing→Verifying and
    /// Verifying→Verifying. Null arguments keep the current verified and finalized stages.
    /// </summary>
    internal ArchiveTransactionFacts AdvancePreparation(
        ArchiveTransactionPhase phase,
        ArchiveObjectVersion verifiedStage = null,
        ArchiveObjectVersion finalizedStage = null)
    {
        if (RecordVersion != SchemaVersion || !(
            Phase == ArchiveTransactionPhase.Reserved && phase == ArchiveTransactionPhase.Rebuilding
            || Phase == ArchiveTransactionPhase.Rebuilding && phase == ArchiveTransactionPhase.Finalizing
            || Phase == ArchiveTransactionPhase.Verifying && phase == ArchiveTransactionPhase.Verifying
            || Phase == ArchiveTransactionPhase.Finalizing && phase == ArchiveTransactionPhase.Verifying))
            throw new InvalidOperationException("The transaction is not advancing archive preparation.");
        return new ArchiveTransactionFacts(
            Nonce,
            Sequence + 1,
            Profile,
            phase,
            ArchivePath,
            ParentIdentity,
            Original,
            StagePath,
            StageIdentity,
            verifiedStage ?? VerifiedStage,
            RetainedPath,
            ManifestPath,
            Manifest,
            SecuritySnapshotSha256,
            Published,
            Retired,
            UnresolvedArtifacts,
            OriginEvidencePath,
            OriginEvidenceIdentity,
            OriginEvidenceSources,
            OriginEvidence,
            StageMaximumLength,
            Sidecars,
            finalizedStage ?? FinalizedStage);
    }

    /// <summary>
    /// Applies only to a creation whose stage is already verified. It follows the chain
    /// Verifying→ReadyToPublish→Publishing→Reconciling→Cleaning→Committed or
    /// CommittedWithRetainedArtifacts, or moves to NeedsReview from any phase. Null arguments keep
    /// current values, and original and retired are always passed as null.
    /// </summary>
    internal ArchiveTransactionFacts AdvanceCreationPublication(
        ArchiveTransactionPhase phase,
        string security = null,
        ArchiveObjectVersion published = null,
        IReadOnlyList<string> unresolved = null)
    {
        if (RecordVersion != SchemaVersion || Original is not null || VerifiedStage is null
            || !(phase == ArchiveTransactionPhase.NeedsReview || Phase == ArchiveTransactionPhase.Verifying
                && phase == ArchiveTransactionPhase.ReadyToPublish
                || Phase == ArchiveTransactionPhase.ReadyToPublish
                && phase == ArchiveTransactionPhase.Publishing
                || Phase == ArchiveTransactionPhase.Publishing
                && phase == ArchiveTransactionPhase.Reconciling
                || Phase == ArchiveTransactionPhase.Reconciling
                && phase == ArchiveTransactionPhase.Cleaning
                || Phase == ArchiveTransactionPhase.Cleaning
                && phase is ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.CommittedWithRetainedArtifacts))
            throw new InvalidOperationException("The transaction is not advancing new-file publication.");
        return new ArchiveTransactionFacts(
            Nonce,
            Sequence + 1,
            Profile,
            phase,
            ArchivePath,
            ParentIdentity,
            null,
            StagePath,
            StageIdentity,
            VerifiedStage,
            RetainedPath,
            ManifestPath,
            Manifest,
            security ?? SecuritySnapshotSha256,
            published ?? Published,
            null,
            unresolved ?? UnresolvedArtifacts,
            OriginEvidencePath,
            OriginEvidenceIdentity,
            OriginEvidenceSources,
            OriginEvidence,
            StageMaximumLength,
            Sidecars,
            FinalizedStage);
    }

    /// <summary>
    /// Writes identity, length and sha256, the exact three keys that ParseVersion requires.
    /// </summary>
    private static JsonObject VersionJson(ArchiveObjectVersion v) => v is null
        ? null
        : new JsonObject { ["identity"] = v.Identity, ["length"] = v.Length, ["sha256"] = v.Sha256 };

    /// <summary>
    /// Reads "v" first to build that version's key set, then demands exactly those keys. The
    /// constructor re-runs every validation on the parsed values.
    /// </summary>
    internal static ArchiveTransactionFacts Parse(JsonObject node)
    {
        int recordVersion = Int(node, "v");
        // These are the keys present in every version.
        string[] properties = ["t", "v", "nonce", "sequence", "profile", "phase", "archive", "parent", "original",
            "stage", "stageIdentity", "verified", "retained", "manifestPath", "manifest", "security",
            "published", "retired", "unresolved"];
        if (recordVersion >= 2)
            properties = [.. properties, "originPath", "originIdentity", "originSources", "originEvidence"];
        if (recordVersion >= 3)
            properties = [.. properties, "stageMaximum"];
        if (recordVersion >= 4)
            properties = [.. properties, "sidecars", "finalized"];
        // Any extra or missing key rejects the record before its values are read.
        ExactKeys(node, properties);
        // Enum.TryParse also accepts numeric strings. The round-trip comparison with
        // phase.ToString() rejects them, so "3" fails where the exact name passes.
        if (recordVersion is < 1 or > SchemaVersion || Text(node, "t") != "archive-transaction"
            || !Guid.TryParseExact(Text(node, "nonce"), "N", out Guid nonce)
            || !Enum.TryParse(Text(node, "phase"), out ArchiveTransactionPhase phase)
            || phase.ToString() != Text(node, "phase")
            || node["profile"] is not JsonObject profileNode
            || node["unresolved"] is not JsonArray unresolvedNode
            || unresolvedNode.Count > MaxArtifacts)
            throw new ArgumentException("Unsupported or incomplete archive transaction facts.");
        // Before version 3, the stage identity is required. Before version 3, the stage bound
        // defaults to 80 GiB, while from version 3 it must be a JSON integer that fits a long.
        // Sidecars and the finalized stage are read only from version 4, and the source count only
        // when its value is not null.
        return new ArchiveTransactionFacts(
            recordVersion,
            nonce,
            Int(node, "sequence"),
            ArchiveWriteProfileEncoding.FromJson(profileNode),
            phase,
            Text(node, "archive"),
            Text(node, "parent"),
            ParseVersion(node["original"]),
            Text(node, "stage"),
            recordVersion >= 3 ? OptionalText(node, "stageIdentity") : Text(node, "stageIdentity"),
            ParseVersion(node["verified"]),
            OptionalText(node, "retained"),
            OptionalText(node, "manifestPath"),
            ParseVersion(node["manifest"]),
            OptionalText(node, "security"),
            ParseVersion(node["published"]),
            ParseVersion(node["retired"]),
            unresolvedNode.Select(n => n is JsonValue jv && jv.TryGetValue<string>(out string p) ? p : throw new ArgumentException("Invalid artifact path.")).ToArray(),
            recordVersion >= 2 ? OptionalText(node, "originPath") : null,
            recordVersion >= 2 ? OptionalText(node, "originIdentity") : null,
            recordVersion >= 2 && node["originSources"] is not null ? Int(node, "originSources") : null,
            recordVersion >= 2 ? ParseVersion(node["originEvidence"]) : null,
            recordVersion >= 3 && node["stageMaximum"] is JsonValue bound && bound.TryGetValue<long>(out long stageMaximum)
                ? stageMaximum
                : recordVersion >= 3 ? throw new ArgumentException("Invalid stage bound.") : 80L * 1024 * 1024 * 1024,
            recordVersion >= 4 ? ParseSidecars(node["sidecars"]) : null,
            recordVersion >= 4 ? ParseVersion(node["finalized"]) : null) ;
    }

    /// <summary>
    /// Requires an array of fewer than 16 objects, each with exactly six keys. The role is read as
    /// an int and cast, and the maximum must fit a long.
    /// </summary>
    private static ArchiveSidecarFacts[] ParseSidecars(JsonNode node)
    {
        if (node is not JsonArray array || array.Count >= MaxArtifacts)
            throw new ArgumentException("Invalid sidecar reservation set.");
        return array.Select(n =>
        {
            if (n is not JsonObject o)
                throw new ArgumentException("Invalid sidecar reservation.");
            ExactKeys(o, "role", "path", "maximum", "identity", "version", "sources");
            return o["maximum"] is JsonValue bound && bound.TryGetValue<long>(out long maximum)
                ? new ArchiveSidecarFacts(
                    (ArchiveSidecarRole)Int(o, "role"),
                    Text(o, "path"),
                    maximum,
                    OptionalText(o, "identity"),
                    ParseVersion(o["version"]),
                    o["sources"] is null ? null : Int(o, "sources"))
                : throw new ArgumentException("Invalid sidecar bound.");
        }).ToArray();
    }

    /// <summary>
    /// Both a missing key and a JSON null give null. Otherwise the value must be an object with
    /// exactly the three version keys, and its length must be an integer that fits a long.
    /// </summary>
    private static ArchiveObjectVersion ParseVersion(JsonNode node)
    {
        if (node is null)
            return null;
        if (node is not JsonObject o)
            throw new ArgumentException("Invalid object version.");
        ExactKeys(o, "identity", "length", "sha256");
        return o["length"] is not JsonValue l || !l.TryGetValue<long>(out long length)
            ? throw new ArgumentException("Invalid object length.")
            : new ArchiveObjectVersion(Text(o, "identity"), length, Text(o, "sha256"));
    }

    /// <summary>
    /// Used for fields that must be present. A missing key or a JSON null throws.
    /// </summary>
    private static string Text(JsonObject node, string key) =>
        OptionalText(node, key) ?? throw new ArgumentException("Missing transaction field.");

    /// <summary>
    /// A missing key or JSON null gives null. A non-string value, such as the number 5, throws.
    /// </summary>
    private static string OptionalText(JsonObject node, string key) =>
        node[key] is null
            ? null
            : node[key] is JsonValue jv && jv.TryGetValue<string>(out string value)
                ? value
                : throw new ArgumentException("Invalid transaction text.");

    /// <summary>
    /// The value must be a JSON number that fits an int. For example, 3.5 and 2147483648 are
    /// rejected.
    /// </summary>
    private static int Int(JsonObject node, string key) =>
        node[key] is JsonValue jv && jv.TryGetValue<int>(out int value)
            ? value
            : throw new ArgumentException("Invalid transaction number.");

    /// <summary>
    /// Requiring an equal count and every listed key present means the keys are exactly this set.
    /// </summary>
    private static void ExactKeys(JsonObject node, params string[] keys)
    {
        if (node.Count != keys.Length || keys.Any(k => !node.ContainsKey(k)))
            throw new ArgumentException("Unsupported transaction fields.");
    }
}
