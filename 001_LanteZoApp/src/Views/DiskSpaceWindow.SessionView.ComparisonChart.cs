/*
 * Runs comparison queries against recorded observations and builds the comparison detail and chart
 * views for an analysis session. A query call captures its control values, cancels any earlier
 * query and tags itself with a generation number. When its result arrives, it is published only if
 * no newer call has started; a stale result is disposed instead. ComparisonChartController renders
 * a treemap or sunburst from the chart data stored on its owner. Load either reuses that data or
 * cancels the running build and starts a new one. Render, Activate and OnRowSelected keep chart
 * scope, chart focus and table selection in step. The owner fields _comparisonChartData,
 * _comparisonChartGeneration, _comparisonChartCancel and _comparisonChartWork are shared between
 * the owner and the controller.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.ViewModels;
using LanteZo.Core.Archives;
using LanteZo.Core.Analysis;
using LanteZo.Core.Platform;
using LanteZo.App.Controls.DiskSpace;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView :
        Grid,
        IAnalysisSessionView,
        IDisposable
    {
        /// <summary>Applies the query controls to the recorded comparison observations.</summary>
        private async Task ApplyComparisonQueryAsync(
            Button apply,
            Border growth,
            LanteZo.Core.Analysis.AnalysisComparisonResult comparison,
            TextBox query,
            CheckBox sensitive,
            ComboBox querySide,
            TextBlock queryError,
            CheckBox unknown,
            ComboBox status,
            ComboBox sort,
            Action refreshRows,
            Action refreshApplyState,
            bool growthPreset)
        {
            // Apply is disabled while a query runs, so this guard also stops a second click from
            // re-entering before the first call finishes.
            if (_disposed || !apply.IsEnabled) return;
            // The work scope stays held until the method returns, including every early return and
            // exception path.
            using var work = _actualWork.Enter();
            // Cancelling the earlier token lets only the newest query publish; the older call sees
            // its token cancelled after its await.
            _comparisonQueryCancel?.Cancel();
            using var cancel = new CancellationTokenSource();
            _comparisonQueryCancel = cancel;
            // Each call takes the next generation. For example, call A gets 3 and call B gets 4;
            // when A's result returns, 3 != 4, so A discards its result.
            var generation = ++_comparisonQueryGeneration;
            apply.IsEnabled = false;
            // Growth insights stay unavailable during the query; the finally block restores them
            // from Model.ComparisonReady.
            SetGrowthInsightAvailability(growth, comparison.Compatibility, false);
            // The control values are captured before the await so they can be compared with the
            // live controls afterwards, which detects edits made while the query ran.
            var text = query.Text ?? "";
            var caseSensitive = sensitive.IsChecked == true;
            // This cast depends on the side combo items being in the same order as
            // AnalysisComparisonSide.
            var side = (AnalysisComparisonSide)querySide.SelectedIndex;
            queryError.Text = "Applying query to recorded observations…";
            try
            {
                try
                {
                    var result = await Model.QueryComparisonAsync(text, caseSensitive, side, cancel.Token);
                    // A superseded or cancelled result is still owned by this call, so it is
                    // disposed here rather than leaked.
                    if (_disposed || cancel.IsCancellationRequested || generation != _comparisonQueryGeneration)
                    {
                        result.Dispose();
                        return;
                    }
                    // The old result is kept until refreshRows has rebuilt the rows from the new
                    // one; only then is it disposed.
                    var previous = _comparisonQueryResult;
                    _comparisonQueryResult = result;
                    // ShowUnknown is reset in the model and the checkbox is unchecked, so the view
                    // state and the control agree.
                    Model.SetComparisonView(Model.ComparisonView with { Query = text, CaseSensitive = caseSensitive, QuerySide = side, ShowUnknown = false });
                    unknown.IsChecked = false;
                    // The unknown toggle appears only when the new result has unknown entries.
                    unknown.IsVisible = !result.Unknown.IsEmpty;
                    if (growthPreset)
                    {
                        status.SelectedIndex = 1;
                        sort.SelectedIndex = 0;
                    }
                    // If any query control differs from the captured values, the message says the
                    // older values were applied instead of claiming success.
                    queryError.Text = query.Text != text || (sensitive.IsChecked == true) != caseSensitive || querySide.SelectedIndex != (int)side
                        ? "Query controls changed during work. The previous controls were applied; choose Apply to update."
                        : "Applied query: " + (string.IsNullOrWhiteSpace(text) ? "All observations" : AnalysisNames.Display(text, 8192, false));
                    refreshRows();
                    previous?.Dispose();
                }
                catch (OperationCanceledException)
                {
                    // Only the latest generation writes a message, so a call that was cancelled
                    // because a newer one started leaves the newer call's text alone.
                    if (!_disposed && generation == _comparisonQueryGeneration)
                        queryError.Text = "Query canceled. The last applied rows remain visible.";
                }
                catch (Exception ex) when (ex is FormatException or OverflowException or InvalidOperationException or InvalidDataException)
                {
                    if (!_disposed && generation == _comparisonQueryGeneration)
                        queryError.Text = "Filter not applied. " + AnalysisNames.Display(ex.Message, 400, false);
                }
            }
            finally
            {
                // A newer call may already have replaced the shared source, so it is cleared only
                // if it is still this call's; the using statement disposes this source afterwards.
                if (_comparisonQueryCancel == cancel) _comparisonQueryCancel = null;
                // After disposal the controls are left untouched.
                if (!_disposed)
                {
                    apply.IsEnabled = true;
                    SetGrowthInsightAvailability(growth, comparison.Compatibility, Model.ComparisonReady);
                    refreshApplyState();
                }
            }
        }

        /// <summary>
        /// Returns false when FocusNode is 0, which means no focus. Otherwise it checks the
        /// Previous or Current entity, chosen by PreviousFocus, for the node. For example,
        /// FocusNode 42 with PreviousFocus false and Current.NodeIds {42, 57} gives true; a null
        /// Current gives false.
        /// </summary>
        internal static bool IsAnchorFocusRow(LanteZo.Core.Analysis.AnalysisComparisonRow row, LanteZo.Core.Analysis.AnalysisComparisonView anchor)
        {
            if (anchor.FocusNode != 0UL)
            {
                var entity = anchor.PreviousFocus ? row.Previous : row.Current;
                return entity != null && entity.NodeIds.Contains(anchor.FocusNode);
            }
            return false;
        }

        /// <summary>
        /// A null entity adds only the heading line. Otherwise the method adds the modified time,
        /// the path count, a path list and a copy button for the selected path.
        /// </summary>
        private void AddComparisonEntity(string title, LanteZo.Core.Analysis.AnalysisComparisonResult comparison, LanteZo.Core.Analysis.AnalysisComparisonEntity? entity, StackPanel body)
        {
            var empty = entity is null;
            body.Children.Add(SessionText($"{title}: {(empty ? "No comparable observed entry" : ComparisonValue(entity!.Value, comparison.Metric, false))}", 16));
            if (empty) return;
            // The count uses N0 formatting and a singular noun only when there is exactly one
            // path.
            body.Children.Add(SessionText(
                $"Observed modified time: {(entity.ModifiedUtc is { } time ? DiskSpaceViewModel.LocalTime(time) : "Unknown")} · {entity.Paths.Length:N0} {(entity.Paths.Length == 1 ? "path" : "paths")}",
                null));
            var paths = new ListBox
            {
                ItemsSource = entity.Paths,
                MaxHeight = 180,
                MinHeight = 60,
                ItemTemplate = new FuncDataTemplate<string>((path, _) => SessionText(path ?? "", null), false)
            };
            AutomationProperties.SetName(paths, $"{title} observed paths");
            body.Children.Add(paths);
            var copyPath = ActionButton($"Copy displayed {title} path", () =>
            {
                // Copying needs a selected string that CanCopyDisplayedComparisonPath accepts; the
                // copied text is the path as displayed.
                if (paths.SelectedItem is string displayed && CanCopyDisplayedComparisonPath(displayed))
                    CopyCapturedTextAsync((displayed, ""), "the " + title.ToLowerInvariant() + " path");
            }, "Select an observed path to copy its displayed text, including any filename escapes.");
            ToolTip.SetShowOnDisabled(copyPath, true);
            // The button starts in its no-selection state; the SelectionChanged handler below
            // updates it afterwards.
            UpdateComparisonPathCopy(copyPath, null, true);
            paths.SelectionChanged += (_, _) => UpdateComparisonPathCopy(copyPath, paths.SelectedItem as string, true);
            // This runs after the handler is attached, so auto-selecting a single path also
            // enables its copy button.
            if (entity.Paths.Length == 1) paths.SelectedIndex = 0;
            body.Children.Add(copyPath);
        }

        private Control BasisItem(string? basis, INameScope _) => SessionText(basis ?? "", null);

        private void CopyEntryDetails(string description) => CopyCapturedTextAsync((description, ""), "the entry's details");

        /// <summary>
        /// Acts only on a real selection (index 0 or more) that differs from the current metric.
        /// The combo is disabled while the metric is applied, and the returned task is deliberately
        /// not awaited. The index cast assumes the items follow AnalysisMetric's order.
        /// </summary>
        private void OnComparisonMetricSelected(ComboBox metric, AnalysisMetric selected)
        {
            if (metric.SelectedIndex >= 0 && metric.SelectedIndex != (int)selected)
            {
                metric.IsEnabled = false;
                _ = ApplyComparisonMetricAsync((AnalysisMetric)metric.SelectedIndex);
            }
        }

        /// <summary>Builds the comparison chart only after its visible controller is selected.</summary>
        internal sealed class ComparisonChartController
        {
            /// <summary>
            /// Scope key for the top of the hierarchy; Up is disabled when the scope equals it.
            /// </summary>
            private const string RootScope = "scope";

            private readonly SessionView _owner;
            private readonly StackPanel _host;
            private readonly ComboBox _mode;
            private readonly TreemapControl _treemap;
            private readonly SunburstControl _sunburst;
            private readonly AnalysisColorLegend _legend;
            private readonly TextBlock _caption;
            private readonly WrapPanel _navigation;
            private readonly ListBox _rows;
            private readonly ComboBox _side;
            private readonly Control _reveal;
            /// <summary>
            /// Saved view whose ChartScope is restored only on the first Load.
            /// </summary>
            private readonly LanteZo.Core.Analysis.AnalysisComparisonView _saved;
            private string _scope;
            private string? _focus;
            /// <summary>
            /// True until the first Load, which consumes the saved scope.
            /// </summary>
            private bool _initial;

            internal ComparisonChartController(SessionView owner, StackPanel host, ComboBox mode, string scope, TreemapControl treemap, SunburstControl sunburst, string? focus, AnalysisColorLegend legend, TextBlock caption, WrapPanel navigation, ListBox rows, ComboBox side, Control reveal, bool initial, LanteZo.Core.Analysis.AnalysisComparisonView saved)
            {
                _owner = owner;
                _host = host;
                _mode = mode;
                _scope = scope;
                _treemap = treemap;
                _sunburst = sunburst;
                _focus = focus;
                _legend = legend;
                _caption = caption;
                _navigation = navigation;
                _rows = rows;
                _side = side;
                _reveal = reveal;
                _initial = initial;
                _saved = saved;
            }

            internal string Scope => _scope;
            internal string? Focus { set => _focus = value; }
            internal ListBox Rows => _rows;
            internal TextBlock Caption => _caption;

            /// <summary>
            /// Returns without rendering if the owner is disposed, comparison data is not ready, or
            /// the owner's chart host is no longer this controller's host, which makes this
            /// controller stale. Otherwise it stores mode, side and scope in the model and clears
            /// the unapplied flag.
            /// </summary>
            internal void Render()
            {
                if (_owner._disposed || !_owner.Model.ComparisonReady || _owner._comparisonChartHost != _host) return;
                var data = _owner._comparisonChartData;
                if (data is null) return;
                _owner.Model.SetComparisonView(_owner.Model.ComparisonView with { Chart = (AnalysisComparisonChartMode)_mode.SelectedIndex, PreviousChart = data.Previous, ChartScope = _scope });
                _owner._comparisonChartUnapplied = false;
                // Mode index 1 shows the treemap and index 2 the sunburst; index 0 hides both.
                _treemap.IsVisible = _mode.SelectedIndex == 1;
                _sunburst.IsVisible = _mode.SelectedIndex == 2;
                // Both charts get the same view even when one is hidden, so switching mode needs
                // no reload.
                foreach (AnalysisChartControl chart in new AnalysisChartControl[] { _treemap, _sunburst })
                    chart.SetView(data, _scope, _focus, ImmutableHashSet<ulong>.Empty, AnalysisColorDimension.Change);
                _legend.SetView(AnalysisColorDimension.Change, data.ObservedUtc);
                _caption.Text = $"{(data.Previous ? "Previous" : "Current")} recorded amounts · {ComparisonMetric(data.Metric)} · {data.NameOf(_scope)}. Full captured hierarchy; table filters apply to the table. Removed area is shown on Previous only.";
                // The navigation buttons are rebuilt on every render so their closures capture the
                // current data and scope.
                _navigation.Children.Clear();
                _navigation.Children.Add(ActionButton("All comparison locations", () =>
                {
                    _scope = RootScope;
                    _focus = null;
                    Render();
                }, "Show all locations on this recorded side."));
                var up = ActionButton("Up comparison chart", () =>
                {
                    // Moves up one level through ParentOf and clears focus before re-rendering.
                    _scope = data.ParentOf(_scope);
                    _focus = null;
                    Render();
                }, "Show the captured parent without opening a source.");
                up.IsEnabled = _scope != RootScope;
                _navigation.Children.Add(up);
                _navigation.Children.Add(ActionButton("Show comparison table", () => _rows.BringIntoView(),
                    "Scroll to the complete accounting table, including zero and unavailable amounts."));
            }

            /// <summary>
            /// Sets focus to key and selects the matching row only if the filtered table contains
            /// it. A drill on a non-explorable key opens the comparison dialog; a drill on an
            /// explorable key makes it the new scope.
            /// </summary>
            internal void Activate(string key, bool toggle, bool drill)
            {
                var data = _owner._comparisonChartData;
                if (data is null) return;
                _focus = key;
                var row = data.RowFor(key);
                if (row is not null)
                {
                    if (_rows.Items.Contains(row))
                    {
                        _rows.SelectedItem = row;
                        _rows.ScrollIntoView(row);
                    }
                    if (drill && !data.CanExplore(key))
                        _ = _owner.ShowComparisonDialogAsync(row);
                }
                if (drill && data.CanExplore(key))
                {
                    _scope = key;
                    _focus = null;
                }
                Render();
                // The hint is appended after Render, because Render rewrites the caption.
                var selected = data.RowFor(key);
                if (selected is not null && !_rows.Items.Contains(selected))
                    _caption.Text += " Selected entry is hidden by table filters; double-activate it to inspect, or clear filters to reveal it.";
            }

            /// <summary>
            /// The mode and side combos are disabled while active is true and enabled otherwise.
            /// </summary>
            internal void SetBusy(bool active) => _mode.IsEnabled = _side.IsEnabled = !active;

            internal void OnRowSelected(object? sender, SelectionChangedEventArgs e)
            {
                var data = _owner._comparisonChartData;
                if (data is null) return;
                // Focus follows the table selection; a selection that is not a comparison row
                // clears focus.
                _focus = _rows.SelectedItem is LanteZo.Core.Analysis.AnalysisComparisonRow row ? data.FocusKey(row) : null;
                Render();
            }

            /// <summary>
            /// Side index 1 means the previous recording. Mode 0 records no chart in the model and
            /// hides the host and the reveal control.
            /// </summary>
            internal void Load()
            {
                var previous = _side.SelectedIndex == 1;
                var selectedMode = _mode.SelectedIndex;
                var scope = _initial ? _saved.ChartScope : RootScope;
                _initial = false;
                if (selectedMode == 0)
                    _owner.Model.SetComparisonView(_owner.Model.ComparisonView with { Chart = AnalysisComparisonChartMode.None, PreviousChart = previous });
                _host.IsVisible = selectedMode > 0;
                _reveal.IsVisible = selectedMode > 0;
                // Existing data for the same side is reused: it is rendered and revealed with no
                // rebuild.
                if (selectedMode > 0 && _owner._comparisonChartData is { } ready && ready.Previous == previous)
                {
                    Render();
                    Reveal();
                    return;
                }
                _owner._comparisonChartCancel?.Cancel();
                // The new generation is passed to LoadComparisonChartAsync; Reveal also compares
                // against it to drop outdated posts.
                var generation = ++_owner._comparisonChartGeneration;
                _treemap.Clear();
                _sunburst.Clear();
                // The old data is disposed before the reference is cleared, so the charts never
                // keep a disposed hierarchy.
                _owner._comparisonChartData?.Dispose();
                _owner._comparisonChartData = null;
                if (selectedMode == 0)
                {
                    _owner._comparisonChartBusy = _owner._comparisonChartUnapplied = false;
                    _owner.RefreshComparisonPersistence();
                    return;
                }
                // Busy and unapplied stay true until the load's result is rendered; Render clears
                // unapplied.
                _owner._comparisonChartBusy = _owner._comparisonChartUnapplied = true;
                _owner.RefreshComparisonPersistence();
                _caption.Text = "Preparing recorded comparison hierarchy…";
                _scope = scope;
                _focus = null;
                // The previous load task is handed to the new load, which chains the two.
                var preceding = _owner._comparisonChartWork;
                _owner._comparisonChartWork = _owner.LoadComparisonChartAsync(this, preceding, generation, previous);
            }

            internal void Reveal()
            {
                var generation = _owner._comparisonChartGeneration;
                // Queued at Background priority so the scroll runs after higher-priority
                // dispatcher work. The captured generation drops the post if a new Load started or
                // the data is gone by then.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_owner._disposed || generation != _owner._comparisonChartGeneration || _owner._comparisonChartData is null || !_host.IsVisible) return;
                    // The sunburst is chosen for every mode other than 1.
                    Control chart = _mode.SelectedIndex != 1 ? _sunburst : _treemap;
                    chart.BringIntoView();
                }, DispatcherPriority.Background);
            }
        }
    }
}
