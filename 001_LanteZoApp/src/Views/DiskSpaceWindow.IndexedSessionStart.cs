/*
 * Opens a captured analysis dataset as a new indexed tab and restores a saved view's filter,
 * scope, focus and reviewed marks when they are given. The method takes an admission slot and
 * increments a pending counter so that closing the window can wait for it. It then prepares the
 * source lease, builds an explorer, loads the first page and the chart, and gives them to an
 * IndexedSessionView that is added as a tab. Ownership moves to that view by setting the matching
 * local variables to null. Anything still held at the end is disposed by a local cleanup before
 * the admission closes, and any captured failure is rethrown only after that cleanup and the
 * counter bookkeeping.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using Avalonia.Controls;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Must run on the UI thread. runtimeHandoff cannot be combined with additionalOwner or
    /// runtimeAcquisition. The returned explorer is the one the added view uses.
    /// </summary>
    async Task<AnalysisDatasetExplorer> StartIndexedSessionAsync(Func<CancellationToken, Task<AnalysisDatasetLease>> prepareSource, Func<AnalysisDatasetLease, CancellationToken, Task<AnalysisSavedView?>>? prepareView, Func<string?>? preparedViewNotice, IAsyncDisposable? additionalOwner, Func<DiskSpaceViewModel.RecordedResultHandoff>? runtimeHandoff, AnalysisIndexedAcquisition? runtimeAcquisition, AnalysisSessionAdmission.Slot? reservedAdmission, AnalysisSavedView? saved, AnalysisMetric metric, AnalysisFilterRequest? filter, Func<ulong?>? restoredFocus, AnalysisSelection? reviewedMarks, string? historyNotice, Func<AnalysisInventoryReceipt>? openedInventory, string tabRole, AppServices services, CancellationToken cancellation)
    {
        // A slot that was already reserved is used as it is; otherwise one is taken from the pool.
        AnalysisSessionAdmission.Slot? admission = reservedAdmission;
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
            ObjectDisposedException.ThrowIf(_closed, this);
            if (runtimeHandoff is not null && (additionalOwner is not null || runtimeAcquisition is not null))
                throw new ArgumentException("Choose either immediate or transactional runtime ownership.");
            admission ??= _admissionPool.Acquire();
        }
        catch
        {
            // If validation or acquisition fails, the additional owner is still disposed, and a
            // held admission closes only after that disposal finishes.
            var release = additionalOwner?.DisposeAsync().AsTask() ?? Task.CompletedTask;
            if (admission is not null) await admission.CloseAfterAsync(release);
            else await release;
            throw;
        }
        // The first pending start creates a new idle task. The decrement in the final finally
        // block completes it when the count returns to zero, and asynchronous continuations keep
        // waiters from running inside TrySetResult.
        if (_pendingIndexed++ == 0) _indexedIdle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        AnalysisDatasetLease? retained = null;
        AnalysisDatasetExplorer? explorer = null;
        Exception? unconfirmed = null;
        // This token cancels when the caller cancels or when the window's indexed lifetime is
        // cancelled.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _indexedLifetime.Token);
        Exception? failure = null;
        AnalysisDatasetExplorer? result = null;
        try
        {
            try
            {
                CancellationToken cancel = operation.Token;
                retained = await prepareSource(cancel);
                // When prepareView is given, its result replaces the saved argument.
                if (prepareView is not null) saved = await prepareView(retained, cancel);
                string? notice = preparedViewNotice?.Invoke();
                ulong target = 0; ulong desiredOffset = 0; int otherSubset = 0;
                if (saved is not null)
                {
                    AnalysisSavedCatalog.ValidateView(saved);
                    metric = saved.Metric;
                    var selectedRoot = saved.Root;
                    // If the saved root is not among the dataset's roots, the filter falls back to
                    // all roots and a notice is added.
                    if (selectedRoot is not null && !retained.Descriptor.Roots.Any(root => root.Id == selectedRoot))
                    {
                        selectedRoot = null;
                        notice = "The saved location is absent. Showing all captured locations.";
                    }
                    filter = new(saved.Query, saved.CaseSensitive, saved.ShowUnknown, selectedRoot) { RootDisplayIds = saved.RootDisplayIds, PanelFilter = saved.PanelFilter };
                    // Scope restoration applies only to namespace-projection groupings; a target
                    // of 0 means the captured top level.
                    if (AnalysisGroupingRules.UsesNamespaceProjection(saved.Grouping))
                    {
                        var (restoredTarget, restoredSubset, restoredNotice) = await RestoreIndexedScopeAsync(retained, saved.Scope, cancel);
                        target = restoredTarget; otherSubset = restoredSubset;
                        if (restoredNotice is not null) notice = notice is null ? restoredNotice : notice + " " + restoredNotice;
                    }
                }
                explorer = await AnalysisDatasetExplorer.CreateAsync(retained, metric, filter, cancel);
                // A restored target is kept only if inspecting it shows a visible row; otherwise
                // the view resets to the top level.
                if (saved is not null && target != 0)
                {
                    await explorer.InspectAsync(target, cancellation: cancel);
                    if (explorer.Inspection?.Row.IsVisible != true)
                    {
                        target = 0; desiredOffset = 0; otherSubset = 0;
                        notice = (notice is null ? "" : notice + " ") + "The saved folder is absent from the matching observations. Showing the captured top level.";
                    }
                }
                // A nonzero subset asks for a scoped explorer. An ArgumentOutOfRangeException
                // means the subset is gone, so the parent explorer stays in use.
                if (otherSubset != 0)
                {
                    AnalysisDatasetExplorer? created = null;
                    try
                    {
                        created = await explorer.CreateScopeAsync(target, otherSubset, cancel);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        notice = (notice is null ? "" : notice + " ") + "The saved Other subset is absent. Showing its captured parent; no selection was restored.";
                    }
                    if (created is not null)
                    {
                        // The swap happens before the dispose, so cleanup always sees a live
                        // explorer even if disposing the previous one throws.
                        var previous = explorer;
                        explorer = created;
                        await previous.DisposeAsync();
                    }
                }

                ulong? focusNodeId = restoredFocus?.Invoke();
                // Focus is restored only for views of the captured folders, since grouped rows do
                // not follow the hierarchy.
                if (focusNodeId is { } savedFocus && (saved is null || AnalysisGroupingRules.UsesNamespaceProjection(saved.Grouping)))
                {
                    if (await explorer.InspectAsync(savedFocus, cancellation: cancel) && explorer.Inspection?.Row.IsVisible == true)
                    {
                        var focus = await explorer.LocateChildAsync(savedFocus, saved is null ? AnalysisHierarchySort.Size : SavedIndexedSort(saved.Sort), saved?.SortDescending ?? true, cancel);
                        // Focus is kept only when its parent is the shown target. The offset is
                        // rounded down to a 128-row page, so an offset of 300 becomes 2 * 128 =
                        // 256 and the focused row falls on the first loaded page.
                        if (focus.ParentId == target) desiredOffset = focus.Offset / 128 * 128;
                        else focusNodeId = null;
                    }
                    else focusNodeId = null;
                }
                // The first page and the chart load concurrently, and the page size of 128 matches
                // the rounding above.
                await Task.WhenAll(
                    explorer.LoadPageAsync(target, saved is null ? AnalysisHierarchySort.Size : SavedIndexedSort(saved.Sort), desiredOffset, 128, cancel,
                        saved?.SortDescending ?? true), explorer.LoadChartAsync(target, cancel));
                // The window can close while an await is pending, so cancellation and closure are
                // checked again before a view is built.
                cancel.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(_closed, this);
                var indexedView = await IndexedSessionView.CreateAsync(this, retained, explorer, filter ?? new("", false, false), admission, saved, notice, cancel, services);
                DiskSpaceViewModel.RecordedResultHandoff? pendingRuntimeHandoff = null;
                try
                {
                    // The local variable is set to null so that cleanup does not also dispose the
                    // owner now held by the view.
                    indexedView._historyOwner = additionalOwner; additionalOwner = null;
                    indexedView._runtimeAcquisition = runtimeAcquisition;
                    if (reviewedMarks is not null)
                    {
                        var producedIdentity = retained.Descriptor.Identity;
                        // Marks must carry the same session, epoch and revision as the produced
                        // dataset, be of kind Items, and hold at most 100000 node ids.
                        if (reviewedMarks.SessionId != producedIdentity.SessionId || reviewedMarks.Epoch != producedIdentity.Epoch ||
                            reviewedMarks.Revision != producedIdentity.Revision || reviewedMarks.Kind != AnalysisSelectionKind.Items || reviewedMarks.NodeIds.Length > 100000)
                            throw new InvalidOperationException("Reviewed marks belong to another captured result or exceed its review limit.");
                        indexedView.SetReviewedMarks(reviewedMarks);
                    }
                    indexedView.SetHistoryNotice(historyNotice);
                    var opened = openedInventory?.Invoke();
                    if (opened is not null) indexedView.RememberOpenedInventory(opened);
                    indexedView.RefreshRuntimeRescanControls();
                    if (focusNodeId is not null) await indexedView.RestoreFocusAfterPredecessorAsync(focusNodeId.Value);
                    cancel.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(_closed, this);
                    // The handoff is taken only after every restore step has succeeded. Commit
                    // happens only once AddView has succeeded, and earlier failures are handled by
                    // rollback.
                    if (runtimeHandoff is not null)
                    {
                        pendingRuntimeHandoff = runtimeHandoff();
                        indexedView._historyOwner = pendingRuntimeHandoff.Acquisition;
                        indexedView._runtimeAcquisition = pendingRuntimeHandoff.Acquisition;
                        indexedView.RefreshRuntimeRescanControls();
                    }
                    cancel.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(_closed, this);
                    AddView(indexedView, tabRole);
                    pendingRuntimeHandoff?.Commit();
                }
                catch
                {
                    // If rollback succeeds, the view's references are cleared so that disposing
                    // the view does not release the acquisition that was handed back.
                    if (pendingRuntimeHandoff?.TryRollback() == true)
                    {
                        indexedView._historyOwner = null;
                        indexedView._runtimeAcquisition = null;
                    }
                    // The view now owns the lease, explorer and admission, so local cleanup skips
                    // them; disposing the view and awaiting its close completion releases them.
                    retained = null; explorer = null; admission = null;
                    indexedView.Dispose();
                    await indexedView.CloseCompletion;
                    throw;
                }
                // On success, the view keeps the lease and admission, and the explorer moves to
                // the result so cleanup leaves it alone.
                retained = null; admission = null;
                result = explorer; explorer = null;
            }
            catch (Exception ex) when (AnalysisCloseUnconfirmedException.IsPresent(ex)) { unconfirmed = ex; throw; }
        }
        catch (Exception ex) { failure = ex; }
        try
        {
            var cleanup = CleanupAttemptAsync();
            try
            {
                // The admission slot closes only after the cleanup task finishes.
                if (admission is not null) await admission.CloseAfterAsync(cleanup);
                else await cleanup;
            }
            catch (Exception ex) when (AnalysisCloseUnconfirmedException.IsPresent(ex))
            {
                // A close-unconfirmed error from cleanup is recorded and propagated, taking the
                // place of any captured failure.
                RecordIndexedCloseFailure(ex);
                throw;
            }
        }
        finally { if (--_pendingIndexed == 0) { _indexedIdle.TrySetResult(); if (_closed) _indexedLifetime.Dispose(); else CloseIfLeftEmpty(); } }
        // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the original failure.
        if (failure is not null) ExceptionDispatchInfo.Throw(failure);
        return result!;

        async Task CleanupAttemptAsync()
        {
            Exception? first = null;
            // Each dispose is attempted even if an earlier one threw. The first error is kept, but
            // a later close-unconfirmed error replaces an ordinary one.
            try { if (explorer is not null) await explorer.DisposeAsync(); }
            catch (Exception ex) { first = first is null || AnalysisCloseUnconfirmedException.IsPresent(ex) ? ex : first; }
            // The lease is not disposed when closing was left unconfirmed.
            try { if (retained is not null && unconfirmed is null) await retained.DisposeAsync(); }
            catch (Exception ex) { first = first is null || AnalysisCloseUnconfirmedException.IsPresent(ex) ? ex : first; }
            try { if (additionalOwner is not null) await additionalOwner.DisposeAsync(); }
            catch (Exception ex) { first = first is null || AnalysisCloseUnconfirmedException.IsPresent(ex) ? ex : first; }
            if (first is not null) throw first;
        }
    }
}
