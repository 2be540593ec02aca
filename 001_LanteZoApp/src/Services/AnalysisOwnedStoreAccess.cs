/*
 * Opens an OwnedAnalysisStore at the profile's analysis snapshots directory and wraps each
 * maintenance step (inventory delete or restore, comparison delete, replacement, replacement
 * recovery) in a capture object. Each capture holds the open store, the review the store prepared,
 * and a claim taken from AnalysisViewWork. Each Prepare method enters the view work first, then
 * opens the store and asks it for a review. If any step fails, it records the failure, closes
 * whatever store was opened, releases the claim and rethrows. On success the capture owns both the
 * store and the claim until it is disposed. When an operation's outcome shows that an entry was
 * removed, or that its close is unconfirmed, the capture calls
 * AnalysisSavedReferences.RemovedAsync, and it reports failures through
 * AnalysisViewWork.RecordUnconfirmedClose.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows;
using System.IO;

namespace LanteZo.App.Services;

// Opens the owned analysis store in the private profile directory. macOS/Linux use a
// private Unix adapter while Windows keeps its native adapter.
internal static class AnalysisOwnedStoreAccess
{
    /// <summary>
    /// Splits the snapshots directory into its parent and final segment, because both directory
    /// adapters take them separately. The adapter is built inside a delegate, so the Windows or
    /// Unix choice is made whenever the store invokes the factory. The device key is computed from
    /// the full root path.
    /// </summary>
    internal static Task<OwnedAnalysisStore> OpenAsync(AppServices services, CancellationToken cancellation)
    {
        string root = services.Paths.AnalysisSnapshotsDirectory;
        // GetDirectoryName returns null when the root is itself a filesystem root such as "/", so
        // there is no parent to open the private directory under.
        string parent = Path.GetDirectoryName(root) ?? throw new IOException(
            "The private profile parent is unavailable.");
        string name = Path.GetFileName(root);
        return OwnedAnalysisStore.OpenAsync(
            services.Io, PathUtil.GetDeviceKey(root),
            () => OperatingSystem.IsWindows()
                ? new WindowsAnalysisPrivateDirectory(parent, name)
                : new UnixAnalysisPrivateDirectory(parent, name), cancellation);
    }

    /// <summary>
    /// Opens a store for this single inspection; the await using closes it once InspectAsync has
    /// finished, so nothing stays open for the caller.
    /// </summary>
    internal static async Task<OwnedAnalysisInventoryDetails> InspectAsync(
        AppServices services, Guid inventory, CancellationToken cancellation)
    {
        await using var owned = await OpenAsync(services, cancellation);
        return await owned.InspectAsync(inventory, cancellation);
    }

    internal static async Task<AnalysisOwnedMaintenanceCapture> PrepareAsync(
        AppServices services, Guid inventory, AnalysisViewWork work,
        CancellationToken cancellation)
    {
        // The claim is taken before the store opens. It is then released either in the catch below
        // or by the capture's DisposeAsync, never in both places.
        var viewOwner = work.Enter();
        OwnedAnalysisStore? store = null;
        try
        {
            store = await OpenAsync(services, cancellation);
            var review = await store.PrepareDeleteAsync(inventory, cancellation);
            // Ownership of the store and the claim passes to the capture here. The removal
            // callback takes the entry's id and name from this review and passes false as the
            // third argument.
            return new AnalysisOwnedMaintenanceCapture(store, review, viewOwner,
                work.RecordUnconfirmedClose,
                () => services.AnalysisSavedReferences.RemovedAsync(
                    review.Entry.InventoryId, review.Entry.Name, false));
        }
        catch (Exception error)
        {
            // The operation's own failure is recorded before any close is tried, so it is reported
            // even if closing also fails.
            work.RecordUnconfirmedClose(error);
            try
            {
                // The store is null when OpenAsync itself failed, and then there is nothing to
                // close.
                if (store is not null)
                    await store.DisposeAsync();
            }
            catch (Exception closeError)
            {
                work.RecordUnconfirmedClose(closeError);
                // When the close also fails, an AggregateException holding the original error
                // first and the close error second replaces the rethrow below.
                throw new AggregateException(error, closeError);
            }
            finally
            {
                // Runs on both paths, so the claim is released even when closing the store throws.
                viewOwner.Dispose();
            }
            // Reached only when the close succeeded or no store was opened; it rethrows the
            // original error with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Uses the same claim, open and failure handling as PrepareAsync, but reviews a comparison by
    /// name. Its removal callback passes true as the third argument, where the inventory captures
    /// pass false.
    /// </summary>
    internal static async Task<AnalysisOwnedComparisonMaintenanceCapture> PrepareComparisonAsync(
        AppServices services, string name, AnalysisViewWork work,
        CancellationToken cancellation)
    {
        var viewOwner = work.Enter();
        OwnedAnalysisStore? store = null;
        try
        {
            store = await OpenAsync(services, cancellation);
            var review = await store.PrepareComparisonDeleteAsync(name, cancellation);
            return new AnalysisOwnedComparisonMaintenanceCapture(store, review, viewOwner,
                work.RecordUnconfirmedClose,
                () => services.AnalysisSavedReferences.RemovedAsync(
                    review.ComparisonId, review.Name, true));
        }
        catch (Exception error)
        {
            work.RecordUnconfirmedClose(error);
            try
            {
                if (store is not null)
                    await store.DisposeAsync();
            }
            catch (Exception closeError)
            {
                work.RecordUnconfirmedClose(closeError);
                throw new AggregateException(error, closeError);
            }
            finally
            {
                viewOwner.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Validates the name before opening the store, so a bad name fails without touching disk. All
    /// matches use OrdinalIgnoreCase, so "Sales" and "SALES" count as the same name. It returns the
    /// one catalog entry with that name, or null when none exists. SingleOrDefault throws if two
    /// entries differ only by case.
    /// </summary>
    internal static async Task<AnalysisSavedEntry?> FindReplacementTargetAsync(
        AppServices services, string name, CancellationToken cancellation)
    {
        AnalysisPrivateInventoryStore.ValidateName(name);
        await using var owned = await OpenAsync(services, cancellation);
        // The catalog is declared after the store, so it is disposed first, while the store is
        // still open.
        using var catalog = await owned.ReadCatalogAsync(cancellation);
        // A name is refused while a pending replacement still carries it as the previous name, or
        // a pending deletion targets it.
        if (catalog.PendingReplacements.Any(p =>
                p.Previous.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
            catalog.PendingDeletions.Any(p =>
                p.Entry.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException(
                "This name has pending maintenance. Open saved analyses and review the pending entry, or choose a new name.");
        }
        // An unindexed inventory holds the name on disk without a catalog entry, so replacing it
        // is refused.
        if (catalog.UnindexedNames.Any(n =>
                n.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException(
                "An unindexed inventory already uses this name. Keep it and choose a new name.");
        }
        return catalog.Entries.SingleOrDefault(e =>
            e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The two overloads differ only in their source: an in-memory snapshot here, a dataset lease
    /// below. Each passes a delegate into the core, so both share the claim and failure handling.
    /// </summary>
    internal static Task<AnalysisOwnedReplacementCapture> PrepareReplacementAsync(
        AppServices services, Guid previous, AnalysisSnapshot snapshot,
        AnalysisSavedView view, AnalysisViewWork work,
        Action closed, CancellationToken cancellation) =>
        PrepareReplacementCoreAsync(services,
            store => store.PrepareReplacementAsync(previous, snapshot, view, cancellation),
            work, closed, cancellation);

    internal static Task<AnalysisOwnedReplacementCapture> PrepareReplacementAsync(
        AppServices services, Guid previous, AnalysisDatasetLease source,
        AnalysisSavedView view, AnalysisViewWork work,
        Action closed, CancellationToken cancellation) =>
        PrepareReplacementCoreAsync(services,
            store => store.PrepareReplacementAsync(previous, source, view, cancellation),
            work, closed, cancellation);

    /// <summary>
    /// The closed action is handed to the capture and runs during its disposal. The removal
    /// callback takes its id and name from the outcome of the replacement rather than from this
    /// review.
    /// </summary>
    private static async Task<AnalysisOwnedReplacementCapture> PrepareReplacementCoreAsync(
        AppServices services,
        Func<OwnedAnalysisStore, Task<OwnedAnalysisReplacementReview>> prepare,
        AnalysisViewWork work, Action closed,
        CancellationToken cancellation)
    {
        var viewOwner = work.Enter();
        OwnedAnalysisStore? store = null;
        try
        {
            store = await OpenAsync(services, cancellation);
            var review = await prepare(store);
            return new AnalysisOwnedReplacementCapture(store, review, viewOwner,
                work.RecordUnconfirmedClose, closed,
                (id, name) => services.AnalysisSavedReferences.RemovedAsync(
                    id, name, false));
        }
        catch (Exception error)
        {
            work.RecordUnconfirmedClose(error);
            try
            {
                if (store is not null)
                    await store.DisposeAsync();
            }
            catch (Exception closeError)
            {
                work.RecordUnconfirmedClose(closeError);
                throw new AggregateException(error, closeError);
            }
            finally
            {
                viewOwner.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// The operation Guid picks the pending replacement to recover. Failure handling matches
    /// PrepareAsync.
    /// </summary>
    internal static async Task<AnalysisOwnedRecoveryCapture> PrepareRecoveryAsync(
        AppServices services, Guid operation, AnalysisViewWork work,
        CancellationToken cancellation)
    {
        var viewOwner = work.Enter();
        OwnedAnalysisStore? store = null;
        try
        {
            store = await OpenAsync(services, cancellation);
            var review = await store.PrepareReplacementRecoveryAsync(operation, cancellation);
            return new AnalysisOwnedRecoveryCapture(store, review, viewOwner,
                work.RecordUnconfirmedClose,
                (id, name) => services.AnalysisSavedReferences.RemovedAsync(
                    id, name, false));
        }
        catch (Exception error)
        {
            work.RecordUnconfirmedClose(error);
            try
            {
                if (store is not null)
                    await store.DisposeAsync();
            }
            catch (Exception closeError)
            {
                work.RecordUnconfirmedClose(closeError);
                throw new AggregateException(error, closeError);
            }
            finally
            {
                viewOwner.Dispose();
            }
            throw;
        }
    }
}

// One owned-store lifetime wraps a maintenance review and the view claim.
// Disposal closes the store, then releases the claim.
internal sealed class AnalysisOwnedMaintenanceCapture : IAsyncDisposable
{
    private readonly OwnedAnalysisStore store;
    private readonly OwnedAnalysisDeleteReview review;
    private readonly IDisposable viewOwner;
    private readonly Action<Exception> recordCloseFailure;
    private readonly Func<Task> removed;

    /// <summary>
    /// The actual parameter is the claim from AnalysisViewWork.Enter that this capture now owns.
    /// </summary>
    public AnalysisOwnedMaintenanceCapture(OwnedAnalysisStore store,
        OwnedAnalysisDeleteReview review, IDisposable actual,
        Action<Exception> recordCloseFailure, Func<Task> removed)
    {
        this.store = store;
        this.review = review;
        viewOwner = actual;
        this.recordCloseFailure = recordCloseFailure;
        this.removed = removed;
    }

    internal OwnedAnalysisDeleteReview Review => review;

    /// <summary>
    /// When restore is true the named entry is restored, and saved references are never removed.
    /// When it is false the entry is deleted, and references are removed only if the outcome is
    /// Completed.
    /// </summary>
    internal async Task<OwnedAnalysisDeletionOutcome> ChangeAsync(
        bool restore, CancellationToken cancellation)
    {
        try
        {
            var outcome = restore
                ? await store.RestoreNamedAsync(review, cancellation)
                : await store.DeleteAsync(review, cancellation);
            if (!restore && outcome.State == OwnedAnalysisDeletionState.Completed)
                await removed();
            return outcome;
        }
        catch (OwnedAnalysisDeletionException error)
        {
            // A failed deletion can still have taken effect. If the payload is confirmed absent,
            // or the state is CatalogRestoreConfirmed, references are removed before the error is
            // recorded and rethrown.
            if (!restore && (error.Outcome.PayloadAbsentConfirmed ||
                error.Outcome.State == OwnedAnalysisDeletionState.CatalogRestoreConfirmed))
            {
                await removed();
            }
            // The callback receives every failure of the operation, not only close failures.
            recordCloseFailure(error);
            throw;
        }
        catch (Exception error)
        {
            recordCloseFailure(error);
            throw;
        }
    }

    /// <summary>
    /// A store close failure is recorded and rethrown, and the claim is released whether or not the
    /// close succeeds.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await store.DisposeAsync(); }
        catch (Exception error) { recordCloseFailure(error); throw; }
        finally { viewOwner.Dispose(); }
    }
}

/// <summary>
/// Comparison counterpart of AnalysisOwnedMaintenanceCapture. It holds the same store, review and
/// claim and closes them in the same order on disposal, but it offers only deletion.
/// </summary>
internal sealed class AnalysisOwnedComparisonMaintenanceCapture : IAsyncDisposable
{
    private readonly OwnedAnalysisStore store;
    private readonly OwnedAnalysisComparisonDeleteReview review;
    private readonly IDisposable viewOwner;
    private readonly Action<Exception> recordCloseFailure;
    private readonly Func<Task> removed;

    public AnalysisOwnedComparisonMaintenanceCapture(OwnedAnalysisStore store,
        OwnedAnalysisComparisonDeleteReview review, IDisposable actual,
        Action<Exception> recordCloseFailure, Func<Task> removed)
    {
        this.store = store;
        this.review = review;
        viewOwner = actual;
        this.recordCloseFailure = recordCloseFailure;
        this.removed = removed;
    }

    internal OwnedAnalysisComparisonDeleteReview Review => review;

    internal async Task<OwnedAnalysisComparisonDeletionOutcome> DeleteAsync(
        CancellationToken cancellation)
    {
        try
        {
            var outcome = await store.DeleteComparisonAsync(review, cancellation);
            if (outcome.State == OwnedAnalysisDeletionState.Completed)
                await removed();
            return outcome;
        }
        catch (OwnedAnalysisComparisonDeletionException error)
        {
            // References are removed when the failed outcome confirms removal, or when the state
            // is CatalogRestoreConfirmed.
            if (error.Outcome.RemovalConfirmed ||
                error.Outcome.State == OwnedAnalysisDeletionState.CatalogRestoreConfirmed)
            {
                await removed();
            }
            recordCloseFailure(error);
            throw;
        }
        catch (Exception error)
        {
            recordCloseFailure(error);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { await store.DisposeAsync(); }
        catch (Exception error) { recordCloseFailure(error); throw; }
        finally { viewOwner.Dispose(); }
    }
}

// One owned-store lifetime wraps a replacement review and the view claim. Disposal
// closes the review, then the store, then signals closure and releases the claim;
// a close failure other than the operation's own failure is rethrown.
internal sealed class AnalysisOwnedReplacementCapture : IAsyncDisposable
{
    private readonly OwnedAnalysisStore store;
    private readonly OwnedAnalysisReplacementReview review;
    private readonly IDisposable viewOwner;
    private readonly Action<Exception> recordCloseFailure;
    private readonly Action closed;
    private readonly Func<Guid, string, Task> removed;
    /// <summary>
    /// Holds the exception thrown from ReplaceAsync. DisposeAsync checks it so that the same
    /// exception is not thrown a second time if the review's disposal surfaces it again.
    /// </summary>
    private Exception? _operationFailure;

    public AnalysisOwnedReplacementCapture(OwnedAnalysisStore store,
        OwnedAnalysisReplacementReview review, IDisposable actual,
        Action<Exception> recordCloseFailure, Action closed,
        Func<Guid, string, Task> removed)
    {
        this.store = store;
        this.review = review;
        viewOwner = actual;
        this.recordCloseFailure = recordCloseFailure;
        this.closed = closed;
        this.removed = removed;
    }

    internal OwnedAnalysisReplacementReview Review => review;

    internal async Task<OwnedAnalysisReplacementOutcome> ReplaceAsync(
        CancellationToken cancellation)
    {
        try
        {
            var result = await store.ReplaceAsync(review, cancellation);
            // Any state past NotStarted means the store began replacing, so references to the
            // previous entry are dropped, using the id and name from the outcome.
            if (result.State != OwnedAnalysisReplacementState.NotStarted)
                await removed(result.PreviousId, result.Name);
            return result;
        }
        catch (Exception error)
        {
            // Stored before any awaited call below, so DisposeAsync can recognise this exception
            // even if removal fails.
            _operationFailure = error;
            recordCloseFailure(error);
            if (error is OwnedAnalysisReplacementException failure &&
                failure.Outcome is { State: not OwnedAnalysisReplacementState.NotStarted })
            {
                await removed(failure.Outcome.PreviousId, failure.Outcome.Name);
            }
            else if (AnalysisCloseUnconfirmedException.IsPresent(error))
            {
                // With no outcome to read from, the previous entry named in the review is used
                // when a close-unconfirmed failure appears anywhere in the error.
                await removed(review.Previous.Entry.InventoryId, review.Previous.Entry.Name);
            }
            throw;
        }
    }

    /// <summary>
    /// Closes in a fixed order: review, then store, then the closed signal, then the claim. A
    /// failure from the review counts only when it is a different object from the operation's
    /// failure. A store failure is merged through PreserveCloseFailure.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Exception? failure = null;
        try { await review.DisposeAsync(); }
        catch (Exception error) { recordCloseFailure(error); if (!ReferenceEquals(error, _operationFailure)) failure = error; }
        try { await store.DisposeAsync(); }
        catch (Exception error) { recordCloseFailure(error); failure = AnalysisViewWork.PreserveCloseFailure(failure, error); }
        finally { try { closed?.Invoke(); } finally { viewOwner.Dispose(); } }
        // ExceptionDispatchInfo rethrows the kept failure with its original stack trace instead of
        // resetting it.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}

// One owned-store lifetime wraps a replacement recovery review and the view claim.
// Disposal closes the store, then releases the claim.
internal sealed class AnalysisOwnedRecoveryCapture : IAsyncDisposable
{
    private readonly OwnedAnalysisStore store;
    private readonly OwnedAnalysisReplacementRecoveryReview review;
    private readonly IDisposable viewOwner;
    private readonly Action<Exception> recordCloseFailure;
    private readonly Func<Guid, string, Task> removed;

    public AnalysisOwnedRecoveryCapture(OwnedAnalysisStore store,
        OwnedAnalysisReplacementRecoveryReview review, IDisposable actual,
        Action<Exception> recordCloseFailure, Func<Guid, string, Task> removed)
    {
        this.store = store;
        this.review = review;
        viewOwner = actual;
        this.recordCloseFailure = recordCloseFailure;
        this.removed = removed;
    }

    internal OwnedAnalysisReplacementRecoveryReview Review => review;

    /// <summary>
    /// A Completed recovery drops references to the incoming inventory, while Published or
    /// RolledBack drops references to the previous one. Both use the pending previous name. Any
    /// other state removes nothing.
    /// </summary>
    internal async Task<OwnedAnalysisRecoveryOutcome> ApplyAsync(
        OwnedAnalysisRecoveryAction action, string? name, CancellationToken cancellation)
    {
        try
        {
            var result = await store.RecoverReplacementAsync(review, action, name,
                cancellation);
            if (result.State == OwnedAnalysisRecoveryState.Completed)
                await removed(result.IncomingId,
                    review.Pending.Previous.Name);
            else if (result.State is
                OwnedAnalysisRecoveryState.Published or
                OwnedAnalysisRecoveryState.RolledBack)
                await removed(result.PreviousId,
                    review.Pending.Previous.Name);
            return result;
        }
        catch (Exception error)
        {
            recordCloseFailure(error);
            // For any action other than Finalize, a close-unconfirmed failure leaves the result
            // unknown, so references to the previous inventory are removed in every such case.
            if (action != OwnedAnalysisRecoveryAction.Finalize &&
                ((error is OwnedAnalysisRecoveryException failure &&
                    failure.Outcome?.State is
                        OwnedAnalysisRecoveryState.PublishedCloseUnconfirmed or
                        OwnedAnalysisRecoveryState.RolledBackCloseUnconfirmed) ||
                AnalysisCloseUnconfirmedException.IsPresent(error)))
            {
                await removed(review.Pending.Previous.InventoryId,
                    review.Pending.Previous.Name);
                // References to the incoming inventory are also removed unless the exception's
                // receipt shows that the incoming inventory was kept.
                if (!(error is OwnedAnalysisRecoveryException resolved &&
                        resolved.Outcome?.Receipt is AnalysisInventoryReceipt receipt &&
                        receipt.InventoryId == review.Pending.IncomingId))
                {
                    await removed(review.Pending.IncomingId,
                        review.Pending.Previous.Name);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Matches the other captures: a store close failure is recorded and rethrown, and the claim is
    /// always released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await store.DisposeAsync(); }
        catch (Exception error) { recordCloseFailure(error); throw; }
        finally { viewOwner.Dispose(); }
    }
}
