/*
 * Removes only the payload of a history copy, for saved, PendingPayload or unindexed rows.
 * Preparation validates the row, protects its id and prepares an opaque delete by name, then hands
 * the store, review and protection to a capture. The removal call accepts that capture only while
 * its protection is the sole one on the id.
 */
using LanteZo.App.ViewModels;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>Payload-only removal of history copies.</summary>
internal sealed partial class AnalysisRollingHistoryController
{
    internal Task<AnalysisHistoryOpaqueRemovalCapture> PrepareOpaqueHistoryRemovalAsync(
        AnalysisHistoryRow row, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            OwnedAnalysisStore? store = null;
            IDisposable? protection = null;
            try
            {
                // PendingAbsent rows have no payload left; they go through the metadata removal
                // path instead.
                if (row.State == AnalysisHistoryRowState.PendingAbsent)
                    throw new InvalidOperationException("Finish the pending metadata removal instead.");
                store = await AnalysisRollingHistoryAccess.OpenReviewAsync(_services, cancellation).ConfigureAwait(false);
                using (var catalog = await store.ReadCatalogAsync(cancellation).ConfigureAwait(false))
                {
                    if (row.State == AnalysisHistoryRowState.Unindexed)
                    {
                        // Unindexed rows are checked by catalog id and an ordinal name match,
                        // because they have no catalog entry for SelectRow.
                        if (row.CatalogId != catalog.CatalogId || !catalog.UnindexedNames.Contains(row.Name, StringComparer.Ordinal))
                            throw new InvalidDataException("History changed. Refresh before reviewing removal.");
                    }
                    else SelectRow(catalog, row);
                }
                // Protection is taken before the delete is prepared, so the review's own
                // protection is counted in the removal check.
                protection = Protect(row.InventoryId);
                var review = await store.PrepareOpaqueHistoryDeleteAsync(
                    row.Name, cancellation).ConfigureAwait(false);
                var capture = new AnalysisHistoryOpaqueRemovalCapture(this, store, review, protection);
                store = null; protection = null; return capture;
            }
            finally
            {
                // Dispose errors are recorded and rethrown. The protection is kept when a close is
                // unconfirmed.
                try { if (store is not null) await store.DisposeAsync().ConfigureAwait(false); }
                catch (Exception failure) { RecordHistoryFailure(failure); throw; }
                finally { if (UnconfirmedClose is null) protection?.Dispose(); }
            }
        }, cancellation);

    internal Task<OwnedAnalysisDeletionOutcome> RemoveOpaqueHistoryAsync(
        AnalysisHistoryOpaqueRemovalCapture capture, CancellationToken cancellation)
        => HistoryWorkAsync(async () =>
        {
            if (!ReferenceEquals(capture.Controller, this))
                throw new InvalidOperationException("The removal review belongs to another profile.");
            capture.Choose();
            // The count must be exactly 1, the review's own protection. An open view or a second
            // review on the same id makes it 2 or more.
            lock (_protectionGate)
                if (_protectedHistory.GetValueOrDefault(capture.Review.InventoryId) != 1)
                    throw new InvalidOperationException(
                        "This copy is used by an open view or another review. Close that work and obtain a fresh removal review.");
            return await capture.Store.DeleteOpaqueHistoryAsync(capture.Review, cancellation).ConfigureAwait(false);
        }, cancellation);
}
