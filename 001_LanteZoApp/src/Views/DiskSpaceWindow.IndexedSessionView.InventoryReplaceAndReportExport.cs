/*
 * Runs three persistence workflows for the indexed session view: replacing a named saved analysis,
 * recovering a pending replacement, and exporting a captured report. Each workflow prepares its
 * work through InventoryProgressAsync, asks the user through a dialog, applies the captured
 * operation, and disposes the captured object in a finally block. Failures are turned into
 * PersistenceStatus messages, and status is written only while the view is not disposed. The rest
 * of the file wires button handlers, the runtime change-hint timer and the capacity helpers that
 * read the current runtime session and published view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System.Collections.Immutable;
using System.IO;
using static LanteZo.App.Controls.DiskSpace.AnalysisChartControl;
using Button = Avalonia.Controls.Button;
using CheckBox = Avalonia.Controls.CheckBox;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    #region Indexed persisted sessions/comparison
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Prepares the replacement of the saved inventory `previous` from the source lease and
        /// saved view. The progress callback posts a persistence refresh to the UI thread and skips
        /// it if the view has been disposed by the time the post runs.
        /// </summary>
        private async Task ReplaceInventoryAsync(Guid previous, AnalysisDatasetLease source, AnalysisSavedView view,
            CancellationTokenSource cancel)
        {
            try
            {
                var captured = await InventoryProgressAsync(
                    "Preparing replacement inventory",
                    token => AnalysisOwnedStoreAccess.PrepareReplacementAsync(_services, previous, source, view,
                        _actualWork, () => Dispatcher.UIThread.Post(() => { if (!_disposed) RefreshIndexedPersistence(); }), token), cancel);
                try
                {
                    // A new closer is stored in _inventoryCloser before the dialog opens and is
                    // passed to ConfirmAsync, so the confirmation dialog can be closed from
                    // elsewhere through that field.
                    var closer = _inventoryCloser = new();
                    // A disposed view or a declined dialog returns without calling ReplaceAsync,
                    // so the existing saved analysis is left as it was.
                    if (_disposed || !await SavedAnalysisReplacementDialog.ConfirmAsync(_window._dialogs,
                            captured.Review, _services.Paths.AnalysisSnapshotsDirectory, closer))
                    {
                        if (!_disposed) PersistenceStatus = "The existing saved analysis was kept.";
                        return;
                    }

                    // This is checked again after the dialog because the view may be disposed, or
                    // the window hidden, while the dialog was awaited.
                    if (_disposed || !_window.IsVisible) return;
                    var outcome = await InventoryProgressAsync(
                        "Replacing named analysis", token => captured.ReplaceAsync(token), cancel);
                    // Only an outcome that carries a receipt marks the revision as saved and
                    // records the new inventory id and name. Detail is shown whether or not a
                    // receipt came back.
                    if (outcome.Receipt is { } receipt)
                    {
                        _revisionSaved = true;
                        _savedInventoryId = receipt.InventoryId;
                        _savedInventoryName = receipt.Name;
                    }

                    if (!_disposed) PersistenceStatus = outcome.Detail;
                }
                finally { await captured.DisposeAsync(); }
            }
            catch (OwnedAnalysisReplacementException exception)
            {
                // The replacement exception carries an outcome that may still hold a receipt. In
                // that case the saved id and name are recorded as on the normal path, and the
                // outcome's own detail becomes the status.
                RememberViewCloseFailure(exception);
                if (exception.Outcome.Receipt is { } receipt)
                {
                    _revisionSaved = true;
                    _savedInventoryId = receipt.InventoryId;
                    _savedInventoryName = receipt.Name;
                }

                if (!_disposed) PersistenceStatus = exception.Outcome.Detail;
            }
            catch (OperationCanceledException)
            {
                // Cancellation can stop the replacement part way, so the message tells the user to
                // inspect a pending entry rather than retry at once.
                if (!_disposed)
                    PersistenceStatus = "Named replacement canceled. Inspect any pending entry before retrying.";
            }
            catch (Exception exception) when (AnalysisCloseUnconfirmedException.IsPresent(exception))
            {
                // This branch is taken when a close-unconfirmed failure is found anywhere in the
                // exception. It is recorded through RememberViewCloseFailure before the status is
                // set.
                RememberViewCloseFailure(exception);
                if (!_disposed)
                    PersistenceStatus =
                        "Private storage close could not be confirmed. Keep these observations and inspect the saved name before retrying.";
            }
            catch (Exception exception) when (Expected(exception))
            {
                // Only exceptions accepted by Expected are handled here; any others propagate to
                // the caller. The message is passed through AnalysisNames.Display before it is
                // appended.
                if (!_disposed)
                    PersistenceStatus =
                        "Replacement was not completed. Keep remaining files and choose a new name if needed. " +
                        AnalysisNames.Display(exception.Message);
            }
        }

        /// <summary>
        /// Has the same shape as ReplaceInventoryAsync, but for an operation that was left pending.
        /// It prepares a recovery review, lets the user choose an action, and applies that action.
        /// </summary>
        private async Task RecoverSavedAsync(Guid operation, CancellationTokenSource cancel)
        {
            try
            {
                var captured = await InventoryProgressAsync(
                    "Inspecting pending replacement",
                    token => AnalysisOwnedStoreAccess.PrepareRecoveryAsync(_services, operation, _actualWork,
                        token), cancel);
                try
                {
                    if (_disposed)
                        return;
                    // The review dialog gets a factory rather than a closer, so each time the
                    // dialog calls it, a new _inventoryCloser is created and stored. A null result
                    // means no action was chosen. Otherwise its two items are passed to
                    // ApplyAsync.
                    var chosen = await SavedAnalysisRecoveryDialog.ReviewAsync(
                        _window._dialogs, captured.Review, _services.Paths.AnalysisSnapshotsDirectory,
                        () => _inventoryCloser = new());
                    // A disposed view or a null choice leaves the operation pending. The status is
                    // set only while the view is still alive.
                    if (_disposed || chosen is not { } action)
                    {
                        if (!_disposed) PersistenceStatus =
                            "The replacement was left pending. Remaining files were kept.";
                        return;
                    }

                    var outcome = await InventoryProgressAsync(
                        "Recovering named analysis",
                        token => captured.ApplyAsync(action.Item1, action.Item2, token), cancel);
                    if (!_disposed) PersistenceStatus = outcome.Detail;
                }
                finally { await captured.DisposeAsync(); }
            }
            catch (OwnedAnalysisRecoveryException exception)
            {
                RememberViewCloseFailure(exception);
                if (!_disposed) PersistenceStatus = exception.Outcome.Detail;
            }
            catch (OperationCanceledException)
            {
                if (!_disposed)
                    PersistenceStatus = "Recovery canceled. Inspect remaining versions before retrying.";
            }
            catch (Exception exception) when (AnalysisCloseUnconfirmedException.IsPresent(exception))
            {
                RememberViewCloseFailure(exception);
                if (!_disposed)
                    PersistenceStatus =
                        "Private storage close could not be confirmed. Keep remaining files and inspect the pending replacement again.";
            }
            catch (Exception exception) when (Expected(exception))
            {
                if (!_disposed)
                    PersistenceStatus = "Recovery unavailable: " + AnalysisNames.Display(exception.Message);
            }
        }

        /// <summary>
        /// Export is refused while disposed, while another persistence action is busy, or when
        /// there is no inventory store.
        /// </summary>
        private async Task ExportReportAsync()
        {
            if (_disposed || _persistenceBusy || !HasInventoryStore) return;
            // The _actualWork scope and the linked token source last for the whole method. Ending
            // the selection lifetime therefore cancels every await below.
            using var actual = _actualWork.Enter();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            // The busy flag is set before the refresh so that the refreshed controls show the busy
            // state. The outer finally clears it on every exit.
            _persistenceBusy = true; Interaction(true); RefreshIndexedPersistence();
            try
            {
                // Chart mode index 1 selects the sunburst, and any other index selects the
                // treemap. A null capture is tolerated here and rejected later only if a chart
                // image is requested.
                var chart = (_chartMode.SelectedIndex == 1
                    ? (AnalysisChartControl)_sunburst : _treemap).CaptureExportView();
                var view = CapturePublishedView();
                // Selection marks are sorted in ascending order before being frozen into an
                // immutable array.
                var marks = _selection.Marks.Order().ToImmutableArray();
                // A separate lease on the source is held for the report and is released in the
                // matching finally after capture and export.
                var reportLease = await _source.RetainAsync(cancel.Token);
                try
                {
                    // No grouping uses the explorer's scope, and a grouping without a group key
                    // uses the group scope; otherwise the product scope is used. A null
                    // OtherScopeKey selects file types and a non-null one selects archives and
                    // paths. For example, grouping set, _groupKey null and a non-null grouping
                    // OtherScopeKey give ArchivesAndPathsInGroup.
                    var scope = _grouping is null ? _explorer.OtherScopeKey is null
                            ? AnalysisReportViewKind.FileTypes
                            : AnalysisReportViewKind.ArchivesAndPaths
                        : _groupKey is null ? _grouping.OtherScopeKey is null
                                ? AnalysisReportViewKind.FileTypesInGroup
                                : AnalysisReportViewKind.ArchivesAndPathsInGroup
                            : _grouping.OtherScopeKey is null ? AnalysisReportViewKind.FileTypesInProduct
                                : AnalysisReportViewKind.ArchivesAndPathsInProduct;
                    // A null result means the options dialog was dismissed. The return still
                    // passes through the finally blocks, which release the lease and clear the
                    // busy state.
                    var options = await ChooseReportOptionsAsync(
                        _window._dialogs, scope, true, marks.Length, cancel.Token);
                    if (options is null)
                        return;
                    // Cancellation is checked after the dialog, because the selection lifetime may
                    // have ended while the dialog was open.
                    cancel.Token.ThrowIfCancellationRequested();
                    var filter = new AnalysisFilterRequest(view.Query, view.CaseSensitive, view.ShowUnknown, view.Root)
                    {
                        RootDisplayIds = view.RootDisplayIds,
                        PanelFilter = view.PanelFilter,
                    };
                    // The capture runs off the UI thread on the retained lease.
                    var capture = new ReportCapture
                    {
                        owner = this, cancel = cancel, options = options, source = reportLease,
                        savedView = view, filter = filter, marks = marks
                    };
                    // Task.Run keeps the capture off the UI thread. The capture object carries the
                    // cancel source and the retained lease it works on.
                    var captureTask = Task.Run(capture.CaptureAsync);
                    var closer = new DialogCloser();
                    try
                    {
                        // The progress dialog is shown only when the capture has not already
                        // finished. If the dialog is dismissed first, cancel is signalled, and the
                        // capture task is still awaited below.
                        if (!captureTask.IsCompleted)
                        {
                            var dismissed = _window._dialogs.ShowCustomAsync("Preparing captured report",
                                new TextBlock
                                {
                                    Text = "Preparing the immutable report scope. Cancel waits for " +
                                           "outstanding captured-data work to stop.",
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                [new("Cancel", false, true, true, false)], closer: closer);
                            if (await Task.WhenAny(captureTask, dismissed) == dismissed)
                                cancel.Cancel();
                        }

                        // The captured report is disposed when this scope ends, after the chart
                        // image and the export have used it.
                        await using var report = await captureTask;
                        // Closes the progress dialog once the capture has returned. The second
                        // Close in the finally block covers exits where the capture throws.
                        closer.Close();
                        // An image is captured only when a chart format was chosen. If no chart
                        // view was captured, an InvalidOperationException is thrown, which the
                        // outer filter turns into a status message.
                        AnalysisCapturedChart? image = options.ChartFormat is { } format
                            ? await AnalysisCapturedChart.CaptureAsync(_services.Io, report, chart ??
                                  throw new InvalidOperationException("No current chart is available to capture."),
                                format, options.ChartWidth, options.ChartHeight,
                                options.RedactPaths, cancel.Token)
                            : null;
                        try
                        {
                            // The export observation is built from the identity, coverage and
                            // taint recorded on the report lease's descriptor.
                            var recorded = reportLease.Descriptor;
                            var receipt = await _window.ExportExternalInventoryAsync(
                                _services, ExportObservation(recorded.Identity, recorded.Coverage,
                                    recorded.Taint),
                                cancel.Token, new ReportExport { image = image, report = report, capture = capture }.ExportAsync,
                                RememberViewCloseFailure, options);
                            // A null receipt leaves the current status unchanged.
                            if (!_disposed && receipt is not null) PersistenceStatus = receipt;
                        }
                        finally { if (image is not null) await image.DisposeAsync(); }
                    }
                    finally
                    {
                        closer.Close();
                    }
                }
                finally { await reportLease.DisposeAsync(); }
            }
            catch (OperationCanceledException)
            {
                if (!_disposed) PersistenceStatus = "Report canceled. No successful full output is claimed.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException or NotSupportedException
                or AggregateException or OverflowException or FormatException)
            {
                // Only the listed exception types are reported here, after being recorded as a
                // close failure; any other type propagates.
                RememberViewCloseFailure(exception);
                if (!_disposed) PersistenceStatus = "Report or captured-data release failed; inspect any existing " +
                                                    "output before retrying: " + AnalysisNames.Display(exception.Message, 600);
            }
            finally
            {
                // Runs on every exit path, so the busy flag and the interaction state are always
                // restored.
                _persistenceBusy = false; Interaction(false);
                if (!_disposed) RefreshIndexedPersistence();
            }
        }
        #region Download persisted controls
        #region Runtime session
        /// <summary>
        /// The refresh timer runs only while the view is attached to the visual tree. Each tick
        /// re-reads the runtime change hints, but only while the view is live and effectively
        /// visible.
        /// </summary>
        private void AddRuntimeChangeHint(Panel controls)
        {
            controls.Children.Add(_runtimeChangeHint);
            AttachedToVisualTree += (_, _) => _runtimeChangeTimer.Start();
            DetachedFromVisualTree += (_, _) => _runtimeChangeTimer.Stop();
            _runtimeChangeTimer.Tick += (_, _) =>
            {
                if (!_disposed && IsEffectivelyVisible)
                    PresentRuntimeChangeHint(_runtimeChangeHint, _runtimeAcquisition?.ReadRuntimeChangeHints(true));
            };
        }

        /// <summary>
        /// Falls back to an empty map when there is no runtime acquisition or it returns no
        /// capacities.
        /// </summary>
        private ImmutableDictionary<string, AnalysisVolumeCapacity> CurrentCapacity =>
            _runtimeAcquisition?.RuntimeSession.VolumeCapacities
            ?? ImmutableDictionary<string, AnalysisVolumeCapacity>.Empty;

        /// <summary>
        /// Null text values fall back to "All locations" for the scope and to empty strings for the
        /// summary and details.
        /// </summary>
        private CapacityContext CurrentAnalysisCapacityContext()
        {
            var view = CapturePublishedView();
            var descriptor = _source.Descriptor;
            return new(CapacityScope(_readingScope.Text ?? "All locations", view), _summary.Text ?? "",
                _readingDetails.Text ?? "", CoverageHeadline(descriptor.Coverage, descriptor.Freshness, false),
                HasCoverageWarning(descriptor.Coverage, descriptor.Freshness));
        }

        /// <summary>
        /// Returns null while a build, a publish or a navigation is in progress. It also returns
        /// null when CanShowVolumeDifference rejects the current view, phase and policy; otherwise
        /// it returns the explorer's known total.
        /// </summary>
        private UInt128? FullVolumeAllocation()
        {
            if (_building || _publishing || _navigationCancel is not null) return null;
            var descriptor = _source.Descriptor;
            return CanShowVolumeDifference(
                    CapturePublishedView(), descriptor.Phase, descriptor.Policy, null)
                ? _explorer.Totals.Known : null;
        }

        private async void Branch(object? sender, RoutedEventArgs args) =>
            await StartBranchRefreshAsync();

        private void BranchCancel(object? sender, RoutedEventArgs args) =>
            _runtimeBranchCancel?.Cancel();

        private void Inspector(string text) => _inspectorStatus.Text = text;


        #endregion
        #region Chargeback and comparison
        /// <summary>
        /// Refresh and page both reload charges from offset 0.
        /// </summary>
        private void ChargeRefresh(object? sender, RoutedEventArgs args) => ChargesAsync(0);
        private void ChargePage(object? sender, RoutedEventArgs args) => ChargesAsync(0);
        private void ChargesMore(object? sender, RoutedEventArgs args)
        {
            // Loads the next page only when the current page reports HasMore, starting from its
            // NextOffset.
            if (_chargePage is { HasMore: true } page) ChargesAsync(page.NextOffset);
        }
        #endregion

        #region Shared control states
        /// <summary>
        /// A null id is never treated as selected.
        /// </summary>
        private bool Selected(ulong? id) => id is ulong value && _selection.Marks.Contains(value);

        private async void Comparison(object? sender, RoutedEventArgs args) => await OpenIndexedComparisonSavedAsync();

        private async void Saved(object? sender, RoutedEventArgs args) => await OpenInventoryAsync(true);
        private async void Import(object? sender, RoutedEventArgs args) => await ImportExternalAsync();
        private async void Export(object? sender, RoutedEventArgs args) => await ExportExternalAsync();
        private async void Report(object? sender, RoutedEventArgs args) => await ExportReportAsync();
        private async void History(object? sender, RoutedEventArgs args) => await ShowHistoryAsync();
        private async void SaveInventory(object? sender, RoutedEventArgs args) => await SaveInventoryAsync();
        private async void SavedChanges(object? sender, RoutedEventArgs args) => await OpenInventoryAsync(false);
        /// <summary>
        /// Resumes a paused or blocked session and pauses a session in any other phase. An
        /// ObjectDisposedException from a session that has already been disposed is ignored.
        /// </summary>
        private void RuntimeResume(object? sender, RoutedEventArgs args)
        {
            if (_runtimeRefresh is null) return;
            try
            {
                if (_runtimePhase is AnalysisPhase.Paused or AnalysisPhase.Blocked)
                    _runtimeRefresh.RuntimeSession.Resume();
                else _runtimeRefresh.RuntimeSession.Pause();
            }
            catch (ObjectDisposedException) { }
        }
        private void RuntimeStop(object? sender, RoutedEventArgs args) => StopRuntimeRescan();
        /// <summary>
        /// Sets the button's automation help text, and a tooltip that uses the button content as
        /// its title when that content is a string.
        /// </summary>
        internal static void Tip(Button button, string help)
        {
            AutomationProperties.SetHelpText(button, help);
            ToolTip.SetTip(button, new RichTip(button.Content as string, null, help));
        }
        #endregion
        #endregion

        private sealed partial record CapturedFolderRequest(
            SessionIdentity Identity,
            ulong Path,
            AnalysisMetric Metric,
            AnalysisFilterRequest Filter,
            AnalysisFilterRequest Draft,
            AnalysisHierarchySort Sort,
            bool Descending,
            bool InParent = false);
    }
    #endregion
}
