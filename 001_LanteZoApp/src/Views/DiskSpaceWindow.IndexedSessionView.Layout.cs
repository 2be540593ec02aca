/*
 * Runs one part of the indexed analysis page. It decides when a branch refresh is allowed and runs
 * one, reads evidence for cleanup review, and handles inventory export, import and history. It
 * also pins the layout while the user is interacting and divides the viewport height between chart
 * and list. Chart clicks are routed to navigation or inspection, and rebuild requests are merged
 * into a single build. Async work enters `_actualWork` and runs under `_selectionLifetime.Token`,
 * and every UI write after an await checks `_disposed` first. `_building` and `_buildTask` let
 * later rebuild requests share the build already running.
 */
using Avalonia.Platform;

using System.Collections.Immutable;
using LanteZo.Core.Analysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Runtime.CompilerServices;
using LanteZo.App.Services;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core;
using LanteZo.Platform.Windows;
namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        private void RefreshBranchAvailability()
        {
            // The stop button shows only while a branch refresh holds its cancellation source,
            // which `StartBranchRefreshAsync` clears in its finally block.
            _runtimeStopBranch.IsVisible = _runtimeBranchCancel != null;
            // A null refusal means the branch button is allowed. The checks run in this order: a
            // branch refresh or rescan already running, no runtime branch context, an unconfirmed
            // source close, no folder selected, and then the admission pool's capacity. For
            // example, with nothing running, a runtime with context, a confirmed close, a selected
            // folder and a full pool, the refusal is the pool's own `Refusal` text.
            var refusal = _runtimeBranchCancel == null && _runtimeRescanCancel == null ? _runtimeAcquisition is { } runtime && runtime.HasRuntimeBranchContext ?
                _actualWork.HasUnconfirmedClose ? "Source cleanup could not be verified." : BranchFolder.HasValue ? _window._admissionPool.HasCapacity ? null : _window._admissionPool.Refusal : "Select a real folder in the captured folder hierarchy."
                : "Available from a finished live result after its sources finish closing." : "An analysis refresh is already running.";
            SetBranchAvailability(_runtimeBranch, _runtimeBranchHelp, refusal, ref _runtimeBranchHelpText);
        }

        /// <summary>
        /// The guard repeats the refusal conditions from `RefreshBranchAvailability`, so a call
        /// made while the action is refused returns without doing anything. The explicit folder and
        /// the current `BranchFolder` are both passed to `BranchTarget`, and a null target also
        /// ends the call.
        /// </summary>
        private async Task StartBranchRefreshAsync(ulong? folder = null)
        {
            if (_disposed || _runtimeBranchCancel != null || _runtimeRescanCancel != null || _services is not { } services ||
                _runtimeAcquisition is not { HasRuntimeBranchContext: true } runtime || BranchTarget(folder, BranchFolder) is not { } target ||
                _actualWork.HasUnconfirmedClose || !_window._admissionPool.HasCapacity)
                return;
            // Entered for the whole refresh; the using releases it only after the finally block
            // below has run.
            using var actualWork = _actualWork.Enter();
            // Linked to the selection lifetime, so the refresh stops when either this source (kept
            // in `_runtimeBranchCancel`) or the selection lifetime is cancelled.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            try
            {
                // Stored before the controls are refreshed, so the refresh reads as running when
                // they update.
                _runtimeBranchCancel = cancel;
                RefreshRuntimeRescanControls();
                // Progress text from the refresh goes straight into the status line through the
                // callback.
                await _window.RefreshBranchAsync(runtime, services, _source.Descriptor.Identity, target, CapturePublishedView(), cancel.Token,
                    text => _status.Text = text);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                if (!_disposed) _status.Text = "Branch refresh stopped. The earlier observations were kept.";
            }
            catch (Exception error) when (Expected(error))
            {
                RememberViewCloseFailure(error);
                if (!_disposed) _status.Text = "Branch refresh unavailable: " + AnalysisNames.Display(error.Message) + " The earlier observations were kept.";
            }
            finally
            {
                // Cleared on every outcome so another refresh can start; the controls are updated
                // only while the view is still alive.
                _runtimeBranchCancel = null;
                if (!_disposed) RefreshRuntimeRescanControls();
            }
        }

        /// <summary>
        /// Evidence is read by case. A path with an object id gets the object metadata plus its
        /// first 64 facts, and `HasMore` records whether more facts exist. A directory without an
        /// object id gets its first 64 directory facts and no metadata. Any other path gets empty
        /// evidence.
        /// </summary>
        private static async Task<AnalysisCleanupReviewEvidence> ReadIndexedCleanupEvidenceAsync(AnalysisDatasetLease owner, AnalysisPathMetadata path, CancellationToken cancellation)
        {
            if (path.ObjectId is { } objectId)
            {
                var metadata = await owner.ReadObjectAsync(objectId, cancellation);
                var facts = await owner.ReadObjectFactsAsync(objectId, 0, 64, cancellation);
                return new AnalysisCleanupReviewEvidence(metadata, facts.Rows, facts.HasMore);
            }
            if (path.Kind == AnalysisKind.Directory)
            {
                var facts = await owner.ReadDirectoryFactsAsync(path.Id, 0, 64, cancellation);
                return new AnalysisCleanupReviewEvidence(null, facts.Rows, facts.HasMore);
            }
            return new AnalysisCleanupReviewEvidence(null, ImmutableArray<StorageFact>.Empty, false);
        }

        private RecordedSourceChoice? IndexedRecordedChoice()
        {
            // A choice is offered only for a non-live source whose inspected row is a file or
            // directory that still matches `_focus` and belongs to a root with the "file" scheme;
            // every other case returns null.
            if (_services == null || _explorer.Descriptor.Origin == AnalysisOrigin.Live || _shownInspection?.Row.Path is not { Kind: AnalysisKind.File or AnalysisKind.Directory } path
                || path.Id != _focus || !_explorer.Descriptor.Roots.Any(root => root.Id == path.RootId && root.Scheme == "file")) return null;
            return new RecordedSourceChoice(path.Name, path.Kind);
        }

        private async Task ExportExternalAsync()
        {
            // `_persistenceBusy` blocks a second export or import while this one runs, and
            // `Interaction(true)` holds the layout until the finally block releases it.
            if (_disposed || _persistenceBusy || !HasInventoryStore) return;
            using var actualWork = _actualWork.Enter();
            _persistenceBusy = true;
            Interaction(true);
            RefreshIndexedPersistence();
            try
            {
                // The source is retained under the selection lifetime, and the await using
                // releases the lease after the export, whether it succeeds or fails.
                var source = await _source.RetainAsync(_selectionLifetime.Token);
                await using var __ = source;
                var folder = source.Descriptor;
                // The export delegate writes from this retained source, so the data exported is
                // the data the lease keeps open.
                var result = await _window.ExportExternalInventoryAsync(_services!, ExportObservation(folder.Identity, folder.Coverage, folder.Taint), _selectionLifetime.Token,
                    (prepared, parent, name, token) => prepared.ExportInventoryAsync(source, parent, name, token),
                    RememberViewCloseFailure);
                if (!_disposed && result != null) PersistenceStatus = result;
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException or AggregateException)
            {
                RememberViewCloseFailure(error);
                if (!_disposed) PersistenceStatus = "Export or source release is unconfirmed: " + AnalysisNames.Display(error.Message);
            }
            finally
            {
                _persistenceBusy = false;
                Interaction(false);
                if (!_disposed) RefreshIndexedPersistence();
            }
        }

        private async Task ImportExternalAsync()
        {
            // Unlike export, import does not enter an interaction and catches nothing, so failures
            // reach the caller; the busy flag is still reset.
            if (_disposed || _persistenceBusy || !HasInventoryStore) return;
            using var actualWork = _actualWork.Enter();
            _persistenceBusy = true;
            RefreshIndexedPersistence();
            try { await _window.ImportExternalInventoryAsync(_services!, _selectionLifetime.Token, RememberViewCloseFailure); }
            finally
            {
                _persistenceBusy = false;
                if (!_disposed) RefreshIndexedPersistence();
            }
        }

        private async Task ShowHistoryAsync()
        {
            if (_disposed || _services == null) return;
            using var actualWork = _actualWork.Enter();
            // The first history page's failure reaches the caller; it is shown, not left to end the program.
            try { await AnalysisHistoryBrowser.ShowAsync(_services, _window._dialogs, _selectionLifetime.Token); }
            catch (Exception error) when (IndexedExpectedError(error))
            { if (error is not OperationCanceledException) await _window._dialogs.ShowMessageAsync("History unavailable", AnalysisNames.Display(error.Message), cancellation: _selectionLifetime.Token); }
        }

        internal void SetHistoryNotice(string? notice)
        {
            _historyNotice.Text = notice;
            // A null notice hides the label; any other value, including an empty string, keeps it
            // visible.
            _historyNotice.IsVisible = notice != null;
        }
        internal int InspectionsStarted { get; private set; }
        /// <summary>
        /// Because `&amp;&amp;` binds tighter than `||`, the last three conditions form one case:
        /// an unsaved revision of a live, temporary source. A running persistence task, a running
        /// rescan, or any marks or basket items also count as temporary work.
        /// </summary>
        public bool HasTemporaryWork => _persistenceBusy || _runtimeRescanCancel != null || _selection.Marks.Count != 0 || _selection.Basket.Count != 0 || !_revisionSaved && _source.Descriptor.Origin == AnalysisOrigin.Live && _source.Descriptor.Persistence == AnalysisPersistence.Temporary;
        public bool IsComparison => false;
        public (string, string) TabScope => (TabScopeName(_source.Descriptor.Roots), OriginRole(_source.Descriptor.Origin));
        /// <summary>
        /// Only live sources can match a set of locations; recorded sources never do.
        /// </summary>
        public bool ShowsLocations(IReadOnlyList<string> roots) => _source.Descriptor.Origin == AnalysisOrigin.Live && DiskSpaceViewModel.SameLocations(_source.Descriptor.Roots, roots);
        public bool HoldsResults => true;
        public IEnumerable<Control> EscapeTargets => new Control[] { _treemap, _sunburst, _list };
        public bool IsQuery(TextBox box) => ReferenceEquals(box, _query);

        private void UpdateIndexedReading(string scope, string amount, string facts, NamespaceCoverage coverage, AnalysisFreshness freshness, bool uncertainMatches)
        {
            // The visible scope is cut to 120 characters, while the tooltip and automation name
            // carry up to 4096. An empty full text clears both.
            _readingScope.Text = AnalysisNames.Display(scope, 120);
            var full = AnalysisNames.Display(scope, 4096);
            ToolTip.SetTip(_readingScope, full.Length == 0 ? null : new RichTip(_readingScope.Text, null, full));
            AutomationProperties.SetName(_readingScope, full.Length == 0 ? null : "Scope: " + full);
            _summary.Text = KeepMeasurementUnits(amount);
            ShowReadingLabel(_readingDetails, KeepMeasurementUnits(facts));
            // The plain summary uses `amount` and `facts` as received, without the
            // `KeepMeasurementUnits` step applied to the labels.
            _plainSummary = _readingScope.Text + "\n" + amount + " · " + facts;
            _readingStatus.SetWarning(HasCoverageWarning(coverage, freshness) || uncertainMatches);
        }

        private void LayoutMode(double width)
        {
            // At 900 or more the page uses two columns in a 3:2 ratio, with the inspector on the
            // right and a left border. Below that it uses one column and two rows, with the
            // inspector underneath and a top border. The early return keeps layout passes from
            // rebuilding the definitions when the mode has not changed.
            var wide = width >= 900;
            if (_wide == wide) return;
            _wide = wide;
            _body.ColumnDefinitions = new ColumnDefinitions(wide ? "3*,2*" : "*");
            _body.RowDefinitions = new RowDefinitions(wide ? "Auto" : "Auto,Auto");
            Grid.SetColumn(_inspectorSurface, wide ? 1 : 0);
            Grid.SetRow(_inspectorSurface, wide ? 0 : 1);
            _inspectorSurface.BorderThickness = wide ? new(1, 0, 0, 0) : new(0, 1, 0, 0);
        }

        private void Interaction(bool active)
        {
            // When disposed, nothing changes, including the enabled state of `_color`.
            if (_disposed) return;
            if (active)
            {
                // `_interactionDepth` counts nested calls, and only the first entry starts an
                // interaction. If the status line has been laid out, its current `Height`
                // (possibly unset) is saved, and the height is pinned to the rendered height so
                // status text changes cannot resize the page mid-interaction.
                if (_interactionDepth++ == 0)
                {
                    _interacting = true;
                    // Continuations run asynchronously, so waiters resumed by `TrySetResult` do
                    // not run inline inside `Interaction(false)`.
                    _interactionEnd = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (_status.Bounds.Height > 0)
                    {
                        _interactionStatusHeight = _status.Height;
                        _status.Height = _status.Bounds.Height;
                    }
                }
            }
            else if (_interactionDepth > 0 && --_interactionDepth == 0)
            {
                _interacting = false;
                if (_interactionStatusHeight is { } height)
                {
                    _status.Height = height;
                    _interactionStatusHeight = null;
                }
                _interactionEnd?.TrySetResult();
                _interactionEnd = null;
            }
            _color.IsEnabled = !_interacting;
        }

        /// <summary>
        /// Returns a completed task when no interaction is active; otherwise it waits for the
        /// interaction to end or for cancellation.
        /// </summary>
        private Task WaitForInteractionAsync(CancellationToken cancellation) => (_interacting ? _interactionEnd : null)?.Task.WaitAsync(cancellation) ?? Task.CompletedTask;

        public ScrollViewer CreateViewport()
        {
            var viewport = DiskSpaceWindow.AnalysisControlsViewport(this, "Indexed analysis page");
            // The handler runs on every layout pass. `GiveSpareHeight` skips changes under one
            // pixel, which keeps these passes from feeding each other endlessly.
            viewport.LayoutUpdated += (_, _) =>
            {
                if (_disposed) return;
                _resultControls.MaxHeight = WholeRows(_resultControls, _window.ControlsViewportHeight(viewport.Bounds.Height, _resultSummary.DesiredSize.Height));
                GiveSpareHeight(viewport.Bounds.Height);
            };
            return viewport;
        }

        private void GiveSpareHeight(double viewport)
        {
            if (viewport <= 0 || !IsEffectivelyVisible) return;
            var chart = _treemap.IsVisible || _sunburst.IsVisible;
            var chartHeight = _treemap.IsVisible ? _treemap.Bounds.Height : _sunburst.IsVisible ? _sunburst.Bounds.Height : 0;
            var listHeight = _list.IsVisible ? _list.Bounds.Height : 0;
            // `freeline` is the viewport height left after everything except the chart and the
            // list. The two panes are sized only when it exceeds the least list height plus, if a
            // chart is shown, the least chart height.
            var freeline = Math.Floor(viewport - (DesiredSize.Height - chartHeight - listHeight));
            var chartTarget = LeastChartHeight; var listTarget = LeastListHeight;
            var two = freeline > (chart ? LeastChartHeight : 0) + LeastListHeight;
            if (two)
            {
                if (chart)
                    chartTarget = Math.Min(Math.Max(LeastChartHeight, Math.Floor(freeline * 16 / 25)), freeline - LeastListHeight);
                listTarget = freeline - (chart ? chartTarget : 0);
            }
            if (Math.Abs(_treemap.Height - chartTarget) >= 1) _treemap.Height = _sunburst.Height = chartTarget;
            if (Math.Abs(_list.MaxHeight - listTarget) >= 1) _list.MaxHeight = listTarget;
            var newListHeight = two ? listTarget : double.NaN;
            // Because comparisons with NaN are false, the negated check is true whenever one side
            // is NaN. The height is therefore set when switching between a fixed and an automatic
            // list height, or when a fixed height moves by a pixel or more. When both sides are
            // NaN, nothing is set.
            if ((!double.IsNaN(newListHeight) || !double.IsNaN(_list.Height)) && !(Math.Abs(_list.Height - newListHeight) < 1)) _list.Height = newListHeight;
        }

        private void ActivateChart(string key, bool mark, bool enter)
        {
            // Chart activation is ignored while a dialog is open.
            if (_disposed || _window._dialogs.IsOpen) return;
            _chartFocusKey = key; _basketInspection = null;
            if (_grouping != null)
            {
                ActivateGroupChart(key, enter, mark);
                return;
            }
            if (_shownChart is not { } chart) return;
            if (chart.Remainders.TryGetValue(key, out var remainder))
            {
                // Entering a remainder bucket opens its parent at the bucket's offset. For a
                // geometry-scoped bucket, the offset is passed as the last argument instead, and
                // the checked cast throws `OverflowException` if the value does not fit in an
                // `int`.
                if (enter && !remainder.GeometryScope) _ = NavigateAsync(remainder.Parent, remainder.Offset, true);
                else if (enter) _ = NavigateAsync(remainder.Parent, 0, true, null, null, default, checked((int)remainder.Offset));
                else FocusOtherChartItem();
                return;
            }
            var otherParts = AnalysisSavedCatalog.SplitAggregationScope(key);
            // A key with an aggregation depth refers either to the whole scope, which uses parent
            // 0, or to a chart directory that has a node id. Entering it opens that parent at that
            // depth.
            if (otherParts.Depth > 0 && (otherParts.Key == "scope" || (chart.Items.TryGetValue(otherParts.Key, out var group) && group != null && group.Kind == AnalysisKind.Directory && group.NodeId != null)))
            {
                var parent = otherParts.Key == "scope" ? 0ul : chart.Items[otherParts.Key].NodeId!.Value;
                if (enter) _ = NavigateAsync(parent, 0, true, null, null, default, otherParts.Depth);
                else FocusOtherChartItem();
                return;
            }
            if (!chart.Items.TryGetValue(key, out var item) || item.NodeId is not { } id)
            {
                // A key with no node id is an accounting group rather than a filesystem entry, so
                // focus and inspection are cleared and the evidence buttons show a hint instead.
                _inspection++; _focus = 0; _shownInspection = null; SetClipboardInspection(null);
                foreach (var button in _evidence) Offer(button, "Select an entry in the chart or the list first.");
                _inspectorStatus.Text = "Captured accounting bucket.";
                _details.Text = "This accounting group is not a filesystem entry. Explore its parent in the table to inspect the captured file paths.";
                RefreshSelection(); UpdateCharts(); return;
            }
            if (mark) ToggleMark(id);
            if (enter && item.Kind == AnalysisKind.Directory) { _ = NavigateAsync(id, 0, true, null, null, default, 0); return; }
            var row = _list.Items.OfType<AnalysisHierarchyRow>().FirstOrDefault(row => row.Path.Id == id);
            if (!ReferenceEquals(_list.SelectedItem, row))
            {
                // `_publishing` marks this selection change as coming from code, and the finally
                // clears it even if the setter throws.
                _publishing = true;
                try { _list.SelectedItem = row; }
                finally { _publishing = false; }
                _chartFocusKey = key;
            }
            _ = InspectAsync(id);
        }

        private void FocusOtherChartItem()
        {
            _inspection++; _focus = 0; _shownInspection = null; _groupFocus = null; SetClipboardInspection(null);
            foreach (var button in _evidence) Offer(button, "Select an entry in the chart or the list first.");
            _inspectorStatus.Text = "Other small items — captured accounting subset.";
            _details.Text = "This bucket summarizes captured items and is not a file path. Press Enter or double-click to explore its exact subset.";
            RefreshSelection(); UpdateCharts();
        }

        private Task RebuildAsync(CapturedFolderRequest? capturedFolder = null, RebuildChange change = RebuildChange.Query)
        {
            _persistenceNotice = null;
            if (_disposed || _actualWork.HasUnconfirmedClose) return Task.CompletedTask;
            // A new request cancels the running build and sets `_again`; a folder request always
            // counts as a Folder change.
            _again = true; _buildCancel?.Cancel(); _requestedFolder = capturedFolder;
            if (capturedFolder != null) change = RebuildChange.Folder;
            var queued = _rebuildChange ?? (_building ? _rebuildInFlight : null);
            // Change kinds are merged. If a queued change, or the in-flight change while building,
            // differs from the new one, the result is Several. For example, a Measure change in
            // flight followed by a Grouping request records Several.
            _rebuildChange = queued is { } previous && previous != change ? RebuildChange.Several : change;
            // While a build is running, callers share its task instead of starting a second build.
            return _building ? _buildTask!
                : (_buildTask = BuildAsync());
        }

        /// <summary>
        /// Each pair is the progress text and the text for a result that is ready but held back by
        /// an active interaction. A group index of -1 is clamped to 0 before it is cast.
        /// </summary>
        private (string Progress, string Ready) RebuildMessages(RebuildChange change) => change switch
        {
            RebuildChange.Measure => ("Measuring by " + (_metric.SelectionBoxItem as string ?? "the chosen measure") + "…", "Measure ready. Finish the current interaction to display it."),
            RebuildChange.Grouping => (AnalysisGroupingRules.UsesNamespaceProjection((AnalysisGroupingDimension)Math.Max(0, _group.SelectedIndex)) ? "Showing the captured folders…" : "Grouping by " + (_group.SelectionBoxItem as string ?? "the chosen grouping").ToLowerInvariant() + "…", "Grouping ready. Finish the current interaction to display it."),
            RebuildChange.Location => (_roots.SelectedIndex <= 0 ? "Showing all captured locations…" : "Showing " + (_roots.SelectionBoxItem as string ?? "the chosen location") + "…", "Location ready. Finish the current interaction to display it."),
            RebuildChange.Order => ("Ordering the table…", "Order ready. Finish the current interaction to display it."),
            RebuildChange.Folder => ("Opening the entry in its captured folder…", "Captured folder ready. Finish the current interaction to display it."),
            RebuildChange.Several => ("Applying the changes to captured observations…", "Changes ready. Finish the current interaction to display them."),
            _ => ("Applying the query to captured observations…", "Query ready. Finish the current interaction to display it.")
        };

        private void OrderChanged()
        {
            // Sort headers are always refreshed, but an order change set by code stops here.
            RefreshIndexedSortHeaders();
            if (_publishing) return;
            // Saved page offsets no longer fit the new order. A running build queues an Order
            // rebuild; otherwise the current scope reopens at its first page.
            _pageOffsets.Clear();
            if (_building) _ = RebuildAsync(null, RebuildChange.Order);
            else _ = NavigateAsync(_scope, 0, false);
        }
    }
}
