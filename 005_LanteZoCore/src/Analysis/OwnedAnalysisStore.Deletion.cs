/*
 * Inspects and deletes saved analysis inventories in a profile's private store, re-checking the
 * catalog around each step so that concurrent changes are caught. InspectAsync reads the catalog,
 * opens and parses the selected inventory, then reads the catalog again before returning details.
 * ConfirmDeleteAsync takes an earlier review and re-verifies it under the catalog lock. It then
 * either moves a pending record back to its catalog name, or renames the entry to a
 * pending-deletion name and removes the payload and the metadata. Failures are sorted by the flags
 * on DeletionWork into Kept, RecoveryRequired or Uncertain outcomes.
 */
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Runs in three phases: a catalog read that selects and opens the inventory, a container
    /// parse, and a second catalog read that confirms nothing moved in between.
    /// </summary>
    public Task<OwnedAnalysisInventoryDetails> InspectAsync(Guid inventoryId, CancellationToken cancellation = default) =>
        _owned.UseAsync(async data =>
        {
            // Declared outside the try so that the finally block can release a stream that was
            // opened before a later check threw.
            AnalysisPrivateInventoryStore.DatasetRead? input = null;
            try
            {
                var selected = await AnalysisIo.Run(_io, _device, token =>
                {
                    RequireProfile(data, token);
                    using var snapshot = new AnalysisSavedCatalog(data.Store).Read(token);
                    // Entries awaiting deletion are searched too, so an inventory whose deletion
                    // is pending can still be inspected. SingleOrDefault throws if the id appears
                    // twice.
                    var saved = snapshot.Entries.Concat(snapshot.PendingDeletions.Select(static pending => pending.Entry))
                        .SingleOrDefault(entry => entry.InventoryId == inventoryId)
                        ?? throw new FileNotFoundException("That saved inventory is absent from the current private catalog.");
                    input = AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(), saved.Name, token);
                    // A size mismatch is rejected here, before any container parsing is attempted.
                    if (input.Stream.Length != saved.Bytes)
                        throw new InvalidDataException("The saved inventory size no longer matches its catalog entry.");
                    // The catalog id is carried forward so that the second catalog read can detect
                    // a replaced catalog.
                    return (snapshot.CatalogId!.Value, saved);
                }, cancellation).ConfigureAwait(false);
                var parsed = await AnalysisInventoryFormat.InspectContainerAsync(input.Stream, input.Verify, _io, _device, cancellation).ConfigureAwait(false);
                // The parsed id, coverage and taint must all equal the catalog entry's values, so
                // a payload swapped under the same name is rejected.
                if (parsed.Id != inventoryId || parsed.Coverage != selected.Item2.Coverage ||
                    parsed.Taint != selected.Item2.Taint)
                    throw new InvalidDataException("The saved inventory identity or provenance no longer matches its catalog entry.");
                await AnalysisIo.Run(_io, _device, token =>
                {
                    input.Verify();
                    RequireProfile(data, token);
                    using var current = new AnalysisSavedCatalog(data.Store).Read(token);
                    // Contains compares whole entries, so a change to any field of the selected
                    // entry fails the inspection, not only a change of its id.
                    if (current.CatalogId != selected.Item1 || !current.Entries.Concat(current.PendingDeletions.Select(static pending => pending.Entry))
                            .Contains(selected.Item2))
                        throw new InvalidDataException("The saved inventory catalog changed during inspection. Inspect it again.");
                    return true;
                }, cancellation).ConfigureAwait(false);
                // Catalog values and parsed container values are combined here. The privacy value
                // is derived from the parsed taint, not from the catalog entry.
                return new OwnedAnalysisInventoryDetails(ProfileId, selected.Item1, selected.Item2, parsed.Bytes,
                    parsed.Started, parsed.Observed, AnalysisPrivacy.Imported(parsed.Taint),
                    parsed.Sha256, parsed.Records);
            }
            finally
            {
                // Input is still null when the first phase threw before BeginDatasetRead, and then
                // there is nothing to release.
                if (input is not null)
                    await AnalysisIo.ReleaseScratchAsync(_io, _device, input).ConfigureAwait(false);
            }
        });

    /// <summary>
    /// With restore true, a pending record goes back to its catalog name. Otherwise the entry is
    /// deleted, or an earlier pending deletion is finished when the review is a recovery.
    /// </summary>
    private Task<OwnedAnalysisDeletionOutcome> ConfirmDeleteAsync(OwnedAnalysisDeleteReview review, bool restore,
        AnalysisPrivateFile? inheritedWriter, CancellationToken cancellation)
    {
        return _owned.UseAsync(async data =>
        {
            // A writer inherited from the history lock belongs to its caller and is not closed here.
            var work = new DeletionWork { Writer = inheritedWriter, InheritedWriter = inheritedWriter is not null };
            Exception? failure = null;
            // A recovery reuses the existing operation id, so the pending name built below matches
            // the record left by the interrupted deletion.
            var operationId = review.IsRecovery ? review.ExistingOperation : Guid.NewGuid();
            var original = AnalysisPrivateNames.CatalogEntry(review.CatalogId, review.Entry.InventoryId);
            var pending = AnalysisPrivateNames.PendingDeletion(review.CatalogId, review.Entry.InventoryId, operationId);
            try
            {
                try
                {
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        // Set first, so any failure of a restore after this point is reported as
                        // Uncertain rather than Kept.
                        work.MutationAttempted = true;
                        using var directory = data.Store!.BorrowDirectory();
                        RequireProfile(data, token);
                        // The catalog lock is held from the checks through every rename and removal.
                        work.Writer ??= data.Store.OpenCatalogLock(token);
                        using var snapshot = new AnalysisSavedCatalog(data.Store).Read(token);
                        if (snapshot.CatalogId != review.CatalogId)
                            throw new InvalidDataException("The private catalog identity changed. Review the current analysis again.");
                        var names = directory.Entries(token);
                        // True only when exactly one of the original and pending metadata names
                        // exists. When both or neither exist, no payload is opened, so the hash
                        // check below is skipped.
                        var guardedReviewNamePresent = new[] { original, pending }
                            .Count(candidate => names.Contains(candidate, StringComparer.Ordinal)) == 1;
                        // A recovery or restore must find the reviewed entry among pending
                        // deletions, and a fresh deletion must find it among live entries.
                        var matches = review.IsRecovery
                            ? snapshot.PendingDeletions.Any(value => value.Entry == review.Entry)
                            : snapshot.Entries.Any(value => value == review.Entry);
                        if (!matches)
                            throw new InvalidDataException("The saved analysis changed after review. Sample a fresh review.");
                        // The payload's presence must be the same as when it was reviewed, in
                        // either direction.
                        if (review.PayloadPresent != names.Contains(review.Entry.Name, StringComparer.Ordinal))
                            throw new InvalidDataException("The reviewed private data identity changed. Obtain a fresh review.");
                        // The payload keeps its saved name. The metadata is the live catalog entry
                        // for a fresh deletion and the pending record for a recovery or a restore.
                        work.Payload = guardedReviewNamePresent && review.PayloadPresent
                            ? directory.OpenMaintenance(review.Entry.Name) : null;
                        work.Metadata = guardedReviewNamePresent
                            ? directory.OpenMaintenance(review.IsRecovery ? pending : original)
                            : null;
                        var metadataIdentity = work.Metadata is null ? default : MetadataIdentity(work.Metadata);
                        if (work.Metadata is null || metadataIdentity.Identity != review.MetadataIdentity ||
                            metadataIdentity.MetadataDigest != review.MetadataSha256 ||
                            work.Payload is not null && work.Payload.Identity != review.PayloadIdentity)
                            throw new InvalidDataException("The reviewed private data identity changed. Obtain a fresh review.");
                        // The result is not used; the handles opened here travel through work.
                        return false;
                    }, cancellation).ConfigureAwait(false);
                    // When no payload handle was opened, the byte checks are skipped and only the
                    // metadata identity check above applies.
                    if (work.Payload is not null)
                    {
                        // Reviews that carry an opaque byte count compare raw bytes and their
                        // hash. Other reviews parse the payload as an inventory container and
                        // validate it against the entry.
                        if (review.OpaqueBytes is { } opaqueBytes)
                        {
                            var opaque = await InspectOpaqueBytesAsync(work.Payload.Stream, work.Payload.Verify,
                                cancellation).ConfigureAwait(false);
                            if (opaque.Item1 != opaqueBytes || opaque.Item2 != review.PayloadSha256)
                                throw new InvalidDataException("The reviewed private history bytes changed. Review them again.");
                        }
                        else
                        {
                            var inspected = await AnalysisInventoryFormat.InspectContainerAsync(work.Payload.Stream,
                                work.Payload.Verify, _io, _device, cancellation).ConfigureAwait(false);
                            ValidateContainer(review.Entry, inspected);
                            if (inspected.Sha256 != review.PayloadSha256)
                                throw new InvalidDataException("The reviewed saved bytes changed. Obtain a fresh review.");
                        }
                    }
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        RequireProfile(data, token);
                        // The lock and payload handles are verified again after the slower hash
                        // phase, immediately before anything is renamed or removed.
                        work.Writer!.Verify();
                        work.Payload?.Verify();
                        var metadata = work.Metadata ?? throw new InvalidDataException("The reviewed metadata reference is missing.");
                        token.ThrowIfCancellationRequested();
                        // A restore moves the pending record back to its catalog name and keeps the
                        // saved bytes.
                        if (restore) { metadata.MoveOwnedNew(original); work.Restored = true; return true; }
                        // The pending record is made durable before any data is removed, so an
                        // interrupted deletion stays visible as pending.
                        if (!review.IsRecovery) { metadata.MoveOwnedNew(pending); work.NewPending = true; }
                        // Each flag is set right after its step, so that the catch and the outcome
                        // logic can tell how far the removal got.
                        work.DataRemovalAttempted = true;
                        if (work.Payload is not null) { work.Payload.RemoveOwned(); work.ClosePayload(); }
                        work.PayloadAbsent = true;
                        work.MetadataRemovalRequested = true;
                        metadata.RemoveOwned();
                        work.CloseMetadata();
                        work.MetadataAbsent = true;
                        // Cleared because, with the metadata removed, no pending record is left
                        // behind.
                        work.NewPending = false;
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = exception;
                    // A payload whose removal was never requested counts as untouched, which lets
                    // the rollback below run.
                    if (work.Payload?.RemovalRequested == false)
                        work.DataRemovalAttempted = false;
                    // The handle's own RemovalRequested state fills in a metadata removal request
                    // that the flags may have missed.
                    work.MetadataRemovalRequested |= work.Metadata?.RemovalRequested == true;
                    if (!review.IsRecovery && work.Metadata?.RemovalRequested == false &&
                        work.Metadata.MaintenanceName == pending)
                        work.NewPending = true;
                    // The rollback runs only for a fresh deletion whose data was untouched and
                    // whose metadata still has the pending name. CancellationToken.None keeps a
                    // cancellation from stopping it.
                    if (!restore && !review.IsRecovery && !work.DataRemovalAttempted &&
                        work.Metadata is { RemovalRequested: false } metadata && metadata.MaintenanceName == pending)
                        try
                        {
                            await AnalysisIo.Run(_io, _device, _ => { metadata.MoveOwnedNew(original); return true; },
                                CancellationToken.None).ConfigureAwait(false);
                            work.NewPending = false;
                        }
                        catch (Exception rollback)
                        {
                            // If the handle's name left pending although the move threw, the
                            // rename's result is unknown and the outcome becomes Uncertain.
                            work.RollbackUnconfirmed = metadata.MaintenanceName != pending;
                            failure = new AggregateException(failure, rollback);
                        }
                }
            }
            finally
            {
                try
                {
                    // Releasing the work closes the handles it still holds. A failure here is
                    // combined with any earlier failure instead of hiding it.
                    await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false);
                }
                catch (Exception release)
                {
                    failure = failure is null ? release : new AggregateException(failure, release);
                }
            }
            // A null failure means every phase and the release succeeded.
            if (failure is null)
                return restore
                    ? new OwnedAnalysisDeletionOutcome(OwnedAnalysisDeletionState.Restored,
                        review.Entry.InventoryId, review.Entry.Name, false, null, "The named analysis was restored. Its saved file was kept.")
                    : new OwnedAnalysisDeletionOutcome(OwnedAnalysisDeletionState.Deleted,
                        review.Entry.InventoryId, review.Entry.Name, true,
                        null, "The named analysis and its private catalog record were deleted. Source files were not changed.");
            // Uncertain covers unconfirmed closes, an unconfirmed rollback, removals that were
            // requested but not confirmed, and any failed restore.
            var uncertain = AnalysisCloseUnconfirmedException.IsPresent(failure) || work.RollbackUnconfirmed ||
                work.DataRemovalAttempted && !work.PayloadAbsent ||
                work.MetadataRemovalRequested && !work.MetadataAbsent ||
                restore && work.MutationAttempted && !work.Restored;
            // Example: a fresh deletion renames to pending, then payload removal throws before it
            // is requested. DataRemovalAttempted resets, and the rollback runs. If that rollback
            // throws with the name still pending, NewPending stays true and the result is
            // RecoveryRequired; a successful rollback gives Kept.
            var restoreRequired = review.IsRecovery && !work.Restored && !work.MetadataAbsent || work.NewPending ||
                work.DataRemovalAttempted && !work.MetadataAbsent;
            // Uncertain takes precedence over RecoveryRequired when both conditions hold.
            var state = uncertain ? OwnedAnalysisDeletionState.Uncertain :
                restoreRequired ? OwnedAnalysisDeletionState.RecoveryRequired : OwnedAnalysisDeletionState.Kept;
            // The recovery message depends on whether the payload is already gone, since only then
            // can finishing the deletion be the sole way forward.
            var recovery = state == OwnedAnalysisDeletionState.RecoveryRequired
                    ? work.PayloadAbsent
                        ? "The saved inventory was removed, but its private catalog cleanup is incomplete. Select its pending entry to finish deletion."
                        : "The saved inventory was kept. Its catalog record needs attention; select the pending entry to restore it or review deletion again."
                : state == OwnedAnalysisDeletionState.Uncertain
                    ? "The private-store outcome could not be confirmed. Keep remaining files and inspect pending maintenance before retrying."
                    : "The saved analysis was kept; deletion was not completed. " + failure.Message;
            // A cancellation that left everything kept is rethrown unchanged with its original
            // stack, not wrapped.
            if (failure is OperationCanceledException && state == OwnedAnalysisDeletionState.Kept)
                ExceptionDispatchInfo.Capture(failure).Throw();
            // The operation id is reported only when a pending record may remain, so the caller
            // can pass it back for a recovery or restore.
            throw new OwnedAnalysisDeletionException(new OwnedAnalysisDeletionOutcome(state, review.Entry.InventoryId,
                review.Entry.Name, work.PayloadAbsent,
                uncertain || restoreRequired ? operationId : null, recovery), failure);
        });
    }
}
