/*
 * Recovers a named analysis whose replacement was interrupted, and removes rolling history files.
 * A recovery review is built in three phases: the pending-replacement record and its marker are
 * read, up to three candidate payloads are inspected (the original name, the incoming copy and the
 * previous copy), and the catalog is read again to confirm nothing moved. Executing a review
 * consumes it, takes the catalog lock, reopens and re-verifies each reviewed file, and only then
 * copies, replaces or retires payloads. A shared RecoveryWork records what is held and which steps
 * were attempted, so any failure maps to Kept, Interrupted, Uncertain or cleanup-pending. Rollback
 * of an in-progress replacement and the replace-or-keep entry points also live here.
 */
using System.Buffers;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Hashes the whole stream with SHA-256 and returns its length with the lowercase hex digest.
    /// The length is captured once. Every read re-checks that length and calls verify before and
    /// after reading, so a file that is swapped or resized during the pass fails instead of being
    /// hashed. Example: with a length of 10 and a larger buffer, the first read asks for 11 bytes
    /// and gets 10. The second read asks for 1 byte and gets 0. The loop ends with consumed equal
    /// to length.
    /// </summary>
    private async Task<(long Bytes, string Sha256)> InspectOpaqueBytesAsync(
        Stream stream,
        Action verify,
        CancellationToken cancellation)
    {
        // The reservation starts at zero and is passed by ref, so the Release in finally frees
        // only what Reserve actually recorded, even if Reserve throws.
        long reservation = 0;
        try
        {
            // Reserves the buffer size plus 4 KiB through AnalysisInventoryFormat before the
            // buffer is allocated.
            AnalysisInventoryFormat.Reserve(LocationManifestBytes + 4 * 1024, ref reservation);
            var buffer = new byte[LocationManifestBytes];
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = await AnalysisIo.Run(_io, _device, _ =>
            {
                verify();
                long length = stream.Length;
                // Lengths outside 0 to 8 GiB, and any stream not at position 0, are rejected, so
                // the digest always starts at the first byte.
                if (length is < 0 or > 8L * 1024 * 1024 * 1024 || stream.Position != 0)
                    throw new InvalidDataException(
                        "Private history bytes exceed the bounded review or are not at their beginning.");
                return length;
            }, cancellation).ConfigureAwait(false);
            long consumed = 0;
            for (;;)
            {
                int bytes = await AnalysisIo.Run(_io, _device, (CancellationToken token) =>
                {
                    token.ThrowIfCancellationRequested();
                    verify();
                    if (stream.Length != length) throw new InvalidDataException("The private history length changed during review.");
                    // Requests one byte more than remains. A file that grew after its length was
                    // taken then pushes consumed past length and is caught below, instead of being
                    // hashed short.
                    int read = stream.Read(buffer, 0, (int)Math.Min((long)buffer.Length, length - consumed + 1));
                    verify();
                    return read;
                }, cancellation).ConfigureAwait(false);
                // A zero-byte read is the only way out of the loop. A file that ended early is
                // caught by the equality check after the loop.
                if (bytes == 0) break;
                // checked makes the running total throw rather than wrap on overflow.
                consumed = checked(consumed + bytes);
                if (consumed > length) throw new InvalidDataException("The private history bytes grew during review.");
                digest.AppendData(buffer.AsSpan(0, bytes));
            }
            if (consumed != length) throw new InvalidDataException("The private history bytes ended early.");
            // Checked again so that a cancellation arriving after the final read still prevents a
            // result from being returned.
            cancellation.ThrowIfCancellationRequested();
            return (length, Convert.ToHexStringLower(digest.GetHashAndReset()));
        }
        finally
        {
            AnalysisInventoryFormat.Release(reservation);
        }
    }

    /// <summary>
    /// Accepts only names that TryRollingName parses into a Guid. The store directory is listed to
    /// see whether the payload name exists. If it does, the indexed delete review must still report
    /// the payload present, and the returned review carries its byte count and SHA-256. If it does
    /// not, the review describes the remaining catalog metadata object instead. Both paths keep the
    /// indexed review so the later deletion can run through DeleteAsync.
    /// </summary>
    internal async Task<AnalysisRollingOpaqueDeleteReview> PrepareOpaqueHistoryDeleteAsync(
        string name, CancellationToken cancellation)
    {
        if (!TryRollingName(name, out Guid id))
            throw new ArgumentException("A generated history filename is required.");
        bool existing = await _owned.RunAsync((data, token) =>
        {
            using var directory = data.Store.BorrowDirectory();
            // Ordinal comparison, so names that differ only by case count as different entries.
            return directory.Entries(token).Contains(name, StringComparer.Ordinal);
        }, cancellation).ConfigureAwait(false);
        if (existing)
        {
            var review = await PrepareDeleteCoreAsync(id, cancellation, true).ConfigureAwait(false);
            // The listing and the indexed review are separate reads. A payload that vanished
            // between them is refused here rather than silently treated as a metadata-only
            // removal.
            if (!review.PayloadPresent)
                throw new InvalidOperationException(
                    "The payload is already absent. Review completion of its pending metadata instead.");
            return new(
                this, review.CatalogId, name, id, review.PayloadIdentity,
                (long)review.OpaqueBytes!, review.PayloadSha256!, review);
        }
        // The payload name is absent, so the review covers only the entry's remaining catalog
        // metadata object, with zero payload bytes.
        var metadataReview = await PrepareDeleteCoreAsync(id, cancellation, true).ConfigureAwait(false);
        return new AnalysisRollingOpaqueDeleteReview(
            this, metadataReview.CatalogId, name, id, metadataReview.MetadataIdentity, 0, metadataReview.MetadataSha256, metadataReview);
    }

    internal Task<OwnedAnalysisDeletionOutcome> DeleteOpaqueHistoryAsync(
        AnalysisRollingOpaqueDeleteReview review, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(review);
        // Consume runs before the indexed-entry check, so a review that lacks one is still spent,
        // and the caller must obtain a fresh review.
        review.Consume(this);
        // Every review carries its indexed entry review, payload present or not, and goes through
        // full deletion.
        return review.Indexed is { } indexed
            ? DeleteAsync(indexed, cancellation)
            : throw new InvalidOperationException("This history removal review has no reviewed catalog entry. Obtain a fresh review.");
    }

    /// <summary>
    /// Checks that the requested action is one the review found possible. Restore needs
    /// CanRestorePrevious, FinishIncoming needs CanFinishIncoming, and CopyPrevious needs a
    /// CopySource. The review's BlockedReason is preferred as the error message. Only CopyPrevious
    /// accepts recoveryName, which is validated as an inventory name. The other actions must pass
    /// null.
    /// </summary>
    public Task<OwnedAnalysisRecoveryOutcome> RecoverReplacementAsync(
        OwnedAnalysisReplacementRecoveryReview review, OwnedAnalysisRecoveryAction action,
        string? recoveryName = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        // Rejects integers cast to the enum that name no defined action.
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action));
        if ((action == OwnedAnalysisRecoveryAction.Restore && !review.CanRestorePrevious)
            || (action == OwnedAnalysisRecoveryAction.FinishIncoming && !review.CanFinishIncoming)
            || (action == OwnedAnalysisRecoveryAction.CopyPrevious && review.CopySource is null))
            throw new InvalidOperationException(review.BlockedReason
                ?? "The requested recovery needs a complete verified version. Leave the remaining files pending.");
        if (action == OwnedAnalysisRecoveryAction.CopyPrevious)
            AnalysisPrivateInventoryStore.ValidateName(recoveryName);
        else if (recoveryName is not null) throw new ArgumentException(
            "A new filename is used only when copying a previous inventory.", nameof(recoveryName));
        // The review is consumed only after every argument check has passed, so a rejected call
        // leaves it usable.
        review.Consume(this);
        return _owned.UseAsync(data => ExecuteRecoveryAsync(data, review, action, recoveryName, cancellation));
    }

    /// <summary>
    /// Runs the recovery in separate AnalysisIo.Run phases. The first phase takes the catalog lock
    /// and opens each present reviewed file. Next, full bytes are re-inspected. Last come the
    /// mutations, each preceded by RequireCatalog. Exceptions are captured rather than propagated,
    /// so scratch release always runs before the outcome is built. The flags on RecoveryWork are
    /// set just before each risky step, so the outcome can tell whether anything may have changed.
    /// </summary>
    private async Task<OwnedAnalysisRecoveryOutcome> ExecuteRecoveryAsync(
        Contents data, OwnedAnalysisReplacementRecoveryReview review, OwnedAnalysisRecoveryAction action,
        string? recoveryName, CancellationToken cancellation)
    {
        var pending = review.Pending;
        var work = new RecoveryWork();
        Exception? failure = null;
        var marker = RecoveryMarker(review.CatalogId, pending);
        // This order fixes the slots in work.Files: 0 is the original name, 1 is the incoming copy
        // and 2 is the previous copy. Later steps address files by these indexes.
        var proofs = new[] { review.OriginalProof, review.IncomingProof, review.PreviousProof };
        try
        {
            await AnalysisIo.Run(_io, _device, _ =>
            {
                // The catalog lock is held for the whole recovery.
                work.Writer = data.Store!.OpenCatalogLock(cancellation);
                RequireCatalog(data, review.CatalogId, cancellation);
                var basis = SelectRecovery(data, pending.OperationId, cancellation);
                using var directory = data.Store.BorrowDirectory();
                // && binds tighter than ||, so the current catalog entry is read and compared only
                // when the pending record has a Current entry.
                if (ReadMetadataIdentity(directory, marker) != review.Marker
                    || basis.Pending.Current is { } current && ReadMetadataIdentity(
                        directory, AnalysisPrivateNames.CatalogEntry(basis.CatalogId, current.InventoryId))
                        != review.CurrentMetadata)
                    throw new InvalidDataException("The recovery metadata object or bytes changed during inspection.");
                // Each reviewed file that is present is opened once, under its reviewed name, and must
                // still be the reviewed object.
                for (int index = 0; index < proofs.Length; index++)
                    if (proofs[index].Display.Present)
                    {
                        work.Files[index] = directory.OpenReplacementFile(proofs[index].Display.Name);
                        MatchRecoveryObject(work.Files[index]!, proofs[index]);
                    }
                // The copy reads the reviewed file held above, as a second open of it is refused
                // while that hold lasts.
                if (action == OwnedAnalysisRecoveryAction.CopyPrevious)
                    work.CopySource = work.Files[Array.FindIndex(proofs, proof => proof.Display == review.CopySource)];
                return true;
            }, cancellation).ConfigureAwait(false);

            if (action == OwnedAnalysisRecoveryAction.CopyPrevious)
            {
                // Single throws unless exactly one proof matches the reviewed copy source.
                var source = proofs.Single(proof => proof.Display == review.CopySource);
                // Full byte verification happens before MutationAttempted is set, so a mismatch
                // here still ends as Kept rather than Interrupted.
                await VerifyRecoveryBytesAsync(work.CopySource!, source, cancellation).ConfigureAwait(false);
                work.MutationAttempted = true;
                work.Copied = await CopyRecoveryPayloadAsync(
                    data, work.CopySource!, source.Inspection!, recoveryName!, cancellation).ConfigureAwait(false);
                // Re-reads the catalog after the copy. Passing true also requires every reviewed
                // file that was present to still be listed in the directory.
                await AnalysisIo.Run(_io, _device, _ =>
                {
                    RequireCatalog(data, review.CatalogId, cancellation);
                    var selected = SelectRecovery(data, pending.OperationId, cancellation);
                    VerifyRecoveryObjects(data, selected, marker, review, proofs, true);
                    return true;
                }, cancellation).ConfigureAwait(false);
                // Set only after that post-copy check passes. It alone selects the copy receipt
                // below.
                work.CopyConfirmed = true;
            }
            else
            {
                // Restore and FinishIncoming re-inspect the full bytes of every held file, not
                // only the one being copied.
                for (int index = 0; index < proofs.Length; index++)
                    if (work.Files[index] is { } file)
                        await VerifyRecoveryBytesAsync(file, proofs[index], cancellation).ConfigureAwait(false);
                await AnalysisIo.Run(_io, _device, _ =>
                {
                    RequireCatalog(data, review.CatalogId, cancellation);
                    var selected = SelectRecovery(data, pending.OperationId, cancellation);
                    VerifyRecoveryObjects(data, selected, marker, review, proofs, false);
                    // The marker is held only after the last catalog read, which could not read it
                    // while held.
                    using var directory = data.Store.BorrowDirectory();
                    // The held marker is the object that the final step either moves onto a
                    // catalog entry name or removes.
                    work.Marker = directory.OpenMaintenance(marker);
                    return true;
                }, cancellation).ConfigureAwait(false);
                if (action == OwnedAnalysisRecoveryAction.Restore)
                {
                    // Restore first clears any leftover maintenance record under the incoming
                    // version's catalog entry name.
                    await AnalysisIo.Run(_io, _device, _ =>
                    {
                        RequireCatalog(data, review.CatalogId, cancellation);
                        using var directory = data.Store.BorrowDirectory();
                        AnalysisIo.RemoveStaleMaintenanceRecordIfPresent(
                            directory, AnalysisPrivateNames.CatalogEntry(review.CatalogId, pending.IncomingId));
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    // When nothing occupies the original name, the verified previous copy in slot
                    // 2 is copied back under the previous entry name.
                    if (!review.Original.Present)
                    {
                        work.MutationAttempted = true;
                        work.Copied = await CopyRecoveryPayloadAsync(
                            data, work.Files[2]!, review.PreviousProof.Inspection!,
                            pending.Previous.Name, cancellation).ConfigureAwait(false);
                        await AnalysisIo.Run(_io, _device, _ =>
                        {
                            RequireCatalog(data, review.CatalogId, cancellation);
                            using var directory = data.Store.BorrowDirectory();
                            RetireRecoveryPayload(work, 0, pending.Previous.Name);
                            return true;
                        }, cancellation).ConfigureAwait(false);
                    }
                    await AnalysisIo.Run(_io, _device, _ =>
                    {
                        RequireCatalog(data, review.CatalogId, cancellation);
                        // An original name that holds the incoming version gets the verified previous
                        // copy back.
                        if (OwnedAnalysisReplacementRecoveryReview.IsIncoming(review.OriginalProof, pending) && work.Files[2] is { } restored)
                        {
                            work.MutationAttempted = true;
                            restored.ReplaceOwned(work.Files[0]!);
                            work.CloseFile(0); work.Files[0] = restored; work.Files[2] = null;
                        }
                        // Each retirement first checks that the held file still carries its
                        // reviewed generated name. Empty slots are skipped.
                        RetireRecoveryPayload(work, 1, review.IncomingProof.Display.Name);
                        RetireRecoveryPayload(work, 2, review.PreviousProof.Display.Name);
                        // The pending record becomes the previous catalog entry again.
                        work.FinalMetadataAttempted = true;
                        work.Marker!.MoveOwnedNew(AnalysisPrivateNames.CatalogEntry(review.CatalogId, pending.Previous.InventoryId));
                        work.CloseMarker();
                        work.Resolved = true;
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
                else
                {
                    // The proof whose inspection supplies the size, coverage and taint for a
                    // reconstructed entry. It is the original-name file when that already holds
                    // the incoming version, otherwise the incoming copy.
                    var selected = OwnedAnalysisReplacementRecoveryReview.IsIncoming(review.OriginalProof, pending)
                        ? review.OriginalProof : review.IncomingProof;
                    // If the original name still holds the old version and no previous copy
                    // exists, the old bytes are first copied to review.Previous.Name into slot 2.
                    // That keeps them before the original name is overwritten below.
                    if (OwnedAnalysisReplacementRecoveryReview.IsOld(review.OriginalProof, pending)
                        && work.Files[2] is null)
                    {
                        work.MutationAttempted = true;
                        work.Files[2] = await CopyRecoveryPayloadAsync(
                            data, work.Files[0]!, review.OriginalProof.Inspection!,
                            review.Previous.Name, cancellation).ConfigureAwait(false);
                    }
                    await AnalysisIo.Run(_io, _device, _ =>
                    {
                        RequireCatalog(data, review.CatalogId, cancellation);
                        using var directory = data.Store.BorrowDirectory();
                        AnalysisIo.RemoveStaleMaintenanceRecordIfPresent(
                            directory, AnalysisPrivateNames.CatalogEntry(review.CatalogId, pending.Previous.InventoryId));
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    // When nothing occupies the original name, the incoming copy in slot 1 is
                    // copied under the previous entry name.
                    if (!review.Original.Present)
                    {
                        work.MutationAttempted = true;
                        work.Copied = await CopyRecoveryPayloadAsync(
                            data, work.Files[1]!, review.IncomingProof.Inspection!,
                            pending.Previous.Name, cancellation).ConfigureAwait(false);
                        await AnalysisIo.Run(_io, _device, _ =>
                        {
                            RequireCatalog(data, review.CatalogId, cancellation);
                            using var directory = data.Store.BorrowDirectory();
                            RetireRecoveryPayload(work, 0, review.OriginalProof.Display.Name);
                            return true;
                        }, cancellation).ConfigureAwait(false);
                    }
                    await AnalysisIo.Run(_io, _device, _ =>
                    {
                        RequireCatalog(data, review.CatalogId, cancellation);
                        // An original name that still holds the previous version takes the incoming
                        // version, once the previous bytes have their own copy.
                        if (OwnedAnalysisReplacementRecoveryReview.IsOld(review.OriginalProof, pending) && work.Files[1] is { } incoming)
                        {
                            work.MutationAttempted = true;
                            incoming.ReplaceOwned(work.Files[0]!);
                            work.CloseFile(0); work.Files[0] = incoming; work.Files[1] = null;
                        }
                        // A reconstructed catalog entry uses the default view.
                        if (pending.Current is null)
                            new AnalysisSavedCatalog(data.Store!).CompleteReplacement(review.CatalogId, new AnalysisSavedEntry(pending.IncomingId,
                                pending.Previous.Name, selected.Inspection!.Bytes, DateTimeOffset.UtcNow, selected.Inspection.Coverage,
                                selected.Inspection.Taint, AnalysisSavedView.Default), cancellation);
                        // Once this is set, a later failure that is not uncertain is reported as
                        // IncomingSavedCleanupPending, with an incoming receipt.
                        work.IncomingCatalogConfirmed = true;
                        RetireRecoveryPayload(work, 1, review.IncomingProof.Display.Name);
                        RetireRecoveryPayload(work, 2, review.PreviousProof.Display.Name);
                        work.FinalMetadataAttempted = true;
                        // Unlike Restore, finishing removes the marker instead of moving it onto a
                        // catalog entry name.
                        work.Marker!.RemoveOwned();
                        work.CloseMarker();
                        work.Resolved = true;
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
            }
        }
        catch (Exception error) { failure = error; }
        finally
        {
            // Scratch release always runs. A cleanup error is joined with any earlier failure in
            // an AggregateException so that neither is lost.
            try { await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false); }
            catch (Exception cleanup) { failure = failure is null ? cleanup : new AggregateException(failure, cleanup); }
        }

        // The reported name is the copy's new filename when one was given, otherwise the previous
        // entry name.
        string name = recoveryName ?? pending.Previous.Name;
        // The receipt is chosen in order. A confirmed copy gives the previous id, the new name and
        // the copy source's bytes. A resolved Restore gives the previous id and bytes. A confirmed
        // incoming catalog gives the incoming id, with bytes from whichever of the original or
        // incoming proofs carries that id. Anything else gives no receipt.
        var receipt = work.CopyConfirmed
            ? new AnalysisInventoryReceipt(pending.Previous.InventoryId, name, review.CopySource!.Inventory!.Bytes)
            : work.Resolved && action == OwnedAnalysisRecoveryAction.Restore
            ? new AnalysisInventoryReceipt(pending.Previous.InventoryId, name, pending.Previous.Bytes)
            : !work.IncomingCatalogConfirmed ? null
            : new AnalysisInventoryReceipt(pending.IncomingId, name, (review.Original.Inventory?.InventoryId
                == pending.IncomingId ? review.Original : review.Incoming).Inventory!.Bytes);
        if (failure is null)
        {
            var state = action == OwnedAnalysisRecoveryAction.CopyPrevious
                ? OwnedAnalysisRecoveryState.CopiedPrevious
                : action == OwnedAnalysisRecoveryAction.Restore
                ? OwnedAnalysisRecoveryState.Restored
                : OwnedAnalysisRecoveryState.Confirmed;
            string completed = state switch
            {
                OwnedAnalysisRecoveryState.Restored => "The previous named analysis was restored. The explicitly reviewed incoming version and replacement copies were discarded.",
                OwnedAnalysisRecoveryState.CopiedPrevious => "The previous inventory was copied to a new filename. Open it by filename using the default view. The pending replacement and its remaining files were kept.",
                _ => "The incoming named analysis was confirmed. Previous-version cleanup finished." +
                    (pending.Current is null
                        ? " Reconstructed display settings use the default view."
                        : " Its saved display settings were kept."),
            };
            // The operation id is returned only for CopyPrevious, which leaves the pending
            // replacement in place.
            return new(state, pending.Previous.InventoryId, pending.IncomingId, name, action == OwnedAnalysisRecoveryAction.CopyPrevious
                ? pending.OperationId : null, receipt, completed);
        }

        // The outcome is uncertain when a close went unconfirmed, when a publication-uncertain
        // exception appears anywhere in the error chain, or when the final metadata step was
        // attempted.
        bool uncertain = AnalysisCloseUnconfirmedException.IsPresent(failure)
            || ContainsPublicationUncertainty(failure) || work.FinalMetadataAttempted;
        if (work.IncomingCatalogConfirmed && !uncertain)
            return new(
                OwnedAnalysisRecoveryState.IncomingSavedCleanupPending, pending.Previous.InventoryId, pending.IncomingId, name, pending.OperationId, receipt,
                "The incoming named analysis was saved. Remaining previous-version cleanup is pending; inspect it again before maintenance.");
        // A failure before any mutation was attempted is Kept. A failure after one is Interrupted.
        var outcome = uncertain ? OwnedAnalysisRecoveryState.Uncertain
            : work.MutationAttempted ? OwnedAnalysisRecoveryState.Interrupted : OwnedAnalysisRecoveryState.Kept;
        // A cancellation that changed nothing is rethrown as itself, with its stack trace
        // preserved, rather than wrapped in a recovery exception.
        if (outcome == OwnedAnalysisRecoveryState.Kept && failure is OperationCanceledException)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        string summary = outcome switch
        {
            OwnedAnalysisRecoveryState.Kept => "Recovery was not applied. Remaining files were kept. ",
            OwnedAnalysisRecoveryState.Uncertain => work.IncomingCatalogConfirmed
                ? "The incoming named analysis was saved, but cleanup could not be confirmed. Keep remaining files and inspect them again. "
                : "The recovery outcome could not be confirmed. Keep remaining files and inspect them again. ",
            _ => "Recovery is incomplete. Remaining versions and recovery metadata need fresh inspection. ",
        };
        // Every other failure becomes an OwnedAnalysisRecoveryException. It carries the outcome,
        // the receipt, and the summary followed by the failure's message, with the original
        // exception as the inner one.
        throw new OwnedAnalysisRecoveryException(
            new(outcome, pending.Previous.InventoryId, pending.IncomingId, name, pending.OperationId, receipt, summary + failure.Message), failure);
    }

    /// <summary>
    /// The catalog, the pending replacement, its marker and the current catalog entry must all still
    /// be the reviewed ones. After a copy, every reviewed file that was present must remain.
    /// </summary>
    private static void VerifyRecoveryObjects(Contents data, (Guid CatalogId, AnalysisPendingReplacement Pending) selected,
        string marker, OwnedAnalysisReplacementRecoveryReview review, OwnedAnalysisReplacementRecoveryReview.FileProof[] proofs,
        bool copied)
    {
        if (selected.CatalogId != review.CatalogId || selected.Pending != review.Pending)
            throw new InvalidDataException("The pending replacement changed during recovery. Review it again.");
        using var directory = data.Store!.BorrowDirectory();
        if (ReadMetadataIdentity(directory, marker) != review.Marker
            || selected.Pending.Current is { } current && ReadMetadataIdentity(
                directory, AnalysisPrivateNames.CatalogEntry(selected.CatalogId, current.InventoryId)) != review.CurrentMetadata)
            throw new InvalidDataException("The recovery metadata object or bytes changed during inspection.");
        if (copied)
        {
            // The listing runs with CancellationToken.None, so this check is never abandoned
            // partway.
            var names = directory.Entries(CancellationToken.None);
            if (proofs.Any(proof => proof.Display.Present && !names.Contains(proof.Display.Name, StringComparer.Ordinal)))
                throw new InvalidDataException("A reviewed recovery file disappeared during the copy.");
        }
    }

    /// <summary>
    /// Copies one verified recovery payload to a new private name, publishes it without replacing
    /// anything, and returns the published object after its complete bytes re-inspect to the source.
    /// </summary>
    private async Task<AnalysisPrivateFile> CopyRecoveryPayloadAsync(Contents data, AnalysisPrivateFile source,
        AnalysisInventoryFormat.ContainerInspection inspection, string name, CancellationToken cancellation)
    {
        // A generated replacement-payload name is written and reopened as a replacement file. Any
        // other name goes through the dataset writer and is reopened as a maintenance file.
        bool generated = AnalysisPrivateNames.IsReplacementPayload(name);
        var output = await AnalysisIo.Run(_io, _device, token =>
        {
            source.Verify();
            // The source is rewound because earlier inspections of the same stream may have moved
            // its position.
            source.Stream.Position = 0;
            return generated ? AnalysisPrivateInventoryStore.BeginReplacementWrite(data.Store.BorrowDirectory(), name, token)
                : AnalysisPrivateInventoryStore.BeginDatasetWrite(data.Store.BorrowDirectory(), name, token);
        }, cancellation).ConfigureAwait(false);
        AnalysisPrivateFile? published = null;
        try
        {
            var buffer = new byte[64 * 1024];
            long copied = 0;
            while (copied < inspection.Bytes)
            {
                copied += await AnalysisIo.Run(_io, _device, token =>
                {
                    source.Verify();
                    // Reads no more than what remains of inspection.Bytes, so bytes beyond the
                    // inspected length are never copied. For example, 150 KiB is copied as reads
                    // of 64, 64 and 22 KiB.
                    int count = source.Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, inspection.Bytes - copied));
                    if (count == 0) throw new InvalidDataException("The recovery payload ended early.");
                    output.Stream.Write(buffer, 0, count);
                    return count;
                }, cancellation).ConfigureAwait(false);
            }
            published = await AnalysisIo.Run(_io, _device, token =>
            {
                output.Prepare();
                // The output is published under the inspected container id, and the new object is
                // then reopened under its name.
                output.PublishPrepared(inspection.Id, token);
                using var directory = data.Store!.BorrowDirectory();
                return generated ? directory.OpenReplacementFile(name) : directory.OpenMaintenance(name);
            }, cancellation).ConfigureAwait(false);
            // The published copy is inspected in full. Both its digest and its container id must
            // match the source inspection.
            var copiedInspection = await AnalysisInventoryFormat.InspectContainerAsync(published.Stream, published.Verify, _io, _device,
                cancellation).ConfigureAwait(false);
            if (copiedInspection.Sha256 != inspection.Sha256 || copiedInspection.Id != inspection.Id)
                throw new InvalidDataException("The copied recovery payload could not be verified.");
            // Clearing published hands ownership to the caller, so the finally block does not
            // dispose the returned file. On any failure, the opened copy is disposed there.
            var result = published;
            published = null;
            return result;
        }
        finally
        {
            await AnalysisIo.ReleaseScratchAsync(_io, _device, output).ConfigureAwait(false);
            // Disposal uses CancellationToken.None, so cleanup still happens after a cancellation.
            if (published is not null) await AnalysisIo.Run(_io, _device, _ => { published.Dispose(); return true; }, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A cheap check made before any bytes are read. The open file must have the reviewed native
    /// identity and length. A proof without an inspection always fails, which rejects substituted
    /// files early.
    /// </summary>
    private static void MatchRecoveryObject(
        AnalysisPrivateFile file, OwnedAnalysisReplacementRecoveryReview.FileProof proof)
    {
        file.Verify();
        if (proof.Inspection is null || file.Identity != proof.NativeIdentity
            || file.Stream.Length != proof.Inspection.Bytes)
            throw new InvalidDataException(
                "A reviewed recovery file was substituted or changed. Its current occupant was preserved.");
    }

    /// <summary>
    /// Reads the whole container again and compares the fresh inspection with the reviewed one. Any
    /// difference ends the recovery and asks for a fresh review.
    /// </summary>
    private async Task VerifyRecoveryBytesAsync(
        AnalysisPrivateFile file, OwnedAnalysisReplacementRecoveryReview.FileProof proof,
        CancellationToken cancellation)
    {
        var fresh = await AnalysisInventoryFormat.InspectContainerAsync(
            file.Stream, file.Verify, _io, _device, cancellation).ConfigureAwait(false);
        if (fresh != proof.Inspection)
            throw new InvalidDataException("The complete reviewed recovery bytes changed. Obtain a fresh review.");
    }

    /// <summary>
    /// Removes one held payload and closes its slot. An empty slot does nothing. A file whose
    /// maintenance name differs from the reviewed one throws before anything is removed.
    /// </summary>
    private static void RetireRecoveryPayload(RecoveryWork work, int index, string name)
    {
        var file = work.Files[index];
        if (file is null) return;
        if (file.MaintenanceName != name)
            throw new InvalidOperationException("The recovery payload no longer has its reviewed generated name.");
        file.RemoveOwned();
        work.CloseFile(index);
    }

    /// <summary>
    /// Checks the profile, reads the catalog, and returns the one pending replacement with this
    /// operation id together with the catalog id. No match throws FileNotFoundException, and
    /// SingleOrDefault also throws if two replacements share the id.
    /// </summary>
    private static (Guid CatalogId, AnalysisPendingReplacement Pending) SelectRecovery(
        Contents data, Guid operation, CancellationToken cancellation)
    {
        RequireProfile(data, cancellation);
        using var catalog = new AnalysisSavedCatalog(data.Store).Read(cancellation);
        var replacement = catalog.PendingReplacements.SingleOrDefault(pending => pending.OperationId == operation)
            ?? throw new FileNotFoundException("The pending replacement is no longer in this private catalog.");
        return (catalog.CatalogId!.Value, replacement);
    }

    /// <summary>
    /// The marker name is derived only from the catalog id, the previous inventory id, the incoming
    /// id and the operation id, so the prepare and execute steps compute the same name.
    /// </summary>
    private static string RecoveryMarker(Guid catalog, AnalysisPendingReplacement pending) =>
        AnalysisPrivateNames.PendingReplacement(
            catalog, pending.Previous.InventoryId, pending.IncomingId, pending.OperationId);

    /// <summary>
    /// Builds a recovery review in three phases. First it reads the pending replacement with its
    /// marker and current-entry identities. Then it inspects each of the three candidate files,
    /// using the presence flags from the pending record. Finally it reads the catalog again and
    /// compares, so the review reflects one stable state. An empty operation id is refused before
    /// any I/O.
    /// </summary>
    public Task<OwnedAnalysisReplacementRecoveryReview> PrepareReplacementRecoveryAsync(
        Guid operation, CancellationToken cancellation = default)
    {
        if (operation == Guid.Empty) throw new ArgumentException(
            "A generated pending-operation identity is required.", nameof(operation));
        return _owned.UseAsync(async data =>
        {
            var basis = await AnalysisIo.Run(_io, _device, token =>
            {
                var selected = SelectRecovery(data, operation, token);
                using var directory = data.Store.BorrowDirectory();
                var marker = ReadMetadataIdentity(directory, RecoveryMarker(selected.CatalogId, selected.Pending));
                var currentObject = selected.Pending.Current is { } current
                    ? ReadMetadataIdentity(
                        directory, AnalysisPrivateNames.CatalogEntry(selected.CatalogId, current.InventoryId))
                    : default((string Name, string Descriptor)?);
                return (selected.CatalogId, selected.Pending, marker, currentObject);
            }, cancellation).ConfigureAwait(false);
            // The original version lives under the previous entry name. The incoming and previous
            // copies have generated names built from their inventory ids and the operation id.
            var original = await ReadRecoveryFileAsync(
                data, basis.Pending.Previous.Name, basis.Pending.OriginalPresent, cancellation).ConfigureAwait(false);
            var incoming = await ReadRecoveryFileAsync(
                data, AnalysisPrivateNames.ReplacementIncoming(basis.Pending.IncomingId, operation),
                basis.Pending.IncomingPresent, cancellation).ConfigureAwait(false);
            var previous = await ReadRecoveryFileAsync(
                data, AnalysisPrivateNames.ReplacementPrevious(basis.Pending.Previous.InventoryId, operation),
                basis.Pending.PreviousPresent, cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(_io, _device, token =>
            {
                // The second read must find the same catalog, pending record and marker. Otherwise
                // the inspections above may describe a different replacement.
                var fresh = SelectRecovery(data, operation, token);
                if (fresh.CatalogId != basis.CatalogId || fresh.Pending != basis.Pending)
                    throw new InvalidDataException("The pending replacement changed during inspection. Review it again.");
                using var directory = data.Store.BorrowDirectory();
                var marker = ReadMetadataIdentity(directory, RecoveryMarker(basis.CatalogId, basis.Pending));
                if (marker != basis.marker || basis.currentObject is { } currentBasis
                    && ReadMetadataIdentity(
                        directory, AnalysisPrivateNames.CatalogEntry(basis.CatalogId, basis.Pending.IncomingId))
                        != currentBasis)
                    throw new InvalidDataException("The recovery metadata object or bytes changed during inspection.");
                return true;
            }, cancellation).ConfigureAwait(false);
            // The review is built from the first-phase values, which the check above has just
            // confirmed.
            return new OwnedAnalysisReplacementRecoveryReview(
                this, basis.CatalogId, basis.Pending, basis.marker, basis.currentObject, original, incoming, previous);
        });
    }

    /// <summary>
    /// Undoes an in-progress replacement, with CancellationToken.None throughout. If the names were
    /// already switched, the verified previous copy replaces whatever now holds the entry name, but
    /// only when both identities still match. Otherwise each published incoming or previous copy is
    /// removed after its identity check. Finally, metadata still under the pending name moves back
    /// to its original name, and Restored is set.
    /// </summary>
    private Task<bool> RollbackReplacementAsync(
        Contents data, ReplacementWork work, OwnedAnalysisDeleteReview review,
        string pending, string? originalMetadata, AnalysisIoDevices devices)
    {
        return AnalysisIo.Run(_io, devices, _ =>
        {
            RequireCatalog(data, review.CatalogId, CancellationToken.None);
            work.Writer?.Verify();
            using var directory = data.Store.BorrowDirectory();
            if (work.Switched)
            {
                if (work.Previous is null || work.Previous.Identity != work.PreviousIdentity)
                    throw new IOException("The verified previous copy is unavailable for rollback.");
                // Reopens the entry name when the incoming file is not already held.
                work.Incoming ??= directory.OpenReplacementFile(review.Entry.Name);
                if (work.Incoming.Identity != work.IncomingIdentity)
                    throw new IOException("The current name changed. Its new occupant was preserved.");
                work.Previous.ReplaceOwned(work.Incoming); work.CloseIncoming();
                work.CloseOld(); work.ClosePrevious(); work.PreviousPublished = false; work.IncomingPublished = false;
            }
            else
            {
                if (work.Old is not null) work.Old.Verify();
                if (work.IncomingPublished)
                {
                    if (work.Incoming is null || work.Incoming.Identity != work.IncomingIdentity)
                        throw new IOException("The incoming private publication needs fresh recovery inspection.");
                    work.Incoming.RemoveOwned(); work.CloseIncoming(); work.IncomingPublished = false;
                }
                if (work.PreviousPublished)
                {
                    if (work.Previous is null || work.Previous.Identity != work.PreviousIdentity)
                        throw new IOException("The previous private publication needs fresh recovery inspection.");
                    work.Previous.RemoveOwned(); work.ClosePrevious(); work.PreviousPublished = false;
                }
            }
            // Metadata already under its original name is accepted as it is. Any other name means
            // the record cannot be put back, and the method throws.
            if (work.Metadata?.MaintenanceName == pending) work.Metadata.MoveOwnedNew(originalMetadata!);
            else if (work.Metadata is not null && work.Metadata.MaintenanceName != originalMetadata)
                throw new IOException("The previous catalog record could not be restored.");
            work.Restored = true; return true;
        }, CancellationToken.None);
    }

    /// <summary>
    /// Searches the whole error tree: the exception itself, every inner exception of an
    /// AggregateException, and each InnerException chain, recursively.
    /// </summary>
    private static bool ContainsPublicationUncertainty(Exception error) =>
        error is AnalysisPublicationUncertainException
        || error is AggregateException { InnerExceptions: var errors }
            && errors.Any(ContainsPublicationUncertainty)
        || error.InnerException is not null && ContainsPublicationUncertainty(error.InnerException);

    /// <summary>
    /// Delegates to the review with true to apply the replacement, passing the caller's
    /// cancellation token.
    /// </summary>
    public Task<OwnedAnalysisReplacementOutcome> ReplaceAsync(
        OwnedAnalysisReplacementReview review, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        return review.Choose(this, true, cancellation);
    }

    /// <summary>
    /// Delegates to the review with false to keep the existing version. It always uses
    /// CancellationToken.None, so this choice cannot be cancelled.
    /// </summary>
    public Task<OwnedAnalysisReplacementOutcome> KeepExistingAsync(OwnedAnalysisReplacementReview review)
    {
        ArgumentNullException.ThrowIfNull(review);
        return review.Choose(this, false, CancellationToken.None);
    }

}
