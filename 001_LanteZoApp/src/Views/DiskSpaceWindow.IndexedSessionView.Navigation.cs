/*
 * Loads a new page of the captured analysis, either a child folder's entries or a group's members,
 * and shows it without leaving a half-switched view. Each navigation takes a close reservation
 * from _actualWork. It bumps the _navigation token so that older calls still running see they are
 * stale, and cancels the previous call's linked token. When the filter geometry changes, it builds
 * a replacement explorer and adopts it only after its data loads. History, focus and page offsets
 * change only once the load is accepted, and the old owner is disposed after Publish.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Returns true only if this call's page was published and is still the current view when
        /// the call finishes. Returns false if the call was superseded, cancelled or disposed, if a
        /// load reported failure, or if an expected error occurred.
        /// </summary>
        public async Task<bool> NavigateChildAsync(
            ulong offset,
            bool record,
            CancellationToken cancellation,
            int? geometrySkipped = null,
            ulong parent = ulong.MaxValue,
            AnalysisHierarchySort? sort = null,
            bool? descending = null,
            Action? onPublished = null)
        {
            // In grouped mode this reloads the current group key at the requested offset. The
            // sort, cancellation, geometry and callback arguments apply only to the ungrouped path
            // below.
            if (_grouping is not null)
                return await NavigateGroupAsync(
                    _groupKey,
                    offset,
                    record,
                    sort: null,
                    descending: null,
                    cancellation: default,
                    geometrySkipped: null,
                    onPublished: null);
            // A view that is disposed or has a close pending accepts no new navigation.
            if (_disposed || _actualWork.HasUnconfirmedClose) return false;
            CancelRequestedFolder();
            // The reservation is released in the outermost finally on every exit path, including
            // early returns and rethrown close failures.
            IDisposable closeReservation = _actualWork.Enter();
            try
            {
                // Fence token: if calls A and B start in turn and get 5 and 6, A sees 5 != 6 after
                // its awaits and returns without publishing.
                int token = ++_navigation;
                _inspection++;
                // Stops the earlier navigation's loads before this one starts. The new source also
                // ends when the caller cancels or the selection lifetime ends.
                _navigationCancel?.Cancel();
                using CancellationTokenSource navigationCancel =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellation, _selectionLifetime.Token);
                _navigationCancel = navigationCancel;
                CancellationToken navigationToken = navigationCancel.Token;
                // Captured so that the later checks can tell whether another path swapped
                // _explorer during the awaits.
                AnalysisDatasetExplorer explorer = _explorer;

                // Staying in the same scope keeps the current skip count (say 3). Moving to
                // another parent defaults to 0 unless the caller passes one.
                int skipped = geometrySkipped ?? (parent == _scope
                    ? explorer.GeometrySkipped
                    : 0);
                (ulong Scope, ulong Offset, int Skipped) previous =
                    (_scope, _offset, explorer.GeometrySkipped);
                // Non-null only while a replacement explorer exists but has not been adopted; the
                // finally disposes whatever is still held here.
                AnalysisDatasetExplorer? replacement = null;
                bool published = false;
                _status.Text = "Loading captured entries…";

                try
                {
                    try
                    {
                        // For example, an explorer with skip 3 for parent 10 that navigates to
                        // parent 11 gets skip 0, which differs from 3, so a new scope is built.
                        if (skipped != explorer.GeometrySkipped ||
                            (explorer.GeometrySkipped != 0 &&
                             parent != explorer.GeometryParent))
                        {
                            // A live filter's location is a semantic key in the
                            // whole parser product. A visible page-start index
                            // is not a compatible geometry for another folder.
                            replacement = await explorer.CreateScopeAsync(
                                parent, skipped, navigationToken);
                        }

                        AnalysisDatasetExplorer owner = replacement ?? explorer;
                        // The 128-entry page and the chart load concurrently. A false from either
                        // makes the navigation abandon below, and the displayed state stays
                        // untouched.
                        bool[] loaded = await Task.WhenAll(
                            owner.LoadPageAsync(
                                parent,
                                sort ?? (AnalysisHierarchySort)_sort.SelectedIndex,
                                offset,
                                128,
                                navigationToken,
                                descending ?? _descending.IsChecked == true),
                            owner.LoadChartAsync(parent, navigationToken));

                        await WaitForInteractionAsync(navigationToken);

                        // Re-checked after every await, because a newer navigation, a disposal or
                        // an explorer swap may have happened meanwhile.
                        if (_disposed || navigationCancel.IsCancellationRequested || token != _navigation ||
                            !ReferenceEquals(explorer, _explorer) || loaded.Any(done => !done))
                            return false;

                        if (record)
                        {
                            // Only a real change in scope, offset or skip count enters history. A
                            // new entry clears the forward stack, so going back and then somewhere
                            // new drops the old forward path.
                            if (previous.Scope != parent
                                || previous.Offset != offset
                                || previous.Skipped != skipped)
                            {
                                Push(_past, previous);
                                _future.Clear();
                            }
                        }

                        // Bumped again so that inspection work started before publication is
                        // recognised as outdated.
                        _inspection++;
                        // Compares against the old explorer's skip count, because _explorer has
                        // not been swapped yet. Reloading the same scope and geometry keeps focus
                        // and page offsets.
                        if (parent != _scope || skipped != explorer.GeometrySkipped)
                        {
                            _pageOffsets.Clear();
                            _focus = 0;
                            _chartFocusKey = null;
                        }
                        _scope = parent;
                        _offset = offset;
                        bool replacedOwner = replacement is not null;
                        if (replacedOwner)
                        {
                            // Keep the current explorer until the new one is
                            // accepted.
                            _explorer = owner;
                            // Clearing the local hands ownership to _explorer, so the finally will
                            // not dispose the adopted explorer.
                            replacement = null;
                        }
                        // Selects the status wording if something fails from here on: the new
                        // scope is already visible.
                        published = true;

                        try
                        {
                            onPublished?.Invoke();
                            Publish(owner);
                        }
                        finally
                        {
                            // The replacement is accepted; release the
                            // previous explorer.
                            if (replacedOwner)
                                await explorer.DisposeAsync();
                        }
                        // The disposal above is awaited, so the token and ownership are checked
                        // again before success is reported.
                        return !_disposed && token == _navigation &&
                               ReferenceEquals(owner, _explorer);
                    }
                    catch (OperationCanceledException) when (navigationCancel.IsCancellationRequested)
                    {
                        // Cancellation of this navigation, including supersession, is silent; the
                        // screen keeps whatever is current.
                        return false;
                    }
                    catch (Exception exception) when (Expected(exception))
                    {
                        // Only exceptions accepted by Expected are handled here; any other
                        // exception propagates after the finally blocks run.
                        RememberViewCloseFailure(exception);
                        // A stale call must not overwrite the status text of a newer navigation.
                        if (!_disposed && token == _navigation)
                            _status.Text =
                                (!published
                                    ? "The previous view remains displayed. "
                                    : "The scope is displayed, but the previous captured view did not close successfully. ") +
                                AnalysisNames.Display(
                                    exception.Message, 500, false);
                        return false;
                    }
                }
                finally
                {
                    try
                    {
                        // Reached on failure, cancellation or staleness when a replacement was
                        // built but never adopted. A failure while closing it is recorded and
                        // rethrown.
                        if (replacement is not null)
                            await replacement.DisposeAsync();
                    }
                    catch (Exception exception)
                    {
                        RememberViewCloseFailure(exception);
                        throw;
                    }
                    finally
                    {
                        // Cleared only if it still points at this call's source; a newer
                        // navigation may have installed its own. The using disposes this source
                        // afterwards.
                        if (ReferenceEquals(_navigationCancel, navigationCancel)) _navigationCancel = null;
                    }
                }
            }
            finally
            {
                closeReservation.Dispose();
            }
        }

        /// <summary>
        /// The grouped counterpart of NavigateChildAsync, keyed by a nullable group key instead of
        /// a parent offset. It returns true only if this call published and its owner is still
        /// _grouping.
        /// </summary>
        public async Task<bool> NavigateGroupAsync(
            string? key,
            ulong offset = 0,
            bool record = true,
            AnalysisTableSort? sort = null,
            bool? descending = null,
            CancellationToken cancellation = default,
            int? geometrySkipped = null,
            Action? onPublished = null)
        {
            // Captured so the later ReferenceEquals check can detect that grouping was replaced or
            // cleared during the awaits.
            AnalysisDatasetGroupExplorer? source = _grouping;
            if (_disposed || source is null || _actualWork.HasUnconfirmedClose)
                return false;
            CancelRequestedFolder();
            IDisposable closeReservation = _actualWork.Enter();
            try
            {
                // No awaited work before this fence.
                int token = ++_navigation;
                _inspection++;
                _navigationCancel?.Cancel();
                using CancellationTokenSource navigationCancel =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellation, _selectionLifetime.Token);
                _navigationCancel = navigationCancel;
                CancellationToken navigationToken = navigationCancel.Token;
                // The same rule as for folders: the current key keeps its skip count, and any
                // other key starts at 0.
                int skipped = geometrySkipped ?? (key == _groupKey
                    ? source.GeometrySkipped
                    : 0);
                (string Key, ulong Offset, int Skipped) previous =
                    (_groupKey, _offset, source.GeometrySkipped);
                AnalysisDatasetGroupExplorer? replacement = null;
                bool published = false;
                _status.Text = "Loading captured groups and members…";
                try
                {
                    try
                    {
                        // && binds tighter than ||, so this is the same test as the child path: a
                        // different skip count, or a live nonzero geometry owned by another key.
                        if (skipped != source.GeometrySkipped ||
                            source.GeometrySkipped != 0 &&
                            key != source.GeometryParent)
                        {
                            // A live filter geometry is owned by one group
                            // key. Start a compatible replacement and
                            // close the visible source only after success.
                            replacement = await source.CreateScopeAsync(
                                key, skipped, navigationToken);
                        }
                        AnalysisDatasetGroupExplorer owner = replacement ?? source;

                        // Without an explicit sort, the table's current group sort is used.
                        AnalysisTableSort groupSort = sort ?? GroupSort();
                        GroupPage page = await LoadGroupedPageAsync(
                            owner, key, offset,
                            groupSort,
                            descending ?? _descending.IsChecked == true,
                            navigationToken);
                        await WaitForInteractionAsync(navigationToken);
                        // Unlike the child path, only one load is awaited here, so there is no
                        // per-load success flag to check.
                        if (_disposed || navigationCancel.IsCancellationRequested ||
                            token != _navigation || !ReferenceEquals(source, _grouping))
                            return false;

                        if (record && (previous.Key != key || previous.Offset != offset ||
                                       previous.Skipped != skipped))
                        {
                            PushGroup(_groupPast, previous);
                            _groupFuture.Clear();
                        }

                        _inspection++;
                        // A change of key or geometry also clears group focus and the selected
                        // grouped item, because they belong to the previous group.
                        if (key != _groupKey || skipped != source.GeometrySkipped)
                        {
                            _pageOffsets.Clear();
                            _focus = 0;
                            _chartFocusKey = null;
                            _groupFocus = null;
                            _selectedGroupedItem = null;
                        }
                        _groupKey = key;
                        _offset = offset;
                        // Stored before Publish so that the group page is in place when the view
                        // is published.
                        _groupPage = page;
                        bool replacedOwner = replacement is not null;
                        if (replacedOwner)
                        {
                            _grouping = owner;
                            // Ownership moves to _grouping; the finally will no longer dispose it.
                            replacement = null;
                        }
                        published = true;

                        // The previous group owner is closed only after the
                        // replacement and its first page were accepted.
                        try
                        {
                            onPublished?.Invoke();
                            // The dataset explorer is published unchanged; only the grouping state
                            // above differs.
                            Publish(_explorer);
                        }
                        finally
                        {
                            // The replaced group source is closed last, after its replacement and
                            // first page are in place.
                            if (replacedOwner)
                                await source.DisposeAsync();
                        }
                        // True only if no newer navigation or disposal happened during the awaited
                        // close, and this owner is still the active grouping.
                        return !_disposed && token == _navigation &&
                               ReferenceEquals(owner, _grouping);
                    }
                    catch (OperationCanceledException) when (navigationCancel.IsCancellationRequested)
                    {
                        return false;
                    }
                    catch (Exception exception) when (Expected(exception))
                    {
                        RememberViewCloseFailure(exception);
                        // The published flag decides whether the message says the old view stayed
                        // or that the new scope appeared but the old owner failed to close.
                        if (!_disposed && token == _navigation)
                            _status.Text =
                                (!published
                                    ? "The previous view remains displayed. "
                                    : "The scope is displayed, but its previous owner did not close successfully. ") +
                                AnalysisNames.Display(
                                    exception.Message, 500, false);
                        return false;
                    }
                }
                finally
                {
                    try
                    {
                        // Disposes a group replacement that was never adopted; a close failure is
                        // recorded and rethrown.
                        if (replacement is not null)
                            await replacement.DisposeAsync();
                    }
                    catch (Exception exception)
                    {
                        RememberViewCloseFailure(exception);
                        throw;
                    }
                    finally
                    {
                        if (ReferenceEquals(_navigationCancel, navigationCancel)) _navigationCancel = null;
                    }
                }
            }
            finally
            {
                // Releases the close reservation taken before the token fence.
                closeReservation.Dispose();
            }
        }
    }
}
