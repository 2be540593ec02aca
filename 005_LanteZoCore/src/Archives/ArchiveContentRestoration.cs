/*
 * Restores a reviewed current archive by preparing a fresh snapshot container and publishing it
 * through the content update path. A hook runs just before the native commit. The hook re-checks
 * that the transaction retained the reviewed current archive and writes a restoration record to
 * the lease's source journal, so the intent is durable before Commit runs. After a successful
 * publish, the record advances to Committed. If a failure leaves the intent uncommitted,
 * NeedsReview is recorded. On success, the result takes ownership of the published update and the
 * prepared container.
 */
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Publishes a freshly prepared archive over the reviewed current target. The restoration intent
/// is journaled just before the commit, and the committed phase is journaled after it.
/// </summary>
internal static class ArchiveContentRestoration
{
    /// <summary>
    /// Every call passes straight to the native source except BeginContentTransaction. That
    /// transaction is wrapped so the hook runs before its commit.
    /// </summary>
    private sealed class RecordingSource(
        IArchiveContentUpdateSource native, Action<ArchiveContentUpdateReview, CancellationToken> beforeCommit)
        : IArchiveContentUpdateSource
    {
        public ArchiveContentUpdateRecipe Recipe => native.Recipe;
        public string ObjectIdentity => native.ObjectIdentity;

        public ArchiveFileObservation Observe(CancellationToken ct) => native.Observe(ct);
        public void Review(ArchiveFileObservation expected, CancellationToken ct) =>
            native.Review(expected, ct);
        public Stream OpenReadView(ArchiveFileObservation expected, CancellationToken ct) =>
            native.OpenReadView(expected, ct);
        public ArchiveArtifactReservation ReserveContentSnapshot(
            Guid nonce, ArchiveSpaceEstimate prepared, CancellationToken ct)
            => native.ReserveContentSnapshot(nonce, prepared, ct);

        public IArchiveContentTransaction BeginContentTransaction(
            ArchiveFileObservation reviewed, Guid nonce, TimeSpan timeout, CancellationToken ct)
            => new RecordingTransaction(native.BeginContentTransaction(reviewed, nonce,
                timeout, ct), beforeCommit);
    }

    private sealed class RecordingTransaction(
        IArchiveContentTransaction native,
        Action<ArchiveContentUpdateReview, CancellationToken> beforeCommit) : IArchiveContentTransaction
    {
        public Guid TransactionId => native.TransactionId;
        public ArchiveFileObservation RetainOriginal(
            IArchiveContentUpdateStage snapshot, CancellationToken ct) => native.RetainOriginal(
            snapshot, ct);
        public ArchiveContentUpdateReview PrepareOutput(IArchiveContentUpdateStage output,
            ArchiveVerifiedNativeStage verified, ArchiveOriginSnapshot requiredOrigin,
            CancellationToken ct) => native.PrepareOutput(output, verified, requiredOrigin, ct);
        public ArchiveFileObservation Commit(
            ArchiveContentUpdateReview review, CancellationToken ct)
        {
            // If the hook throws, the native commit is never called.
            beforeCommit(review, ct);
            return native.Commit(review, ct);
        }
        public ArchiveFileObservation ReviewPublished(ArchiveContentUpdateReview review,
            CancellationToken ct) => native.ReviewPublished(review, ct);
        public void Rollback() => native.Rollback();
        public void Dispose() => native.Dispose();
    }

    internal static async Task<ArchiveContentRestorationResult> RestoreAsync(
        IArchiveContentRestorationLease lease,
        JobJournal freshJournal,
        ArchiveAssessmentClient assessor,
        ArchiveVerificationClient verifier,
        TimeSpan nativeTimeout,
        CancellationToken ct,
        ArchiveJobPassword? password = null)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(freshJournal);
        // The password is checked against the preparation profile before the lease is claimed or
        // anything is prepared.
        ArchiveJobPassword.Require(lease.Preparation.Profile, password);
        lease.Claim(ct);
        ArchivePreparedContainer<IArchiveContentUpdateStage>? prepared = null;
        ArchiveContentUpdateResult<IArchiveContentUpdateStage>? update = null;
        ArchiveContentRestorationFacts? facts = null;
        // This becomes true only once the result owns update and prepared. Until then, finally
        // disposes both.
        bool ownershipTransferred = false;
        try
        {
            prepared = await ArchiveJournaledSnapshotPreparation.PrepareAsync(freshJournal,
                lease.Preparation.ArchivePath, lease.Preparation.Profile, lease.Target,
                lease.Snapshot, lease.Reserve, lease.Create, assessor, verifier, ct, password)
                    .ConfigureAwait(false);
            // Publish is synchronous, so it runs on the thread pool. Its single captured input, at
            // index 0, is the lease snapshot.
            update = await Task.Run(() =>
                ArchiveContentUpdate.Publish(
                    freshJournal, prepared,
                    new RecordingSource(lease.TargetSource, (reviewed, cancellation) =>
                    {
                        lease.ReviewSnapshot(cancellation);
                        ArchiveTransactionRecovery fresh = lease.Journal.RetainedArchiveRecovery();
                        ArchiveContentUpdateFacts intent = freshJournal.CurrentArchiveContentUpdate(
                            prepared.Facts.Nonce);
                        // The expected origin of the retained original is the zone alone when the
                        // reviewed target declares one. Otherwise it is an absent zone-identifier
                        // snapshot.
                        ArchiveOriginSnapshot originalOrigin =
                            ArchiveWindowsOriginZone.Parse(lease.Target.Reviewed.Origin)
                                .DeclaredZone is { } declared
                                ? ArchiveWindowsOriginZone.ZoneOnly(declared)
                                : ArchiveOriginSnapshot.Absent(
                                    ArchiveOriginFormat.WindowsZoneIdentifier);
                        // The retained original must be the snapshot the fresh journal recorded.
                        // It must also have the reviewed target's length and SHA-256 and the
                        // expected origin digest.
                        if (intent.Snapshot != reviewed.RetainedOriginal.Version
                            || reviewed.RetainedOriginal.Version.Length != lease.Target.Reviewed.Version.Length
                            || reviewed.RetainedOriginal.Version.Sha256
                                != lease.Target.Reviewed.Version.Sha256
                            || reviewed.RetainedOriginal.Origin.Digest
                                != originalOrigin.Digest)
                        {
                            throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                                "The fresh restore transaction did not retain the reviewed current archive.");
                        }
                        // This builds on the source journal's existing restoration for this
                        // content nonce, if there is one. SingleOrDefault throws if several exist.
                        facts = ArchiveContentRestorationFacts.Begin(
                            lease.Preparation, lease.Content, lease.Catalog, fresh
                                .ContentRestorations.SingleOrDefault(f =>
                                    f.Nonce == lease.Content.Nonce), intent,
                            freshJournal.Path, lease.Target.Reviewed,
                            lease.Snapshot.Reviewed, reviewed.PrivateOutput);
                        // The intent is journaled before the native commit. The cancellation check
                        // after it can still stop the commit, and the catch below then handles the
                        // journaled intent.
                        lease.Journal.ArchiveContentRestoration(facts);
                        cancellation.ThrowIfCancellationRequested();
                    }),
                    new Dictionary<int, ArchiveRetainedBinding> { [0] = lease.Snapshot },
                    lease.Create, nativeTimeout, ct), ct).ConfigureAwait(false);
            // A publish that finished without a journaled restoration intent is refused.
            if (facts is null)
            {
                throw new InvalidOperationException(
                    "The restore commit has no durable source-journal intent.");
            }
            // The assignment happens before the write. If the write fails, facts is already at
            // Committed, so the catch does not record NeedsReview.
            lease.Journal.ArchiveContentRestoration(
                facts = facts.Advance(ArchiveContentRestorationPhase.Committed,
                    update.Published));
            ownershipTransferred = true;
            return new ArchiveContentRestorationResult(prepared, update, facts);
        }
        catch
        {
            // Only an intent still at RestoreIntent is moved to NeedsReview. A failure of that
            // write is ignored so the original exception is rethrown.
            if (facts?.Phase is ArchiveContentRestorationPhase.RestoreIntent)
            {
                try { lease.Journal.ArchiveContentRestoration(facts.Advance(ArchiveContentRestorationPhase.NeedsReview, null)); } catch { }
            }
            throw;
        }
        finally
        {
            if (!ownershipTransferred)
            {
                // The update is disposed before the prepared container, and the container is
                // disposed even if that throws.
                try { update?.Dispose(); } finally { prepared?.Dispose(); }
            }
        }
    }
}

/// <summary>
/// A committed restoration; disposing it releases the published update and the prepared container.
/// </summary>
internal sealed class ArchiveContentRestorationResult(
    ArchivePreparedContainer<IArchiveContentUpdateStage> prepared,
    ArchiveContentUpdateResult<IArchiveContentUpdateStage> update,
    ArchiveContentRestorationFacts facts) : IDisposable
{
    internal ArchiveContentRestorationFacts Facts { get; } = facts;
    internal ArchiveContentUpdateResult<IArchiveContentUpdateStage> Update { get; } = update;
    public void Dispose()
    {
        // This uses the same release order as the failure path in RestoreAsync, and the container
        // is released even if the update's Dispose throws.
        try { Update.Dispose(); }
        finally { prepared.Dispose(); }
    }
}
