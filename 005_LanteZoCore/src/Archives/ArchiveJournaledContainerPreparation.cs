/*
 * Prepares a journaled staging container in which an archive is created or rebuilt. It first
 * checks the captured inputs, the optional original and any cabinet signature grant against the
 * frozen plan. Under one nonce it then reserves the stage and sidecar artifacts, records the
 * transaction, writes the manifest and origin sidecars, and hands the stage to the
 * rebuild-and-verify pipeline, whose callbacks advance the journaled phase. The local `facts` is
 * shared state: each journal write replaces it with the newest transaction facts, so the steps
 * must run in order. On failure the journal is flagged for review and the stage and sidecars are
 * disposed.
 */
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

internal static class ArchiveJournaledContainerPreparation
{
    private const int MaxInputs = 100000;
    /// <summary>
    /// 134217728 bytes is 128 MiB, the ceiling for the summed sidecar metadata envelope computed
    /// during setup.
    /// </summary>
    private const long MaxMetadataBytes = 134217728L;
    /// <summary>
    /// Reserved only when creating, that is when there is no original, and added to the envelope as
    /// 512 KiB.
    /// </summary>
    private const long CreationMetadataLength = 524288L;

    internal static async Task<ArchivePreparedContainer<T>> PrepareAsync<T>(
        Jobs.JobJournal journal, string archivePath, ArchiveContainerTransformPlan plan,
        ArchiveRetainedBinding? original, IReadOnlyDictionary<int, ArchiveRetainedBinding> captured,
        Func<Guid, ArchiveArtifactKind, long, ArchiveArtifactReservation> reserve,
        Func<ArchiveArtifactReservation, T> create, ArchiveTransformClient transform,
        ArchiveVerificationClient verifier, CancellationToken ct,
        long knownSnapshotBytes = 0L, ArchiveJobPassword? password = null,
        Action<ArchiveJobPhase>? phase = null, Action<string>? reading = null,
        ArchiveCabSignatureGrant? signatureGrant = null) where T : class, IArchiveRetainedStage
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(reserve);
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(verifier);
        ct.ThrowIfCancellationRequested();
        // Path and password checks run before any file is opened or reserved.
        ArchiveTransactionFacts.ValidatePath(archivePath);
        ArchiveRetainedContainerPipeline.RequirePassword(plan, transform, verifier, password);
        // A path ending in a separator yields an empty leaf, which the next check rejects.
        string targetLeaf = Path.GetFileName(archivePath);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // When updating, the reviewed original must carry the same file name as the target,
        // compared case-insensitively on Windows.
        if (string.IsNullOrEmpty(targetLeaf) ||
            original is not null && !string.Equals(original.Reviewed.LeafName, targetLeaf, comparison))
            throw Invalid();
        // The original must be present exactly when the plan has a source, so creation has neither
        // and update has both.
        if (captured.Count != plan.Inputs.Count || captured.Count > MaxInputs ||
            (original is null) != (plan.Source is null))
            throw Invalid();
        ArchiveCapturedInputs.RequirePlanCost(plan, captured);
        if (plan is ArchiveCabTransformPlan cabPlan)
        {
            bool signed = cabPlan.Source is not null &&
                ArchiveCabFeatures.CarriesSignature(cabPlan.Source.Manifest.Features);
            // A grant counts only when it matches the reviewed original and its revision equals
            // both the plan's source hash and the original's reviewed hash.
            bool bound = original is not null && signatureGrant is not null &&
                signatureGrant.Original.Matches(original.Reviewed) &&
                signatureGrant.Revision == cabPlan.Source!.SourceSha256 &&
                signatureGrant.Revision == original.Reviewed.Version.Sha256;
            // A signed cabinet needs a bound grant, and an unsigned one must not receive a grant.
            // For example, an unsigned source with any grant throws, as does a signed source whose
            // grant revision differs from the source hash.
            if (signed ? !bound : signatureGrant is not null)
                throw ArchiveWorkflowReview.Guard("CAB-RV-G1", "This cabinet is digitally signed. Confirm the loss of its signature before it is changed.");
            if (original is not null)
            {
                // Re-reviews the original's metadata before its bytes are physically checked
                // against the manifest and folder witnesses.
                original.File.ReviewMetadata(original.Reviewed, ct);
                using Stream cab = original.File.OpenReadView(original.Reviewed, ct);
                Cab.CabPhysicalVerification.Inspect(cab, cabPlan.Source!.Manifest,
                    cabPlan.Source.FolderWitnesses, ct);
            }
        }
        else if (signatureGrant is not null) throw Invalid();
        // Working on a separate dictionary means later iteration does not depend on the caller's
        // instance.
        var inputs = captured.ToDictionary();
        var sidecars = new List<ArchiveSealedSidecar<T>>();
        // These locals are assigned inside the setup lambda but are read by the callbacks, the
        // local functions and the catch block.
        var stage = default(T);
        ArchiveTransactionFacts? facts = null; ArchiveSpaceReview? space = null;
        try
        {
            var setup = await Task.Run(() =>
            {
                Revalidate(); Guid nonce = Guid.NewGuid();
                ArchiveWriteProfile profile = plan.Expected.Profile;
                // Capacity covers one record per input and per directory, plus one for the
                // original when updating.
                var records = new List<ArchiveOriginEvidenceRecord>(inputs.Count + plan.Directories.Count + (original is null ? 0 : 1));
                if (original is not null) records.Add(new(ArchiveOriginSourceKind.OriginalArchive, original.Reviewed.Version, original.Reviewed.Origin));
                // Inputs and directories are ordered by key, and the origin finalizers replay them
                // in this same order.
                foreach (var input in inputs.OrderBy(p => p.Key))
                {
                    ct.ThrowIfCancellationRequested();
                    records.Add(new(ArchiveOriginSourceKind.File, input.Value.Reviewed.Version, input.Value.Reviewed.Origin));
                }
                foreach (var directory in plan.Directories.OrderBy(p => p.Key))
                {
                    ct.ThrowIfCancellationRequested();
                    records.Add(new(ArchiveOriginSourceKind.Directory, directory.Value.Reviewed.Version, directory.Value.Reviewed.Origin));
                }
                var originScope = new ArchiveOriginEvidenceScope(nonce, profile,
                    original is null ? ArchiveOriginOperation.Create : ArchiveOriginOperation.Update, records.Count);
                long expectedLength = ArchiveManifestSidecar.EncodedLength(plan.Expected, ct);
                long sourceLength = plan.Source is null ? 0L
                    : ArchiveManifestSidecar.EncodedLength(plan.Source.Manifest, ct);
                long originLength = ArchiveOriginEvidenceWriter.EncodedLength(originScope, records, ct);
                // The expected length counts twice because the expected and verified manifests are
                // both sized by it. Example: expected 1000, origin 300 and no original gives 2000
                // + 0 + 300 + 524288 = 526588. The checked arithmetic throws on overflow.
                long envelope = checked(2L * expectedLength + sourceLength + originLength +
                    (original is null ? CreationMetadataLength : 0L));
                if (envelope > MaxMetadataBytes) throw ArchiveWriteBudget.Limit();
                long stageBound = ArchiveTransformWire.OutputBound(plan, ct);
                // Every reservation shares the nonce, and each is sized by the bound its sidecar
                // will be written against.
                ArchiveArtifactReservation stageName = reserve(nonce, ArchiveArtifactKind.Stage, stageBound);
                ArchiveArtifactReservation expectedManifest = reserve(nonce, ArchiveArtifactKind.Manifest, expectedLength);
                ArchiveArtifactReservation originName = reserve(nonce, ArchiveArtifactKind.Provenance, originLength);
                ArchiveArtifactReservation verifiedManifest = reserve(nonce, ArchiveArtifactKind.Manifest, expectedLength);
                ArchiveArtifactReservation? assessedManifest = plan.Source is null ? null
                    : reserve(nonce, ArchiveArtifactKind.Manifest, sourceLength);
                ArchiveArtifactReservation? metadata = original is not null ? null
                    : reserve(nonce, ArchiveArtifactKind.Manifest, CreationMetadataLength);
                // The public parent identity is preferred when the reservation reports one.
                string destination = stageName.PublicParentIdentity ?? stageName.ParentIdentity;
                // Rejects an original outside the destination directory, an input that is itself
                // the target, and a directory that is the destination or stage parent or sits at
                // the target path.
                if ((original is not null && original.Reviewed.ParentIdentity != destination) ||
                    inputs.Values.Any(b => b.Reviewed.ParentIdentity == destination &&
                        string.Equals(b.Reviewed.LeafName, targetLeaf, comparison)) ||
                    plan.Directories.Values.Any(d => d.Reviewed.Version.Identity == destination ||
                        d.Reviewed.Version.Identity == stageName.ParentIdentity ||
                        d.Reviewed.ParentIdentity == destination &&
                        string.Equals(d.Reviewed.LeafName, targetLeaf, comparison))) throw Invalid();
                // Confirms that each reservation matches what was requested and lives beside the
                // stage, so every artifact shares one parent directory.
                void Bind(ArchiveArtifactReservation name, ArchiveArtifactKind kind, long bound)
                {
                    if (name.Nonce != nonce || name.Kind != kind || name.MaximumLength != bound ||
                        name.ParentIdentity != stageName.ParentIdentity) throw Invalid();
                }
                Bind(stageName, ArchiveArtifactKind.Stage, stageBound);
                // The capture owner, when present, reviews the stage's directory before any
                // sidecar is bound or written.
                plan.CaptureOwner?.ReviewSelectionDestination(Path.GetDirectoryName(stageName.Path), stageName.ParentIdentity, ct);
                Bind(expectedManifest, ArchiveArtifactKind.Manifest, expectedLength);
                Bind(originName, ArchiveArtifactKind.Provenance, originLength);
                Bind(verifiedManifest, ArchiveArtifactKind.Manifest, expectedLength);
                if (assessedManifest is not null) Bind(assessedManifest, ArchiveArtifactKind.Manifest, sourceLength);
                if (metadata is not null) Bind(metadata, ArchiveArtifactKind.Manifest, CreationMetadataLength);
                // The space review weighs the original's length (zero when creating), the stage
                // bound, the metadata envelope and the caller's known snapshot bytes.
                space = stageName.ReviewSpace(
                    new(original?.Reviewed.Version.Length ?? 0L, stageBound, envelope, knownSnapshotBytes, 0L, 0L), ct);
                // Fields left null here are filled once the sidecars are written. Only the origin
                // entry carries a count, the number of origin records.
                var partial = new List<ArchiveSidecarFacts>
                {
                    new(ArchiveSidecarRole.ExpectedOutput, expectedManifest.Path, expectedLength, null, null, null),
                    new(ArchiveSidecarRole.OriginEvidence, originName.Path, originLength, null, null, records.Count),
                    new(ArchiveSidecarRole.VerifiedOutput, verifiedManifest.Path, expectedLength, null, null, null)
                };
                if (assessedManifest is not null)
                    partial.Add(new(ArchiveSidecarRole.AssessedSource, assessedManifest.Path, sourceLength, null, null, null));
                if (metadata is not null)
                    partial.Add(new(ArchiveSidecarRole.CreationMetadata, metadata.Path,
                        metadata.MaximumLength, null, null, null));
                // The transaction starts in the Preparing phase with the stage path and bound,
                // plus the original's version when updating.
                facts = new ArchiveTransactionFacts(nonce, 1,
                    profile, ArchiveTransactionPhase.Preparing, archivePath,
                    stageName.ParentIdentity, original?.Reviewed.Version, stageName.Path, null,
                    null, null, null, null, null, null, null, null, null, null, null, null,
                    stageName.MaximumLength, partial, null);
                stage = ArchiveJournaledStage.Create(journal, facts, stageName, create, ct);
                // Facts are reread from the journal because creating the stage records a new
                // transaction state.
                facts = journal.CurrentArchiveTransaction(nonce);
                // Each Retain replaces `facts` with what the write returned, so every later write
                // builds on the previous one.
                if (assessedManifest is not null) Retain(ArchiveJournaledSidecar.WriteManifest(
                    journal, facts, assessedManifest, create, ArchiveManifestPurpose.AssessedSource,
                    plan.Source!.Manifest, ct));
                Retain(ArchiveJournaledSidecar.WriteManifest(journal, facts, expectedManifest,
                    create, ArchiveManifestPurpose.ExpectedOutput, plan.Expected, ct));
                Retain(ArchiveJournaledSidecar.WriteOrigin(journal, facts, originName, create,
                    originScope, records, ct));
                // The verified-manifest reservation is written only after verification, in the
                // second background step.
                return (manifest: verifiedManifest, metadata, origin: originScope);
            }, ct).ConfigureAwait(false);
            // Callback order: before rebuilding, sidecars are re-reviewed and the phase becomes
            // Rebuilding; once sealed, Verifying with the sealed version; then Finalizing.
            var verified = await ArchiveRetainedContainerPipeline.RebuildAndVerifyAsync(
                plan, original, inputs, stage!, transform, verifier, ct,
                () => { FinalizeSidecars(); Advance(ArchiveTransactionPhase.Rebuilding);
                    phase?.Invoke(ArchiveJobPhase.Rebuilding); },
                sealedStage =>
                {
                    FinalizeSidecars(); Advance(ArchiveTransactionPhase.Verifying, sealedVersion: sealedStage.Version);
                    phase?.Invoke(ArchiveJobPhase.Checking);
                },
                () => Advance(ArchiveTransactionPhase.Finalizing),
                original is null ? stage => FinalizeOrigin(stage)
                    : OperatingSystem.IsWindows() ? null : stage => FinalizeUnixOrigin(stage, setup.origin),
                password, reading).ConfigureAwait(false);
            await Task.Run(() =>
            {
                // The verified manifest is written first so that its sidecar is part of the final
                // review of all sidecars.
                Retain(ArchiveJournaledSidecar.WriteVerifiedManifest(journal, facts!, setup.manifest,
                    create, verified.Verification, ct));
                stage!.Review(verified.Stage, ct);
                // Inputs and the original are checked again after the long rebuild in case they
                // changed meanwhile.
                Revalidate();
                FinalizeSidecars();
                Advance(ArchiveTransactionPhase.Verifying, verified.Stage.Version);
            }, ct).ConfigureAwait(false);
            // The returned container carries the reserved creation metadata, which is null when
            // updating.
            return new ArchivePreparedContainer<T>(stage!, verified, facts!, sidecars, space!, setup.metadata);
        }
        catch
        {
            // The journal is flagged only if a transaction was recorded, that is once `facts` has
            // been assigned.
            if (facts is not null) journal.RequirePreparationReview();
            // Writes are stopped before disposal, and disposal still runs if stopping throws.
            if (stage is not null)
            { try { stage.StopWrites(); } finally { stage.Dispose(); } }
            foreach (var sidecar in sidecars) sidecar.Dispose();
            throw;
        }

        // Keeps the sealed sidecar for cleanup and return, and adopts its facts as current.
        void Retain(ArchiveSealedSidecar<T> evidence)
        {
            sidecars.Add(evidence);
            facts = evidence.Facts;
        }

        // Identities across the original, the inputs and the directories must all be distinct.
        // Ordinal comparison is used because they are identities, not display names.
        void Revalidate()
        {
            var paths = new HashSet<string>(StringComparer.Ordinal);
            if (original is not null)
            {
                // The original must still have the source length and hash that the plan was built
                // from.
                if (original.Reviewed.Version.Length != plan.Source!.SourceLength ||
                    original.Reviewed.Version.Sha256 != plan.Source.SourceSha256 ||
                    !paths.Add(original.Reviewed.Version.Identity)) throw Invalid();
                original.File.ReviewMetadata(original.Reviewed, ct);
            }
            foreach (var (ordinal, binding) in inputs)
            {
                ct.ThrowIfCancellationRequested();
                // Each binding must exist, appear in the plan under its ordinal and reproduce
                // exactly the planned input.
                if (binding is null || !plan.Inputs.TryGetValue(ordinal, out var expected) ||
                    binding.Reviewed.Input(ordinal) != expected ||
                    !paths.Add(binding.Reviewed.Version.Identity)) throw Invalid();
            }
            foreach (var directory in plan.Directories.Values)
            {
                ct.ThrowIfCancellationRequested();
                if (!paths.Add(directory.Reviewed.Version.Identity)) throw Invalid();
            }
        }

        // The journal is written before `facts` is replaced, so a failed write leaves the previous
        // facts current.
        void Advance(ArchiveTransactionPhase next, ArchiveObjectVersion? native = null,
            ArchiveObjectVersion? sealedVersion = null)
        {
            var current = facts!;
            var advanced = current.AdvancePreparation(next, native, sealedVersion);
            journal.ArchiveTransaction(advanced); facts = advanced;
        }
        // Re-reviews every retained sidecar's file against its recorded observation and stops at
        // the first mismatch or cancellation.
        void FinalizeSidecars()
        {
            foreach (var sidecar in sidecars)
            {
                ct.ThrowIfCancellationRequested();
                sidecar.File.Review(sidecar.Observation, ct);
            }
        }
        // For creation the evidence scope counts inputs plus directories, matching the records
        // written, which lack an original entry.
        ArchiveFileObservation FinalizeOrigin(ArchiveFileObservation sealedStage)
        {
            Revalidate(); FinalizeSidecars();
            // Applying origin evidence requires a stage that supports publication of a created
            // archive.
            if (stage is not IArchiveCreatePublicationStage create) throw Invalid();
            // The origin sidecar is found by the identity journaled in `facts`, and Single throws
            // if there is not exactly one.
            var origin = sidecars.Single(s => s.Observation.Version.Identity == facts!.OriginEvidenceIdentity);
            var evidence = origin.Observation.Version;
            var creation = ArchiveCreationOrigin.Review(origin.File.OpenReadView(origin.Observation, ct),
                new(evidence.Length, evidence.Sha256),
                new(facts!.Nonce, facts.Profile, ArchiveOriginOperation.Create,
                    checked(inputs.Count + plan.Directories.Count)),
                inputs.OrderBy(p => p.Key).Select(p => p.Value.Reviewed), sealedStage.Origin.Format,
                ct, plan.Directories.OrderBy(p => p.Key).Select(p => p.Value.Reviewed));
            return create.ApplyCreationOrigin(sealedStage, creation, ct);
        }
        // The update variant reviews the evidence against the setup scope and the reviewed
        // original rather than rebuilding a creation scope.
        ArchiveFileObservation FinalizeUnixOrigin(ArchiveFileObservation sealedStage, ArchiveOriginEvidenceScope originScope)
        {
            Revalidate(); FinalizeSidecars();
            if (stage is not IArchiveCreatePublicationStage create) throw Invalid();
            var origin = sidecars.Single(s => s.Observation.Version.Identity == facts!.OriginEvidenceIdentity);
            var evidence = origin.Observation.Version;
            var update = ArchiveUpdateOrigin.ReviewUnixExact(origin.File.OpenReadView(origin.Observation, ct),
                new(evidence.Length, evidence.Sha256), originScope, original!.Reviewed,
                inputs.OrderBy(p => p.Key).Select(p => p.Value.Reviewed), ct,
                plan.Directories.OrderBy(p => p.Key).Select(p => p.Value.Reviewed));
            return create.ApplyCreationOrigin(sealedStage, update, ct);
        }
    }

    /// <summary>
    /// The one rejection used for every mismatch between the capture and its plan.
    /// </summary>
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest,
        "The reviewed TAR capture differs from its frozen preparation plan.");
}
