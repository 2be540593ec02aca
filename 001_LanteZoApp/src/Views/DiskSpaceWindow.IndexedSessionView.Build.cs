/*
 * Rebuilds the indexed session view in a loop: each pass builds a successor explorer, either a
 * hierarchy explorer or a grouping explorer, from a captured folder request or from the current
 * filter, measure and grouping boxes. Once any user interaction has ended, the pass swaps the
 * successor into the view's fields, publishes it and disposes the objects it replaced. Each pass
 * has its own cancellation source, exposed through _buildCancel, and local successor variables
 * mark ownership, so the finally block disposes only what was never handed over. On expected
 * failures the previous view stays up, and the requested filter and the boxes are reset to match
 * what is shown.
 */
using Avalonia.Controls;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        private async Task BuildAsync()
        {
            using IDisposable actualWork = _actualWork.Enter();
            // Cleared by the outer finally, so the flag drops even when a pass throws.
            _building = true;
            try
            {
            // _again is cleared at the top of each pass, so a request that sets it again while a
            // pass runs causes one more pass instead of being lost.
            while (_again && !_disposed)
            {
                _again = false;
                using var cancellation = new CancellationTokenSource();
                _buildCancel = cancellation;
                // These stay non-null only while this method owns the successor; once one is moved
                // into a field it is set to null so the finally block does not dispose it.
                AnalysisDatasetExplorer successorExplorer = null;
                AnalysisDatasetGroupExplorer successorGrouping = null;
                AnalysisFilterRequest requested = null;
                // The queued change is taken and cleared; if none was queued, GetValueOrDefault
                // yields the default value, which RebuildMessages turns into the status and
                // completion texts.
                _rebuildInFlight = _rebuildChange.GetValueOrDefault();
                _rebuildChange = null;
                var (status, completion) = RebuildMessages(_rebuildInFlight.Value);
                _status.Text = _rebuildStatus = status;
                try
                {
                    try
                    {
                        var capturedFolder = _requestedFolder;
                        requested = _requestedFilter;
                        // Math.Max(0, ...) maps a SelectedIndex of -1 (no selection) to the first
                        // metric.
                        AnalysisMetric metric = capturedFolder?.Metric ??
                            (AnalysisMetric)Math.Max(0, _metric.SelectedIndex);
                        var filter = capturedFolder?.Filter;
                        if (filter is null)
                        {
                            // When no filter is pending, AppliedFilter() is used; either way
                            // RootId is overwritten with the current root choice.
                            filter = (_requestedFilter ?? AppliedFilter()) with { RootId = _rootId };
                        }
                        // A captured folder always opens the ungrouped hierarchy, whatever the
                        // grouping box says.
                        var dimension = capturedFolder is not null ? AnalysisGroupingDimension.None :
                            (AnalysisGroupingDimension)Math.Max(0, _group.SelectedIndex);
                        // With no captured target, scope and offset stay 0 and the focus becomes
                        // 0, so the page and chart load at scope 0 from offset 0.
                        ulong scope = 0, offset = 0, absent = 0;
                        string absentMessage = null;
                        GroupPage groupPage = null;
                        if (AnalysisGroupingRules.UsesNamespaceProjection(dimension))
                        {
                            successorExplorer = await AnalysisDatasetExplorer.CreateAsync(
                                _source, metric, filter, cancellation.Token);
                            if (capturedFolder is not null)
                            {
                                if (capturedFolder.Identity != _source.Descriptor.Identity)
                                    throw new InvalidOperationException("This entry belongs to another captured revision.");
                                AnalysisPathMetadata target = null;
                                // An ArgumentOutOfRangeException here means the path is not in
                                // this revision; target stays null, so the top level is shown with
                                // the absence message.
                                try { target = await _source.ReadPathAsync(capturedFolder.Path, cancellation.Token); }
                                catch (ArgumentOutOfRangeException) { absentMessage =
                                        "The selected entry is absent from this captured revision. Showing the captured top level."; }
                                if (target is not null)
                                {
                                    await successorExplorer.InspectAsync(target.Id, 0, 0, 0, 1, cancellation.Token);
                                    // A null Inspection counts as not visible too; the explorer is
                                    // then rebuilt with an empty filter so the entry can be shown.
                                    if (successorExplorer.Inspection?.Row.IsVisible != true)
                                    {
                                        await successorExplorer.DisposeAsync();
                                        // Nulled before the new CreateAsync so that, if creation
                                        // throws, the finally block does not dispose the already
                                        // disposed explorer again.
                                        successorExplorer = null;
                                        filter = new AnalysisFilterRequest("", false, false, null);
                                        successorExplorer = await AnalysisDatasetExplorer.CreateAsync(
                                            _source, metric, filter, cancellation.Token);
                                        absentMessage =
                                            "Cleared the display filters to show this captured entry. No live location was opened.";
                                    }
                                    // Files, and directories that were requested in their parent
                                    // with a nonzero parent, are shown inside the parent: for a
                                    // file with Id 57 and ParentId 42, scope is 42, focus is 57,
                                    // and the offset comes from LocateChildAsync.
                                    bool child = target.Kind != AnalysisKind.Directory ||
                                        (capturedFolder.InParent && target.ParentId != 0);
                                    scope = child ? target.ParentId : target.Id; absent = target.Id;
                                    if (child)
                                    {
                                        var position = await successorExplorer.LocateChildAsync(
                                            target.Id, capturedFolder.Sort,
                                            capturedFolder.Descending, cancellation.Token);
                                        offset = position.Offset;
                                    }
                                }
                            }
                            // The 128-row page and the chart load concurrently; sort and direction
                            // come from the captured folder when there is one, else from the
                            // boxes, and an unset checkbox counts as ascending.
                            await Task.WhenAll(
                                successorExplorer.LoadPageAsync(scope, capturedFolder?.Sort ?? (AnalysisHierarchySort)
                                    _sort.SelectedIndex, offset, 128,
                                    cancellation.Token, capturedFolder?.Descending ?? _descending.IsChecked ?? false),
                                successorExplorer.LoadChartAsync(scope, cancellation.Token));
                        }
                        else
                        {
                            successorGrouping = await AnalysisDatasetGroupExplorer.CreateAsync(
                                _source, metric, dimension, filter, cancellation.Token);
                            groupPage = await LoadGroupedPageAsync(
                                successorGrouping, null, 0UL, GroupSort(),
                                _descending.IsChecked ?? false, cancellation.Token);
                        }
                        // The completion text is shown only while an interaction is delaying the
                        // swap.
                        if (_interacting)
                            _status.Text = _rebuildStatus = completion;
                        await WaitForInteractionAsync(cancellation.Token);
                        // A pass cancelled during the wait must not publish, so the token is
                        // checked after the wait.
                        cancellation.Token.ThrowIfCancellationRequested();
                        if (!_disposed)
                        {
                            // The counters are bumped and the navigation source is cancelled
                            // before the fields are overwritten. History, group state and focus
                            // are then reset to the new scope.
                            _navigation++;
                            _inspection++;
                            _navigationCancel?.Cancel();
                            _focus = absent;
                            _chartFocusKey = null;
                            _scope = scope;
                            _offset = offset;
                            _past.Clear();
                            _future.Clear();
                            _groupPast.Clear(); _groupFuture.Clear(); _pageOffsets.Clear();
                            _groupKey = _groupFocus = null; _selectedGroupedItem = null;
                            // In the grouping branch no successor explorer exists, so the current
                            // _explorer is kept (the error path reads it). _grouping is always
                            // replaced, and it becomes null in the hierarchy branch.
                            var oldExplorer = successorExplorer is null ? null : _explorer;
                            var oldGrouping = _grouping;
                            if (successorExplorer is not null)
                            {
                                _explorer = successorExplorer;
                                successorExplorer = null; // ownership transferred
                            }
                            _grouping = successorGrouping;
                            _shownGrouping = dimension;
                            successorGrouping = null;
                            _groupPage = groupPage;
                            // ApplyCapturedFolderControls reports whether a newer filter draft was
                            // kept rather than overwritten.
                            bool draft = capturedFolder is not null &&
                                ApplyCapturedFolderControls(capturedFolder, filter);
                            // A publish failure is held back so the replaced objects are still
                            // disposed; a grouping close failure is rethrown ahead of it.
                            Exception publishFailure = null;
                            try
                            {
                                if (capturedFolder is not null)
                                    _basketInspection = null;
                                Publish(_explorer);
                                if (capturedFolder is not null)
                                {
                                    _status.Text = absentMessage ??
                                        "Showing the entry in its captured folder. No live location was opened.";
                                    if (draft)
                                        _status.Text += " A newer filter draft is retained; use Apply filter to display it.";
                                    // The request is cleared only if it is still the one this pass
                                    // served, so a newer request queued meanwhile survives.
                                    if (ReferenceEquals(_requestedFolder, capturedFolder))
                                        _requestedFolder = null;
                                }
                            }
                            catch (Exception exception) { publishFailure = exception; }
                            Exception closeFailure = null;
                            try { if (oldGrouping is not null) await oldGrouping.DisposeAsync(); }
                            catch (Exception exception) { closeFailure = exception; }
                            if (oldExplorer is not null) await oldExplorer.DisposeAsync();
                            if (closeFailure is not null)
                                ExceptionDispatchInfo.Capture(closeFailure).Throw();
                            if (publishFailure is not null)
                                ExceptionDispatchInfo.Capture(publishFailure).Throw();
                        }
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                    catch (Exception exception) when (Expected(exception))
                    {
                        RememberViewCloseFailure(exception);
                        if (!_disposed && !cancellation.IsCancellationRequested)
                        {
                            // The message is passed through AnalysisNames.Display with a limit of
                            // 500.
                            _status.Text = "The previous view remains displayed. " +
                                AnalysisNames.Display(exception.Message, 500);
                            // The pending filter falls back to the one on display only if no newer
                            // request replaced it. Format, overflow and argument errors are also
                            // kept in _failedQuery with a 240-limited message.
                            if (requested is not null && ReferenceEquals(_requestedFilter, requested))
                            {
                                _requestedFilter =
                                    _grouping?.Filter?.Request ?? _explorer.Filter?.Request;
                                if (exception is FormatException ||
                                    exception is OverflowException || exception is ArgumentException)
                                {
                                    _failedQuery =
                                        (requested, AnalysisNames.Display(exception.Message, 240));
                                }
                            }
                            RefreshDraftMarker();
                            // The grouping, measure and location boxes go back to those on display,
                            // unless a newer change is queued behind this pass.
                            if (!_again)
                            {
                                // _publishing is set while the boxes are reset and cleared even if
                                // a setter throws.
                                _publishing = true;
                                try
                                {
                                    _group.SelectedIndex = (int)_shownGrouping;
                                    _metric.SelectedIndex = (int)(_grouping?.Metric ?? _explorer.Metric);
                                    _rootId = (_grouping?.Filter?.Request ?? _explorer.Filter?.Request)?.RootId;
                                    // Index 0 is "no root"; otherwise it is one plus the root's
                                    // position, and a root that is not found gives -1 + 1 = 0.
                                    _roots.SelectedIndex = _rootId == null ? 0 : 1 + Array.FindIndex(_source.Descriptor.Roots.ToArray(), root => root.Id == _rootId);
                                }
                                finally { _publishing = false; }
                            }
                        }
                    }
                }
                finally
                {
                    try
                    {
                        Exception closeFailure = null;
                        // A grouping close failure is deferred so the explorer is still disposed;
                        // any failure is recorded, then rethrown, which ends the loop.
                        try { if (successorGrouping is not null) await successorGrouping.DisposeAsync(); }
                        catch (Exception exception) { closeFailure = exception; }
                        if (successorExplorer is not null) await successorExplorer.DisposeAsync();
                        if (closeFailure is not null)
                            ExceptionDispatchInfo.Capture(closeFailure).Throw();
                    }
                    catch (Exception exception) { RememberViewCloseFailure(exception); throw; }
                    finally
                    {
                        // Cleared only if no later pass has installed its own source.
                        if (ReferenceEquals(_buildCancel, cancellation))
                            _buildCancel = null;
                    }
                }
                // Leaves the loop even when _again is set, once the view has been disposed.
                if (_disposed) break;
            }
            }
            finally { _building = false; }
        }
    }
}
