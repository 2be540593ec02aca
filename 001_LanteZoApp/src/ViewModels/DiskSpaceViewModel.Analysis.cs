/*
 * Rebuilds the disk-space analysis projection on a worker thread and either publishes it or parks
 * it as pending while an interaction is active. RebuildAsync captures the current view settings
 * and runs BuildProjection through Task.Run. Back on the captured context it checks that the
 * generation, sort and grouping still match, and rebuilds only the table when the scope or
 * expansion moved. The tree, table order and snapshot lease then go to Publish or to _pending.
 * Only one build runs at a time: a forced request during a build is recorded, and the finally
 * block reruns it once the current build ends.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LanteZo.App.Services;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows.Analysis;
using System.Collections.Immutable;

namespace LanteZo.App.ViewModels;

public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    internal async Task RebuildAsync(bool force = true, CancellationToken cancellation = default)
    {
        // A disposed model or an active comparison view never rebuilds.
        if (_disposed || Comparison is not null)
            return;
        // A build is already running. A forced call records the request and cancels the running
        // projection so the finally block restarts with fresh settings. A non-forced call is
        // simply dropped.
        if (_building)
        {
            if (force)
            {
                _rebuildRequested = true;
                _projectionCancel?.Cancel();
            }
            return;
        }
        // While view holds are active, nothing builds. A forced request is remembered in both
        // flags so a later non-forced call still finds Dirty set.
        if (_viewHolds > 0)
        {
            _rebuildRequested |= force;
            Dirty |= force;
            return;
        }
        // A non-forced call skips the work when nothing is dirty and a tree already exists.
        if (!force && !Dirty && Tree is not null)
            return;

        using IDisposable actualWork = _actualWork.Enter();
        _building = true;
        Dirty = false;
        // Any later build increments _generation, so this build's result is discarded by the
        // generation check after the worker returns.
        var generation = ++_generation;
        _projectionCancel?.Cancel();
        _projectionCancel?.Dispose();
        // The token is linked to the caller's token, so either caller cancellation or a newer
        // rebuild stops the worker.
        _projectionCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var token = _projectionCancel.Token;
        // Settings are copied here so the worker sees one consistent set, even if properties
        // change while it runs.
        var query = Query;
        var scope = Selection.Scope;
        var metric = Metric;
        var sensitive = CaseSensitive;
        var root = RootFilter;
        var sort = Sort;
        var descending = SortDescending;
        var expanded = _expanded;
        var grouping = Grouping;
        var previousGrouping = Tree?.GroupingDimension;
        var hierarchyTarget = _hierarchyTarget;
        // The panel filter is left out while a scan runs live and is not a rescan.
        var panelFilter = Running && !IsRescanning ? null : PanelFilter;
        // With no query, root filter or panel filter, the unknown-results flag is cleared before
        // it is captured.
        if (string.IsNullOrWhiteSpace(query) && root is null && panelFilter is null)
            ShowUnknownFilterResults = false;
        var showUnknown = ShowUnknownFilterResults;
        AnalysisSnapshotLease? nextLease = null;
        TableTree? nextOrder = null;
        try
        {
            nextLease = AcquireProjectionLease();
            // Without a lease, the projection reads the live _observation instead.
            var snapshot = nextLease?.Snapshot ?? _observation;
            var rootDisplayIds = _rootDisplayIds;
            // Rebuild sequentially. Each candidate owns its retained order until
            // publication/cancellation, so failure and cancellation never release
            // the visible order instead.
            (AnalysisTree Tree, TableTree Order, string Scope)? built = await Task.Run(
                () => BuildProjection(
                    snapshot,
                    query,
                    scope,
                    root,
                    metric,
                    sensitive,
                    sort,
                    descending,
                    expanded,
                    grouping,
                    previousGrouping,
                    hierarchyTarget,
                    panelFilter,
                    showUnknown,
                    rootDisplayIds,
                    token),
                token).ConfigureAwait(true);
            // The order is tracked at once so the cancel and stale paths dispose it.
            nextOrder = built?.Order;

            if (_disposed || token.IsCancellationRequested || generation != _generation || built is null)
            {
                nextLease?.Dispose();
                nextOrder?.Dispose();
                return;
            }
            // If the selection scope or the expanded set changed during the build, the tree is
            // reused and only the table is rebuilt, looping until both settle. The expanded set is
            // compared by reference, so any replacement of _expanded counts as a change.
            while (scope != Selection.Scope || !ReferenceEquals(expanded, _expanded))
            {
                scope = Selection.Scope;
                expanded = _expanded;
                var requestedScope = ProjectionScope(built.Value.Tree, scope, previousGrouping, hierarchyTarget);
                nextOrder?.Dispose();
                // Nulling before the await keeps the catch blocks from disposing the released
                // order a second time if BuildTable throws.
                nextOrder = null;
                nextOrder = await Task.Run(
                    () =>
                    {
                        token.ThrowIfCancellationRequested();
                        return BuildTable(
                            built.Value.Tree,
                            requestedScope,
                            expanded,
                            sort,
                            descending,
                            token);
                    }, token).ConfigureAwait(true);
                built = (built.Value.Tree, nextOrder, requestedScope);
            }
            // Sort and grouping changes cannot be patched by a table rebuild, so a result built
            // with stale values is dropped.
            if (_disposed
                || token.IsCancellationRequested
                || Sort != sort
                || SortDescending != descending
                || Grouping != grouping)
            {
                nextLease?.Dispose();
                nextOrder?.Dispose();
                return;
            }
            FilterError = null;
            // The saved view records the settings this build actually used, plus the Chart and
            // ColorDimension read now.
            var publishedView = new AnalysisSavedView(metric, Chart, query, root, built.Value.Scope, sensitive,
                showUnknown, sort, descending)
            {
                Grouping = grouping,
                ColorDimension = ColorDimension,
                RootDisplayIds = _rootDisplayIds,
                PanelFilter = panelFilter
            };
            // During an interaction, the result replaces any earlier pending projection, whose
            // lease and order are released first. Ownership moves into _pending, so the locals are
            // nulled.
            if (_interaction > 0)
            {
                _pending?.Lease?.Dispose();
                _pending?.Order.Dispose();
                _pending = new PendingProjection(
                    built.Value.Tree,
                    built.Value.Order,
                    nextLease,
                    scope,
                    sort,
                    descending,
                    built.Value.Scope,
                    HierarchyFocus(built.Value.Tree, hierarchyTarget),
                    generation,
                    publishedView);
                nextLease = null;
                nextOrder = null;
                SetStatus("New results available. The current interaction keeps its original targets.");
            }
            else
            {
                // Ownership passes to Publish. Nulling the locals keeps the catch blocks from
                // releasing what is now visible.
                var publishedLease = nextLease;
                nextLease = null;
                nextOrder = null;
                Publish(
                    built.Value.Tree,
                    built.Value.Order,
                    publishedLease,
                    built.Value.Scope,
                    HierarchyFocus(built.Value.Tree, hierarchyTarget),
                    publishedView);
            }
        }
        catch (OperationCanceledException)
        {
            nextLease?.Dispose();
            nextOrder?.Dispose();
        }
        catch (ObjectDisposedException) when (_disposed || token.IsCancellationRequested)
        {
            // ObjectDisposedException is swallowed only when teardown or cancellation explains it.
            // Otherwise it propagates.
            nextLease?.Dispose();
            nextOrder?.Dispose();
        }
        catch (Exception bad) when (bad is FormatException or OverflowException or InvalidDataException or ArgumentOutOfRangeException)
        {
            nextLease?.Dispose();
            nextOrder?.Dispose();
            // Filter parse and range errors surface as FilterError, with the message passed
            // through AnalysisNames.Display at a limit of 240.
            FilterError = "Filter not applied. " + AnalysisNames.Display(bad.Message, 240, false);
            Changed?.Invoke();
        }
        catch (InvalidOperationException bad)
        {
            nextLease?.Dispose();
            nextOrder?.Dispose();
            SetStatus("View not applied. " + AnalysisNames.Display(bad.Message, 240, false));
        }
        finally
        {
            _building = false;
            // The idle waiter is cleared before it is completed, so each waiter is signalled once.
            TaskCompletionSource? idle = _buildIdle;
            _buildIdle = null;
            idle?.TrySetResult();

            // A recorded forced request reruns once here. While view holds exist the flag stays
            // set for later.
            if (_rebuildRequested && !_disposed && _viewHolds == 0)
            {
                _rebuildRequested = false;
                await RebuildAsync(true, cancellation).ConfigureAwait(true);
            }
        }
    }
}
