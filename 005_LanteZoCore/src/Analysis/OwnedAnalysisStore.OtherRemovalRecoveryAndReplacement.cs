/*
 * Carries out three reviewed operations on a private analysis store, and each one first re-checks
 * what its review captured. It removes an unindexed history object, finishes or rolls back an
 * interrupted replacement, and replaces a saved analysis. Each runs its filesystem steps as
 * separate AnalysisIo.Run calls on the store's I/O worker. It first opens the catalog lock, which
 * it keeps in a work object together with every handle it opens and the progress flags it sets.
 * Every path ends by passing that work object to ReleaseScratchAsync, and a failure there is
 * combined with any earlier failure into an AggregateException. A replacement stores its moved
 * metadata under a pending name built from the operation id, and recovery opens the same name as
 * its marker.
 */
using System.Runtime.ExceptionServices;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Removes the exact private history object a review described, after proving that the store,
    /// the catalog and the object's identity, length and SHA-256 still match that review. A failure
    /// throws OwnedAnalysisDeletionException carrying an Aborted or Unconfirmed outcome.
    /// </summary>
    public async ValueTask<OwnedAnalysisDeletionOutcome> RemoveReviewedOpaqueHistoryAsync(
        OwnedAnalysisRemovalReview review, CancellationToken cancellation = default)
    {
        // The review is checked before any I/O is scheduled.
        requireMatching(review);
        return await removeAsync(review.Data).ConfigureAwait(false);

        async Task<OwnedAnalysisDeletionOutcome> removeAsync(Contents data)
        {
            // Runs twice: once after the catalog lock is opened and again just before the removal.
            // A catalog id or index change between the two worker steps therefore aborts the
            // removal instead of deleting against a stale review.
            void revalidate(CancellationToken token)
            {
                RequireProfile(data, token);
                using AnalysisCatalogSnapshot catalog = new AnalysisSavedCatalog(data.Store).Read(token);
                RequireUnindexed(data, catalog, review.Name, token);
                if (catalog.CatalogId != review.CatalogId)
                { throw new InvalidDataException("History changed after removal review."); }
            }

            // Holds the writer lock and payload handle so that the finally block can release
            // whatever was opened, however far the steps got.
            var work = new OpaqueHistoryWork();
            Exception? failure = null;
            // attempted is set just before RemoveOwned and absent only after RequireAbsent
            // succeeds. Together they decide whether a failure is reported as Aborted or
            // Unconfirmed.
            bool attempted = false, absent = false;
            try
            {
                try
                {
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        RequireProfile(data, token);
                        // The lock is taken before revalidate, so the catalog checks are made
                        // while this writer holds it.
                        work.Writer = data.Store.OpenCatalogLock(token);
                        revalidate(token);
                        using (AnalysisPrivateDirectory directory = data.Store.BorrowDirectory())
                        {
                            work.Payload = directory.OpenMaintenance(review.Name);
                            // A different identity under the reviewed name means the object was
                            // swapped since the review, even if its name is unchanged.
                            if (work.Payload.Identity != review.Identity)
                            { throw new InvalidDataException("The reviewed private history object changed."); }
                            return true;
                        }
                    }, cancellation).ConfigureAwait(false);
                    (long bytes, string sha256) = await InspectOpaqueBytesAsync(work.Payload!.Stream, work.Payload.Verify, cancellation).ConfigureAwait(false);
                    // The bytes are hashed outside the worker step, and both the length and the
                    // SHA-256 must equal the reviewed values before any removal is scheduled.
                    if (bytes != review.Bytes || sha256 != review.Sha256)
                    { throw new InvalidDataException("The reviewed private history bytes changed. Review them again."); }
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        revalidate(token);
                        work.Writer!.Verify();
                        work.Payload!.Verify();
                        // This is the last cancellation point. Once attempted is true,
                        // cancellation can no longer make the outcome a clean abort.
                        token.ThrowIfCancellationRequested();
                        attempted = true;
                        work.Payload.RemoveOwned();
                        AnalysisPrivateFile closed = work.Payload;
                        // Payload is cleared before it is closed, so the release step does not
                        // close it again. The catch block then also sees no payload and keeps
                        // attempted true.
                        work.Payload = null;
                        AnalysisIo.CloseOnWorker(closed);
                        using (AnalysisPrivateDirectory directory = data.Store.BorrowDirectory())
                        {
                            // Only a confirmed absence of the reviewed name sets absent, which the
                            // outcome reports as whether the object is known to be gone.
                            RequireAbsent(directory, review.Name, token);
                            absent = true;
                            return true;
                        }
                    }, cancellation).ConfigureAwait(false);
                }
                catch (Exception exception) { failure = exception; if (work.Payload is { RemovalRequested: false }) { attempted = false; } }
            }
            finally
            {
                // Release runs even after success, and a release failure turns a successful
                // removal into a thrown outcome.
                try { await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false); }
                catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            }
            if (failure is null)
            {
                return new OwnedAnalysisDeletionOutcome(OwnedAnalysisDeletionState.Deleted, review.InventoryId, review.Name, true, null,
                    "The exact reviewed unindexed history copy was removed. Other history, named analyses and source files were unchanged. This is logical deletion, not secure erasure.");
            }
            // && binds tighter than ||. Example: RemoveOwned succeeds but CloseOnWorker throws,
            // giving attempted true and absent false, so the outcome is Unconfirmed. A failure
            // during the byte check leaves attempted false and gives Aborted, unless the failure
            // contains a close-unconfirmed exception.
            bool unconfirmed = attempted && !absent || AnalysisCloseUnconfirmedException.IsPresent(failure);
            throw new OwnedAnalysisDeletionException(new OwnedAnalysisDeletionOutcome(unconfirmed
                ? OwnedAnalysisDeletionState.Unconfirmed : OwnedAnalysisDeletionState.Aborted, review.InventoryId, review.Name, absent, null,
                unconfirmed ? "Private history removal was not fully confirmed. Inspect the current store before retrying."
                            : "The unindexed history copy was kept. Obtain a fresh review. " + AnalysisNames.Display(failure.Message, 400, false)), failure);
        }
    }

    /// <summary>
    /// Finishes the pending replacement toward the incoming version, or puts the previous version
    /// back, after re-selecting the pending record under the catalog lock and matching every file
    /// and metadata object against the review. It returns null only when action is neither handled
    /// case, because no switch branch then sets success.
    /// </summary>
    private async Task<OwnedAnalysisRecoveryOutcome?> recoverReviewedAsync(Contents data,
        OwnedAnalysisReplacementRecoveryReview review, OwnedAnalysisRecoveryAction action, string recoveryName,
        CancellationToken cancellation)
    {
        var work = new RecoveryWork();
        AnalysisPendingReplacement pending = review.Pending;
        // The marker is the pending metadata object named from the operation id, the same name a
        // replacement gives the original metadata when it moves it.
        string marker = AnalysisPrivateNames.AnalysisReplacementMetadata(pending.OperationId);
        OwnedAnalysisReplacementRecoveryReview.FileProof[] proofs = review.Proofs;
        string name = review.Name;
        AnalysisInventoryReceipt? receipt = null;
        // receipt is captured by reference, so the outcome built after the final check carries the
        // receipt read there.
        OwnedAnalysisRecoveryOutcome recoveryOutcome(OwnedAnalysisRecoveryState state, Guid? operation, string detail)
            => new(state, pending.Previous.InventoryId, pending.IncomingId, name, operation, receipt, detail);
        Exception? failure = null;
        OwnedAnalysisRecoveryOutcome? success = null;
        try
        {
            // First worker step: lock, re-select the pending replacement, compare it with the
            // review, and open every object needed later before anything is changed.
            await AnalysisIo.Run(_io, _device, token =>
            {
                work.Writer = data.Store.OpenCatalogLock(token);
                (Guid catalogId, AnalysisPendingReplacement selectedPending) = SelectRecovery(data, pending.OperationId, token);
                if (catalogId != review.CatalogId || selectedPending != pending)
                { throw new InvalidDataException("The pending replacement changed. Obtain a fresh review."); }
                if (action == OwnedAnalysisRecoveryAction.FinishIncoming)
                {
                    // If the original name already holds the incoming version, its proof supplies
                    // the inspection. Otherwise the proof of the incoming-name file does, and the
                    // catalog budget is checked against those bytes, coverage and taint.
                    var detail = (OwnedAnalysisReplacementRecoveryReview.IsIncoming(review.OriginalProof, pending) ? review.OriginalProof
                        : review.IncomingProof).Inspection;
                    new AnalysisSavedCatalog(data.Store).ValidateRecoveryBudget(review.CatalogId, pending,
                        detail.Bytes, detail.Coverage, detail.Taint, token);
                }
                using var directory = data.Store.BorrowDirectory();
                // CopyPrevious requires recoveryName to be free here, and it checks the same name
                // again after completion.
                if (action == OwnedAnalysisRecoveryAction.CopyPrevious)
                { RequireAbsent(directory, recoveryName, token); }
                work.Marker = directory.OpenMaintenance(marker);
                if (MetadataIdentity(work.Marker) != review.Marker) { throw new InvalidDataException("The pending metadata object or bytes changed."); }
                // CopyPrevious only compares the live record's identity. FinishIncoming keeps a
                // maintenance handle open because it later removes that record.
                if (review.CurrentMetadata is { } current)
                {
                    if (action == OwnedAnalysisRecoveryAction.CopyPrevious)
                    {
                        var live = ReadMetadataIdentity(directory, AnalysisPrivateNames.CatalogEntry(
                            review.CatalogId, pending.IncomingId));
                        if (live != current) { throw new InvalidDataException("The current catalog record changed."); }
                    }
                    else
                    {
                        work.CurrentMetadata = directory.OpenMaintenance(AnalysisPrivateNames.CatalogEntry(
                            review.CatalogId, pending.IncomingId));
                        if (MetadataIdentity(work.CurrentMetadata) != current) { throw new InvalidDataException("The current catalog record changed."); }
                    }
                }
                if (action == OwnedAnalysisRecoveryAction.CopyPrevious)
                {
                    // Single throws unless exactly one proof carries the copy source's name.
                    var source = proofs.Single(proof => proof.Display.Name == review.CopySource!.Name);
                    work.CopySource = directory.OpenRead(source.Display.Name);
                    MatchRecoveryObject(work.CopySource, source);
                }
                else
                {
                    // Absent proofs must still be absent, and present ones are opened into the
                    // same slot index. Later steps use slot 0 for the original name, slot 1 with
                    // the incoming name and slot 2 with the previous name.
                    for (int i = 0; i < proofs.Length; i++)
                    {
                        var proof = proofs[i];
                        if (!proof.Display.Present) { RequireAbsent(directory, proof.Display.Name, token); continue; }
                        AnalysisPrivateFile file = directory.OpenReplacementFile(proof.Display.Name);
                        work.Files[i] = file;
                        MatchRecoveryObject(file, proof);
                    }
                }
                return true;
            }, cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(_io, _device, token =>
            { work.CloseCopied(); return true; }, cancellation).ConfigureAwait(false);
            // The catalog, writer lock and marker are checked once more in their own step,
            // immediately before the first mutation.
            await AnalysisIo.Run(_io, _device, token =>
            {
                RequireCatalog(data, review.CatalogId, token);
                work.Writer!.Verify(); work.Marker!.Verify(); return true;
            }, cancellation).ConfigureAwait(false);
            switch (action)
            {
                case OwnedAnalysisRecoveryAction.FinishIncoming:
                {
                    // Chosen by the same rule as the budget check, so the catalog entry written
                    // below describes the same version that was budgeted.
                    var selected = OwnedAnalysisReplacementRecoveryReview.IsIncoming(review.OriginalProof, pending) ? review.OriginalProof
                        : review.IncomingProof;
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        token.ThrowIfCancellationRequested();
                        // MutationAttempted is set before the first change, so a failure from here
                        // on is known to have happened after mutation began.
                        work.MutationAttempted = true;
                        // An existing current record for the incoming id is removed before the
                        // payload is moved.
                        if (work.CurrentMetadata is not null) { work.CurrentMetadata.RemoveOwned(); work.CloseCurrentMetadata(); }
                        token.ThrowIfCancellationRequested();
                        // If the original name still holds the old version, the incoming file in
                        // slot 1 replaces slot 0. If it already holds the incoming version, only
                        // the handle is closed.
                        if (OwnedAnalysisReplacementRecoveryReview.IsOld(review.OriginalProof, pending))
                        { work.Files[1]!.ReplaceOwned(work.Files[0]!); work.CloseFile(0); work.CloseFile(1); work.MainConfirmed = true; }
                        else if (OwnedAnalysisReplacementRecoveryReview.IsIncoming(review.OriginalProof, pending))
                        { work.CloseFile(0); work.MainConfirmed = true; }
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    await AnalysisIo.Run(_io, _device, token =>
                    { work.CloseCopied(); work.MainConfirmed = true; return true; }, cancellation).ConfigureAwait(false);
                    await AnalysisIo.Run(_io, _device, reviewToken =>
                    {
                        if (!work.MainConfirmed)
                        { throw new IOException("The complete incoming version is not confirmed at the original name."); }
                        reviewToken.ThrowIfCancellationRequested();
                        RequireCatalog(data, review.CatalogId, reviewToken);
                        // Without a current record, CompleteReplacement writes one under the
                        // incoming id and previous name, using the selected inspection values and
                        // the default view.
                        if (work.CurrentMetadata is not null) { work.CloseCurrentMetadata(); }
                        else
                        {
                            new AnalysisSavedCatalog(data.Store).CompleteReplacement(review.CatalogId,
                                new AnalysisSavedEntry(pending.IncomingId, pending.Previous.Name,
                                selected.Inspection.Bytes, DateTimeOffset.UtcNow,
                                selected.Inspection.Coverage, selected.Inspection.Taint,
                                AnalysisSavedView.Default), reviewToken);
                        }
                        work.IncomingCatalogConfirmed = true;
                        // The incoming and previous payload names are retired only after the
                        // catalog step succeeds.
                        RetireRecoveryPayload(work, 1, review.Incoming.Name);
                        RetireRecoveryPayload(work, 2, review.Previous.Name);
                        work.FinalMetadataAttempted = true;
                        // The marker is removed after the catalog and payload steps, and Resolved
                        // is set only once it is closed.
                        work.Marker!.RemoveOwned(); work.CloseMarker(); work.Resolved = true;
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    // After the worker steps, the file now at the original name is reread and must
                    // match the selected inspection. The matched receipt is returned in the
                    // outcome.
                    using (var privateDirectory = data.Store.BorrowDirectory())
                    {
                        using var current = privateDirectory.OpenRead(review.Original.Name);
                        AnalysisInventoryReceipt.Read(current);
                        AnalysisIdentityPair.Verify(current);
                        if (!AnalysisReceiptMatcher.TryMatch(selected.Inspection, AnalysisCanonicalInventoryBytes.From(current,
                            AnalysisPrivateInventoryStore.OpenContainerWindow), out var still))
                        { throw new InvalidDataException("The completed replacement was not the reviewed incoming version."); }
                        receipt = still;
                    }
                    success = recoveryOutcome(OwnedAnalysisRecoveryState.Recovered, pending.OperationId,
                        "The complete previous version was copied. The unfinished replacement action was stopped; original image and named analyses were unchanged.");
                    break;
                }
                case OwnedAnalysisRecoveryAction.CopyPrevious:
                    // The rollback is the mirror of FinishIncoming: if the original name holds the
                    // incoming version, the previous file in slot 2 replaces slot 0.
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        token.ThrowIfCancellationRequested();
                        work.MutationAttempted = true;
                        if (OwnedAnalysisReplacementRecoveryReview.IsIncoming(review.OriginalProof, pending))
                        { work.Files[2]!.ReplaceOwned(work.Files[0]!); work.CloseFile(0); work.CloseFile(2); work.MainConfirmed = true; }
                        else if (OwnedAnalysisReplacementRecoveryReview.IsOld(review.OriginalProof, pending))
                        { work.CloseFile(0); work.MainConfirmed = true; }
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    await AnalysisIo.Run(_io, _device, token =>
                    { work.CloseCopied(); work.MainConfirmed = true; return true; }, cancellation).ConfigureAwait(false);
                    await AnalysisIo.Run(_io, _device, reviewToken =>
                    {
                        if (!work.MainConfirmed)
                        { throw new IOException("The complete previous version is not confirmed at the original name."); }
                        reviewToken.ThrowIfCancellationRequested();
                        RequireCatalog(data, review.CatalogId, reviewToken);
                        RetireRecoveryPayload(work, 1, review.Incoming.Name);
                        RetireRecoveryPayload(work, 2, review.Previous.Name);
                        work.FinalMetadataAttempted = true;
                        // Moving the marker to the previous inventory id's catalog-entry name
                        // makes the saved metadata that entry's record again.
                        work.Marker!.MoveOwnedNew(AnalysisPrivateNames.CatalogEntry(review.CatalogId,
                            pending.Previous.InventoryId));
                        work.CloseMarker(); work.Resolved = true;
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    // CancellationToken.None keeps the closing absence check from being skipped by
                    // a late cancellation.
                    using (var privateDirectory = data.Store.BorrowDirectory())
                    { RequireAbsent(privateDirectory, recoveryName, CancellationToken.None); }
                    success = recoveryOutcome(OwnedAnalysisRecoveryState.Recovered, pending.OperationId,
                        "The complete selected version was copied. The unfinished replacement action was stopped; it was not made current.");
                    break;
            }
        }
        catch (Exception exception) { failure = exception; }
        // Release runs on every path, and a release failure is joined with any earlier one.
        try { await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false); }
        catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
        // Capture and Throw rethrow the first failure with its original stack trace, instead of
        // wrapping it.
        if (failure is not null) { ExceptionDispatchInfo.Capture(failure).Throw(); }
        return success;
    }

    /// <summary>
    /// Copies exactly expected.Bytes from the start of source into a new private write and
    /// publishes it under expected.Id. It then reopens the name and returns the handle only if its
    /// identity equals the published one. The caller owns the returned handle, while the write
    /// itself is always released.
    /// </summary>
    private async Task<AnalysisPrivateFile> copyRecoveryObjectAsync(Contents data, AnalysisPrivateFile source,
        string name, AnalysisInventoryFormat.ContainerInspection expected, CancellationToken cancellation)
    {
        AnalysisPrivateInventoryStore.DatasetWrite output = await AnalysisIo.Run(_io, _device, token =>
        {
            source.Verify();
            source.Stream.Position = 0;
            // Replacement-payload names get a replacement write, and every other name gets a
            // dataset write.
            if (!AnalysisPrivateNames.IsReplacementPayload(name))
            { return AnalysisPrivateInventoryStore.BeginDatasetWrite(data.Store.BorrowDirectory(), name, token); }
            return AnalysisPrivateInventoryStore.BeginReplacementWrite(data.Store.BorrowDirectory(), name, token);
        }, cancellation).ConfigureAwait(false);
        try
        {
            bool named = false;
            AnalysisPrivateFile published = default!;
            // A 1 MiB buffer is used, and each chunk is its own worker call, so cancellation is
            // checked between chunks. Example: 2.5 MiB expected takes reads of 1 MiB, 1 MiB and
            // 0.5 MiB.
            byte[] buffer = new byte[1 << 20];
            for (long copied = 0; copied < expected.Bytes;)
            {
                copied += await AnalysisIo.Run(_io, _device, token =>
                {
                    token.ThrowIfCancellationRequested();
                    source.Verify();
                    // The read is capped at the remaining count, so extra bytes in a longer source
                    // are never copied.
                    int read = source.Stream.Read(buffer.AsSpan(0, (int)Math.Min(buffer.Length, expected.Bytes - copied)));
                    // A zero-length read before the expected count means the source is shorter
                    // than reviewed.
                    if (read == 0) { throw new InvalidDataException("The previous inventory ended during recovery copying."); }
                    output.Stream.Write(buffer.AsSpan(0, read));
                    output.FlushBatch();
                    return read;
                }, cancellation).ConfigureAwait(false);
            }
            // Prepare runs as its own step before publication, after the last chunk has been
            // written.
            await AnalysisIo.Run(_io, _device, token =>
            {
                token.ThrowIfCancellationRequested();
                output.Prepare();
                return true;
            }, cancellation).ConfigureAwait(false);
            string identity = await AnalysisIo.Run(_io, _device, token =>
            {
                output.PublishPrepared(expected.Id, token);
                named = true;
                return output.PublishedIdentity;
            }, cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(_io, _device, token =>
            {
                using (AnalysisPrivateDirectory directory = data.Store.BorrowDirectory())
                {
                    published = directory.OpenReplacementFile(name);
                    // An identity mismatch means another object took the name after publication.
                    // It is left in place and an error is thrown.
                    if (published.Identity != identity)
                    { throw new IOException("The published recovery name was substituted. Its current occupant was preserved."); }
                    return true;
                }
            }, cancellation).ConfigureAwait(false);
            return published;
        }
        finally
        {
            // The write handle is released whether the copy completed or failed.
            await AnalysisIo.ReleaseScratchAsync(_io, _device, output).ConfigureAwait(false);
        }
    }

    private async Task<AnalysisPrivateInventoryStore.DatasetRead> openRecoveryReadAsync(Contents data, string name,
        CancellationToken cancellation)
    {
        AnalysisPrivateInventoryStore.DatasetRead input = default!;
        await AnalysisIo.Run(_io, _device, token =>
        {
            // input is assigned inside the worker lambda, and the method returns it once the step
            // completes.
            input = AnalysisPrivateNames.IsReplacementPayload(name)
                ? AnalysisPrivateInventoryStore.BeginReplacementRead(data.Store.BorrowDirectory(), name, token)
                : AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(), name, token);
            return input.Identity;
        }, cancellation).ConfigureAwait(false);
        return input;
    }

    /// <summary>
    /// Replaces a reviewed saved analysis with a prepared incoming inventory. The steps run in
    /// order: move the entry's metadata to the pending name, publish the incoming data, back up the
    /// old data under the previous name, and switch the incoming data into the original name. Then
    /// it commits the catalog and removes the backup and pending metadata. Progress flags on the
    /// work object record each stage for the release step.
    /// </summary>
    private async Task<OwnedAnalysisReplacementOutcome> ReplaceReviewedAsync(Contents data,
        OwnedAnalysisDeleteReview review, Guid incomingId, AnalysisInventoryFormat.ContainerInspection incomingDetails,
        AnalysisSavedView view, Guid operationId, AnalysisPrivateInventoryStore.DatasetWrite prepared,
        CancellationToken cancellation)
    {
        OwnedAnalysisReplacementOutcome replacementOutcome(OwnedAnalysisReplacementState state, Guid? pendingOperation,
            AnalysisInventoryReceipt saved, string detail)
            => new(state, review.Entry.InventoryId, incomingId, review.Entry.Name, pendingOperation, saved, detail);
        var work = new ReplacementWork { Prepared = prepared };
        OwnedAnalysisReplacementOutcome? result = null;
        Exception? failure = null;
        // The original metadata name and the three operation names all derive from the catalog id,
        // the entry id or operationId. A recovery given the same operation id reconstructs the
        // same names.
        string originalMetadata = AnalysisPrivateNames.CatalogEntry(review.CatalogId, review.Entry.InventoryId);
        string pending = AnalysisPrivateNames.AnalysisReplacementMetadata(operationId);
        string incomingName = AnalysisPrivateNames.AnalysisReplacementIncoming(operationId);
        string previousName = AnalysisPrivateNames.AnalysisReplacementPrevious(operationId);
        try
        {
            await AnalysisIo.Run(_io, _device, token =>
            {
                work.Writer = data.Store.OpenCatalogLock(token);
                var selected = Select(data, review.Entry.InventoryId, token);
                // A non-null Pending means another replacement for this entry is unfinished, so
                // this one is refused.
                if (selected.Catalog != review.CatalogId || selected.Entry != review.Entry || selected.Pending is not null)
                { throw new InvalidDataException("The reviewed saved analysis changed. Prepare a new replacement review."); }
                new AnalysisSavedCatalog(data.Store).ValidateReplacementBudget(review.Entry, incomingId,
                    incomingDetails.Bytes, incomingDetails.Coverage, incomingDetails.Taint, view, token);
                using var privateDirectory = data.Store.BorrowDirectory();
                // The metadata object is opened for maintenance and must match both the reviewed
                // identity and the reviewed SHA-256.
                work.Metadata = privateDirectory.OpenMaintenance(originalMetadata);
                var (metadataIdentity, metadataSha256) = MetadataIdentity(work.Metadata);
                if (metadataIdentity != review.MetadataIdentity || metadataSha256 != review.MetadataSha256)
                { throw new InvalidDataException("The reviewed metadata object or bytes changed."); }
                work.Old = privateDirectory.OpenReplacementFile(review.Entry.Name);
                // The physical object is the one captured when this exact
                // saved analysis was reviewed.
                if (work.Old.Identity != review.PayloadIdentity || work.Old.Stream.Length != review.Entry.Bytes)
                { throw new InvalidDataException("The reviewed saved inventory object changed."); }
                return true;
            }, cancellation).ConfigureAwait(false);
            // First mutating step, made after the catalog, lock and old file are verified once
            // more.
            await AnalysisIo.Run(_io, _device, token =>
            {
                RequireCatalog(data, review.CatalogId, token);
                work.Writer!.Verify();
                work.Old!.Verify();
                token.ThrowIfCancellationRequested();
                work.MutationAttempted = true;
                // From here the entry's metadata exists only under the pending name, which is the
                // marker a later recovery opens.
                work.Metadata!.MoveOwnedNew(pending);
                work.Prepared!.PublishPrepared(incomingId, token);
                work.IncomingPublished = true;
                work.IncomingIdentity = work.Prepared.PublishedIdentity;
                work.ClosePrepared();
                using var privateDirectory = data.Store.BorrowDirectory();
                work.Incoming = privateDirectory.OpenReplacementFile(incomingName);
                // Reopening the incoming name and comparing identities detects a different object
                // placed there after publication.
                if (work.Incoming.Identity != work.IncomingIdentity)
                { throw new IOException("The incoming private name was substituted after publication."); }
                return true;
            }, cancellation).ConfigureAwait(false);
            // The backup write starts from position 0 of the old file, which is still open from
            // the first step.
            work.Backup = await AnalysisIo.Run(_io, _device, token =>
            {
                work.Old!.Verify();
                work.Old.Stream.Position = 0;
                return AnalysisPrivateInventoryStore.BeginReplacementWrite(data.Store.BorrowDirectory(),
                    previousName, token);
            }, cancellation).ConfigureAwait(false);
            byte[] buffer = new byte[1 << 20];
            // Copies the old inventory in 1 MiB worker steps. A read of zero before
            // review.Entry.Bytes means the old file is shorter than its catalog entry.
            for (long copied = 0; copied < review.Entry.Bytes;)
            {
                copied += await AnalysisIo.Run(_io, _device, token =>
                {
                    token.ThrowIfCancellationRequested();
                    work.Old!.Verify();
                    int read = work.Old.Stream.Read(buffer.AsSpan(0, (int)Math.Min(buffer.Length,
                        review.Entry.Bytes - copied)));
                    if (read == 0) { throw new InvalidDataException("The previous inventory ended during backup."); }
                    work.Backup!.Stream.Write(buffer.AsSpan(0, read));
                    work.Backup.FlushBatch();
                    return read;
                }, cancellation).ConfigureAwait(false);
            }
            await AnalysisIo.Run(_io, _device, token =>
            {
                token.ThrowIfCancellationRequested();
                work.Backup!.Prepare();
                return true;
            }, cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(_io, _device, token =>
            {
                // The backup is published under the previous inventory id and reopened by name to
                // confirm its identity before the switch.
                work.Backup!.PublishPrepared(review.Entry.InventoryId, token);
                work.PreviousPublished = true;
                work.PreviousIdentity = work.Backup.PublishedIdentity;
                work.CloseBackup();
                using var privateDirectory = data.Store.BorrowDirectory();
                work.Previous = privateDirectory.OpenReplacementFile(previousName);
                if (work.Previous.Identity != work.PreviousIdentity)
                { throw new IOException("The previous private name was substituted after publication."); }
                // Every handle is verified again immediately before the switch, inside the same
                // worker step.
                RequireCatalog(data, review.CatalogId, token);
                work.Writer!.Verify();
                work.Metadata!.Verify();
                work.Old!.Verify();
                work.Incoming!.Verify();
                token.ThrowIfCancellationRequested();
                // SwitchAttempted is set before ReplaceOwned and Switched after it, so a failure
                // inside the call is distinguishable from one before it.
                work.SwitchAttempted = true;
                work.Incoming.ReplaceOwned(work.Old);
                work.Switched = true;
                work.CloseOld();
                work.CloseIncoming();
                work.NewDataClosed = true;
                token.ThrowIfCancellationRequested();
                RequireCatalog(data, review.CatalogId, token);
                work.CatalogAttempted = true;
                // The catalog is changed only after the incoming data is at the original name. It
                // records the incoming id, the entry's name, the incoming details and the caller's
                // view.
                new AnalysisSavedCatalog(data.Store).CompleteReplacement(review.CatalogId,
                    new AnalysisSavedEntry(incomingId, review.Entry.Name, incomingDetails.Bytes,
                        DateTimeOffset.UtcNow, incomingDetails.Coverage, incomingDetails.Taint, view), token);
                // After the commit, the backup and the pending metadata are removed, and Cleaned
                // marks that both removals finished.
                work.Committed = true;
                work.Previous.RemoveOwned();
                work.ClosePrevious();
                work.Metadata.RemoveOwned();
                work.CloseMetadata();
                work.Cleaned = true;
                return true;
            }, cancellation).ConfigureAwait(false);
            // The receipt reports the incoming id and a true flag.
            result = replacementOutcome(OwnedAnalysisReplacementState.Completed, null,
                new AnalysisInventoryReceipt(incomingId, true),
                "The current analysis was updated. The private previous inventory was removed.");
        }
        catch (Exception exception) { failure = exception; }
        try { await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false); }
        catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
        if (failure is not null) { ExceptionDispatchInfo.Capture(failure).Throw(); }
        // result is non-null here, because the only path that sets no failure is the one that
        // assigns it.
        return result!;
    }
}
