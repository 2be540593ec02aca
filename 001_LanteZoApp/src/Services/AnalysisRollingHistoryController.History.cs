/*
 * Reads, opens, inspects, removes, restores, recovers and pins rolling history copies. Every entry
 * point except PinHistoryAsync runs inside HistoryWorkAsync, which does three things: it admits at
 * most eight pending callers, it serializes them on the single writer semaphore, and it refuses
 * work once an unconfirmed close is recorded. The review methods follow a fixed sequence: open a
 * store, check the caller's row against a fresh catalog, protect the inventory id, and then hand
 * the store, review and protection to a capture object. A later Change, Remove or Recover call
 * acts on that capture. Ownership moves by setting locals to null, so each finally block disposes
 * only what was not handed off.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using LanteZo.App.ViewModels;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>Bounded history access and cancellable recovery/removal work.</summary>
internal sealed partial class AnalysisRollingHistoryController
{
    /// <summary>
    /// Builds one page of rows by merging saved entries, pending deletions and unindexed names from
    /// a single catalog snapshot, then attaches recorded locations to the rows on that page only.
    /// </summary>
    internal Task<AnalysisHistoryPage> ReadHistoryPageAsync(
        int offset, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            // Offsets from 0 to 8192 inclusive are accepted. An offset past the last row is not an
            // error: it yields an empty page, and the reported offset is clamped at the return.
            if (offset is < 0 or > 8192) throw new ArgumentOutOfRangeException(nameof(offset));
            // The prepared acquisition stays open for the whole read. Because await using releases
            // in reverse order, the catalog and store are disposed before it.
            await using AnalysisIndexedAcquisition prepared = await AnalysisIndexedAcquisition
                .PrepareAsync(_services, cancellation, false, null, true).ConfigureAwait(false);
            await using OwnedAnalysisStore store = await AnalysisRollingHistoryAccess
                .OpenReviewAsync(_services, cancellation).ConfigureAwait(false);
            using AnalysisCatalogSnapshot catalog = await store.ReadCatalogAsync(cancellation)
                .ConfigureAwait(false);
            // Rows are sorted newest SavedUtc first, with ties broken by inventory id. Unindexed
            // rows carry a null SavedUtc, which the default comparer ranks below any value, so a
            // descending sort places them last.
            AnalysisHistoryRow[] rows = catalog.Entries
                .Select(entry => Row(catalog.CatalogId, entry, AnalysisHistoryRowState.Saved))
                .Concat(catalog.PendingDeletions.Select(pending => Row(
                    catalog.CatalogId, pending.Entry,
                    pending.PayloadPresent
                        ? AnalysisHistoryRowState.PendingPayload
                        : AnalysisHistoryRowState.PendingAbsent)))
                .Concat(catalog.UnindexedNames.Select(name =>
                {
                    // A name that does not parse as a rolling name fails the whole page read
                    // instead of being skipped.
                    if (!OwnedAnalysisStore.TryRollingName(name, out Guid inventory))
                        throw new InvalidDataException("Unexpected history name.");
                    return new AnalysisHistoryRow(catalog.CatalogId, inventory, name,
                        null, null, null, null, AnalysisHistoryRowState.Unindexed);
                }))
                .OrderByDescending(row => row.SavedUtc)
                .ThenBy(row => row.InventoryId)
                .ToArray();
            // Example: with 130 rows and offset 120, the page holds the last 10 rows whenever
            // MaximumRows is at least 10.
            AnalysisHistoryRow[] page = rows.Skip(offset).Take(AnalysisHistoryPage.MaximumRows).ToArray();
            // Locations are looked up only for entries that have metadata and payload: saved
            // entries, and pending deletions whose payload is present. PendingAbsent and Unindexed
            // rows on the page get no lookup.
            AnalysisSavedEntry[] recorded = catalog.Entries.Concat(catalog.PendingDeletions
                .Where(pending => pending.PayloadPresent).Select(item => item.Entry))
                .Where(entry => page.Any(row => row.InventoryId == entry.InventoryId
                    && row.State is not AnalysisHistoryRowState.Unindexed)).ToArray();
            var places = await store.ReadRecordedLocationsAsync(recorded, cancellation)
                .ConfigureAwait(false);
            // Rows with no location result keep the Place they were built with.
            page = page.Select(row => places.TryGetValue(row.InventoryId, out var locations)
                ? row with { Place = AnalysisHistoryRow.PlaceOf(locations) } : row).ToArray();
            // The reported offset never exceeds the total row count, so an offset of 500 against
            // 130 rows reports 130.
            return new AnalysisHistoryPage(Math.Min(offset, rows.Length), rows.Length,
                page.ToImmutableArray());
        }, cancellation);

    /// <summary>
    /// Re-checks the row against the current catalog and then inspects the inventory by id. No
    /// protection is taken, so pruning may still act on it afterwards.
    /// </summary>
    internal Task<OwnedAnalysisInventoryDetails> InspectHistoryAsync(
        AnalysisHistoryRow row, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            await using var store = await AnalysisRollingHistoryAccess.OpenReviewAsync(_services, cancellation).ConfigureAwait(false);
            using var catalog = await store.ReadCatalogAsync(cancellation).ConfigureAwait(false);
            // SelectRow throws when the row no longer matches the catalog, so inspection never
            // runs on a stale selection. Its returned entry is not needed here.
            SelectRow(catalog, row);
            return await store.InspectAsync(row.InventoryId, cancellation).ConfigureAwait(false);
        }, cancellation);

    /// <summary>
    /// Loads a saved history entry for viewing. The row's protection is
    /// transferred to the returned source only after the inventory loaded.
    /// </summary>
    internal Task<AnalysisHistoryOpenSource> OpenHistoryAsync(
        AnalysisHistoryRow row, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            // These locals own the protection and the loaded inventory until the source takes
            // them. They are nulled on handoff so the finally block only cleans up after a
            // failure.
            IDisposable? protection = null;
            AnalysisIndexedInventory? inventory = null;
            try
            {
                // Only Saved rows can be opened. Pending and unindexed rows must go through
                // recovery first.
                if (row.State != AnalysisHistoryRowState.Saved)
                    throw new InvalidOperationException("Recover this history entry before opening it.");
                AnalysisSavedEntry entry;
                await using (var prepared = await AnalysisIndexedAcquisition.PrepareAsync(
                    _services, cancellation, true, null, true).ConfigureAwait(false))
                {
                    // The store and catalog are closed as soon as the row is validated. Loading
                    // then works from the validated entry alone.
                    await using (var store = await AnalysisRollingHistoryAccess
                        .OpenReviewAsync(_services, cancellation).ConfigureAwait(false))
                    using (var catalog = await store.ReadCatalogAsync(cancellation).ConfigureAwait(false))
                        entry = SelectRow(catalog, row);
                    // Protection is taken before loading starts. The id therefore appears in the
                    // protected set given to pruning and capture while the load runs.
                    protection = Protect(row.InventoryId);
                    inventory = await prepared.LoadHistoryInventoryAsync(
                        entry, cancellation).ConfigureAwait(false);
                }
                var source = new AnalysisHistoryOpenSource(this, entry, inventory, protection);
                // Ownership of both the inventory and the protection passes to the source.
                inventory = null; protection = null; return source;
            }
            finally
            {
                // A failure while disposing the inventory is recorded and rethrown, and it
                // replaces the original exception. When an unconfirmed close is recorded, the
                // protection is not released and the id stays counted as protected.
                try { if (inventory is not null) await inventory.DisposeAsync().ConfigureAwait(false); }
                catch (Exception failure) { RecordHistoryFailure(failure); throw; }
                finally { if (UnconfirmedClose is null) protection?.Dispose(); }
            }
        }, cancellation);

    /// <summary>
    /// Builds a removal or restore review for a saved or pending row. The returned capture owns the
    /// open store and a protection; ChangeHistoryAsync later consumes it.
    /// </summary>
    internal Task<AnalysisHistoryMaintenanceCapture> PrepareHistoryMaintenanceAsync(
        AnalysisHistoryRow row, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            OwnedAnalysisStore? store = null;
            IDisposable? protection = null;
            try
            {
                store = await AnalysisRollingHistoryAccess.OpenReviewAsync(_services, cancellation).ConfigureAwait(false);
                using (var catalog = await store.ReadCatalogAsync(cancellation).ConfigureAwait(false))
                    SelectRow(catalog, row);
                // The id is protected before the delete is prepared. That way the review's own
                // protection is already counted when ChangeHistoryAsync checks for exactly one.
                protection = Protect(row.InventoryId);
                var review = await store.PrepareDeleteAsync(row.InventoryId, cancellation).ConfigureAwait(false);
                var capture = new AnalysisHistoryMaintenanceCapture(this, store, review, protection);
                store = null; protection = null; return capture;
            }
            finally
            {
                // The same cleanup rule as in OpenHistoryAsync applies: dispose errors are
                // recorded and rethrown, and the protection is kept while a close is unconfirmed.
                try { if (store is not null) await store.DisposeAsync().ConfigureAwait(false); }
                catch (Exception failure) { RecordHistoryFailure(failure); throw; }
                finally { if (UnconfirmedClose is null) protection?.Dispose(); }
            }
        }, cancellation);

    /// <summary>
    /// Applies one reviewed removal or restore. The review must hold the only
    /// protection of that history copy.
    /// </summary>
    internal Task<OwnedAnalysisDeletionOutcome> ChangeHistoryAsync(
        AnalysisHistoryMaintenanceCapture capture, bool restore, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            // A capture from another controller instance is refused, since its protection is
            // counted elsewhere.
            if (!ReferenceEquals(capture.Controller, this))
                throw new InvalidOperationException("The history review belongs to another profile.");
            // Choose runs before the protection check, so it has been called even when the change
            // is then refused.
            capture.Choose();
            // The count must be exactly 1, which is the review's own protection. For example, an
            // open view plus this review gives 2 and is refused. The read happens under the same
            // lock that Protect and HistoryProtection.Dispose use.
            lock (_protectionGate)
                if (_protectedHistory.GetValueOrDefault(capture.Review.Entry.InventoryId) != 1)
                    throw new InvalidOperationException(
                        "This history copy is used by an open view or another review. Close that work and obtain a fresh removal review.");
            // The restore flag selects RestoreNamedAsync; otherwise the entry is deleted. Both run
            // against the store the capture holds.
            return restore
                ? await capture.Store.RestoreNamedAsync(capture.Review, cancellation).ConfigureAwait(false)
                : await capture.Store.DeleteAsync(capture.Review, cancellation).ConfigureAwait(false);
        }, cancellation);

    /// <summary>
    /// Prepares recovery of an unindexed history copy after a fresh graph
    /// validation of its bytes.
    /// </summary>
    internal Task<AnalysisHistoryRecoveryCapture> PrepareHistoryRecoveryAsync(
        AnalysisHistoryRow row, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            // Builds a recovery review for an unindexed copy. The copy is validated by actually
            // loading it, and the loaded inventory goes into the capture together with the store
            // and protection.
            OwnedAnalysisStore? store = null;
            IDisposable? protection = null;
            AnalysisIndexedInventory? validated = null;
            try
            {
                // Only Unindexed rows qualify; saved and pending rows use the maintenance review
                // instead.
                if (row.State != AnalysisHistoryRowState.Unindexed)
                    throw new InvalidOperationException("Select an unindexed history copy.");
                store = await AnalysisRollingHistoryAccess.OpenReviewAsync(_services, cancellation).ConfigureAwait(false);
                // Unindexed rows have no catalog entry, so SelectRow cannot be used. Instead the
                // catalog id must match, and the name must still be listed under an ordinal
                // comparison.
                using (var catalog = await store.ReadCatalogAsync(cancellation).ConfigureAwait(false))
                    if (catalog.CatalogId != row.CatalogId || !catalog.UnindexedNames.Contains(row.Name, StringComparer.Ordinal))
                        throw new InvalidDataException("History changed. Refresh before recovery.");
                protection = Protect(row.InventoryId);
                var review = await store.PrepareRollingRecoveryAsync(row.Name, cancellation).ConfigureAwait(false);
                // The entry is synthesized from the review's inspection. It is stamped with the
                // current UTC time and the default view.
                var entry = new AnalysisSavedEntry(review.InventoryId, review.Name, review.Bytes, DateTimeOffset.UtcNow,
                    review.Inspection.Coverage, review.Inspection.Taint, AnalysisSavedView.Default);
                // A fresh acquisition loads the copy for validation and is disposed right after.
                // The loaded inventory outlives it.
                await using (var prepared = await AnalysisIndexedAcquisition.PrepareAsync(
                    _services, cancellation, true, null, true).ConfigureAwait(false))
                    validated = await prepared.LoadHistoryInventoryAsync(entry, cancellation).ConfigureAwait(false);
                // The loaded bytes must hash to the value the review saw. This ties the graph
                // validation to exactly the reviewed bytes.
                if (validated.SourceSha256 != review.Sha256)
                    throw new InvalidDataException("The history bytes changed during graph validation. Inspect them again.");
                var capture = new AnalysisHistoryRecoveryCapture(this, store, review, validated, protection);
                store = null; validated = null; protection = null; return capture;
            }
            finally
            {
                // Both dispose failures are collected; when both occur they are combined into an
                // AggregateException. A cleanup failure replaces any exception from the try block.
                // Because the throw comes first, the protection is not released in that case.
                Exception? cleanup = null;
                try { if (validated is not null) await validated.DisposeAsync().ConfigureAwait(false); } catch (Exception exception) { cleanup = exception; }
                try { if (store is not null) await store.DisposeAsync().ConfigureAwait(false); } catch (Exception exception) { cleanup = cleanup is null ? exception : new AggregateException(cleanup, exception); }
                if (cleanup is not null) { RecordHistoryFailure(cleanup); throw cleanup; }
                if (UnconfirmedClose is null) protection?.Dispose();
            }
        }, cancellation);

    /// <summary>
    /// Runs the recovery held by the capture, using the store, review and validated inventory taken
    /// during preparation.
    /// </summary>
    internal Task<AnalysisRollingCaptureOutcome> RecoverHistoryAsync(
        AnalysisHistoryRecoveryCapture capture, CancellationToken cancellation)
        => HistoryWorkAsync(() =>
        {
            if (!ReferenceEquals(capture.Controller, this))
                throw new InvalidOperationException("This recovery review belongs to another profile.");
            capture.Choose();
            return capture.Store.RecoverRollingAsync(capture.Review, capture.Inventory, cancellation);
        }, cancellation);

    /// <summary>
    /// Maps a catalog entry to a row, copying the view's metric. Place is left unset, which lets
    /// SelectRow compare rows with Place cleared.
    /// </summary>
    private static AnalysisHistoryRow Row(Guid? catalog, AnalysisSavedEntry entry,
        AnalysisHistoryRowState state)
        => new(catalog, entry.InventoryId, entry.Name, entry.Bytes, entry.SavedUtc,
            entry.Coverage, entry.Taint, state)
        {
            Metric = entry.View.Metric,
        };

    /// <summary>
    /// Returns the catalog entry behind a row only if a row rebuilt from the current catalog equals
    /// the caller's row, with the caller's Place blanked out. Any other difference, such as state,
    /// catalog id, size or time, counts as a change. SingleOrDefault also throws if an id appears
    /// twice in one list.
    /// </summary>
    private static AnalysisSavedEntry SelectRow(AnalysisCatalogSnapshot catalog, AnalysisHistoryRow row)
    {
        AnalysisSavedEntry? versioned = row.State == AnalysisHistoryRowState.Saved
            ? catalog.Entries.SingleOrDefault(entry => entry.InventoryId == row.InventoryId)
            : catalog.PendingDeletions.SingleOrDefault(pending => pending.Entry.InventoryId == row.InventoryId)?.Entry;
        // The pending lookup is independent of the row's own state. A Saved row whose id is now
        // pending therefore rebuilds with a pending state and fails the comparison.
        AnalysisPendingDeletion? pending = catalog.PendingDeletions.SingleOrDefault(item => item.Entry.InventoryId == row.InventoryId);
        AnalysisHistoryRowState rebuilt = pending is null ? AnalysisHistoryRowState.Saved
            : pending.PayloadPresent ? AnalysisHistoryRowState.PendingPayload : AnalysisHistoryRowState.PendingAbsent;
        if (versioned is null || Row(catalog.CatalogId, versioned, rebuilt) != row with { Place = string.Empty })
            throw new InvalidDataException("The selected history entry changed. Refresh and inspect it again.");
        return versioned;
    }

    private async Task<T> HistoryWorkAsync<T>(Func<Task<T>> operation, CancellationToken cancellation)
    {
        // Example: with 8 calls in flight, the next increment reaches 9, which is above 8. It is
        // undone and the call is refused before it ever waits.
        if (Interlocked.Increment(ref _pending) > 8)
        {
            Interlocked.Decrement(ref _pending);
            throw new InvalidOperationException("History work is busy. Wait for an existing operation.");
        }
        bool entered = false;
        try
        {
            // Wait for the single writer slot; cancellation is honored while waiting.
            await _writer.WaitAsync(cancellation).ConfigureAwait(false);
            entered = true;
            // The close flag is read only after the writer is held, so no operation starts once an
            // earlier holder has recorded an unconfirmed close.
            Exception? close = UnconfirmedClose;
            if (close is not null) throw new AnalysisCloseUnconfirmedException(close);
            return await operation().ConfigureAwait(false);
        }
        catch (Exception failure) { RecordHistoryFailure(failure); throw; }
        finally
        {
            // The writer is released only if the wait succeeded, so a cancelled wait cannot
            // over-release the semaphore.
            if (entered) _writer.Release();
            Interlocked.Decrement(ref _pending);
        }
    }



    /// <summary>
    /// Saves an independent named copy of a saved history entry, replacing an existing named
    /// analysis only after the user confirms. The awaits use ConfigureAwait(true) so the dialog
    /// calls resume on the caller's context. A failure that already produced a receipt is thrown
    /// wrapped with that receipt.
    /// </summary>
    internal async Task<AnalysisHistoryPinResult> PinHistoryAsync(
        AnalysisHistoryRow row, string name, IDialogService dialogs, CancellationToken cancellation)
    {
        // The name is validated before anything is opened or protected.
        AnalysisPrivateInventoryStore.ValidateName(name);
        ArgumentNullException.ThrowIfNull(dialogs);
        AnalysisHistoryOpenSource? source = null;
        AnalysisDatasetLease? retained = null;
        AnalysisInventoryReceipt? receipt = null;
        Exception? failure = null; bool kept = false;
        try
        {
            source = await AnalysisHistoryBrowser.ProgressAsync("Preparing complete history copy", dialogs,
                token => OpenHistoryAsync(row, token), cancellation).ConfigureAwait(true);
            // The retained dataset lease supplies the data for both the replacement path and the
            // new-copy path.
            retained = await source.AcquireAsync(cancellation).ConfigureAwait(true);
            AnalysisSavedEntry? existing = await AnalysisHistoryBrowser.ProgressAsync("Checking named destination", dialogs,
                token => AnalysisOwnedStoreAccess.FindReplacementTargetAsync(_services, name, token),
                cancellation).ConfigureAwait(true);
            // An existing named target leads to a confirmed replacement; otherwise a new named
            // copy is saved.
            if (existing is not null)
            {
                await using var owner = await AnalysisHistoryBrowser.ProgressAsync("Opening named store", dialogs,
                    token => AnalysisOwnedStoreAccess.OpenAsync(_services, token), cancellation).ConfigureAwait(true);
                await using var review = await AnalysisHistoryBrowser.ProgressAsync("Preparing named replacement", dialogs,
                    token => owner.PrepareReplacementAsync(existing.InventoryId, retained,
                        source.Entry.View, token), cancellation).ConfigureAwait(true);
                if (await SavedAnalysisReplacementDialog.ConfirmAsync(dialogs, review,
                    _services.Paths.AnalysisSnapshotsDirectory, null).ConfigureAwait(true))
                {
                    OwnedAnalysisReplacementOutcome outcome = await AnalysisHistoryBrowser.ProgressAsync(
                        "Saving named replacement", dialogs, token => owner.ReplaceAsync(review, token),
                        cancellation).ConfigureAwait(true);
                    // An outcome without a receipt becomes an IOException carrying the outcome's
                    // detail. After a successful replacement, saved references are told the
                    // previous entry was removed.
                    receipt = outcome.Receipt ?? throw new IOException(outcome.Detail);
                    await _services.AnalysisSavedReferences.RemovedAsync(
                        existing.InventoryId, existing.Name, false).ConfigureAwait(true);
                }
                else
                {
                    // Declining keeps the existing copy. The kept flag then selects the result
                    // message, and the receipt stays null.
                    await owner.KeepExistingAsync(review).ConfigureAwait(true);
                    kept = true;
                }
            }
            else
            {
                await using var owner = await AnalysisHistoryBrowser.ProgressAsync(
                    "Opening named store", dialogs,
                    token => AnalysisOwnedStoreAccess.OpenAsync(_services, token),
                    cancellation).ConfigureAwait(true);
                receipt = await AnalysisHistoryBrowser.ProgressAsync(
                    "Saving independent named copy", dialogs,
                    token => owner.SaveCopyNewAsync(
                        retained, name, source.Entry.View, token),
                    cancellation)
                    .ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            failure = exception;
            // Some failures still carry a receipt, meaning a copy was written, and it is kept for
            // the wrapped exception. A replacement failure in any state other than Unconfirmed
            // also reports the previous entry as removed.
            if (exception is AnalysisCatalogUpdateException update) receipt = update.Receipt;
            else if (exception is OwnedAnalysisReplacementException replacement)
            {
                receipt = replacement.Outcome.Receipt;
                if (replacement.Outcome.State != OwnedAnalysisReplacementState.Unconfirmed)
                    await _services.AnalysisSavedReferences.RemovedAsync(
                        replacement.Outcome.PreviousId,
                        replacement.Outcome.Name, false).ConfigureAwait(true);
            }
        }
        finally
        {
            // The lease is disposed before the source that produced it. Dispose errors are
            // combined with any earlier failure.
            try { if (retained is not null) await retained.DisposeAsync().ConfigureAwait(true); }
            catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            try { if (source is not null) await source.DisposeAsync().ConfigureAwait(true); }
            catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
        }
        // If a receipt exists, the failure is wrapped in AnalysisHistoryPinException. Otherwise
        // the original exception is rethrown with its stack trace preserved.
        if (failure is not null)
        {
            RecordHistoryFailure(failure);
            if (receipt is not null) throw new AnalysisHistoryPinException(receipt, failure);
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        return new AnalysisHistoryPinResult(receipt,
            kept
                ? "The existing named analysis was kept. No named copy was replaced and history was unchanged."
                : "An independent named copy was saved. Rolling retention cannot prune that named copy; the original history entry remains subject to its policy.");
    }
}
