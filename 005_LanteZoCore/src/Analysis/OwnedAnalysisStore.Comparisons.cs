/*
 * Deletes, lists and opens saved comparisons in the owned store, checking each time that the
 * stored object still matches what the catalog or an earlier review recorded. Deletion is done in
 * two passes. The first pass takes the catalog lock, re-opens the payload, re-hashes its bytes and
 * compares them with the review. The second pass re-verifies every handle and then removes the
 * payload. Reading follows a similar pattern: it checks the file's identity and snapshot id
 * against the inspection pin, re-validates the catalog entry under lock and returns a closure that
 * can install the result into a continuing run state.
 */
using System.Numerics;
using System.Runtime.ExceptionServices;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore :
    IOwnedAnalysisComparisonSaveStore,
    IOwnedAnalysisComparisonDeletionStore,
    IOwnedAnalysisComparisonIndexStore,
    IOwnedAnalysisComparisonReader
{
    /// <summary>
    /// Builds the deletion review from the same inspection that reading uses, so the review carries
    /// the name, identity, byte count and SHA-256 that DeleteAsync later compares against.
    /// </summary>
    async Task<OwnedAnalysisComparisonDeleteReview> IOwnedAnalysisComparisonDeletionStore.PrepareDeleteAsync(
        string name,
        CancellationToken cancellationToken)
        => (await InspectComparisonAsync(name, cancellationToken))
            .ToDeletionReview();

    /// <summary>
    /// A review taken under a different owner revision is rejected before any I/O, so a review from
    /// another profile state can never drive a removal here.
    /// </summary>
    async Task<OwnedAnalysisComparisonDeletionOutcome> IOwnedAnalysisComparisonDeletionStore.DeleteAsync(
        OwnedAnalysisComparisonDeleteReview review,
        CancellationToken cancellationToken)
    {
        if (review is null ||
            review.OwnerRevision != _revision)
        {
            throw new InvalidOperationException(
                "The comparison review belongs to another app/profile state.");
        }

        return await _owned.UseAsync(async data =>
        {
            // Holds the catalog lock and the opened payload so that the finally block can release
            // both, whichever step fails.
            var work = new DeletionWork();
            Exception? failure = null;
            var attempted = false;
            var removed = false;

            try
            {
                // The first pass opens the catalog lock before anything else, so the existence
                // check and the identity and length comparison all happen while the catalog cannot
                // change underneath them.
                await AnalysisIo.Run(_io, _device, token =>
                {
                    work.Writer = data.Store.OpenCatalogLock(token);
                    RequireComparison(data, review.Name, token);
                    work.Payload = OpenComparison(
                        data,
                        review.Name,
                        true);

                    if (work.Payload.Identity != review.NativeIdentity ||
                        work.Payload.Stream.Length != review.Bytes)
                    {
                        throw new InvalidDataException(
                            "The reviewed comparison object changed. Obtain a fresh review.");
                    }

                    return true;
                }, cancellationToken).ConfigureAwait(false);

                // The container is hashed outside the locked I/O step but still under the held
                // lock; any difference in id, byte count or SHA-256 from the review stops the
                // deletion before anything is removed.
                var current = await AnalysisComparisonFormat.InspectContainerAsync(
                    work.Payload!.Stream,
                    work.Payload.Verify,
                    _io,
                    _device,
                    cancellationToken).ConfigureAwait(false);

                if (current.Id != review.ComparisonId ||
                    current.Bytes != review.Bytes ||
                    current.Sha256 != review.Sha256)
                {
                    throw new InvalidDataException(
                        "The reviewed comparison bytes changed. Obtain a fresh review.");
                }

                // The second pass re-verifies the profile, the lock and the payload right before
                // removal, so a change made during hashing is still caught.
                await AnalysisIo.Run(_io, _device, token =>
                {
                    RequireProfile(data, token);
                    work.Writer!.Verify();
                    work.Payload!.Verify();
                    token.ThrowIfCancellationRequested();
                    // The attempted flag is set before RemoveOwned and removed is set only after
                    // the payload is closed. Together they mark where a failure fell relative to
                    // the destructive step.
                    attempted = true;
                    work.Payload.RemoveOwned();
                    work.ClosePayload();
                    removed = true;
                    return true;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // If the payload exists but no removal was requested, the failure happened before
                // anything destructive, so attempted is cleared and the outcome counts as
                // Unchanged.
                failure = exception;

                if (work.Payload is { } payload && !payload.RemovalRequested)
                    attempted = false;
            }
            finally
            {
                try
                {
                    // Scratch is released even after a failure. A release failure is combined with
                    // any earlier failure into an AggregateException, so neither error is lost.
                    await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false);
                }
                catch (Exception releaseFailure)
                {
                    failure = failure is null
                        ? releaseFailure
                        : new AggregateException(failure, releaseFailure);
                }
            }

            if (failure is null)
                return new OwnedAnalysisComparisonDeletionOutcome(
                    OwnedAnalysisDeletionState.Deleted,
                    review.ComparisonId,
                    review.Name,
                    true,
                    "The saved comparison, its two captured inputs and its saved view were deleted. Source files and independent open observations were not changed.");

            // Uncertain means removal began but was never confirmed, removal completed but a later
            // step failed, or a close could not be confirmed anywhere in the failure chain. Each
            // case needs recovery instead of a plain retry.
            var uncertain = attempted && !removed || removed ||
                AnalysisCloseUnconfirmedException.IsPresent(failure);

            // Without a reached native-removal boundary, a pre-removal
            // cancellation has a known no-destructive state.
            if (!uncertain && failure is OperationCanceledException)
                ExceptionDispatchInfo.Capture(failure).Throw();

            // The thrown outcome reports RecoveryRequired when the result is uncertain and
            // Unchanged otherwise, with a message to match. For example, an identity mismatch in
            // the first pass gives Unchanged, with the failure text shortened to 400 characters.
            throw new OwnedAnalysisComparisonDeletionException(
                new OwnedAnalysisComparisonDeletionOutcome(
                    uncertain
                        ? OwnedAnalysisDeletionState.RecoveryRequired
                        : OwnedAnalysisDeletionState.Unchanged,
                    review.ComparisonId,
                    review.Name,
                    removed,
                    uncertain
                        ? removed
                            ? "The saved comparison was removed, but cleanup afterwards could not be confirmed. Inspect this private profile before retrying."
                            : "The comparison removal outcome could not be confirmed. Keep remaining files and inspect this private profile before retrying."
                        : "The saved comparison was kept; removal was not completed. " + AnalysisNames.Display(failure.Message, 400, false)),
                failure);
        });
    }

    /// <summary>
    /// Lists saved comparisons. It is only available when the store was created with private
    /// history.
    /// </summary>
    async Task<OwnedAnalysisComparisonIndex> IOwnedAnalysisComparisonIndexStore.GetAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (!_hasHistory)
            throw new InvalidOperationException(
                "The owned store was created without private history.");

        return await _owned.UseAsync(async data =>
        {
            var catalog = new AnalysisSavedCatalog(data.Store);

            return await AnalysisIo.Run(_io, _device, token =>
            {
                // A missing comparison scope produces an Unavailable index with no rows, rather
                // than an error.
                if (catalog.ReadComparisonScope(token) is not { } scope)
                    return new OwnedAnalysisComparisonIndex(
                        OwnedAnalysisComparisonIndexState.Unavailable,
                        [],
                        false,
                        "No saved comparison index is present.");

                var snapshot = catalog.ReadComparisonSnapshot(
                    scope,
                    now,
                    token);

                // Each row sums the bytes of both sides, for example 100 + 50 gives 150. It joins
                // the two names with "⇄" and adds the textual chunk line counts of both sides.
                // Each difference flag is set if either side has it.
                var rows = snapshot.Entries
                    .Select(row => new OwnedAnalysisComparisonSummary(
                        row.Name,
                        (ulong)(row.Left.Bytes + row.Right.Bytes),
                        false,
                        row.CreatedUtc,
                        row.Left.LeftName + " ⇄ " + row.Right.RightName,
                        row.Left.Timeline.Format,
                        row.Right.Timeline.Format,
                        row.Left.Timeline.BytesDiffer,
                        row.Right.Timeline.BytesDiffer,
                        row.Left.Timeline.TextualChunkLines.Length +
                            row.Right.Timeline.TextualChunkLines.Length,
                        row.Left.Timeline.SeveralBinaryBlocksOrSparseRanges ||
                            row.Right.Timeline.SeveralBinaryBlocksOrSparseRanges,
                        row.Left.Timeline.Metadata.NativeMetadataDiffers ||
                            row.Right.Timeline.Metadata.NativeMetadataDiffers,
                        row.Left.Timeline.AlignmentIsManual ||
                            row.Right.Timeline.AlignmentIsManual))
                    .ToArray();

                // A non-exact snapshot yields a Partial index whose message forbids existence,
                // count or quota conclusions. Overflow is passed through as is.
                return new OwnedAnalysisComparisonIndex(
                    snapshot.Exact
                        ? OwnedAnalysisComparisonIndexState.Exact
                        : OwnedAnalysisComparisonIndexState.Partial,
                    rows,
                    snapshot.Overflow,
                    snapshot.Exact
                        ? rows.Length == 0
                            ? "No valid saved comparisons exist."
                            : $"{rows.Length:N0} valid saved comparison(s)."
                        : "The saved comparison index is partial and cannot support existence, duplicate, count or quota claims.");
            }, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Opens a saved comparison. It inspects first, then reads the plaintext snapshot while
    /// checking it against that inspection's pin.
    /// </summary>
    async Task<OwnedAnalysisComparisonOpenResult> IOwnedAnalysisComparisonReader.ReadAsync(
        string name,
        CancellationToken cancellationToken)
    {
        var inspection = await InspectComparisonAsync(name, cancellationToken);

        var plain = await AnalysisIo.Run(_io, _device, token =>
        {
            // The opened dataset is disposed in the finally block, whether validation passes or
            // throws.
            var dataset = OpenComparison(inspection.Data, name, false);

            try
            {
                if (dataset.Identity !=
                    inspection.Pin.DatasetIdentity)
                    throw new InvalidDataException(
                        "The validated comparison file changed before plaintext was read.");

                // The snapshot read is capped at SavedEntrySafetyBytes, which bounds how much
                // plaintext a single open can load.
                var snapshot = AnalysisComparisonFormat.ReadSnapshot(
                    dataset.Stream,
                    dataset.Verify,
                    AnalysisProductLimits.SavedEntrySafetyBytes,
                    _io,
                    _device,
                    token);

                if (snapshot.Id != inspection.Id)
                    throw new InvalidDataException(
                        "The validated comparison file contains a different snapshot; the catalog pin was not guessed.");

                // The catalog entry is checked again under lock against the pin, the inspected
                // entry and the decoded snapshot. The returned entry supplies the name and
                // save-time fields.
                var entry = RequireComparisonCatalogReadUnderLock(
                    inspection.Data,
                    name,
                    inspection.Pin,
                    inspection.Entry,
                    snapshot,
                    token);

                // The result lease is touched only after every check has passed, so a failed open
                // leaves the lease as it was.
                inspection.Data.Store.TouchResultLeaseUnderLock(
                    inspection.Lease,
                    AnalysisResultClass.SavedComparison,
                    IndependentAnalysisResultKind.ReauthoredMetadata,
                    inspection.Data.ComparisonDataset.Value.Purpose,
                    false,
                    token);

                return new AnalysisDurableComparison(
                    entry.Name,
                    entry.NameIsReversible,
                    entry.SavedUtc,
                    entry.SourceInventoryIds,
                    snapshot.Left,
                    snapshot.LeftInventory,
                    snapshot.Right,
                    snapshot.RightInventory,
                    snapshot.AlignmentMappingOnly,
                    snapshot.Manual,
                    snapshot.OriginalManual);
            }
            finally
            {
                dataset.Dispose();
            }
        }, cancellationToken);

        // Rebind returns false, and changes nothing, when the store has no profile state or the
        // given run state does not continue from it.
        return new OwnedAnalysisComparisonOpenResult(
            inspection,
            plain,
            Rebind: state =>
            {
                if (_profileState is null ||
                    !AnalysisRunStateProfileAuthority.IsContinuing(
                        state,
                        _profileState))
                    return false;

                // A new cache is created at the profile's product epoch, holds this comparison
                // with its lease and selects it by name before being installed into the state.
                var result = new AnalysisResultCache(_profileState.ProductEpoch);
                result.SetSavedComparison(plain, inspection.Lease);
                result.SelectSavedComparison(plain.Name);
                state.SetLoadedResultCache(result);
                return true;
            });
    }
}
