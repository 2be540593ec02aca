/*
 * Prepares a replace-update archive transaction and keeps every durable step in a job journal.
 * PrepareAsync reviews a current archive and a retained snapshot, has the snapshot assessed, and
 * reserves a stage plus four metadata sidecars. It then copies the snapshot into the stage, seals
 * it, applies the reviewed origin, verifies it, and returns an ArchivePreparedContainer that owns
 * the stage and sidecars. Each sidecar goes through ArchiveJournaledSidecar.Write, which journals
 * the object identity before writing and the sealed version afterwards. A shared
 * ArchiveTransactionFacts value is rebound and re-journalled after each step, so the order of
 * calls matters. On any failure the journal is flagged and every created object is stopped and
 * disposed before the exception is rethrown.
 */
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Journals a recoverable stage and its private sealed metadata as one
/// ownership transaction; callers never retain an unjournalled sidecar.
/// </summary>
internal static class ArchiveJournaledSidecar
{
    /// <summary>
    /// Accepts only the AssessedSource and ExpectedOutput purposes, and only with a manifest whose
    /// profile equals the transaction profile. A VerifiedOutput manifest must come through
    /// WriteVerifiedManifest, which ties it to a verification result. The null checks for journal,
    /// reservation and create happen later in Write.
    /// </summary>
    internal static ArchiveSealedSidecar<T> WriteManifest<T>(
        JobJournal journal,
        ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveManifestPurpose purpose,
        ArchiveWriteManifest manifest,
        CancellationToken ct) where T : class, IArchiveRetainedArtifact
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(manifest);
        if (purpose is not
                (ArchiveManifestPurpose.AssessedSource or ArchiveManifestPurpose.ExpectedOutput)
            || manifest.Profile != facts.Profile)
            throw new ArgumentException(
                "This preparation requires an assessed-source or expected-output manifest with its exact profile.");
        return WriteManifestCore(
            journal, facts, reservation, create, purpose, manifest, ct);
    }

    /// <summary>
    /// Requires the verification to be about the transaction's finalized stage: same stage value
    /// and identity, a length no larger than the stage maximum, the Verifying phase, and an
    /// observed manifest with the transaction profile. Only then is the observed manifest written
    /// as the VerifiedOutput sidecar.
    /// </summary>
    internal static ArchiveSealedSidecar<T> WriteVerifiedManifest<T>(
        JobJournal journal,
        ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveVerificationResult verification,
        CancellationToken ct) where T : class, IArchiveRetainedArtifact
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(verification);
        if (verification.Stage != facts.FinalizedStage
            || verification.Stage.Identity != facts.StageIdentity
            || verification.Stage.Length > facts.StageMaximumLength
            || facts.Phase != ArchiveTransactionPhase.Verifying
            || verification.ObservedManifest.Profile != facts.Profile)
            throw new ArgumentException(
                "The observed manifest differs from the verified native stage.");
        return WriteManifestCore(
            journal,
            facts,
            reservation,
            create,
            ArchiveManifestPurpose.VerifiedOutput,
            verification.ObservedManifest,
            ct);
    }

    /// <summary>
    /// The cast maps the purpose to a sidecar role by underlying numeric value, so each purpose
    /// used here must share its value with the role of the same meaning. The write delegate reports
    /// the length and SHA-256 that Write compares against the sealed version. The readback delegate
    /// reopens that exact version and checks the digests.
    /// </summary>
    private static ArchiveSealedSidecar<T> WriteManifestCore<T>(
        JobJournal journal,
        ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveManifestPurpose purpose,
        ArchiveWriteManifest manifest,
        CancellationToken ct) where T : class, IArchiveRetainedArtifact =>
        Write(journal, facts, reservation, create, (ArchiveSidecarRole)purpose, stream =>
        {
            ArchiveManifestSidecarInfo info = ArchiveManifestSidecar.Write(
                stream, facts.Nonce, purpose, manifest, ct);
            return (info.Length, info.Sha256);
        }, (stream, version) =>
        {
            using ArchiveManifestSidecarReader reader = ArchiveManifestSidecar.OpenRead(
                stream,
                new ArchiveManifestSidecarInfo(version.Length, version.Sha256),
                facts.Nonce,
                purpose,
                manifest.Profile,
                ct);
            // The reader is drained to the end so that IsComplete and the verified digests cover
            // the whole sidecar, not just a prefix. Any digest that differs from the manifest
            // being recorded throws a NeedsReview error.
            while (reader.ReadNext() is not null) { }
            if (!reader.IsComplete
                || reader.VerifiedManifestDigest != manifest.Digest
                || reader.VerifiedContentDigest != manifest.ContentDigest
                || reader.VerifiedMetadataDigest != manifest.MetadataDigest)
                throw Changed();
        }, ct);

    /// <summary>
    /// The scope must match the transaction: same nonce and profile, operation CreateAtomic when
    /// there is no original and ReplaceUpdate otherwise, and a source count equal to both the
    /// record count and the journalled origin-evidence entry. A missing origin-evidence entry makes
    /// that last comparison fail. Two such entries make SingleOrDefault throw.
    /// </summary>
    internal static ArchiveSealedSidecar<T> WriteOrigin<T>(
        JobJournal journal,
        ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveOriginEvidenceScope scope,
        IReadOnlyList<ArchiveOriginEvidenceRecord> records,
        CancellationToken ct) where T : class, IArchiveRetainedArtifact
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(records);
        ct.ThrowIfCancellationRequested();
        ArchiveSidecarFacts? expected = facts.Sidecars.SingleOrDefault(
            static s => s.Role == ArchiveSidecarRole.OriginEvidence);
        if (scope.Nonce != facts.Nonce || scope.Profile != facts.Profile
            || scope.Operation != (facts.Original is null
                ? ArchiveOriginOperation.CreateAtomic
                : ArchiveOriginOperation.ReplaceUpdate)
            || scope.Sources != records.Count
            || expected?.OriginSources != scope.Sources)
            throw new ArgumentException(
                "Origin evidence differs from its durable transaction scope.");
        // The records are copied once. The same array then feeds both the writer and the readback
        // comparison, so later changes to the caller's list cannot make them disagree.
        ArchiveOriginEvidenceRecord[] frozen = [.. records];
        // The length itself is discarded. The call runs before any object is created or
        // journalled, so any exception it raises for these records leaves the journal untouched.
        _ = ArchiveOriginEvidenceWriter.EncodedLength(scope, frozen, ct);
        // For a replace-update, the first record must be the reviewed original archive with kind
        // OriginalArchive. An empty array or a null first element is rejected rather than
        // dereferenced.
        if (facts.Original is not null
            && (frozen.Length == 0 || frozen[0]?.Source != facts.Original
                || frozen[0]!.Kind != ArchiveOriginSourceKind.OriginalArchive))
            throw new ArgumentException(
                "Origin evidence is not bound to the reviewed original archive.");
        return Write(
            journal,
            facts,
            reservation,
            create,
            ArchiveSidecarRole.OriginEvidence,
            stream =>
            {
                using var writer = new ArchiveOriginEvidenceWriter(
                    stream, scope, ct);
                foreach (ArchiveOriginEvidenceRecord record in frozen)
                    writer.Append(record);
                ArchiveOriginEvidenceInfo info = writer.Complete();
                return (info.Length, info.Sha256);
            },
            (stream, version) =>
            {
                using var reader = new ArchiveOriginEvidenceReader(
                    stream,
                    new ArchiveOriginEvidenceInfo(version.Length, version.Sha256),
                    scope,
                    ct);
                // The readback compares records one-to-one, in order, on kind, source and origin
                // digest. The check below then requires the stream to hold no extra record and to
                // be complete.
                foreach (ArchiveOriginEvidenceRecord expected in frozen)
                {
                    ArchiveOriginEvidenceRecord? actual = reader.ReadNext();
                    if (actual is null || actual.Kind != expected.Kind
                        || actual.Source != expected.Source
                        || actual.Origin.Digest != expected.Origin.Digest)
                        throw Changed();
                }
                if (reader.ReadNext() is not null || !reader.IsComplete) throw Changed();
            },
            ct);
    }

    /// <summary>
    /// The scope check is delegated to the metadata object. The write step returns the metadata's
    /// own Length and Sha256, which Write then compares against the sealed version. The readback is
    /// left to the metadata and ignores the version argument.
    /// </summary>
    internal static ArchiveSealedSidecar<T> WriteCreationMetadata<T>(
        JobJournal journal,
        ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveCreationMetadata metadata,
        CancellationToken ct) where T : class, IArchiveRetainedArtifact
    {
        ArgumentNullException.ThrowIfNull(metadata);
        metadata.RequireScope(facts);
        return Write(
            journal,
            facts,
            reservation,
            create,
            ArchiveSidecarRole.CreationMetadata,
            stream =>
            {
                metadata.Write(stream, ct);
                return (metadata.Length, metadata.Sha256);
            },
            (stream, _) => metadata.Readback(stream, ct),
            ct);
    }

    /// <summary>
    /// Shared path for every sidecar. It validates the reservation against the journalled facts,
    /// creates and reviews the object, and journals its identity. It then writes through the
    /// evidence stream, seals, reads back the sealed view, reviews again, and journals the bound
    /// version. The returned ArchiveSealedSidecar carries the facts that the next step must use.
    /// </summary>
    private static ArchiveSealedSidecar<T> Write<T>(
        JobJournal journal,
        ArchiveTransactionFacts facts,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveSidecarRole role,
        Func<Stream, (long Length, string Sha256)> write,
        Action<Stream, ArchiveObjectVersion> readback,
        CancellationToken ct) where T : class, IArchiveRetainedArtifact
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(create);
        ct.ThrowIfCancellationRequested();
        // The role must appear exactly once among the journalled sidecars. A missing role gives
        // null and is rejected below; a duplicate role makes SingleOrDefault throw.
        ArchiveSidecarFacts? expected = facts.Sidecars.SingleOrDefault(
            candidate => candidate.Role == role);
        // The required phase depends on the role. VerifiedOutput and CreationMetadata need
        // Verifying; for example, AssessedSource needs Preparing and a Manifest-kind reservation.
        // CreationMetadata is allowed only when there is no original and a verified stage exists.
        // The expected entry must not yet have an identity, which rejects writing the same role
        // twice.
        if (facts.RecordVersion != 5
            || facts.Phase != (role is ArchiveSidecarRole.VerifiedOutput
                    or ArchiveSidecarRole.CreationMetadata
                ? ArchiveTransactionPhase.Verifying
                : ArchiveTransactionPhase.Preparing)
            || facts.StageIdentity is null
            || (role == ArchiveSidecarRole.CreationMetadata
                && (facts.Original is not null || facts.VerifiedStage is null))
            || expected is null || expected.Identity is not null
            || expected.Path != reservation.Path
            || expected.MaximumLength != reservation.MaximumLength
            || reservation.Nonce != facts.Nonce
            || reservation.ParentIdentity != facts.ParentIdentity
            || reservation.Kind != (role == ArchiveSidecarRole.OriginEvidence
                ? ArchiveArtifactKind.Provenance
                : ArchiveArtifactKind.Manifest))
            throw new ArgumentException(
                "The native sidecar creation differs from its durable reservation.");
        // The journal must still hold this exact transaction record before any object is created.
        journal.RequireCurrentArchiveTransaction(facts);
        // The artifact stays null until create returns, so the catch block only stops and disposes
        // an object that exists.
        T? artifact = null;
        try
        {
            artifact = create(reservation);
            // The identity confirmed by reviewing the created object must equal the identity the
            // object reports.
            string identity = artifact.ReviewCreation(reservation, ct);
            if (identity != artifact.ObjectIdentity) throw Changed();
            // The identity is journalled before any bytes are written. A failure after this point
            // therefore leaves a record naming the object to recover.
            expected = expected.BindIdentity(identity);
            facts = facts.BindSidecar(expected);
            journal.ArchiveTransaction(facts);
            (long length, string sha256) = write(artifact.BeginEvidence(reservation, ct));
            // The sealed version must match the identity from creation and the length and hash the
            // writer reported.
            ArchiveFileObservation sealed_ = artifact.SealEvidence(ct);
            if (sealed_.Version.Identity != identity || sealed_.Version.Length != length
                || sealed_.Version.Sha256 != sha256) throw Changed();
            // The readback runs against a read view of the sealed version, and the object is
            // reviewed again afterwards, so the checked bytes are the ones that stay retained.
            using (Stream view = artifact.OpenReadView(sealed_, ct))
                readback(view, sealed_.Version);
            artifact.Review(sealed_, ct);
            ct.ThrowIfCancellationRequested();
            // The sealed version is bound and journalled only after readback and review succeed.
            // This is the second journal write for the sidecar.
            facts = facts.BindSidecar(expected.BindVersion(sealed_.Version));
            journal.ArchiveTransaction(facts);
            return new ArchiveSealedSidecar<T>(artifact, facts, sealed_);
        }
        catch
        {
            // The journal is marked for preparation review before cleanup. StopWrites always
            // precedes Dispose, and Dispose runs even if StopWrites throws.
            journal.RequirePreparationReview();
            if (artifact is not null)
            {
                try { artifact.StopWrites(); }
                finally { artifact.Dispose(); }
            }
            throw;
        }
    }

    /// <summary>
    /// Used for every mismatch found after creation, so the failure is reported as NeedsReview and
    /// the artifacts stay in place for inspection.
    /// </summary>
    private static ArchiveWriteException Changed() => new(
        ArchiveWriteReason.NeedsReview,
        "Private archive evidence is incomplete or changed; retain its transaction artifacts for review.");
}

/// <summary>
/// Reviews one exact current archive and one exact retained snapshot twice,
/// then opens fresh, exactly reserved/reviewed internal work objects.
/// </summary>
internal static class ArchiveJournaledSnapshotPreparation
{
    /// <summary>
    /// Accepts only distinct target and snapshot objects, one of the listed formats, and a path
    /// whose leaf name matches the reviewed target. A password requires both clients to use the
    /// secret protocol. The work runs in three Task.Run phases (setup, rebuild and seal, verified
    /// manifest) around the async assessment and verification calls.
    /// </summary>
    internal static async Task<ArchivePreparedContainer<T>> PrepareAsync<T>(
        JobJournal journal,
        string archivePath,
        ArchiveWriteProfile profile,
        ArchiveRetainedBinding target,
        ArchiveRetainedBinding snapshot,
        Func<Guid, ArchiveArtifactKind, long, ArchiveArtifactReservation> reserve,
        Func<ArchiveArtifactReservation, T> create,
        ArchiveAssessmentClient assessor,
        ArchiveVerificationClient verifier,
        CancellationToken ct,
        ArchiveJobPassword? password = null) where T : class, IArchiveRetainedStage
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(reserve);
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(assessor);
        ArgumentNullException.ThrowIfNull(verifier);
        ArchiveTransactionFacts.ValidatePath(archivePath);
        ArchiveJobPassword.Require(profile, password);
        if (password is not null
            && (!assessor.UsesSecretProtocol || !verifier.UsesSecretProtocol))
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "Password-bearing restoration requires fixed protocol-2 worker factories.");
        // The leaf-name comparison ignores case on Windows and is exact elsewhere. A target and
        // snapshot that share a version identity are rejected as the same object.
        if (profile.Format is not (ArchiveWriteFormat.Zip or ArchiveWriteFormat.SevenZip
                or ArchiveWriteFormat.Cab
                or ArchiveWriteFormat.Tar or ArchiveWriteFormat.TarGzip
                or ArchiveWriteFormat.TarBzip2 or ArchiveWriteFormat.TarXz
                or ArchiveWriteFormat.TarZstandard or ArchiveWriteFormat.TarBrotli)
            || target.Reviewed.Version.Identity == snapshot.Reviewed.Version.Identity
            || !string.Equals(
                Path.GetFileName(archivePath),
                target.Reviewed.LeafName,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
            throw Invalid();

        // Re-reviews both inputs against their reviewed observations. It runs before assessment,
        // inside each phase, and before the final journal write, so a file changed mid-preparation
        // aborts the run.
        void ReviewInput()
        {
            ct.ThrowIfCancellationRequested();
            target.File.Review(target.Reviewed, ct);
            snapshot.File.Review(snapshot.Reviewed, ct);
        }

        ReviewInput();
        ArchiveAssessment assessed;
        try
        {
            assessed = await assessor.AssessAsync(
                new ArchiveAssessmentRequest(
                    profile,
                    snapshot.Reviewed.Version.Length,
                    snapshot.Reviewed.Version.Sha256),
                () => snapshot.File.OpenReadView(snapshot.Reviewed, ct),
                ct,
                password?.CreateGrant())
                .ConfigureAwait(false);
        }
        catch (ArchiveWriteException refusal)
        {
            ArchiveWriteMessages.ExplainCabRefusal(
                refusal,
                profile,
                () => snapshot.File.OpenReadView(snapshot.Reviewed, ct),
                ct);
            throw;
        }
        // The assessment must describe exactly the reviewed snapshot bytes, by length and SHA-256.
        if (assessed.SourceLength != snapshot.Reviewed.Version.Length
            || assessed.SourceSha256 != snapshot.Reviewed.Version.Sha256)
            throw Invalid();
        // These are declared outside the try so the catch block can decide whether recovery is
        // required and dispose whatever was created.
        ArchiveSpaceReview? space = null;
        ArchiveTransactionFacts? facts = null;
        T? stage = null;
        var sidecars = new List<ArchiveSealedSidecar<T>>();

        void ReviewSidecars()
        {
            foreach (ArchiveSealedSidecar<T> sidecar in sidecars)
            {
                ct.ThrowIfCancellationRequested();
                sidecar.File.Review(sidecar.Observation, ct);
            }
        }

        try
        {
            var setup = await Task.Run(() =>
            {
                ReviewInput();
                // A fresh nonce ties every reservation and fact to this preparation. Each
                // reservation is rejected unless it echoes the nonce, kind and maximum, and sits
                // under the target's parent.
                Guid nonce = Guid.NewGuid();
                ArchiveArtifactReservation CreateReservation(
                    ArchiveArtifactKind kind, long maximum)
                {
                    ArchiveArtifactReservation reservation = reserve(
                        nonce, kind, maximum);
                    if (reservation.Nonce != nonce || reservation.Kind != kind
                        || reservation.MaximumLength != maximum
                        || reservation.ParentIdentity
                            != target.Reviewed.ParentIdentity)
                        throw Invalid();
                    return reservation;
                }

                // The original archive is the first record and the snapshot the second, which is
                // the order WriteOrigin enforces for a replace-update.
                var records = new[]
                {
                    new ArchiveOriginEvidenceRecord(
                        ArchiveOriginSourceKind.OriginalArchive,
                        target.Reviewed.Version,
                        target.Reviewed.Origin),
                    new ArchiveOriginEvidenceRecord(
                        ArchiveOriginSourceKind.File,
                        snapshot.Reviewed.Version,
                        snapshot.Reviewed.Origin),
                };
                var scope = new ArchiveOriginEvidenceScope(
                    nonce,
                    profile,
                    ArchiveOriginOperation.ReplaceUpdate,
                    records.Length);
                long manifestLength = ArchiveManifestSidecar.EncodedLength(
                    assessed.Manifest, ct);
                long provenanceLength = ArchiveOriginEvidenceWriter.EncodedLength(
                    scope, records, ct);
                // The bound covers three manifest sidecars plus the provenance sidecar. For
                // example, a 10 MiB manifest and 1 MiB of provenance give 31 MiB, under the 128
                // MiB cap. Overflow throws instead of wrapping.
                long recoveryBound = checked(3L * manifestLength + provenanceLength);
                if (recoveryBound > 128L * 1024 * 1024)
                    throw ArchiveWriteBudget.Limit();
                // The stage is reserved at exactly the snapshot length, because it receives a
                // byte-for-byte copy of the snapshot.
                ArchiveArtifactReservation stageReservation = CreateReservation(
                    ArchiveArtifactKind.Stage, snapshot.Reviewed.Version.Length);
                ArchiveArtifactReservation assessedMetadata = CreateReservation(
                    ArchiveArtifactKind.Manifest, manifestLength);
                ArchiveArtifactReservation expectedMetadata = CreateReservation(
                    ArchiveArtifactKind.Manifest, manifestLength);
                ArchiveArtifactReservation provenanceMetadata = CreateReservation(
                    ArchiveArtifactKind.Provenance, provenanceLength);
                ArchiveArtifactReservation verifiedMetadata = CreateReservation(
                    ArchiveArtifactKind.Manifest, manifestLength);
                // Math.Max keeps the stage figure at no less than 1024 bytes in the space
                // estimate.
                space = stageReservation.ReviewSpace(new ArchiveSpaceEstimate(
                    target.Reviewed.Version.Length,
                    Math.Max(1024, stageReservation.MaximumLength),
                    recoveryBound,
                    snapshot.Reviewed.Version.Length, 0, 0), ct);
                // All four sidecar entries start without an identity, which Write requires before
                // it will create each one.
                ArchiveSidecarFacts[] initialSidecars =
                [
                    new(ArchiveSidecarRole.AssessedSource,
                        assessedMetadata.Path, manifestLength),
                    new(ArchiveSidecarRole.ExpectedOutput,
                        expectedMetadata.Path, manifestLength),
                    new(ArchiveSidecarRole.OriginEvidence,
                        provenanceMetadata.Path, provenanceLength,
                        originSources: records.Length),
                    new(ArchiveSidecarRole.VerifiedOutput,
                        verifiedMetadata.Path, manifestLength),
                ];
                facts = new ArchiveTransactionFacts(
                    nonce,
                    1,
                    profile,
                    ArchiveTransactionPhase.Preparing,
                    archivePath,
                    stageReservation.ParentIdentity,
                    target.Reviewed.Version,
                    stageReservation.Path,
                    null,
                    stageMaximumLength: stageReservation.MaximumLength,
                    sidecars: initialSidecars);
                stage = ArchiveJournaledStage.Create(
                    journal, facts, stageReservation, create, ct);
                // The facts passed to stage creation are replaced by the journal's current record,
                // and that record is what the sidecar writes then validate.
                facts = journal.CurrentArchiveTransaction(nonce);
                // Each sealed sidecar carries the facts it journalled, and those facts become the
                // input for the next write. The assessed, expected and origin sidecars must
                // therefore be written in sequence with facts threaded through.
                void AddManifest(ArchiveArtifactReservation reservation,
                    ArchiveManifestPurpose purpose)
                {
                    ArchiveSealedSidecar<T> sealed_ = ArchiveJournaledSidecar.WriteManifest(
                        journal,
                        facts,
                        reservation,
                        create,
                        purpose,
                        assessed.Manifest,
                        ct);
                    sidecars.Add(sealed_);
                    facts = sealed_.Facts;
                }
                AddManifest(assessedMetadata, ArchiveManifestPurpose.AssessedSource);
                AddManifest(expectedMetadata, ArchiveManifestPurpose.ExpectedOutput);
                ArchiveSealedSidecar<T> provenance = ArchiveJournaledSidecar
                    .WriteOrigin(
                        journal, facts, provenanceMetadata, create, scope, records, ct);
                sidecars.Add(provenance);
                facts = provenance.Facts;
                // The verified-output reservation is held back until a verification result exists.
                return (verifiedMetadata, scope);
            }, ct).ConfigureAwait(false);

            ArchiveFileObservation sealedStage = await Task.Run(() =>
            {
                ReviewInput();
                ReviewSidecars();
                // Rebuilding is journalled before the first byte reaches the stage.
                journal.ArchiveTransaction(facts = facts.AdvancePreparation(
                    ArchiveTransactionPhase.Rebuilding));
                Stream writable = stage.BeginRebuild(snapshot.Reviewed.Version.Length, ct);
                using (Stream source = snapshot.File.OpenReadView(
                    snapshot.Reviewed, ct))
                {
                    // The snapshot is copied in 64 KiB reads with a checked running total. A
                    // 100,000-byte snapshot takes reads of 65,536 and 34,464 bytes. More bytes
                    // than the reviewed length abort immediately, and fewer abort after the loop.
                    const int bufferSize = 64 * 1024;
                    byte[] buffer = new byte[bufferSize];
                    long copied = 0;
                    for (;;)
                    {
                        ct.ThrowIfCancellationRequested();
                        int read = source.Read(buffer, 0, buffer.Length);
                        if (read == 0) break;
                        copied = checked(copied + read);
                        if (copied > snapshot.Reviewed.Version.Length) throw Invalid();
                        writable.Write(buffer, 0, read);
                    }
                    if (copied != snapshot.Reviewed.Version.Length) throw Invalid();
                }
                // Finalizing is journalled before sealing. The sealed stage must reproduce the
                // snapshot's length and hash and must be able to apply a creation origin.
                journal.ArchiveTransaction(facts = facts.AdvancePreparation(
                    ArchiveTransactionPhase.Finalizing));
                ArchiveFileObservation observed = stage.SealForVerification(ct);
                if (observed.Version.Length != snapshot.Reviewed.Version.Length
                    || observed.Version.Sha256 != snapshot.Reviewed.Version.Sha256
                    || stage is not IArchiveCreatePublicationStage producedStage)
                    throw Invalid();
                // The provenance sidecar is found by the origin-evidence identity journalled in
                // facts.
                ArchiveSealedSidecar<T> provenanceSidecar = sidecars.Single(
                    s => s.Observation.Version.Identity == facts.OriginEvidenceIdentity);
                var evidence = new ArchiveOriginEvidenceInfo(
                    provenanceSidecar.Observation.Version.Length,
                    provenanceSidecar.Observation.Version.Sha256);
                // The review path is chosen by the target's origin format and reads the sealed
                // provenance bytes back with the same scope.
                ArchiveOriginSnapshot origin = target.Reviewed.Origin.Format
                        == ArchiveOriginFormat.WindowsZoneIdentifier
                    ? ArchiveUpdateOrigin.ReviewWindows(
                        provenanceSidecar.File.OpenReadView(
                            provenanceSidecar.Observation, ct),
                        evidence, setup.scope, target.Reviewed,
                        [snapshot.Reviewed], ct)
                    : ArchiveUpdateOrigin.ReviewUnixExact(
                        provenanceSidecar.File.OpenReadView(
                            provenanceSidecar.Observation, ct),
                        evidence, setup.scope, target.Reviewed,
                        [snapshot.Reviewed], ct);
                // A present Windows zone origin is reduced to its declared zone alone. A missing
                // declared zone fails as Invalid.
                ArchiveOriginSnapshot bound =
                    origin.Format == ArchiveOriginFormat.WindowsZoneIdentifier
                    && origin.State == ArchiveOriginState.Present
                    ? ArchiveWindowsOriginZone.ZoneOnly(
                        ArchiveWindowsOriginZone.Parse(origin).DeclaredZone
                        ?? throw Invalid())
                    : origin;
                // Applying the origin yields a new observation, and that observation is what gets
                // journalled and verified.
                observed = producedStage.ApplyCreationOrigin(
                    observed, bound, ct);
                ReviewInput();
                ReviewSidecars();
                journal.ArchiveTransaction(facts = facts.AdvancePreparation(
                    ArchiveTransactionPhase.Verifying, null, observed.Version));
                return observed;
            }, ct).ConfigureAwait(false);

            // For CAB only, the verifier also receives the assessed folder witness hashes indexed
            // by position, an empty index array and a snapshot proof. Other formats pass null for
            // all three.
            ArchiveVerificationResult verification = await verifier.VerifyAsync(
                sealedStage.Version,
                assessed.Manifest,
                () => stage.OpenReadView(sealedStage, ct),
                ct,
                password?.CreateGrant(),
                profile.Format == ArchiveWriteFormat.Cab
                    ? [.. assessed.FolderWitnesses.Select(
                        static (witness, index) => (index, witness.Sha256))]
                    : null,
                profile.Format == ArchiveWriteFormat.Cab
                    ? Array.Empty<int>()
                    : null,
                profile.Format == ArchiveWriteFormat.Cab
                    ? ArchiveCabVerificationProof.ForSnapshot(snapshot)
                    : null)
                .ConfigureAwait(false);
            // The verified manifest is written, the stage and inputs are reviewed once more, and
            // then the sealed stage version is journalled as the final Verifying record.
            await Task.Run(() =>
            {
                ArchiveSealedSidecar<T> verifiedManifest =
                    ArchiveJournaledSidecar.WriteVerifiedManifest(
                        journal, facts, setup.verifiedMetadata, create, verification, ct);
                sidecars.Add(verifiedManifest);
                facts = verifiedManifest.Facts;
                stage.Review(sealedStage, ct);
                ReviewInput();
                ReviewSidecars();
                journal.ArchiveTransaction(facts = facts.AdvancePreparation(
                    ArchiveTransactionPhase.Verifying,
                    sealedStage.Version));
            }, ct).ConfigureAwait(false);
            // The container records the snapshot as source index 0. There is no creation-metadata
            // reservation for this path.
            return new ArchivePreparedContainer<T>(
                stage,
                new ArchiveVerifiedNativeStage(
                    sealedStage,
                    verification,
                    target.Reviewed,
                    new Dictionary<int, ArchiveFileObservation>
                    {
                        [0] = snapshot.Reviewed,
                    }),
                facts,
                sidecars, space, null);
        }
        catch
        {
            // Recovery is required only once facts exist. The stage is stopped then disposed, and
            // every sealed sidecar is disposed before the exception is rethrown.
            if (facts is not null) journal.RequireRecovery();
            if (stage is not null)
            {
                try { stage.StopWrites(); }
                finally { stage.Dispose(); }
            }
            foreach (ArchiveSealedSidecar<T> sidecar in sidecars) sidecar.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shared NeedsReview error for any mismatch between the inputs or preparation and their
    /// reviewed objects.
    /// </summary>
    private static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.NeedsReview,
        "The current archive, retained snapshot or exact restoration preparation differs from its reviewed objects.");
}

/// <summary>
/// Owns the exact retained stage plus every sealed sidecar withheld from a
/// provider. Provider code may create a projection but cannot retain or
/// publish these objects after preparation fails.
/// </summary>
internal sealed class ArchivePreparedContainer<T> : IDisposable
    where T : class, IArchiveRetainedStage
{
    /// <summary>
    /// The sidecar list is copied into a read-only array, so later changes to the caller's list do
    /// not reach the container.
    /// </summary>
    public ArchivePreparedContainer(
        T stage,
        ArchiveVerifiedNativeStage verified,
        ArchiveTransactionFacts facts,
        IReadOnlyList<ArchiveSealedSidecar<T>> sidecars,
        ArchiveSpaceReview space,
        ArchiveArtifactReservation? creationMetadata)
    {
        Stage = stage;
        Verified = verified;
        Facts = facts;
        Space = space;
        CreationMetadata = creationMetadata;
        Sidecars = Array.AsReadOnly([.. sidecars]);
    }

    internal T Stage { get; }

    internal ArchiveVerifiedNativeStage Verified { get; }

    internal ArchiveTransactionFacts Facts { get; }

    internal ArchiveSpaceReview Space { get; }

    internal ArchiveArtifactReservation? CreationMetadata { get; }

    internal IReadOnlyList<ArchiveSealedSidecar<T>> Sidecars { get; }

    /// <summary>
    /// The stage is disposed first, and every sidecar is disposed even if disposing the stage
    /// throws.
    /// </summary>
    public void Dispose()
    {
        try { Stage.Dispose(); }
        finally
        {
            foreach (ArchiveSealedSidecar<T> sidecar in Sidecars) sidecar.Dispose();
        }
    }
}
