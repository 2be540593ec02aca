/*
 * Saves, exports and reopens a two-sided indexed comparison, and restores a saved comparison view
 * into the controls, tables and chart. The save and export paths snapshot the applied view with
 * CaptureAppliedComparisonView, capture the comparison result into a bundle or report, and hand it
 * to the window's export or progress helpers inside RunAsync with a status message and a
 * cancellation token. A successful save records its id, name and view in the _savedComparison
 * fields, and ForgetSavedReference clears them when a matching saved copy goes away. RestoreAsync
 * rebuilds the chart first, then the focused row, then the member selection, and refreshes last.
 * The remaining members are short handlers that forward control events to the async view
 * operations.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedComparisonView : StackPanel, IAnalysisSessionView, IAnalysisSavedReferenceTarget
    {

        /// <summary>
        /// The result and applied view are read into locals before any await, so every later step
        /// uses the values seen at the start even if the fields are reassigned while dialogs or
        /// captures run.
        /// </summary>
        private Task ExportReportAsync() => RunAsync("Exporting captured comparison observations…", async token =>
        {
            if (_result is null || _services is not { } services) return;
            var result = _result; var view = _applied;
            // Chart mode 0 means no chart and yields null, mode 2 captures the sunburst, and any
            // other nonzero mode captures the treemap; a chart also needs both a projection and an
            // owner.
            var chart = _chartProjection is not null && _chartOwner is not null && _chartMode != 0
                ? (_chartMode == 2 ? (LanteZo.App.Controls.DiskSpace.AnalysisChartControl)_chartSunburst : _chartTreemap).CaptureExportView()
                : null;
            // The options dialog learns whether a chart capture exists, and a null result means
            // the export is abandoned with no further work.
            var options = await ReviewComparisonReportOptionsAsync(_window._dialogs, token, chart is not null);
            if (options is null) return;
            // Both sides are described with the same result taint, giving a two-line "Previous:" /
            // "Current:" header that goes in front of either export kind.
            var observations = "Previous: " + ExportObservation(_previousSource.Descriptor.Identity, _previousSource.Descriptor.Coverage, result.Taint) + "\nCurrent: " + ExportObservation(_currentSource.Descriptor.Identity, _currentSource.Descriptor.Coverage, result.Taint);
            if (options.ChartFormat is { } format)
            {
                // This guards the case where a chart format comes back although no chart was
                // captured or the chart state was cleared while the dialog was open.
                if (chart is null || _chartOwner is null || _chartProjection is null) throw new InvalidOperationException("Apply an available comparison chart first.");
                // Both the captured scope and the rendered image are disposed by await using when
                // the lambda returns, so they outlive the export call that reads them.
                await using var captured = await _chartOwner.CaptureScopeAsync(_chartProjection, token);
                await using var image = await AnalysisCapturedChart.CaptureComparisonAsync(services.Io, captured, chart, format, options.ChartWidth, options.ChartHeight, options.RedactPaths, token);
                var status = await _window.ExportExternalInventoryAsync(services, observations, token, (prepared, folder, name, stop) => prepared.ExportChartAsync(image, folder, name, options.RedactPaths, stop), _work.RecordUnconfirmedClose, options);
                // The status is written only if the view is still open and the export returned a
                // message; a null status leaves the previous text in place.
                if (!_disposed && status != null) _status.Text = status;
                return;
            }
            // When the scope is Visible, the capture is limited to what the applied view shows;
            // otherwise it covers the full comparison.
            await using var report = await result.CaptureReportAsync(view, options.Format, _queryResult, options.Scope == AnalysisReportScope.Visible, token);
            // For example, 1234 captured rows out of 5000 matching rows with detail limited read
            // "Captured accounting rows: 1,234 of 5,000; detail limited" in a culture that groups
            // digits with commas.
            var notice = observations + "\nCaptured accounting rows: " + report.Rows.ToString("N0") + (report.DetailLimited ? " of " + report.MatchingRows.ToString("N0") + "; detail limited" : "");
            var completed = await _window.ExportExternalInventoryAsync(services, notice, token, (prepared, folder, name, stop) => prepared.ExportComparisonReportAsync(report, folder, name, options.RedactPaths, stop), _work.RecordUnconfirmedClose, options);
            if (!_disposed && completed != null) _status.Text = completed;
        });

        /// <summary>
        /// These three fields stay set together, so ForgetSavedReference can tell whether a removed
        /// saved copy is the one this view last saved.
        /// </summary>
        internal void RememberSavedComparison(Guid id, string name, AnalysisComparisonView view)
        {
            _savedComparisonId = id;
            _savedComparisonName = name;
            _savedComparisonView = view;
        }

        void IAnalysisSavedReferenceTarget.ForgetSavedReference(Guid id, string name, bool comparison)
        {
            // The saved copy is forgotten only for comparison references whose id matches and
            // whose name matches without regard to case. Otherwise, or once the view is disposed,
            // nothing changes.
            if (_disposed || !comparison || _savedComparisonId != id || !string.Equals(_savedComparisonName, name, StringComparison.OrdinalIgnoreCase)) return;
            _savedComparisonId = null;
            _savedComparisonName = null;
            _savedComparisonView = null;
            _status.Text = "These comparison observations no longer have a confirmed saved copy. Save a new copy to keep them.";
        }

        /// <summary>
        /// A null query box counts as empty text and unset check boxes count as false. The chart
        /// side is compared only while a chart is applied, where index 1 stands for the previous
        /// side.
        /// </summary>
        private bool ComparisonDraftChanged() => (_queryText.Text ?? "") != _applied.Query || _querySide.SelectedIndex != (int)_applied.QuerySide ||
            _cohort.SelectedIndex != (int)_applied.Cohort || _order.SelectedIndex != (int)_applied.Order || (_case.IsChecked ?? false) != _applied.CaseSensitive ||
            (_uncertain.IsChecked ?? false) != _applied.ShowUnknown || _chartChoice.SelectedIndex != _chartMode ||
            (_chartMode != 0 && _chartSide.SelectedIndex != (_chartOwner?.Previous == true ? 1 : 0));

        private void AddBundleControls()
        {
            // This view is handed to the saved-reference tracker as an
            // IAnalysisSavedReferenceTarget.
            _services?.AnalysisSavedReferences.Track(this);
            _saveBundle = Button("Save named comparison…", () => SaveBundleAsync(), "Save both complete captured inventories, their root mapping and the applied comparison view. Names and metadata are sensitive. Existing saved files are kept.");
            _exportBundle = Button("Export comparison bundle…", () => ExportBundleAsync(), "Export both complete captured inventories and the applied comparison view to a new .fcdsc file. The current filter does not reduce the saved data.");
            _openBundle = Button("Open comparison…", () => RunAsync("Opening saved comparison…", async token => { if (_services is { } services) await _window.OpenIndexedComparisonAsync(services, token, _work); }), "Open or manage a saved comparison from this profile. Both inputs stay offline.");
            Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { _saveBundle, _exportBundle, _openBundle } });
        }

        /// <summary>
        /// A focus node of 0 means no focus, so PreviousFocus is forced false in that case, and a
        /// missing projection stores the scope key "scope", the same key OnScope navigates to.
        /// </summary>
        private AnalysisComparisonView CaptureAppliedComparisonView() => _applied with
        {
            Chart = (AnalysisComparisonChartMode)_chartMode,
            PreviousChart = _chartOwner?.Previous == true,
            ChartScope = _chartProjection?.Scope ?? "scope",
            FocusNode = _focusedPath,
            PreviousFocus = _focusedPath != 0 && _previousFocus
        };

        /// <summary>
        /// The bundle is captured before the name dialog opens, so the saved data and the recorded
        /// savedView reflect the state at the moment Save was chosen, not any edits made while the
        /// dialog is shown.
        /// </summary>
        private Task SaveBundleAsync() => RunAsync("Saving captured comparison…", async token =>
        {
            if (_result is null || _services is not { } services) return;
            var savedView = CaptureAppliedComparisonView();
            await using var captured = await _result.CaptureBundleAsync(savedView, _previousLabel, _previousRootIds, _currentRootIds, token);
            var name = new TextBox { Text = "Comparison " + DiskSpaceViewModel.FileStamp(DateTime.Now) + ".fcdsc", MaxLength = 120 };
            Avalonia.Automation.AutomationProperties.SetName(name, "Comparison filename");
            var error = Text("", false);
            // The error text is recomputed on every edit, and the Save button uses the same check,
            // so it stays unavailable while the name has an error.
            name.TextChanged += delegate { error.Text = IndexedComparisonNameError(name.Text) ?? ""; };
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(Text("Save both entire captured inventories, including exact names, locations, identities and metadata. The applied filter and current table page do not limit this save. File contents, marks, source connections and approvals are excluded.", false));
            body.Children.Add(Text("Saved comparisons folder: " + AnalysisNames.Display(services.Paths.AnalysisSnapshotsDirectory, 1000, false), false));
            body.Children.Add(name);
            body.Children.Add(error);
            // The closer is kept in a field only while the dialog is open; the finally block
            // clears it on every exit path.
            _reviewCloser = new DialogCloser();
            try
            {
                var accepted = await _window._dialogs.ShowCustomAsync("Save named comparison", body,
                    [new DialogButton("Cancel", false, true, true), new DialogButton("Save new comparison", true) { IsAvailable = () => IndexedComparisonNameError(name.Text) is null }], name,
                    closer: _reviewCloser);
                // Cancellation during the dialog is honoured before any file work starts.
                token.ThrowIfCancellationRequested();
                if (accepted is not true || name.Text is not { } chosen) return;
                var saved = await _window.IndexedComparisonProgressAsync("Saving comparison", async stop =>
                {
                    // completed is set as soon as the save returns, so a failure after that point,
                    // such as one raised while disposing the prepared acquisition, means the name
                    // was already published. It is rethrown as an uncertain publication instead of
                    // a plain failure.
                    AnalysisComparisonReceipt? completed = null;
                    try
                    {
                        await using var prepared = await AnalysisIndexedAcquisition.PrepareAsync(services, stop);
                        return completed = await prepared.SaveComparisonAsync(captured, chosen, stop);
                    }
                    catch (Exception failure) when (completed is not null)
                    {
                        throw new AnalysisPublicationUncertainException(completed.Name, failure);
                    }
                }, token, "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
                // A null receipt from the progress helper ends the save without touching the
                // saved-reference fields or the status.
                if (saved is null) return;
                if (!_disposed)
                {
                    RememberSavedComparison(saved.ComparisonId, saved.Name, savedView);
                    _status.Text = "Saved " + AnalysisNames.Display(saved.Name, 240, false) + ". Both complete captured inventories and the applied comparison view were saved.";
                }
            }
            catch (AnalysisExportTargetExistsException)
            {
                // An existing target is not overwritten; the user is asked to pick another name.
                if (!_disposed) _status.Text = "That saved comparison already exists and was kept. Choose another name to save a new copy.";
            }
            catch (AnalysisPublicationUncertainException unconfirmed)
            {
                // The uncertain close is recorded even if the view has been disposed; only the
                // status update depends on the view still being open.
                _work.RecordUnconfirmedClose(unconfirmed);
                if (!_disposed) _status.Text = "The comparison name was published, but durability is uncertain. Keep that file and inspect it before retrying.";
            }
            finally { _reviewCloser = null; }
        });

        private Task ExportBundleAsync() => RunAsync("Exporting captured comparison…", async token =>
        {
            if (_result is null || _services is not { } services) return;
            await using var captured = await _result.CaptureBundleAsync(CaptureAppliedComparisonView(), _previousLabel, _previousRootIds, _currentRootIds, token);
            // Bundle export skips the options dialog and always passes fixed options marked as a
            // comparison bundle, with the same two-side observation header as report export.
            var status = await _window.ExportExternalInventoryAsync(services, "Previous: " + ExportObservation(_previousSource.Descriptor.Identity, _previousSource.Descriptor.Coverage, _result.Taint) + "\nCurrent: " + ExportObservation(_currentSource.Descriptor.Identity, _currentSource.Descriptor.Coverage, _result.Taint), token, (prepared, folder, name, stop) => prepared.ExportComparisonAsync(captured, folder, name, stop), _work.RecordUnconfirmedClose, new(AnalysisReportFormat.Csv, AnalysisReportScope.Visible, false) { ComparisonBundle = true });
            if (!_disposed && status != null) _status.Text = status;
        });

        internal void RememberUnconfirmedClose(Exception error) => _work.RecordUnconfirmedClose(error);

        /// <summary>
        /// The combo boxes are set before the chart loads, but _chartMode is only updated after
        /// owner, roots and projection have loaded. The first root is selected, or -1 when there
        /// are no roots.
        /// </summary>
        internal async Task RestoreAsync(AnalysisComparisonView view, CancellationToken token)
        {
            if (_result is null) throw new InvalidOperationException("The comparison is unavailable.");
            _chartChoice.SelectedIndex = (int)view.Chart;
            _chartSide.SelectedIndex = view.PreviousChart ? 1 : 0;
            if (view.Chart != AnalysisComparisonChartMode.None)
            {
                _chartOwner = await _result.BuildChartAsync(view.PreviousChart, token);
                _chartRoots = await _chartOwner.ReadRootsAsync(token);
                _chartProjection = await _chartOwner.LoadAsync(view.ChartScope, token);
                _chartRoot.ItemsSource = _chartRoots.Select(root => root.Name).ToArray();
                _chartRoot.SelectedIndex = _chartRoots.Length == 0 ? -1 : 0;
                _chartMode = (int)view.Chart;
                DrawChart();
            }
            if (view.FocusNode != 0)
            {
                // The saved focus must still match a captured accounting row; otherwise the
                // restore fails with InvalidDataException.
                var focusedRow = await _result.FindRowForPathAsync(view.PreviousFocus, view.FocusNode, token)
                    ?? throw new InvalidDataException("The saved comparison focus is absent from its captured accounting rows.");
                // Locating the row reports whether it is visible under the applied filter. The row
                // is inspected and its member selected either way, and only the status message
                // differs.
                var visible = await LocateComparisonRowAsync(focusedRow, token);
                await InspectRowAsync(focusedRow, token);
                await SelectFocusedMemberAsync(view.PreviousFocus, view.FocusNode, token);
                if (!visible)
                    _status.Text = "Saved focus is outside the applied table filter; both captured sides are shown in the inspector. The filter is kept.";
            }
            // Refresh runs only after a final cancellation check, so a cancelled restore does not
            // repaint with partly restored state.
            token.ThrowIfCancellationRequested();
            Refresh();
        }

        private async Task SelectFocusedMemberAsync(bool previous, ulong pathId, CancellationToken token)
        {
            var result = _result ?? throw new InvalidOperationException("The comparison is unavailable.");
            var side = previous ? _before : _after;
            if (side.Entity is null) throw new InvalidDataException("The saved comparison focus has no recorded accounting side.");
            // The member page is read starting at the offset of the saved path, so that path
            // should be on the returned page; if it is not, the restore fails.
            var offset = await result.FindMemberOffsetAsync(side.Previous, side.Entity.Id, pathId, token);
            var page = await result.ReadMembersAsync(side.Previous, side.Entity.Id, offset, PageSize, token);
            var selected = page.Rows.FirstOrDefault(path => path.Id == pathId) ?? throw new InvalidDataException("The saved comparison alias is absent from its captured member page.");
            // The location is resolved through the lineage of the side's own source, previous or
            // current.
            var location = await new AnalysisReportLineage(side.Previous ? _previousSource : _currentSource).ResolveAsync(selected, token);
            token.ThrowIfCancellationRequested();
            // While _publishing is true, handlers in this class that check it return early, so
            // filling the page and setting the selection in code does not start another inspect or
            // metric change.
            _publishing = true;
            try
            {
                ShowMembers(side, page);
                side.Members.SelectedItem = selected;
            }
            finally { _publishing = false; }
            ShowLocatedPath(side, selected, location);
            // The chart is focused only when a comparison row is selected, using the pages now
            // shown on both sides.
            if (_selected is not null) FocusChart(_selected, _before.Page, _after.Page);
        }

        private void OnApply() => ApplyChartAsync();
        private void OnScope() => NavigateChartAsync("scope");
        private void OnParent()
        {
            var projection = _chartProjection;
            // With no chart projection loaded there is no parent to go to, so the click does
            // nothing.
            if (projection != null) NavigateChartAsync(projection.ParentOf(projection.Scope));
        }
        private void OnRoot()
        {
            var index = _chartRoot.SelectedIndex;
            // The index is range-checked because it is -1 when the root list is empty.
            if (index >= 0 && index < _chartRoots.Length) NavigateChartAsync(AnalysisTree.Key(_chartRoots[index].Id));
        }
        private void OnChart(string key, bool toggle, bool drill) => ActivateChartAsync(key, drill);
        private void OnInteracting(bool active)
        {
            // The interaction flag is stored before Refresh so the refreshed controls can read it.
            _chartInteracting = active;
            Refresh();
        }
        private void OnMetric() => ChangeMetricAsync();
        private void OnView() => ApplyViewAsync();
        /// <summary>
        /// Every query control returns to its default first option or unchecked state, and the view
        /// is applied right away.
        /// </summary>
        private void OnClear() { _queryText.Text = ""; _querySide.SelectedIndex = _cohort.SelectedIndex = _order.SelectedIndex = 0; _uncertain.IsChecked = _case.IsChecked = false; ApplyViewAsync(); }
        private void OnRecipe(object? sender, RoutedEventArgs e)
        {
            // The recipe is ignored while disposed, while busy, or unless the comparison reports
            // comparable values.
            if (_disposed || _busy || _result?.Compatibility.ComparableValues != true) return;
            _queryText.Text = GrowthRecipeQuery;
            _querySide.SelectedIndex = 1;
            _cohort.SelectedIndex = 1;
            _order.SelectedIndex = 0;
            _uncertain.IsChecked = false;
            ApplyViewAsync();
        }

        private Control RenderRow(DisplayRow? item, INameScope scope)
        {
            var border = Text(item?.Text ?? "", false);
            // The tooltip with exact figures is attached only when there is both a row and a
            // loaded result; otherwise the row shows plain text, empty for a null item.
            if (item is not null && _result is not null) ToolTip.SetTip(border, ExactFigures(item.Row, _result.Metric));
            return border;
        }

        /// <summary>
        /// Paging goes through RunOrQueue, so a request made while other work is running is handed
        /// to that helper instead of running straight away.
        /// </summary>
        private void OnPrevious() => RunOrQueue(() => PageAsync(false));
        private void OnNext() => RunOrQueue(() => PageAsync(true));
        private void OnInspect() => InspectAsync();
        private void OnComparisonSummaryCopy() => CopyComparisonTextAsync(_summary.Text + "\n" + _compatibility.Text, "the comparison summary");
        private void OnRowCopy() => CopyComparisonTextAsync("Previous\n" + _before.Details.Text + "\n\nCurrent\n" + _after.Details.Text, "the row's details");
        /// <summary>
        /// These async void handlers are skipped while a selection is being set in code
        /// (_publishing), and otherwise run their work through RunOrQueue.
        /// </summary>
        private async void MetricChanged(object? sender, SelectionChangedEventArgs e) { if (!_publishing) await RunOrQueue(ChangeMetricAsync); }
        private async void InspectedRowChanged(object? sender, SelectionChangedEventArgs e) { if (!_publishing) await RunOrQueue(InspectAsync); }

        /// <summary>
        /// With a compatible basis, identity-unverified bytes and missing measurements are appended
        /// only when nonzero. For example, missing values 3 and 4 add " · 7 unavailable
        /// measurements". The checked sum throws OverflowException instead of wrapping. An
        /// incompatible basis yields a fixed text with no figures.
        /// </summary>
        internal static string RootTotal(AnalysisTotals total, AnalysisIndexedComparison result, bool exact = false) => total.CompatibleBasis
            ? Value(AnalysisMeasurement.Known(total.Known), result.Metric, exact) + " known" +
              (total.IdentityUnverified > 0 ? " + " + (exact ? DiskSpaceViewModel.ExactBytes(total.IdentityUnverified) : DiskSpaceViewModel.Bytes(total.IdentityUnverified)) + " identity-unverified" : "") +
              (total.Missing.Count > 0 ? " · " + total.Missing.Values.Aggregate(0UL, (a, b) => checked(a + b)).ToString("N0") + " unavailable measurements" : "")
            : "No combined total · incompatible bases";

        /// <summary>
        /// These handlers start the async operations and discard the returned tasks; progress and
        /// failures are handled by the operations themselves through RunAsync.
        /// </summary>
        private void OnExportReport() => ExportReportAsync();
        private void OnSaveBundle() => SaveBundleAsync();
        private void OnExportBundle() => ExportBundleAsync();
        private void OnOpenBundle() => RunAsync("Opening saved comparison…", async token => { if (_services is { } services) await _window.OpenIndexedComparisonAsync(services, token, _work); });
    }
}
