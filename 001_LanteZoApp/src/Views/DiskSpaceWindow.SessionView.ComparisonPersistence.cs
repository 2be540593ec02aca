/*
 * Builds the comparison half of a session view: the chart pickers and charts that a
 * ComparisonChartController drives, the save, open and export actions for a captured comparison,
 * and the coverage wording shown for an analysis tree. Four pieces of shared state gate every
 * persistence action: _persistenceBusy, _comparisonChartBusy, _comparisonChartUnapplied and
 * _actualWork.HasUnconfirmedClose. RefreshComparisonPersistence turns those flags into the enabled
 * state of the buttons and the status text. Each asynchronous action sets _persistenceBusy,
 * refreshes, enters _actualWork, and then clears the flag in finally. After every await it
 * rechecks _disposed before it touches the model or the controls. RetireComparisonChart cancels
 * and releases the chart state that AddComparisonCharts creates.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using PDFtoImage;
using SkiaSharp;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        public LanteZo.App.ViewModels.DiskSpaceViewModel Model { get; }

        /// <summary>
        /// Stays true while an opening is recorded, even if the model itself reports no temporary
        /// work.
        /// </summary>
        public bool HasTemporaryWork => Model.HasTemporaryWork || _openingRecorded;

        public bool IsComparison => Model.Comparison is not null;

        /// <summary>
        /// Gives a tab name and a role. A comparison is named from its current roots and gets the
        /// role "comparison". Otherwise the built tree's snapshot is preferred over the bare
        /// observation. With neither, the tab is "New analysis" with no role.
        /// </summary>
        public (string, string?) TabScope
        {
            get
            {
                if (Model.Comparison is not null)
                    return (DiskSpaceWindow.TabScopeName(Model.ComparisonCurrentRoots), "comparison");
                AnalysisSnapshot? snapshot = Model.Tree?.Snapshot ?? Model.Observation;
                if (snapshot is null) return ("New analysis", null);
                return (DiskSpaceWindow.TabScopeName(snapshot.Roots), DiskSpaceWindow.OriginRole(snapshot.Origin));
            }
        }

        /// <summary>
        /// A comparison never matches. Before any snapshot exists, the non-blank editor texts must
        /// equal roots exactly and in order: editors "C:\a", " ", "D:\b" match ["C:\a", "D:\b"],
        /// but untrimmed text such as " C:\a" does not. Once a snapshot exists, only a scan-origin
        /// snapshot can match, through SameLocations.
        /// </summary>
        public bool ShowsLocations(IReadOnlyList<string> roots)
        {
            if (Model.Comparison is not null) return false;
            AnalysisSnapshot? snapshot = Model.Tree?.Snapshot ?? Model.Observation;
            if (snapshot is null)
                return _rootEditors.Select(editor => editor.Text ?? "")
                    .Where(text => !string.IsNullOrWhiteSpace(text)).SequenceEqual(roots);
            return snapshot.Origin == AnalysisOrigin.Scan &&
                LanteZo.App.ViewModels.DiskSpaceViewModel.SameLocations(snapshot.Roots, roots);
        }

        public bool HoldsResults => Model.Tree is not null || IsComparison;

        /// <summary>
        /// True only for an undisposed, idle view with no tree where the user has typed something.
        /// That means the root editors differ from the opened locations, with blanks counted and
        /// order significant, or some folder exclusion editor holds non-blank text.
        /// </summary>
        public bool HasTypedSetup =>
            !_disposed && Model.Tree is null && Model.Phase == AnalysisPhase.Idle &&
            (!_rootEditors.Select(editor => editor.Text ?? "").SequenceEqual(_openedLocations) ||
             _folderExclusionEditors.Values.Any(editor => !string.IsNullOrWhiteSpace(editor.Item3.Text)));

        public IEnumerable<Control> EscapeTargets => IsComparison
            ? [_comparisonTreemap, _comparisonSunburst, _comparisonRows]
            : [_treemap, _sunburst, _list];

        /// <summary>
        /// Reference comparison: only this view's own two query boxes count.
        /// </summary>
        public bool IsQuery(TextBox box) => box == _query || box == _comparisonQuery;

        /// <summary>
        /// The selectors, the hidden chart host in row 1 of panel, and two 260-high charts are
        /// restored from Model.ComparisonView and handed together to one ComparisonChartController.
        /// That controller does the loading and the row handling.
        /// </summary>
        private void AddComparisonCharts(StackPanel heading, ListBox rows, Grid panel)
        {
            var saved = Model.ComparisonView;
            // Both indexes are cast to and from AnalysisComparisonChartMode, so the item order
            // must stay in step with that enum's values.
            ComboBox mode = new()
            {
                ItemsSource = new[] { "Table", "Treemap + table", "Sunburst + table" },
                SelectedIndex = (int)saved.Chart,
                MinWidth = 160
            }, side = new()
                {
                    ItemsSource = new[] { "Current observed amounts", "Previous observed amounts (includes removed)" },
                    SelectedIndex = saved.PreviousChart ? 1 : 0,
                    MinWidth = 190
                };
            AutomationProperties.SetName(mode, "Comparison chart");
            AutomationProperties.SetName(side, "Comparison chart side");
            WrapPanel choices = new()
            { ItemSpacing = 8, LineSpacing = 6, Children = { mode, side } };
            heading.Children.Add(choices);
            StackPanel host = _comparisonChartHost = new()
            { Spacing = 6, Margin = new(10, 4), IsVisible = false };
            Grid.SetRow(host, 1);
            panel.Children.Add(host);
            TextBlock caption = SessionText("");
            AutomationProperties.SetLiveSetting(caption, AutomationLiveSetting.Polite);
            WrapPanel navigation = new() { ItemSpacing = 8, LineSpacing = 6 };
            _comparisonTreemap = new() { Height = 260 };
            _comparisonSunburst = new() { Height = 260 };
            // Only the treemap and sunburst modes scroll. Any other mode leaves the view where it
            // is. The button starts hidden and is passed to the controller along with the other
            // parts.
            Button reveal = DiskSpaceWindow.ActionButton("Show selected chart", () =>
            {
                switch ((AnalysisComparisonChartMode)mode.SelectedIndex)
                {
                    case AnalysisComparisonChartMode.Treemap:
                        _comparisonTreemap?.BringIntoView();
                        break;
                    case AnalysisComparisonChartMode.Sunburst:
                        _comparisonSunburst?.BringIntoView();
                        break;
                }
            }, "Scroll to the selected recorded chart. The complete table remains below it.");
            reveal.IsVisible = false;
            choices.Children.Add(reveal);
            AnalysisColorLegend legend = new();
            host.Children.Add(caption);
            host.Children.Add(navigation);
            host.Children.Add(_comparisonTreemap);
            host.Children.Add(_comparisonSunburst);
            host.Children.Add(legend);
            ComparisonChartController chartView = new(this, host, mode, saved.ChartScope, _comparisonTreemap,
                _comparisonSunburst, null, legend, caption, navigation, rows, side, reveal, true, saved);
            // These locals are shared by the Activated handlers of both charts, so a repeat
            // activation from either chart is dropped rather than loaded again.
            string? initialScope = saved.ChartScope, initialFocus = null;
            bool initial = true;
            Action<bool>? interactionChanged = null;
            foreach (AnalysisChartControl chart in new AnalysisChartControl[]
                     { _comparisonTreemap, _comparisonSunburst })
            {
                chart.Activated += (path, _, explicitFocus) =>
                {
                    // The scope is the activated path's parent in the loaded chart data, or the
                    // path itself when there is no data or no parent.
                    string scope = _comparisonChartData?.ParentOf(path) ?? path;
                    // An explicit focus, or the very first activation, counts as drilling and is
                    // skipped only if both scope and focus repeat. Any other activation is skipped
                    // whenever the scope repeats. Example: the saved scope is "/a" and the first
                    // activation is "/a/b". It is drilling, initialFocus is still null, so it
                    // loads and initial turns false.
                    bool drilling = explicitFocus || initial;
                    if (drilling ? initialScope == scope && initialFocus == path
                        : initialScope == scope)
                        return;
                    initialScope = scope;
                    initialFocus = path;
                    initial = false;
                    chartView.Activate(path, false, drilling);
                };
                // ??= creates the SetBusy delegate once, so both charts subscribe the same
                // instance.
                chart.InteractionChanged +=
                    interactionChanged ??= chartView.SetBusy;
            }
            // While a chart job runs and a chart mode is chosen, a row change is not applied. The
            // view is marked unapplied instead, and through RefreshComparisonPersistence that
            // disables save and both exports.
            rows.SelectionChanged += (_, e) =>
            {
                if (_comparisonChartCancel is not null &&
                    mode.SelectedIndex != (int)AnalysisComparisonChartMode.None)
                {
                    _comparisonChartUnapplied = true;
                    Model.SetStatus("Stop the selected chart to change comparison rows; the final applied view is still " +
                        "shown below, and interrupted work is not kept.");
                    RefreshComparisonPersistence();
                }
                else chartView.OnRowSelected(null, e);
            };
            // Serialized so that fast mode switches cannot run persistence writes at the same
            // time.
            mode.SelectionChanged += (_, _) => chartView.Load();
            side.SelectionChanged += (_, _) => chartView.Load();
            // Table needs no chart work, so the initial load runs only for a saved chart mode.
            if (saved.Chart != AnalysisComparisonChartMode.None) chartView.Load();
        }

        /// <summary>
        /// Bumping the generation lets work tagged with an older generation be told apart after the
        /// charts are dropped. Both blocking flags are cleared here, and the chart controls, data
        /// and host fields become null. The metric job is canceled only once the view is disposed.
        /// </summary>
        private void RetireComparisonChart()
        {
            _comparisonChartCancel?.Cancel();
            _comparisonChartGeneration++;
            _comparisonChartBusy = _comparisonChartUnapplied = false;
            _comparisonTreemap?.Clear();
            _comparisonSunburst?.Clear();
            _comparisonChartData?.Dispose();
            _comparisonChartData = null;
            _comparisonTreemap = null;
            _comparisonSunburst = null;
            _comparisonChartHost = null;
            if (_disposed) _comparisonMetricCancel?.Cancel();
        }

        /// <summary>
        /// The guards are the same conditions that disable the export buttons, so a stale click
        /// does nothing. Without history services there is nowhere to export.
        /// </summary>
        private async Task ExportComparisonReportAsync()
        {
            if (_disposed || _persistenceBusy || _comparisonChartBusy ||
                _comparisonChartUnapplied || !Model.CanExportComparison ||
                _actualWork.HasUnconfirmedClose) return;
            var services = Model.HistoryServices; if (services is null) return;
            using var enter = _actualWork.Enter();
            // Cancels if either the model's history lifetime or the window's indexed lifetime
            // ends.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(
                Model.HistoryLifetime, _window._indexedLifetime.Token);
            _persistenceBusy = true; RefreshComparisonPersistence();
            try
            {
                AnalysisCapturedComparisonBundle bundle;
                // The inner finally disposes the bundle before this using block releases the
                // capture it was built from.
                using (LanteZo.App.ViewModels.DiskSpaceViewModel.ComparisonCapture captured =
                           Model.CaptureComparison(forExport: true))
                {
                    AnalysisSnapshot previousSnapshot = captured.Previous.Snapshot,
                        currentSnapshot = captured.Current.Snapshot;
                    bundle = AnalysisCapturedComparisonBundle.Capture(services.Io,
                        captured.Previous, captured.Current, captured.View, captured.Roots,
                        captured.PreviousLabel, captured.PreviousRootIds, captured.CurrentRootIds);
                    try
                    {
                        string observation = "Previous: " + DiskSpaceWindow.ExportObservation(previousSnapshot.Identity,
                                previousSnapshot.Coverage, previousSnapshot.Taint) + "\nCurrent: " +
                            DiskSpaceWindow.ExportObservation(currentSnapshot.Identity,
                                currentSnapshot.Coverage, currentSnapshot.Taint);
                        var options = new DiskSpaceWindow.ReportOptions(AnalysisReportFormat.Markdown,
                            AnalysisReportScope.InventoryAndAnalysis, RedactPaths: false)
                        { ComparisonBundle = true };
                        // The window's inventory export is given a callback that writes the
                        // captured bundle into the reviewed folder under the chosen report name. A
                        // null result leaves the status untouched.
                        string? output = await _window.ExportExternalInventoryAsync(services,
                            observation, cancel.Token,
                            (prepared, folder, reportName, token) => prepared.ExportComparisonAsync(
                                bundle, folder, reportName, token),
                            _actualWork.RecordUnconfirmedClose, options);
                        if (!_disposed && output is not null) Model.SetStatus(output);
                    }
                    finally { if (bundle is not null) await bundle.DisposeAsync(); }
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                if (!_disposed)
                    Model.SetStatus("Comparison export canceled. No successful full output is claimed.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                InvalidOperationException or ArgumentException or NotSupportedException or
                AggregateException or OverflowException or FormatException)
            {
                // An unconfirmed close keeps both exports disabled through HasUnconfirmedClose,
                // because output or release may be half done. Exception types outside this filter
                // propagate to the caller.
                _actualWork.RecordUnconfirmedClose(error);
                if (!_disposed)
                    Model.SetStatus("Comparison export or captured-data release failed; inspect any existing output " +
                        "before retrying: " + AnalysisNames.Display(error.Message, 600, false));
            }
            finally
            {
                // The refresh re-enables the controls; it is skipped on a disposed view.
                _persistenceBusy = false; if (!_disposed) RefreshComparisonPersistence();
            }
        }

        /// <summary>
        /// Backs the "Export comparison bundle…" button. It uses the same guards, linked
        /// cancellation, capture and disposal order as the report export above, but reads the
        /// snapshots after the bundle is captured.
        /// </summary>
        private async Task ExportComparisonBundleAsync()
        {
            if (_disposed || _persistenceBusy || _comparisonChartBusy ||
                _comparisonChartUnapplied || !Model.CanExportComparison ||
                _actualWork.HasUnconfirmedClose) return;
            var services = Model.HistoryServices; if (services is null) return;
            using var enter = _actualWork.Enter();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(
                Model.HistoryLifetime, _window._indexedLifetime.Token);
            _persistenceBusy = true; RefreshComparisonPersistence();
            try
            {
                AnalysisCapturedComparisonBundle bundle;
                using (LanteZo.App.ViewModels.DiskSpaceViewModel.ComparisonCapture captured =
                           Model.CaptureComparison(forExport: true))
                {
                    bundle = AnalysisCapturedComparisonBundle.Capture(services.Io,
                        captured.Previous, captured.Current, captured.View, captured.Roots,
                        captured.PreviousLabel, captured.PreviousRootIds, captured.CurrentRootIds);
                    try
                    {
                        AnalysisSnapshot previousSnapshot = captured.Previous.Snapshot,
                            currentSnapshot = captured.Current.Snapshot;
                        string observation = "Previous: " + DiskSpaceWindow.ExportObservation(previousSnapshot.Identity,
                                previousSnapshot.Coverage, previousSnapshot.Taint) + "\nCurrent: " +
                            DiskSpaceWindow.ExportObservation(currentSnapshot.Identity,
                                currentSnapshot.Coverage, currentSnapshot.Taint);
                        var options = new DiskSpaceWindow.ReportOptions(AnalysisReportFormat.Markdown,
                            AnalysisReportScope.InventoryAndAnalysis, RedactPaths: false)
                        { ComparisonBundle = true };
                        string? output = await _window.ExportExternalInventoryAsync(services,
                                observation, cancel.Token,
                                (prepared, folder, reportName, token) => prepared.ExportComparisonAsync(
                                    bundle, folder, reportName, token),
                                _actualWork.RecordUnconfirmedClose, options)
                            ;
                        if (!_disposed && output is not null) Model.SetStatus(output);
                    }
                    finally { if (bundle is not null) await bundle.DisposeAsync(); }
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                if (!_disposed) Model.SetStatus("Comparison export canceled. No successful full output is claimed.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                InvalidOperationException or ArgumentException or NotSupportedException or
                AggregateException or OverflowException or FormatException)
            {
                // As in the report export, this failure blocks further exports until the
                // unconfirmed close is resolved.
                _actualWork.RecordUnconfirmedClose(error);
                if (!_disposed)
                    Model.SetStatus("Comparison export or captured-data release failed; inspect any existing output " +
                        "before retrying: " + AnalysisNames.Display(error.Message, 600, false));
            }
            finally
            {
                _persistenceBusy = false; if (!_disposed) RefreshComparisonPersistence();
            }
        }

        /// <summary>
        /// Passes only the previous and current root lists to the window's mapping review.
        /// </summary>
        private Task<ImmutableDictionary<string, string>?> ReviewRootMappingAsync(LanteZo.App.ViewModels.DiskSpaceViewModel.ComparisonInputs inputs) =>
            _window.ReviewRootMappingAsync(inputs.PreviousRoots, inputs.CurrentRoots);

        /// <summary>
        /// Both export buttons show only when history services exist. The save button is always
        /// added. The status line first names an opened saved comparison, shortened for display to
        /// 240 characters, or else shows the model status.
        /// </summary>
        private void AddComparisonPersistence(StackPanel footer)
        {
            _comparisonSave = DiskSpaceWindow.ActionButton("Save comparison…",
                () => _ = SaveComparisonAsync(), "Save both captured inventories and applied metric, query, " +
                "ranking, focus and chart settings in one private comparison bundle. Source files are not opened.");
            _comparisonPersistenceStatus = SessionText(Model.SavedComparisonName is { } saved
                ? "Opened " + AnalysisNames.Display(saved, 240, false) + ". Captured inputs remain disconnected."
                : Model.Status);
            AutomationProperties.SetAutomationId(_comparisonPersistenceStatus, "Comparison storage status");
            AutomationProperties.SetLiveSetting(_comparisonPersistenceStatus, AutomationLiveSetting.Polite);
            _comparisonExport = DiskSpaceWindow.ActionButton("Export comparison bundle…",
                () => _ = ExportComparisonBundleAsync(), "Export both complete captured inventories " +
                "and applied comparison settings to a reviewed local folder. Exact raw names and locations " +
                "are included; source files are not opened.");
            _comparisonExport.IsVisible = Model.HistoryServices is not null;
            _comparisonReportExport = DiskSpaceWindow.ActionButton("Export comparison report…",
                () => _ = ExportComparisonAsync(), "Export the captured comparison as Markdown, " +
                "inert HTML, spreadsheet-safe CSV, or the selected chart as PNG/SVG. Review its " +
                "scope and path omission before choosing a destination.");
            _comparisonReportExport.IsVisible = Model.HistoryServices is not null;
            footer.Children.Add(_comparisonSave);
            footer.Children.Add(_comparisonExport);
            footer.Children.Add(_comparisonReportExport);
            footer.Children.Add(_comparisonPersistenceStatus);
            RefreshComparisonPersistence();
        }

        /// <summary>
        /// _openComparison is offered with a refusal reason: the busy message while persistence
        /// runs, otherwise the model's private storage refusal. Save ignores HasUnconfirmedClose
        /// and blocks only on busy or unapplied state. Each refresh overwrites the status text with
        /// Model.Status.
        /// </summary>
        private void RefreshComparisonPersistence()
        {
            DiskSpaceWindow.Offer(_openComparison, _persistenceBusy
                ? DiskSpaceWindow.PersistenceBusy : Model.PrivateStorageRefusal);
            if (_comparisonExport is not null)
                _comparisonExport.IsEnabled = Model.CanExportComparison && !_persistenceBusy &&
                    !_comparisonChartBusy && !_comparisonChartUnapplied &&
                    !_actualWork.HasUnconfirmedClose;
            if (_comparisonReportExport is not null)
                _comparisonReportExport.IsEnabled = Model.CanExportComparison && !_persistenceBusy &&
                    !_comparisonChartBusy && !_comparisonChartUnapplied &&
                    !_actualWork.HasUnconfirmedClose;
            if (_comparisonSave is not null)
            {
                _comparisonSave.IsEnabled = Model.CanSaveComparison && !_persistenceBusy &&
                    !_comparisonChartBusy && !_comparisonChartUnapplied;
                // The tooltip explains an unapplied chart view, since that is the one disabling
                // cause the user can act on directly.
                ToolTip.SetTip(_comparisonSave, new RichTip("Save comparison", null,
                    _comparisonChartUnapplied
                        ? "Wait for the selected chart to finish, or choose Table before saving the applied comparison view."
                        : "Save both captured inventories and the applied comparison settings privately. Unapplied query edits are not saved."));
            }
            if (_comparisonPersistenceStatus is not null)
                _comparisonPersistenceStatus.Text = Model.Status;
        }

        private async Task SaveComparisonAsync()
        {
            // Busy is set before the prompt, so other persistence actions stay disabled while the
            // name is being entered.
            if (_disposed || _persistenceBusy) return;
            _persistenceBusy = true; RefreshComparisonPersistence();
            using var work = _actualWork.Enter();
            try
            {
                // An already-opened comparison is offered under its stored name. Otherwise the
                // default uses the local time as yyyy-MM-dd HH-mm, with a hyphen instead of a colon
                // so the name stays a valid filename.
                string name = Model.SavedComparisonName is { } saved
                    ? saved
                    : DateTime.Now.ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture) +
                        " comparison.fcdsc";
                // Each entry is checked by ComparisonNameError. A canceled prompt returns null and
                // leaves without any status change.
                string? entered = await _window.TextPromptAsync("Save comparison", name,
                    "Save captured comparison", "Save", ComparisonNameError,
                    placeholder: "Spring cleanup comparison");
                if (_disposed || entered is null) return;
                // FormatException is not in this filter, unlike the exports, so it would reach the
                // caller.
                await Model.SaveComparisonNewAsync(entered);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                InvalidOperationException or ArgumentException or NotSupportedException or
                AggregateException or OverflowException)
            {
                if (!_disposed) Model.SetStatus("Could not save this comparison privately: " +
                    AnalysisNames.Display(error.Message, 500, false));
            }
            finally
            {
                _persistenceBusy = false; if (!_disposed) RefreshComparisonPersistence();
            }
        }

        private async Task OpenComparisonSavedAsync()
        {
            // Chosen before busy is set. Declining leaves everything untouched.
            if (_disposed || _persistenceBusy || await ChooseSavedComparisonAsync() is not { } selected) return;
            _persistenceBusy = true; RefreshComparisonPersistence();
            using var work = _actualWork.Enter();
            try
            {
                // The saved comparison opens in a tab of its own; this view is left as it is.
                if (!_window.CanAddSession) { _window.ExplainSessionLimit(); return; }
                // The new session is tied to the window's indexed lifetime, not to this view's
                // history lifetime.
                _window.AddSession(await Model.OpenSavedComparisonAsync(selected, _window._indexedLifetime.Token));
                if (!_disposed) Model.SetStatus("Opened " + AnalysisNames.Display(selected, 240, false) + " in a new tab.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                InvalidOperationException or ArgumentException or NotSupportedException or
                AggregateException or OverflowException)
            {
                if (!_disposed) Model.SetStatus("Could not open this comparison privately: " +
                    AnalysisNames.Display(error.Message, 500, false));
            }
            finally
            {
                // This refreshes the whole view rather than only the persistence controls.
                _persistenceBusy = false; if (!_disposed) Refresh();
            }
        }

        /// <summary>
        /// Returns null for an accepted name and treats null input as empty. Any ArgumentException
        /// from validation maps to one fixed hint.
        /// </summary>
        private static string? ComparisonNameError(string value)
        {
            try
            {
                AnalysisPrivateInventoryStore.ValidateComparisonName(value ?? "");
                return null;
            }
            catch (ArgumentException)
            {
                return "Use a portable filename ending in .fcdsc (up to 120 characters).";
            }
        }

        /// <summary>
        /// While a scan is running, the phase wins and warning stays false. Otherwise a freshness
        /// prefix, if any, is joined to the completeness reading. Example: a complete scope with 3
        /// unread branches, a Changed source and compact false gives "Source changed · showing what
        /// was recorded · This folder complete · 3 folders elsewhere unread", with warning true.
        /// </summary>
        private string CoverageReading(AnalysisTree tree, bool compact, out bool warning)
        {
            warning = false;
            if (Model.Running)
                return (Model.Phase is AnalysisPhase.Pausing or AnalysisPhase.Paused ? "Paused"
                           : Model.Phase == AnalysisPhase.Refreshing ? "Refreshing"
                           : "Scanning") + " · results so far";
            (bool complete, int unreadHere, int branches, AnalysisPartialCapture? capture) =
                Model.ScopeCoverage();
            // NeedsCheck reads the same in both compact and full form.
            string? stale = tree.Snapshot.Freshness switch
            {
                AnalysisFreshness.Unavailable => compact ? "Source unavailable"
                    : "Source unavailable · showing what was recorded",
                AnalysisFreshness.Changed => compact ? "Source changed"
                    : "Source changed · showing what was recorded",
                AnalysisFreshness.NeedsCheck => "Results may be stale",
                _ => null
            };
            string reading = complete
                ? branches == 0 ? "Complete"
                : "This folder complete · " + Folders(branches) + " elsewhere unread"
                : capture switch
                {
                    AnalysisPartialCapture.Stopped => compact ? "Stopped · partial" : "Stopped · partial results",
                    AnalysisPartialCapture.Failed => compact ? "Failed · partial" : "Scan failed · partial results",
                    AnalysisPartialCapture.CoverageUnknown => compact ? "Coverage unknown"
                        : "Partial results · which folders were read is unknown",
                    AnalysisPartialCapture.Preview => compact ? "Preview · partial" : "Bounded preview · partial results",
                    _ when unreadHere > 0 => "Partial · " + Folders(unreadHere) + " here couldn't be read",
                    _ => compact ? "Partial results"
                        : "Partial results · some contents were not read"
                };
            // Warns when the scope is incomplete or the source may be stale.
            warning = !complete || stale is not null;
            return stale is null ? reading : stale + " · " + reading;

            // One gets the singular; other counts use current-culture grouping, so 1234 reads
            // "1,234 folders" in an English culture.
            static string Folders(int count) => count == 1 ? "1 folder"
                : count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " folders";
        }
    }
}
