/*
 * Implements the rolling-history recovery and opaque-delete reviews for the store in a check,
 * inspect, recheck pattern. Each synchronous catalog step runs on the I/O device through _io.Run.
 * The slow container or byte inspection runs between those steps. Afterwards the catalog is read
 * again, and the catalog id and object identity must still match what was first seen.
 * PrepareRollingRecoveryAsync yields a review that RecoverRollingAsync consumes before it
 * publishes the entry under the catalog lock. Scratch handles held in work objects are released in
 * finally blocks whether or not the steps succeed.
 */
using LanteZo.Core.Threading;
using System.Collections.Immutable;
using System.IO;

namespace LanteZo.Core.Analysis;

/// <summary>
/// The only model-layer filesystem owner. Results and request logs remain on
/// their native filesystems; their opaque bytes are confined to the process's
/// explicit private root before ingestion, copying, or clearing.
/// </summary>
public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Builds a recovery review for an unindexed file named name. The catalog id is captured first,
    /// the container is inspected, and the review is returned only if the catalog id is unchanged
    /// and the name is still unindexed afterwards.
    /// </summary>
    internal async Task<AnalysisRollingRecoveryReview> PrepareRollingRecoveryAsync(
        string name, CancellationToken cancellation = default)
    {
        AnalysisPrivateInventoryStore.ValidateName(name);
        var data = await _owned.CurrentAsync().ConfigureAwait(false);
        // Assigned inside the device lambda because _io.Run returns only the catalog id. The
        // null-forgiving use below relies on that lambda having completed without throwing.
        AnalysisPrivateInventoryStore.DatasetRead? input = null;
        var catalogId = await _io.Run(_device, token =>
        {
            RequireProfile(data, token);
            using var before = new AnalysisSavedCatalog(data.Store).Read(token);
            RequireUnindexed(data, before, name, token);
            input = AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(), name,
                token);
            return before.CatalogId;
        }, cancellation).ConfigureAwait(false);
        // The read handle is disposed when this method returns. The review keeps only
        // opened.Identity and the inspection result, never the open handle.
        using var opened = input!;
        var inspection = await AnalysisInventoryFormat.InspectContainerAsync(opened, _io, _device,
            cancellation).ConfigureAwait(false);
        // The bounded container walk and record checksums succeeded, but it is
        // intentionally non-exhaustive for decompressed payloads. Keep the
        // object private; never surface it through the successful NDJSON Open
        // command or a normal analysis/comparison route.
        return await _io.Run(_device, token =>
        {
            // Verify runs before the catalog is reread, so a change to the opened object is
            // reported ahead of catalog drift.
            opened.Verify();
            RequireProfile(data, token);
            using var after = new AnalysisSavedCatalog(data.Store).Read(token);
            RequireUnindexed(data, after, name, token);
            if (after.CatalogId != catalogId)
            {
                throw new InvalidDataException("History changed during inspection. Inspect it again.");
            }
            return new AnalysisRollingRecoveryReview(this, catalogId, name, opened.Identity, inspection);
        }, cancellation).ConfigureAwait(false);
    }

    internal async Task<AnalysisRollingCaptureOutcome> RecoverRollingAsync(
        AnalysisRollingRecoveryReview review, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        // The review is consumed before any catalog work or locking, so a review that Consume
        // rejects never reaches the lock.
        review.Consume(this);
        return await _owned.UseAsync(async data =>
        {
            // work carries both the catalog writer lock and the incoming read handle, so the
            // finally block can release whichever of them was actually acquired.
            var work = new RollingWork();
            var cataloged = false;
            Exception? failure = null;
            var receipt = new AnalysisInventoryReceipt(review.InventoryId, review.Name,
                review.Bytes);
            try
            {
                await _io.Run(_device, token =>
                {
                    RequireProfile(data, token);
                    // The writer lock is taken before the first catalog read and held through
                    // publishing. The checks below and the final write therefore see the same
                    // locked catalog.
                    work.Writer = data.Store.OpenCatalogLock(token);
                    using (var before = new AnalysisSavedCatalog(data.Store).Read(token))
                    {
                        RequireUnindexed(data, before, review.Name, token);
                        if (before.CatalogId != review.CatalogId)
                        {
                            throw new InvalidDataException("History changed after recovery review.");
                        }
                        // Compute the catalog-aggregate upper bound from checked
                        // integer metadata.
                        var aggregate = before.Entries.Concat(before.PendingDeletions
                                .Where(pending => pending.PayloadPresent).Select(pending => pending.Entry))
                            .Aggregate((UInt128)review.Bytes, (sum, entry) => sum + (UInt128)entry.Bytes);
                        // The limit is 2^33 bytes (8 GiB). For example, a 3 GiB review plus 4 GiB
                        // of entries plus a present 2 GiB pending deletion sums to 9 GiB and is
                        // rejected.
                        if (aggregate > 8_589_934_592UL)
                        {
                            throw new InvalidDataException(
                                "Recovering this entry would exceed the absolute history byte bound. Keep it and save an independent named copy before reviewing removal.");
                        }
                        work.Incoming = AnalysisPrivateInventoryStore.BeginDatasetRead(
                            data.Store.BorrowDirectory(), review.Name, token);
                        // Reopening by name could reach a different object, so the native identity
                        // recorded at review time must match.
                        if (work.Incoming.Identity != review.NativeIdentity)
                        {
                            throw new InvalidDataException("The reviewed history object changed.");
                        }
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
                // The second full inspection runs outside the device lambda, like the first one,
                // and its Coverage and Taint feed the catalog write.
                var inspected = await AnalysisInventoryFormat.InspectContainerAsync(work.Incoming, _io,
                    _device, cancellation).ConfigureAwait(false);
                if (inspected != review.Inspection)
                {
                    // A checksum-equal same-size object can still change. The
                    // second complete bounded walk produces the basis used to
                    // rebuild the authenticated default-view index below.
                    throw new InvalidDataException(
                        "The complete history bytes changed after review. Inspect them again.");
                }
                await _io.Run(_device, token =>
                {
                    RequireProfile(data, token);
                    // Both handles are verified after the long inspection so the publish uses the
                    // same locked writer and unchanged incoming object.
                    work.Writer.Verify();
                    work.Incoming.Verify();
                    using (var before = new AnalysisSavedCatalog(data.Store).Read(token))
                    {
                        RequireUnindexed(data, before, review.Name, token);
                        if (before.CatalogId != review.CatalogId)
                        {
                            throw new InvalidDataException("History changed during recovery.");
                        }
                    }
                    // The entry is written with the review's receipt and the default view under
                    // the already-held lock.
                    using var write = new AnalysisSavedCatalog(data.Store).BeginPublishedWriteUnderLock(
                        work.Writer, receipt, inspected.Coverage, inspected.Taint,
                        AnalysisSavedView.Default, token);
                    write.Complete(receipt, token);
                    // This flag is set only after Complete returns. It stays true if releasing
                    // scratch later fails, so an outcome can report a cataloged entry alongside a
                    // failure.
                    cataloged = true;
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Every exception is captured, including cancellation, so that scratch is always
                // released and the failure is reported through an outcome.
                failure = exception;
            }
            finally
            {
                try { await _io.ReleaseScratchAsync(_device, work).ConfigureAwait(false); }
                catch (Exception releaseFailure)
                {
                    // When both the operation and the release fail, both errors are kept in an
                    // AggregateException.
                    failure = failure is null ? releaseFailure : new AggregateException(failure, releaseFailure);
                }
            }
            // No failure means the copy was confirmed. A failure carrying an unconfirmed close
            // maps to finalization-uncertain, and any other failure maps to no change.
            var outcome = new AnalysisRollingCaptureOutcome(failure is null
                    ? AnalysisRollingCaptureState.SuccessIndependentCopyConfirmed
                    : AnalysisCloseUnconfirmedException.IsPresent(failure)
                        ? AnalysisRollingCaptureState.SourceFinalizationUncertain
                        : AnalysisRollingCaptureState.NoChange,
                review.Name, receipt, cataloged, ImmutableArray<Guid>.Empty,
                failure is null
                    ? "The complete copy was added to history with default display settings. Retention uses its new catalog time; no other history or source file was removed."
                    : "History recovery was not fully confirmed. Keep remaining files and inspect the current catalog state before retrying.");
            if (failure is not null)
            {
                // The outcome travels with the exception, so callers learn whether the entry was
                // cataloged even on failure.
                throw new AnalysisRollingCaptureException(outcome, failure);
            }
            return outcome;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Reviews deleting the opaque object named name. The entry id must appear in the catalog
    /// entries or pending deletions, and the name must not be indexed. The object's bytes are
    /// inspected, and the catalog id and payload identity are checked unchanged before the review
    /// is returned.
    /// </summary>
    internal async Task<AnalysisRollingOpaqueDeleteReview> InspectRollingOpaqueDeleteAsync(Guid id,
        string name, CancellationToken cancellation = default)
    {
        var data = await _owned.CurrentAsync().ConfigureAwait(false);
        var present = await _io.Run(_device, token =>
        {
            RequireProfile(data, token);
            using var catalog = new AnalysisSavedCatalog(data.Store).Read(token);
            // The rolling check runs after the catalog read, so a failed read surfaces before this
            // error.
            if (!data.Rolling)
            {
                throw new InvalidOperationException("An isolated history owner is required.");
            }
            ValidateRollingShape(data.Store, catalog, null, token, true, true);
            // An id listed only among pending deletions still counts as present.
            return catalog.Entries.Any(entry => entry.InventoryId == id)
                || catalog.PendingDeletions.Any(entry => entry.Entry.InventoryId == id);
        }, cancellation).ConfigureAwait(false);
        if (!present)
        {
            throw new FileNotFoundException("This history entry is already absent.");
        }
        var work = new OpaqueHistoryWork();
        try
        {
            var basis = await _io.Run(_device, token =>
            {
                RequireProfile(data, token);
                using var catalog = new AnalysisSavedCatalog(data.Store).Read(token);
                RequireUnindexed(data, catalog, name, token);
                using var directory = data.Store.BorrowDirectory();
                // The payload handle is stored in work before inspection so the finally block
                // releases it on any failure.
                work.Payload = directory.OpenMaintenance(name);
                return (catalog.CatalogId, work.Payload.Identity);
            }, cancellation).ConfigureAwait(false);
            var byteReview = await InspectOpaqueBytesAsync(work.Payload.Stream,
                work.Payload.Verify, cancellation).ConfigureAwait(false);
            await _io.Run(_device, token =>
            {
                RequireProfile(data, token);
                work.Payload.Verify();
                using var catalog = new AnalysisSavedCatalog(data.Store).Read(token);
                RequireUnindexed(data, catalog, name, token);
                // Either a new catalog id or a replaced payload since the basis read invalidates
                // the byte review.
                if (catalog.CatalogId != basis.CatalogId || work.Payload.Identity != basis.Identity)
                {
                    throw new InvalidDataException("History changed during review.");
                }
                return true;
            }, cancellation).ConfigureAwait(false);
            return new AnalysisRollingOpaqueDeleteReview(this, basis.CatalogId, name, id,
                basis.Identity, byteReview.Item1, byteReview.Item2, null);
        }
        finally
        {
            // Scratch is released even when the review is returned successfully, so the returned
            // review holds no open payload handle.
            await _io.ReleaseScratchAsync(_device, work).ConfigureAwait(false);
        }
    }
}
