/*
 * Publishes an amended archive by exchanging a verified staged file with the retained original,
 * which sit in the private stage directory and the target directory, and records each step in the
 * job journal. Publish first checks that the prepared container, its facts and the captured input
 * bindings still agree, and reviews the inputs, sidecars and original. It then records a
 * reservation, applies the original's metadata to the stage, records the exchange intent and
 * performs the exchange. Afterwards it reopens the published name and the retired original to
 * confirm their versions and metadata digests before recording Exchanged. On failure the journal
 * is advanced to NotPublished or NeedsRecovery, depending on whether the exchange may have run.
 */
using System.Runtime.Versioning;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives.Unix;

[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
internal static class UnixArchiveExchangeUpdate
{
    /// <summary>
    /// On success the returned result owns the reopened handle on the published archive, along with
    /// the stage and the retained sidecar files.
    /// </summary>
    internal static UnixArchiveExchangeUpdateResult<T> Publish<T>(JobJournal journal,
        ArchivePreparedContainer<T> prepared, UnixArchiveDirectory target,
        UnixArchiveDirectory privateDirectory, UnixArchiveFile original,
        IReadOnlyDictionary<int, ArchiveRetainedBinding> captured, CancellationToken ct)
        where T : class, IUnixArchiveExchangeStage
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(privateDirectory);
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(captured);
        ArchiveTransactionFacts facts = prepared.Facts;
        ArchiveFileObservation source = prepared.Verified.Original;
        // The verified original must match the facts, and the transaction must be in Verifying
        // with origin evidence and record version 5. The stage parent must be the private
        // directory and the original's parent the target. Every verified input must have a
        // captured binding. This check only compares counts; ReviewInputs checks each index.
        if (source is null || facts.Original != source.Version || facts.VerifiedStage != prepared.Verified.Stage.Version
            || facts.Phase != ArchiveTransactionPhase.Verifying || facts.OriginEvidence is null
            || facts.RecordVersion != 5
            || facts.ParentIdentity != privateDirectory.Identity.ToString()
            || source.ParentIdentity != target.Identity.ToString()
            || captured.Count != prepared.Verified.Inputs.Count)
            throw Invalid();
        // Confirms that these facts are the journal's current transaction before anything is
        // recorded.
        journal.RequireCurrentArchiveTransaction(facts);
        // Stays null until the first Record succeeds. If a failure happens before then, safe is
        // false and the journal is only told to require recovery.
        ArchiveExchangeUpdateFacts? durable = null;
        // attempt means the exchange call may have run; published means it returned. Either one
        // makes a later failure unsafe.
        bool attempt = false, published = false;
        // Runs outside the try. A sidecar fact with zero or several matching sealed sidecars
        // throws from Single here, before any journal record.
        T[] retained = [.. facts.Sidecars.Select(RetainedStage)];
        try
        {
            ct.ThrowIfCancellationRequested();
            // The first pass only compares the captured observations. It does not reread file
            // metadata or review the captured directories.
            ReviewInputs(false);
            ReviewSidecars();
            ((IArchiveRetainedFile)original).Review(source, ct);
            ArchiveUnixOuterMetadata current = original.CaptureOuterMetadata(ct);
            // A differing digest means the original's metadata changed after verification.
            if (current.Digest != source.MetadataDigest)
                throw Changed();

            ArchiveUnixUpdateMetadata.RequireAdmissible(current,
                UnixArchiveNative.GetEuid());
            ArchiveOriginSnapshot preparedOrigin = prepared.Verified.Stage.Origin;
            // Combines the original's outer metadata with the prepared origin. The published file
            // must reproduce this same digest after the exchange.
            string promised = ArchiveUnixUpdateMetadata.PromisedDigest(current,
                preparedOrigin);
            // Origin-evidence sidecars keep that kind. Every other role is recorded as
            // ReplacedArchive, together with the sealed sidecar's observation.
            ArchiveContentCleanupArtifact[] sidecarCleanup = [.. facts.Sidecars
                .Select(evidence =>
                {
                    ArchiveSealedSidecar<T> sidecar = prepared.Sidecars.Single(sidecar =>
                        sidecar.Observation.Version == evidence.Version);
                    return ArchiveContentCleanupArtifact.Capture(evidence.Path,
                        evidence.Role == ArchiveSidecarRole.OriginEvidence
                            ? ArchiveArtifactKind.OriginEvidence
                            : ArchiveArtifactKind.ReplacedArchive, sidecar.Observation);
                })];
            // This is the first durable record. From here on, a failure advances this journal
            // entry.
            Record(ArchiveExchangeUpdateFacts.Reserve(facts, target.Identity.ToString(),
                privateDirectory.DisplayPath, source, promised,
                prepared.Verified.Stage, sidecarCleanup));
            // Copies the original's metadata onto the verified stage. The resulting digest is
            // journaled as MetadataApplied.
            ArchiveFileObservation finalStaged = prepared.Stage.ApplyUpdateMetadata(
                prepared.Verified.Stage, original, source, preparedOrigin, ct);
            Record(durable.Advance(ArchiveExchangeUpdatePhase.MetadataApplied,
                finalStaged.MetadataDigest));
            // Rechecks the inputs with reopen, which also rereads metadata and reviews
            // directories, because time has passed since the first review.
            ReviewInputs(true);
            ReviewSidecars();
            ct.ThrowIfCancellationRequested();
            // The intent is recorded before attempt is set, so the journal already expects a
            // possible exchange.
            Record(durable.Advance(ArchiveExchangeUpdatePhase.ExchangeIntent));
            UnixArchiveCrossDirectoryReceipt exchanged = default;
            // Set before the call, so any exception other than the two handled below leaves the
            // exchange treated as possibly performed.
            attempt = true;
            try
            {
                exchanged = prepared.Stage.ExchangeRetainedAcrossParents(original,
                    finalStaged, source, ct);
            }
            catch (UnixArchiveExchangeNotPerformedException errno)
            {
                // This exception reports that the exchange did not happen. Clearing attempt lets
                // the catch record NotPublished.
                attempt = false;
                throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                    "The file system did not allow replacing this archive (errno "
                    + errno.Errno + "), for example because of its permissions or ACL. "
                    + "It was not changed.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised by the exchange call is likewise treated as not performed.
                attempt = false;
                throw;
            }
            published = true;
            UnixArchiveFile publishedTarget = target.OpenSource(Path.GetFileName(
                facts.ArchivePath), 85_899_345_920L);
            try
            {
                // CancellationToken.None: once the exchange returned, the confirmation checks are
                // not cancelled.
                ArchiveFileObservation publishedActual = ((IArchiveRetainedFile)publishedTarget).Observe(CancellationToken.None);
                // The object now under the name must be the version the receipt reports, and that
                // version must be the staged file.
                if (publishedActual.Version != exchanged.Published
                    || exchanged.Published != finalStaged.Version)
                    throw Changed();
                var publishedOrigin = ArchiveUnixUpdateMetadata.PromisedDigest(
                    publishedTarget.CaptureOuterMetadata(CancellationToken.None), preparedOrigin);
                if (publishedOrigin != promised)
                    throw Changed();

                string retiredMetadata;
                // The retired original now sits in the private directory under the stage's name.
                // It is opened by the identity and length from the receipt.
                using (UnixArchiveFile retired = privateDirectory.OpenOwnedForCleanup(
                           Path.GetFileName(facts.StagePath), exchanged.Retired.Identity,
                           exchanged.Retired.Length))
                {
                    ArchiveUnixOuterMetadata retiredOriginal = retired.CaptureOuterMetadata(CancellationToken.None);
                    // The retired object must be the source version, and its metadata, digested
                    // with the source origin, must equal the pre-exchange metadata.
                    if (exchanged.Retired != source.Version
                        || ArchiveUnixUpdateMetadata.PromisedDigest(retiredOriginal, source.Origin)
                            != ArchiveUnixUpdateMetadata.PromisedDigest(current,
                                source.Origin))
                        throw Changed();
                    retiredMetadata = retiredOriginal.Digest;
                }
                // Records Exchanged with both versions and the retired metadata digest before
                // returning.
                Record(durable.Advance(ArchiveExchangeUpdatePhase.Exchanged,
                    null, exchanged.Published, exchanged.Retired, retiredMetadata));
                return new UnixArchiveExchangeUpdateResult<T>(durable, privateDirectory,
                    prepared.Stage, retained, publishedActual, publishedTarget);
            }
            catch
            {
                // The handle would have belonged to the result. Any failure after opening it,
                // including a failed Record, disposes it here.
                publishedTarget.Dispose();
                throw;
            }
        }
        catch (Exception error)
        {
            // Example: cancellation at the check after MetadataApplied gives durable set, no
            // attempt, safe, so NotPublished. An IOException from the exchange call leaves attempt
            // true, so NeedsRecovery. A NeedsReview error is never safe.
            bool safe = durable is not null && !published && !attempt
                && error is not ArchiveWriteException { Reason: ArchiveWriteReason.NeedsReview };
            if (durable is not null)
            {
                try
                {
                    Record(durable.Advance(safe
                        ? ArchiveExchangeUpdatePhase.NotPublished
                        : ArchiveExchangeUpdatePhase.NeedsRecovery));
                }
                catch
                {
                    // If the outcome cannot be journaled, the transaction is treated as needing
                    // recovery.
                    safe = false;
                }
            }
            if (!safe)
                journal.RequireRecovery();
            // The original error is rethrown after any journal update.
            throw;
        }

        void Record(ArchiveExchangeUpdateFacts next)
        {
            // The journal write comes first, so durable only ever holds the last entry that was
            // recorded.
            journal.ArchiveExchangeUpdate(next);
            durable = next;
        }
        T RetainedStage(ArchiveSidecarFacts evidence) => prepared.Sidecars.Single(
            sidecar => sidecar.Observation.Version == evidence.Version).File;
        void ReviewInputs(bool reopen)
        {
            // Together with the count check, requiring every captured index in the verified inputs
            // makes both key sets equal.
            foreach ((int index, ArchiveRetainedBinding retained) in captured)
            {
                ct.ThrowIfCancellationRequested();
                if (retained is null
                    || !prepared.Verified.Inputs.TryGetValue(index, out ArchiveFileObservation? expected)
                    || !retained.Reviewed.Matches(expected))
                    throw Invalid();
                if (reopen)
                {
                    retained.File.ReviewMetadata(expected, ct);
                }
            }
            if (reopen)
                foreach (ArchiveCapturedDirectory directory in prepared.Verified.Directories.Values)
                    directory.Review(ct);
        }
        void ReviewSidecars()
        {
            foreach (ArchiveSealedSidecar<T> evidence in prepared.Sidecars)
                evidence.File.Review(evidence.Observation, ct);
        }
    }

    internal static UnixArchiveExchangeUpdateResult<T> NotPublished<T>(JobJournal journal,
        ArchivePreparedContainer<T> prepared, UnixArchiveDirectory privateDirectory)
        where T : class, IUnixArchiveExchangeStage
    {
        // Valid only when the journal's current exchange entry for this nonce is NotPublished. The
        // result has no published observation or handle and serves cleanup.
        ArchiveExchangeUpdateFacts facts = journal.CurrentArchiveExchangeUpdate(prepared.Facts.Nonce);
        if (facts.Phase != ArchiveExchangeUpdatePhase.NotPublished)
            throw Invalid();
        T[] retained = [.. prepared.Facts.Sidecars.Select(evidence =>
            prepared.Sidecars.Single(sidecar => sidecar.Observation.Version == evidence.Version).File)];
        return new UnixArchiveExchangeUpdateResult<T>(facts, privateDirectory, prepared.Stage, retained, null, null);
    }

    /// <summary>
    /// NeedsReview makes the catch in Publish choose NeedsRecovery even when no exchange was
    /// attempted.
    /// </summary>
    static ArchiveWriteException Invalid() => new(ArchiveWriteReason.NeedsReview,
        "The Unix archive update differs from its current preparation or complete captured evidence; retain all artifacts.");

    /// <summary>
    /// SourceChanged, unlike NeedsReview, still allows NotPublished when the exchange was not
    /// attempted.
    /// </summary>
    static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "The archive or its update stage changed before publication could be confirmed; retain both versions for review.");
}
