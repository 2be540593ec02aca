/*
 * Publishes a verified prepared archive over the original through a native Windows NTFS
 * transaction, journaling each step of the content update before the next. Steps are preceded by
 * re-reviews of the captured inputs, the staged payloads and the origin evidence, and each journal
 * write is followed by a check that the journal still holds that record. The cleanup facts naming
 * the stage, sidecars and snapshot are journaled before any output is prepared. On failure the
 * journal is marked for recovery, and the update is either rolled back or marked NeedsReview. On
 * success the transaction and snapshot pass to the result.
 */
namespace LanteZo.Core.Archives;

internal static class ArchiveContentUpdate
{
    internal static ArchiveContentUpdateResult<T> Publish<T>(Jobs.JobJournal journal, ArchivePreparedContainer<T> prepared
        , IArchiveContentUpdateSource original
        , IReadOnlyDictionary<int, ArchiveRetainedBinding> captured
        , Func<ArchiveArtifactReservation, T> create, TimeSpan nativeTimeout, CancellationToken ct)
        where T : class, IArchiveContentUpdateStage
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(create);
        // Only the Windows NTFS transactional recipe is supported. Anything else throws before the
        // journal is touched.
        if (!OperatingSystem.IsWindows() || original.Recipe != ArchiveContentUpdateRecipe.WindowsNtfsTransactionalData)
            throw Invalid();
        var preparation = prepared.Facts;
        var baseline = prepared.Verified.Original;
        // The preparation must describe this exact verified baseline and stage, be at Verifying
        // with origin evidence, and use record version 5.
        if (baseline is null || preparation.Original != baseline.Version || preparation.VerifiedStage != prepared.Verified.Stage.Version
            || preparation.Phase != ArchiveTransactionPhase.Verifying || preparation.OriginEvidence is null || preparation.RecordVersion != 5)
            throw Invalid();
        journal.RequireCurrentArchiveTransaction(preparation);
        // The inputs are copied into a new dictionary, so later reviews work on one fixed set.
        var inputs = captured.ToDictionary();
        ArchiveContentUpdateFacts? facts = null;
        T? snapshot = null;
        IArchiveContentTransaction? transaction = null;
        var committed = false;
        var disposed = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            ReviewMetadata(ct, false);
            ReviewPayloads(ct);
            original.Review(baseline, ct);
            var origin = ReviewOrigin(ct);
            var reservation = original.ReserveContentSnapshot(preparation.Nonce, prepared.Space.Estimate, ct);
            // The reservation becomes the first journaled update record before the snapshot is
            // created from it.
            advance(ArchiveContentUpdateFacts.Reserve(preparation, reservation, baseline, origin));
            requireCurrent();
            ct.ThrowIfCancellationRequested();
            snapshot = create(reservation);
            var creationObservation = snapshot.ReviewContentSnapshotCreation(reservation, ct);
            advance(facts!.Advance(ArchiveContentUpdatePhase.SnapshotCreated, snapshotIdentity: snapshot.ObjectIdentity,
                creationPolicy: creationObservation));
            requireCurrent();
            ReviewMetadata(ct, false);
            ReviewPayloads(ct);
            transaction = original.BeginContentTransaction(baseline, preparation.Nonce, nativeTimeout, ct);
            advance(facts!.Advance(ArchiveContentUpdatePhase.TransactionOpened, transactionId: transaction.TransactionId));
            requireCurrent();
            var retainedOriginal = transaction.RetainOriginal(snapshot, ct);
            advance(facts!.Advance(ArchiveContentUpdatePhase.OriginalRetained, snapshot: retainedOriginal.Version));
            // The stage list and the cleanup artifacts are built in the same order: the prepared
            // stage, each sidecar in preparation order, then the snapshot holding the retained
            // original.
            var stages = new List<IArchiveContentUpdateStage> { prepared.Stage };
            var cleanupArtifacts = new List<ArchiveContentCleanupArtifact>
            {
                ArchiveContentCleanupArtifact.Capture(preparation.StagePath, ArchiveArtifactKind.Stage, prepared.Verified.Stage)
            };
            foreach (var evidence in preparation.Sidecars)
            {
                var sidecar = prepared.Sidecars.Single(s => s.Observation.Version == evidence.Version);
                stages.Add(sidecar.File);
                cleanupArtifacts.Add(ArchiveContentCleanupArtifact.Capture(evidence.Path, evidence.Role == ArchiveSidecarRole.OriginEvidence
                    ? ArchiveArtifactKind.OriginEvidence : ArchiveArtifactKind.Sidecar, sidecar.Observation));
            }
            stages.Add(snapshot);
            cleanupArtifacts.Add(ArchiveContentCleanupArtifact.Capture(facts!.SnapshotPath, ArchiveArtifactKind.Stage, retainedOriginal));
            var cleanup = ArchiveContentCleanupFacts.Reserve(preparation, facts!, cleanupArtifacts);
            // The cleanup facts are journaled before the output is prepared.
            journal.ArchiveContentCleanup(cleanup);
            requireCurrent();
            ReviewMetadata(ct, false);
            ReviewPayloads(ct);
            // The origin evidence must still digest as it did when the snapshot was reserved.
            if (ReviewOrigin(ct).Digest != origin.Digest)
                throw Invalid();
            var output = transaction.PrepareOutput(prepared.Stage, prepared.Verified, origin, ct);
            advance(facts!.Advance(ArchiveContentUpdatePhase.OutputPrepared, privateOutput: output.PrivateOutput));
            requireCurrent();
            // This last review before commit is the only one that reopens input metadata and
            // reviews the directories.
            ReviewMetadata(ct, true);
            ReviewPayloads(ct);
            ct.ThrowIfCancellationRequested();
            advance(facts!.Advance(ArchiveContentUpdatePhase.CommitIntent));
            requireCurrent();
            ct.ThrowIfCancellationRequested();
            // This is set before Commit, so a throw from Commit is never followed by Rollback.
            committed = true;
            transaction.Commit(output, ct);
            // Post-commit reviews ignore cancellation, so a cancel cannot stop the committed phase
            // from being journaled.
            ReviewMetadata(CancellationToken.None, false);
            ReviewPayloads(CancellationToken.None);
            var published = transaction.ReviewPublished(output, CancellationToken.None);
            advance(facts!.Advance(ArchiveContentUpdatePhase.RollbackUnavailableCommitted, published: published.Version));
            // Ownership of the transaction and snapshot passes to the result, so finally leaves
            // them open.
            disposed = true;
            return new ArchiveContentUpdateResult<T>(transaction, snapshot, published, facts!, output, cleanup, Array.AsReadOnly(stages.ToArray()));
        }
        catch
        {
            // Every failure marks the journal for recovery before any rollback attempt.
            journal.RequireRecovery();
            if (facts is not null)
            {
                var rolledBack = false;
                // Rollback is tried only when a transaction was opened and Commit was not reached.
                // If the rollback or its journal write fails, the code attempts to record
                // NeedsReview instead, and any failure there is swallowed.
                if (transaction is not null && !committed)
                {
                    try
                    {
                        transaction.Rollback();
                        advance(facts!.Advance(ArchiveContentUpdatePhase.RolledBackWithRetainedArtifacts));
                        rolledBack = true;
                    }
                    catch
                    {
                        // Preserve the original operation failure and leave rollback uncertainty to recovery.
                    }
                }
                if (!rolledBack)
                    try
                    {
                        advance(facts!.Advance(ArchiveContentUpdatePhase.NeedsReview));
                    }
                    catch
                    {
                    }
            }
            throw;
        }
        finally
        {
            if (!disposed)
            {
                try
                {
                    transaction?.Dispose();
                }
                finally
                {
                    snapshot?.Dispose();
                }
            }
        }

        void advance(ArchiveContentUpdateFacts next)
        {
            // The journal write comes first, so facts only ever holds a record that was written.
            journal.ArchiveContentUpdate(next);
            facts = next;
        }
        void requireCurrent() => journal.RequireCurrentArchiveContentUpdate(facts!);
        void ReviewMetadata(CancellationToken cancellation, bool reopen)
        {
            // Equal counts plus a successful lookup for every captured key mean the captured and
            // verified input keys form the same set.
            if (inputs.Count != prepared.Verified.Inputs.Count)
                throw Invalid();
            foreach (var (index, retained) in inputs)
            {
                cancellation.ThrowIfCancellationRequested();
                if (retained is null || !prepared.Verified.Inputs.TryGetValue(index, out var expected) || !retained.Reviewed.Matches(expected))
                    throw Invalid();
                if (reopen)
                    retained.File.ReviewMetadata(expected, cancellation);
            }
            if (reopen)
                foreach (var d in prepared.Verified.Directories.Values)
                    d.Review(cancellation);
        }
        void ReviewPayloads(CancellationToken cancellation)
        {
            prepared.Stage.Review(prepared.Verified.Stage, cancellation);
            foreach (var sidecar in prepared.Sidecars)
                sidecar.File.Review(sidecar.Observation, cancellation);
        }
        ArchiveOriginSnapshot ReviewOrigin(CancellationToken cancellation)
        {
            // Exactly one sidecar must carry the origin evidence identity, because Single throws
            // otherwise. Its version must be the recorded origin evidence.
            var evidence = prepared.Sidecars.Single(s => s.Observation.Version.Identity == preparation.OriginEvidenceIdentity);
            var version = evidence.Observation.Version;
            if (version != preparation.OriginEvidence)
                throw Invalid();
            // The scope count is inputs plus directories plus one; for example, one input and two
            // directories give 4. Checked arithmetic throws on overflow. Inputs and directories
            // are passed ordered by key.
            return ArchiveUpdateOrigin.ReviewWindows(evidence.File.OpenReadView(evidence.Observation, cancellation),
                new ArchiveOriginEvidenceInfo(version.Length, version.Sha256), new ArchiveOriginEvidenceScope(preparation.Nonce, preparation.Profile, ArchiveOriginOperation.ContentUpdate,
                    checked(inputs.Count + prepared.Verified.Directories.Count + 1)),
                    baseline, inputs.OrderBy(pair => pair.Key).Select(pair => pair.Value.Reviewed),
                    cancellation, prepared.Verified.Directories.OrderBy(p => p.Key).Select(p => p.Value.Reviewed));
        }
    }

    /// <summary>
    /// Every mismatch is reported as NeedsReview.
    /// </summary>
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.NeedsReview, "The native content update differs from its current preparation or complete captured evidence; retain all artifacts.");
}
