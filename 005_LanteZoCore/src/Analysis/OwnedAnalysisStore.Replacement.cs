/*
 * Replaces a saved analysis with a prepared incoming version in a private catalog, and reads files
 * left behind by a replacement for recovery review. The replacement runs each blocking step
 * through AnalysisIo.Run under a catalog lock held in a shared ReplacementWork record. It checks
 * that the reviewed entry, catalog record and saved bytes are unchanged, backs up and verifies the
 * previous version, then publishes the incoming version, switches the saved name and updates the
 * catalog. Progress flags on that record decide whether a failure is rolled back, reported as
 * kept, incomplete or uncertain, or treated as committed with cleanup left over.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Returns an outcome only on full success or on a commit whose cleanup failed without
    /// uncertainty; every other failure throws OwnedAnalysisReplacementException carrying the
    /// outcome and the underlying failure.
    /// </summary>
    private async Task<OwnedAnalysisReplacementOutcome> ExecuteReplacementAsync(
        Contents data,
        OwnedAnalysisDeleteReview review,
        Guid incomingId,
        Guid operation,
        AnalysisSavedView view,
        AnalysisInventoryFormat.ContainerInspection incomingDetails,
        AnalysisPrivateInventoryStore.DatasetWrite prepared,
        AnalysisIoDevices devices,
        CancellationToken cancellation)
    {
        // Fills the existing inventory id, the incoming id and the saved name from the review, so
        // each result below differs only in state, pending operation, receipt and message.
        OwnedAnalysisReplacementOutcome Outcome(
            OwnedAnalysisReplacementState state,
            Guid? pendingOperation,
            AnalysisInventoryReceipt? receipt,
            string message) =>
            new OwnedAnalysisReplacementOutcome(state, review.Entry.InventoryId, incomingId, review.Entry.Name, pendingOperation, receipt, message);

        var originalMetadata = AnalysisPrivateNames.CatalogEntry(review.CatalogId, review.Entry.InventoryId);
        // The pending and scratch names include the operation id, so a replacement's leftovers can
        // be found by that id after a failure.
        var pending = AnalysisPrivateNames.PendingReplacement(review.CatalogId, review.Entry.InventoryId, incomingId, operation);
        var incomingName = AnalysisPrivateNames.ReplacementIncoming(incomingId, operation);
        var previousName = AnalysisPrivateNames.ReplacementPrevious(review.Entry.InventoryId, operation);
        // Holds every opened handle and the progress flags; the finally block hands it to
        // ReleaseScratchAsync whether or not the replacement succeeded.
        var work = new ReplacementWork { Prepared = prepared };
        Exception? failure = null;
        try
        {
            await AnalysisIo.Run(_io, devices, ct =>
            {
                // The catalog lock is held until every name has settled. The reviewed entry must
                // still be cataloged unchanged, and the incoming version must fit the budget.
                RequireProfile(data, ct);
                // The lock is stored in work rather than scoped to this callback, so it stays held
                // across later awaits and is checked again before publication.
                work.Writer = data.Store!.OpenCatalogLock(ct);
                RequireCatalog(data, review.CatalogId, ct);
                new AnalysisSavedCatalog(data.Store).ValidateReplacementBudget(review.Entry, incomingId, incomingDetails.Bytes,
                    incomingDetails.Coverage, incomingDetails.Taint, view, ct);
                using var directory = data.Store.BorrowDirectory();
                work.Metadata = directory.OpenMaintenance(originalMetadata);
                var metadata = MetadataIdentity(work.Metadata);
                // Both the file identity and the digest must match the review; a record rewritten
                // in place or swapped for another file fails here before anything is written.
                if (metadata.Identity != review.MetadataIdentity || metadata.MetadataDigest != review.MetadataSha256)
                    throw new InvalidDataException("The private analysis catalog changed while the replacement was being prepared.");
                work.Old = directory.OpenReplacementFile(review.Entry.Name);
                if (work.Old.Identity != review.PayloadIdentity)
                    throw new InvalidDataException("The reviewed saved bytes changed.");
                return true;
            }, cancellation).ConfigureAwait(false);

            // The old payload is inspected through its Verify callback and then compared with the
            // reviewed hash, so the backup is taken only from bytes the review approved.
            var verifiedOld = await AnalysisInventoryFormat.InspectContainerAsync(
                work.Old!.Stream,
                work.Old.Verify,
                _io,
                devices,
                cancellation).ConfigureAwait(false);
            ValidateContainer(review.Entry, verifiedOld);
            if (verifiedOld.Sha256 != review.PayloadSha256)
                throw new InvalidDataException("The reviewed saved bytes changed.");

            await AnalysisIo.Run(_io, devices, _ =>
            {
                prepared.Verify();
                // Rewinds the prepared stream so the inspection reads the container from its first
                // byte.
                prepared.PreparedStream.Position = 0;
                return true;
            }, cancellation).ConfigureAwait(false);
            var verifiedIncoming = await AnalysisInventoryFormat.InspectContainerAsync(
                prepared.PreparedStream,
                prepared.Verify,
                _io,
                devices,
                cancellation).ConfigureAwait(false);
            // The inspection must equal the details used for the budget check, so the catalog
            // records size, coverage and taint that match the published bytes.
            if (verifiedIncoming != incomingDetails)
                throw new InvalidDataException("The published incoming inventory no longer matches the prepared bytes.");

            // The previous version is copied to its operation-specific name, so it can be put back
            // until the catalog names the new version.
            work.Backup = await AnalysisIo.Run(_io, devices, ct =>
            {
                // The earlier inspection left the old stream at its end; copying starts again from
                // zero.
                work.Old.Stream.Position = 0;
                return AnalysisPrivateInventoryStore.BeginReplacementWrite(data.Store!.BorrowDirectory(), previousName, ct);
            }, cancellation).ConfigureAwait(false);
            // Copies exactly review.Entry.Bytes in chunks of at most 64 KiB; for 150 KiB the reads
            // are 64, 64 and 22 KiB.
            var buffer = new byte[64 * 1024];
            long copied = 0;
            while (copied < review.Entry.Bytes)
            {
                var read = await AnalysisIo.Run(_io, devices, ct =>
                {
                    work.Old.Verify();
                    int count = work.Old.Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, review.Entry.Bytes - copied));
                    // A zero read before the recorded length is reached means the file is shorter
                    // than the review claimed, so the backup is never published short.
                    if (count == 0) throw new InvalidDataException("The previous saved bytes ended early.");
                    work.Backup.Stream.Write(buffer, 0, count);
                    return count;
                }, cancellation).ConfigureAwait(false);
                copied += read;
            }
            await AnalysisIo.Run(_io, devices, ct =>
            {
                // Set before the first change on disk, so any later failure is considered for
                // rollback instead of being reported as untouched.
                work.MutationAttempted = true;
                work.Backup.Prepare();
                // Set before publishing, so a throw partway through publication still counts the
                // backup as possibly present.
                work.PreviousPublished = true;
                work.Backup.PublishPrepared(review.Entry.InventoryId, ct);
                work.CloseBackup();
                using var directory = data.Store!.BorrowDirectory();
                work.Previous = directory.OpenReplacementFile(previousName);
                work.PreviousIdentity = work.Previous.Identity;
                return true;
            }, cancellation).ConfigureAwait(false);
            // The backup is reopened and inspected after publication, proving that what exists
            // under the previous name is the complete reviewed payload.
            var verifiedBackup = await AnalysisInventoryFormat.InspectContainerAsync(
                work.Previous!.Stream,
                work.Previous.Verify,
                _io,
                devices,
                cancellation).ConfigureAwait(false);
            ValidateContainer(review.Entry, verifiedBackup);
            if (verifiedBackup.Sha256 != review.PayloadSha256)
                throw new InvalidDataException("The complete previous-version backup could not be verified.");
            await AnalysisIo.Run(_io, devices, ct =>
            {
                RequireCatalog(data, review.CatalogId, ct);
                work.Writer!.Verify();
                // The incoming version is published under its generated name, the catalog record
                // moves to its pending-replacement name, and then the saved name switches.
                work.IncomingPublished = true;
                prepared.PublishPrepared(incomingId, ct);
                work.ClosePrepared();
                using var directory = data.Store!.BorrowDirectory();
                work.Incoming = directory.OpenReplacementFile(incomingName);
                work.IncomingIdentity = work.Incoming.Identity;
                work.Metadata!.MoveOwnedNew(pending);
                work.SwitchAttempted = true;
                // Switched is set only after ReplaceOwned returns; SwitchAttempted without
                // Switched later marks the outcome uncertain unless a restore took place.
                work.Incoming.ReplaceOwned(work.Old);
                work.Switched = true;
                work.CloseOld();
                // The catalog names the new version only after the switch.
                work.CatalogAttempted = true;
                new AnalysisSavedCatalog(data.Store).CompleteReplacement(review.CatalogId, new AnalysisSavedEntry(incomingId,
                    review.Entry.Name, incomingDetails.Bytes, DateTimeOffset.UtcNow, incomingDetails.Coverage, incomingDetails.Taint, view), ct);
                // Failures after this point cannot undo the replacement; they yield
                // ReplacedPreviousKept or an uncertain committed outcome.
                work.Committed = true;
                // The previous copy and the pending record are removed last.
                work.Previous.RemoveOwned(); work.ClosePrevious(); work.PreviousPublished = false;
                work.Metadata.RemoveOwned(); work.CloseMetadata();
                work.Cleaned = true;
                return true;
            }, cancellation).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
            // A removal request on the old file means the switch took effect even if ReplaceOwned
            // threw afterwards.
            work.Switched |= work.Old?.RemovalRequested == true;
            if (!work.MutationAttempted)
            {
                // Nothing was changed on disk yet, so the existing analysis is reported as kept
                // without rollback.
                work.Restored = true;
            }
            else if (!work.Committed && !work.CatalogAttempted
                && !AnalysisCloseUnconfirmedException.IsPresent(exception)
                && !ContainsPublicationUncertainty(exception))
            {
                try
                {
                    // Rollback is attempted only before the catalog update started and when no
                    // close or publication result is in doubt; a rollback failure is combined with
                    // the original failure.
                    await RollbackReplacementAsync(
                        data,
                        work,
                        review,
                        pending,
                        originalMetadata,
                        devices).ConfigureAwait(false);
                }
                catch (Exception rollbackFailure)
                {
                    failure = new AggregateException(failure, rollbackFailure);
                }
            }
        }
        finally
        {
            try
            {
                // Scratch handles are released even after success, and a release failure is added
                // to any earlier failure.
                await AnalysisIo.ReleaseScratchAsync(_io, devices, work).ConfigureAwait(false);
            }
            catch (Exception cleanupFailure)
            {
                failure = failure is null ? cleanupFailure : new AggregateException(failure, cleanupFailure);
            }
        }

        // A receipt is returned only when the catalog names the new version.
        var replacement = work.Committed
            ? new AnalysisInventoryReceipt(incomingId, review.Entry.Name, incomingDetails.Bytes)
            : null;
        if (failure is null)
            return Outcome(
                OwnedAnalysisReplacementState.Replaced,
                null,
                replacement,
                "The named analysis was replaced. The previous private copy was removed.");

        // Uncertain when a close or publication could not be confirmed, or when the name switch
        // started but neither completed nor was restored.
        var uncertain = AnalysisCloseUnconfirmedException.IsPresent(failure)
            || ContainsPublicationUncertainty(failure)
            || work.SwitchAttempted && !work.Switched && !work.Restored;
        if (work.Committed && !uncertain)
            return Outcome(
                OwnedAnalysisReplacementState.ReplacedPreviousKept,
                operation,
                replacement,
                "The new named analysis was saved. Previous-version cleanup is incomplete; review its pending replacement before further maintenance.");

        var kept = !uncertain && work.Restored;
        // A cancelled replacement whose old state was restored rethrows the original cancellation
        // with its stack trace, instead of wrapping it.
        if (kept && failure is OperationCanceledException)
            ExceptionDispatchInfo.Capture(failure).Throw();

        // For example, a failed backup copy followed by successful rollback gives Kept; a rollback
        // that could not run without uncertainty gives Incomplete.
        var state = uncertain
            ? OwnedAnalysisReplacementState.Uncertain
            : kept
                ? OwnedAnalysisReplacementState.Kept
                : OwnedAnalysisReplacementState.Incomplete;
        var message = state switch
        {
            OwnedAnalysisReplacementState.Kept =>
                "The existing saved analysis was kept. Replacement was not completed. " + failure.Message,
            OwnedAnalysisReplacementState.Uncertain => work.Committed
                ? "The new analysis was saved, but private cleanup could not be confirmed. Keep remaining files and inspect pending maintenance."
                : "The replacement outcome could not be confirmed. Keep remaining files and inspect pending maintenance before retrying.",
            _ => "The replacement is incomplete. Remaining versions were preserved; inspect its pending replacement before retrying.",
        };
        // The operation id is included whenever something remains to inspect; it is left out only
        // when the existing analysis was kept.
        throw new OwnedAnalysisReplacementException(
            Outcome(state, kept ? null : operation, replacement, message),
            failure);
    }

    /// <summary>
    /// Produces a proof for one recovery file: its presence, its parsed inventory details or the
    /// read error, plus its native identity and inspection when it was read.
    /// </summary>
    private async Task<OwnedAnalysisReplacementRecoveryReview.FileProof> ReadRecoveryFileAsync(
        Contents data,
        string name,
        bool present,
        CancellationToken cancellation)
    {
        // An absent file yields a proof with no identity, inventory or error.
        if (!present)
            return new OwnedAnalysisReplacementRecoveryReview.FileProof(
                new OwnedAnalysisRecoveryFile(name, false, null, null), null, null);
        AnalysisPrivateFile? input = null;
        try
        {
            var nativeIdentity = await AnalysisIo.Run(_io, _device, _ =>
            {
                // Assigned inside the callback so the finally block releases the file even if
                // reading its identity throws.
                using var directory = data.Store!.BorrowDirectory();
                input = directory.OpenRead(name);
                return input.Identity;
            }, cancellation).ConfigureAwait(false);
            // The container is inspected through the file's Verify callback, so a file changed
            // after opening fails here.
            var inspection = await AnalysisInventoryFormat.InspectContainerAsync(input!.Stream, input.Verify, _io, _device, cancellation).ConfigureAwait(false);
            return new OwnedAnalysisReplacementRecoveryReview.FileProof(
                new OwnedAnalysisRecoveryFile(name, true, new OwnedAnalysisPreparedInventory(
                    inspection.Id,
                    inspection.Bytes,
                    inspection.Coverage,
                    inspection.Taint,
                    inspection.Started,
                    inspection.Observed,
                    inspection.Sha256), null),
                nativeIdentity,
                inspection);
        }
        catch (Exception exception) when ((exception is InvalidDataException or IOException
            or UnauthorizedAccessException or NotSupportedException)
            && !AnalysisCloseUnconfirmedException.IsPresent(exception))
        {
            // Expected format, I/O, access and support errors become a proof carrying the message,
            // but an unconfirmed close still propagates.
            return new OwnedAnalysisReplacementRecoveryReview.FileProof(
                new OwnedAnalysisRecoveryFile(name, true, null, exception.Message), null, null);
        }
        finally
        {
            // Disposal uses CancellationToken.None so that cancelling the review does not leave
            // the file open.
            if (input is not null) await AnalysisIo.Run(_io, _device, _ => { input.Dispose(); return true; }, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
