/*
 * Builds and tears down the comparison surface of a session view, which shows two captured disk
 * inventories side by side. ShowComparison hides the session's usual children and adds a new grid:
 * a heading with metric, totals, compatibility details and query controls, a list of comparison
 * rows, and a footer of actions. Local functions capture those controls and the comparison.
 * Cohort, order, uncertain-toggle and focus choices are written back through
 * Model.SetComparisonView, so a rebuilt view can restore them. ReleaseComparisonView cancels query
 * work, disposes the held query result and clears the fields, after which the surviving handlers
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
   private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
   {
      /// <summary>
      /// Reads saved view state first, builds every control from it, wires the handlers, adds the
      /// layout, fills the rows and finally restores the saved focus row.
      /// </summary>
      private void ShowComparison(AnalysisComparisonResult comparison)
      {
         // Taken as a snapshot because UpdateComparisonSurface replaces Model.ComparisonView
         // before the focus restore at the end of this method reads FocusNode.
         var savedView = Model.ComparisonView;
         // The restored query result becomes owned by this view; ClearComparisonQueryAsync and
         // ReleaseComparisonView dispose it.
         _comparisonQueryResult = Model.TakeRestoredComparisonQuery();
         // Existing children are hidden, not removed, and the new container is added alongside
         // them.
         foreach (Control child in Children) child.IsVisible = false;
         var heading = new StackPanel { Spacing = 7, Margin = new Thickness(10, 5) };
         _comparisonHeading = heading;
         heading.Children.Add(SessionText("Compare observations · " +
            ComparisonMetric(comparison.Metric), 20));
         heading.Children.Add(SessionText("Export captured comparison reports, the selected recorded chart, " +
             "or a complete machine bundle. Chart areas show one recorded side; growth colors describe observed differences."));
         heading.Children.Add(SessionText("Saved previous: " +
            AnalysisNames.Display(Model.ComparisonPreviousName ?? "", 240, false)));
         AddComparisonMetric(heading, comparison.Metric);
         var source = new StackPanel { Spacing = 7 };
         source.Children.Add(SessionText("Previous interval: " + Interval(
            Model.ComparisonPreviousIdentity) + "\nCurrent captured revision: " +
            Interval(Model.ComparisonCurrentIdentity)));
         // Compact figures (false) for display; the tooltip below repeats them with true for exact
         // amounts, and Summary reuses this same string when copying.
         var totals = "Previous: " + Number(comparison.PreviousTotals, false) + "\nCurrent: " +
            Number(comparison.CurrentTotals, false) + "\nObserved net change: " +
            ComparisonDelta(comparison.NetChange, comparison.Metric, false);
         var totalElement = SessionText(totals, 16);
         ToolTip.SetTip(totalElement, new RichTip("Exact amounts", null,
            "Previous: " + Number(comparison.PreviousTotals, true) + "\nCurrent: " +
            Number(comparison.CurrentTotals, true) + "\nObserved net change: " +
            ComparisonDelta(comparison.NetChange, comparison.Metric, true)));
         heading.Children.Add(totalElement);
         source.Children.Add(SessionText(string.Join("\n", comparison.Compatibility.Explanations)));
         // Structural wins over verified identity, which wins over path-based; for example, a
         // non-structural comparison with no verified identity and incomparable totals reads
         // "Path-based comparison · limited".
         var comparisonKind = Model.ComparisonIsStructural ? "Explicit structural comparison" :
            comparison.Compatibility.VerifiedIdentityContext ? "Recorded comparison" :
            "Path-based comparison";
         if (!comparison.Compatibility.ComparableTotals) comparisonKind += " · limited";
         var details = new Expander
         {
            Header = SessionText(comparisonKind + " · details and compatibility"),
            Content = source, IsExpanded = false
         };
         AutomationProperties.SetName(details, "Comparison observation details and compatibility");
         heading.Children.Add(details);
         if (comparison.Taint.HasFlag(AnalysisTaint.Privileged))
            heading.Children.Add(SessionText("Contains privileged-derived observations. Private handling remains required."));
         var list = new ListBox { MinHeight = 180, Focusable = true, SelectionMode = SelectionMode.Single };
         _comparisonRows = list;
         var count = SessionText("");
         AutomationProperties.SetLiveSetting(count, AutomationLiveSetting.Polite);
         // Item order must follow AnalysisComparisonCohort, since the index is cast to and from
         // that enum.
         var status = new ComboBox
         {
            MinWidth = 180,
            ItemsSource = new[] {
            "All observations", "Growing", "Shrinking", "Added", "Removed", "Moved", "Attribution",
            "Replaced", "Metadata changed", "No observed metadata change", "Unknown / previously unknown" },
            SelectedIndex = (int)savedView.Cohort
         };
         _comparisonStatus = status;
         // Item order must follow AnalysisComparisonOrder for the same reason.
         var sort = new ComboBox
         {
            MinWidth = 180,
            ItemsSource = new[] { "Absolute difference", "Relative change", "Current amount", "Path" },
            SelectedIndex = (int)savedView.Order
         };
         AutomationProperties.SetName(status, "Comparison status");
         AutomationProperties.SetName(sort, "Comparison sort");
         ToolTip.SetTip(status, new RichTip("Comparison status", null,
            "Show added, removed, grown, shrunk, moved, attribution or unknown observations. " +
            "Unknown coverage is never a zero baseline."));
         ToolTip.SetTip(sort, new RichTip("Comparison ranking", null,
            "Absolute difference is the default. Relative ranking is explicit; a zero or unknown " +
            "previous value has no percentage."));
         var filters = new StackPanel { Spacing = 7 };
         filters.Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 6,
            Children = { status, sort } });
         var query = new TextBox
         {
            Text = savedView.Query,
            Watermark = "e.g. delta>1MiB OR change:removed",
            MinWidth = 180, MaxLength = 8192,
            HorizontalAlignment = HorizontalAlignment.Stretch
         };
         _comparisonQuery = query;
         var querySide = new ComboBox
         {
            ItemsSource = new[] { "Current; Previous for removed rows", "Current observations",
               "Previous observations", "Either recorded side" },
            SelectedIndex = (int)savedView.QuerySide,
            MinWidth = 180
         };
         var sensitive = new CheckBox { Content = "Case sensitive", IsChecked = savedView.CaseSensitive };
         // On open this shows the restored query, trimmed for display to the same 8192 limit as
         // the text box, rather than an error.
         var queryError = SessionText(string.IsNullOrWhiteSpace(savedView.Query) ? "" :
            "Restored applied query: " + AnalysisNames.Display(
               savedView.Query, 8192, false));
         AutomationProperties.SetLiveSetting(queryError, AutomationLiveSetting.Assertive);
         // Shown only when a restored result carries a non-empty uncertain set.
         var unknown = new CheckBox { Content = "Inspect uncertain query matches",
            IsVisible = _comparisonQueryResult is { Unknown.IsEmpty: false },
            IsChecked = savedView.ShowUnknown };
         AutomationProperties.SetName(query, "Comparison query");
         AutomationProperties.SetName(querySide, "Comparison query side");
         AutomationProperties.SetName(unknown, "Inspect uncertain comparison matches");
         ToolTip.SetTip(query, new RichTip("Comparison query", null,
            "Use name/path/ext/type, size/allocated/delta, modified, root, state or change with " +
            "AND/OR/NOT. Paths are root-relative; dates use the selected side's recorded timezone. " +
            "A shared row matches when any recorded alias satisfies the complete expression; its " +
            "full amount and aliases remain together. Unknown predicates appear in the uncertain " +
            "cohort. Select one side when root IDs or labels differ."));
         AutomationProperties.SetHelpText(query,
            "Use name/path/ext/type, size/allocated/delta, modified, root, state or change with AND/OR/NOT. " +
            "Paths are root-relative; dates use the selected side's recorded timezone. A shared row matches when any " +
            "recorded alias satisfies the complete expression; its full amount and aliases remain together. Unknown " +
            "predicates appear in the uncertain cohort. Select one side when root IDs or labels differ.");
         var apply = new Button { Content = "Apply comparison query" };
         var growth = CreateGrowthInsight();
         ((Button)growth.Child).Click += async (_, _) => await OpenFreeSpaceInsightForCurrentComparison();
         SetGrowthInsightAvailability(growth, comparison.Compatibility,
            Model.ComparisonReady);
         heading.Children.Add(growth);
         // Passes false where the growth preset passes true; otherwise every trigger runs the same
         // apply call with the same controls.
         apply.Click += async (_, _) =>
         {
            await ApplyComparisonQueryAsync(apply, growth, comparison, query, sensitive, querySide, queryError,
               unknown, status, sort, UpdateComparisonSurface, UpdateActions, false);
         };
         query.KeyDown += async (_, event_) =>
         {
            // Only Enter applies; marking it handled keeps the key from going further.
            if (event_.Key != Key.Enter) return;
            event_.Handled = true;
            await ApplyComparisonQueryAsync(apply, growth, comparison, query, sensitive, querySide, queryError,
               unknown, status, sort, UpdateComparisonSurface, UpdateActions, false);
         };
         // Typing never runs a query; it only updates the unapplied-draft flag.
         query.TextChanged += (_, _) => UpdateActions();
         querySide.SelectionChanged += async (_, _) =>
         {
            // A side change re-runs the query only when there is query text to apply.
            if (!string.IsNullOrWhiteSpace(query.Text))
            {
               await ApplyComparisonQueryAsync(apply, growth, comparison, query, sensitive, querySide, queryError,
                  unknown, status, sort, UpdateComparisonSurface, UpdateActions, false);
            }
         };
         sensitive.IsCheckedChanged += async (_, _) =>
         {
            // Same rule for the case toggle: an empty query is not re-run.
            if (!string.IsNullOrWhiteSpace(query.Text))
            {
               await ApplyComparisonQueryAsync(apply, growth, comparison, query, sensitive, querySide, queryError,
                  unknown, status, sort, UpdateComparisonSurface, UpdateActions, false);
            }
         };
         filters.Children.Add(query);
         filters.Children.Add(new WrapPanel
         {
            ItemSpacing = 8, LineSpacing = 6,
            Children = {
            querySide, sensitive, apply, ActionButton("Clear comparison query",
               () => ClearComparisonQueryAsync(),
               "Remove the comparison query and uncertain cohort. The full-inventory totals and original accounting rows remain unchanged.") }
         });
         filters.Children.Add(unknown);
         filters.Children.Add(queryError);
         var filterDetails = new Expander
         {
            Header = SessionText("Filter and rank comparison rows"), Content = filters,
            IsExpanded = false
         };
         AutomationProperties.SetName(filterDetails, "Comparison query and ranking controls");
         heading.Children.Add(filterDetails);
         AutomationProperties.SetName(list, "Comparison rows");
         list.ItemTemplate = new FuncDataTemplate<AnalysisComparisonRow>((row, _) =>
         {
            // A recycled container is built again with no row.
            if (row is null) return null;
            var stack = new StackPanel { Spacing = 1 };
            // Removed rows have only a Previous side, so Current falls back to it; the first path
            // stands for all aliases, and the null-forgiving operator assumes every row has at
            // least one side.
            var path = new TextBlock { Text = (row.Current ?? row.Previous)!.Paths[0], TextTrimming = TextTrimming.CharacterEllipsis };
            var delta = new TextBlock { Text = ComparisonDelta(row.Delta, comparison.Metric, false),
               Foreground = Application.Current?.FindResource("LanteZo.Meter") as IBrush ?? new SolidColorBrush(Colors.DodgerBlue),
               TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(delta, new RichTip("Comparison summary", null,
               "Previous: " + (row.Previous == null ? "Unknown" : Number(row.Previous, true)) + "\nCurrent: " +
               (row.Current == null ? "Unknown" : Number(row.Current, true)) + "\nδ: " +
               ComparisonDelta(row.Delta, comparison.Metric, true) + "\nChange is not reclaimed space."));
            stack.Children.Add(path);
            stack.Children.Add(SessionText(ChangeLabel(row.Change) + " · observed change"));
            stack.Children.Add(delta);
            return stack;
         }, false);
         // Shared by ReplaceComparisonRows to stop a nested re-list while one is running.
         var updatingRows = false;
         // The growth preset reads the growing rows of the current side, by absolute difference.
         Task OpenFreeSpaceInsightForCurrentComparison()
         {
            // Does nothing while apply is disabled, the comparison is not ready, or values are not
            // comparable.
            if (!apply.IsEnabled || !Model.ComparisonReady || !comparison.Compatibility.ComparableValues) return Task.CompletedTask;
            query.Text = GrowthRecipeQuery;
            // Index 1 is "Current observations".
            querySide.SelectedIndex = 1;
            return ApplyComparisonQueryAsync(apply, growth, comparison, query, sensitive, querySide, queryError,
               unknown, status, sort, UpdateComparisonSurface, UpdateActions, true);
         }
         // Rows come from the applied query (its uncertain cohort when asked), else from the whole
         // comparison; the count always measures against the whole comparison.
         void UpdateComparisonSurface()
         {
            // Handlers outlive a rebuild; checking that _comparisonRows is still this list makes
            // closures over a released or replaced view return early.
            if (_disposed || !Model.ComparisonReady || !ReferenceEquals(_comparisonRows, list)) return;
            // Math.Max maps a cleared selection (-1) to the first enum value; the projection below
            // reads these values back from the model.
            Model.SetComparisonView(Model.ComparisonView with
            {
               Cohort = (AnalysisComparisonCohort)Math.Max(0, status.SelectedIndex),
               Order = (AnalysisComparisonOrder)Math.Max(0, sort.SelectedIndex),
               ShowUnknown = unknown.IsChecked == true
            });
            var applied = _comparisonQueryResult;
            // Example: with an applied query and the uncertain box checked, only applied.Unknown
            // is listed; with no applied query, all comparison.Rows are.
            IEnumerable<AnalysisComparisonRow> source = applied is not null
               ? unknown.IsChecked == true ? applied.Unknown : applied.Matches
               : comparison.Rows;
            var rows = AnalysisComparisonProjection.Apply(source, Model.ComparisonView.Cohort, Model.ComparisonView.Order).ToArray();
            var selected = list.SelectedItem as AnalysisComparisonRow;
            list.ItemsSource = rows;
            // The old selection survives only if the new array still contains it.
            if (selected is not null && rows.Contains(selected)) list.SelectedItem = selected;
            // Reads, for example, "12 of 340 accounting rows · Growing · Path", with the
            // applied-query part added when a query result is held.
            count.Text = $"{rows.Length:N0} of {comparison.Rows.Length:N0} accounting rows · {status.SelectedItem} · {sort.SelectedItem}" +
               (applied is not null ? $" · applied query · {applied.Unknown.Length:N0} uncertain query matches" : "") +
               ". Shared aliases remain together. Totals above describe the full inventories.";
         }
         // Marks an unapplied query draft and keeps the focused row in the saved view.
         void UpdateActions()
         {
            if (_disposed || !Model.ComparisonReady || !ReferenceEquals(_comparisonRows, list)) return;
            var view = Model.ComparisonView;
            // The draft differs from the view when text, case or side differ from the last saved
            // query settings.
            Model.SetComparisonDraftChanged((query.Text ?? "") != view.Query
               || (sensitive.IsChecked == true) != view.CaseSensitive || querySide.SelectedIndex != (int)view.QuerySide);
            if (list.SelectedItem is not AnalysisComparisonRow row) return;
            // A row with only a previous side is focused on that side.
            bool previousFocus = row.Current is null && row.Previous is not null;
            // Takes the first node id of the chosen side, or 0 when there is none; 0 is the
            // no-focus value.
            ulong focus = (previousFocus ? row.Previous : row.Current)?.NodeIds.FirstOrDefault() ?? 0;
            Model.SetComparisonView(view with { FocusNode = focus, PreviousFocus = previousFocus });
         }
         // A change of cohort, order or uncertain toggle re-lists the rows once at a time.
         void ReplaceComparisonRows(object? sender, EventArgs e)
         {
            // Setting the guard in a try/finally clears it even when the update throws.
            if (updatingRows) return;
            updatingRows = true;
            try { UpdateComparisonSurface(); }
            finally { updatingRows = false; }
         }
         // The running query is cancelled before its result is dropped; the whole comparison shows.
         Task ClearComparisonQueryAsync()
         {
            // Cancels the running query and advances the generation, so a run started under the
            // old generation is distinguishable.
            _comparisonQueryCancel?.Cancel();
            _comparisonQueryGeneration++;
            query.Text = "";
            unknown.IsChecked = false;
            unknown.IsVisible = false;
            // The list lets go of its rows before the result that supplied them is disposed.
            list.ItemsSource = null;
            _comparisonQueryResult?.Dispose();
            _comparisonQueryResult = null;
            // Query and uncertain flag are cleared in the model before UpdateActions, so the draft
            // flag compares against an empty query.
            Model.SetComparisonView(Model.ComparisonView with { Query = "", ShowUnknown = false });
            UpdateActions();
            queryError.Text = "All observations · no query applied.";
            UpdateComparisonSurface();
            return Task.CompletedTask;
         }
         // Takes the model at copy time for the intervals but reuses the totals and kind text
         // built when the view opened.
         string Summary(DiskSpaceViewModel model) => "Compare observations · " + ComparisonMetric(comparison.Metric) +
            "\nPrevious interval: " + Interval(model.ComparisonPreviousIdentity) +
            "\nCurrent captured revision: " + Interval(model.ComparisonCurrentIdentity) +
            "\n" + totals + "\n" + comparisonKind;
         // All three controls share one guarded handler that re-lists rows.
         status.SelectionChanged += ReplaceComparisonRows;
         sort.SelectionChanged += ReplaceComparisonRows;
         unknown.IsCheckedChanged += ReplaceComparisonRows;
         list.SelectionChanged += (_, _) => UpdateActions();
         list.DoubleTapped += async (_, _) => await ShowComparisonDialogAsync(null);
         // Tunnel routing lets this handler see Enter before the list does.
         list.AddHandler(KeyDownEvent, async (_, event_) =>
         {
            if (event_.Key == Key.Enter) await ShowComparisonDialogAsync(null);
         }, RoutingStrategies.Tunnel);
         var footer = new StackPanel { Margin = new Thickness(10, 6), Spacing = 6 };
         _comparisonFooter = footer;
         footer.Children.Add(ActionButton("Inspect comparison entry",
            () => ShowComparisonDialogAsync(null),
            "Read both path sets, measured values and compatibility evidence. Historical rows supply no current file target."));
         footer.Children.Add(ActionButton("Copy summary",
            () => CopyCapturedTextAsync((Summary(Model), ""), "the comparison summary"),
            "Copy the displayed totals and comparison scope as text."));
         AddComparisonPersistence(footer);
         footer.Children.Add(SessionText(
            "Offline metadata comparison. Reported allocation is not consumed or reclaimable physical space. " +
            "No file contents were compared. Chart area shows the chosen side's amount; growth color describes comparison status."));
         // Rows: heading, an auto row, the stretching table, then the footer.
         var container = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
         var tableBody = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(10, 4) };
         tableBody.Children.Add(count);
         Grid.SetRow(list, 1);
         tableBody.Children.Add(list);
         container.Children.Add(heading);
         Grid.SetRow(tableBody, 2);
         container.Children.Add(tableBody);
         Grid.SetRow(footer, 3);
         container.Children.Add(footer);
         // Charts are added once the rows list and the container both exist.
         AddComparisonCharts(heading, list, container);
         // Spanning five rows lets the container cover the session grid.
         Grid.SetRowSpan(container, 5);
         Children.Add(container);
         // Rows are filled before the saved focus is sought among list.Items.
         UpdateComparisonSurface();
         // A FocusNode of 0 means no saved focus. SingleOrDefault leaves the selection empty when
         // no row owns the node. It assumes at most one row per focus node.
         if (savedView.FocusNode != 0)
            list.SelectedItem = list.Items.Cast<AnalysisComparisonRow>()
               .SingleOrDefault(candidate => IsAnchorFocusRow(candidate, savedView));
      }

      /// <summary>
      /// Zero or one path gives an empty string; three paths give " (3 aliases)".
      /// </summary>
      private static string AliasCount(AnalysisComparisonEntity entity) => entity.Paths.Length <= 1 ? "" :
         " (" + entity.Paths.Length.ToString("N0") + " aliases)";
      /// <summary>
      /// A null identity reads as an unknown interval instead of failing.
      /// </summary>
      private static string Interval(SessionIdentity identity) => identity == null
         ? "Unknown observation interval"
         : DiskSpaceViewModel.LocalInterval(identity.StartedUtc, identity.ObservedUtc);

      /// <summary>
      /// Cancels queries and retires the chart even when no comparison rows exist; the rest runs
      /// only when a view was built.
      /// </summary>
      private void ReleaseComparisonView()
      {
         _comparisonQueryCancel?.Cancel(); _comparisonQueryGeneration++;
         RetireComparisonChart();
         if (_comparisonRows is null) return;
         // Template and source are dropped before Children.Clear, and the result is disposed after
         // the list no longer points at its rows.
         _comparisonRows.ItemsSource = null; _comparisonRows.ItemTemplate = null;
         Children.Clear(); _comparisonQueryResult?.Dispose(); _comparisonQueryResult = null;
         // Nulling _comparisonRows makes the ReferenceEquals guards in the old closures fail from
         // now on.
         _comparisonRows = null; _comparisonHeading = null; _comparisonFooter = null;
         _comparisonStatus = null; _comparisonQuery = null;
      }

      private void AddComparisonMetric(StackPanel heading, AnalysisMetric selected)
      {
         // Item order must follow AnalysisMetric, since SelectedIndex is cast to and from it.
         ComboBox metric = new()
         {
            ItemsSource = new[] { "File size", "Unique file size", "On disk — reported", "Files" },
            SelectedIndex = (int)selected,
            MinWidth = 190
         };
         AutomationProperties.SetName(metric, "Comparison metric");
         ToolTip.SetTip(metric, new RichTip("Comparison metric", null,
            "Recompute both captured inventories without opening source files. Changing metric clears the table query, ranking, focus and chart. Old readers finish before a new result is admitted."));
         heading.Children.Add(metric);
         metric.SelectionChanged += (_, _) =>
         {
            // Reacts only to a real selection different from the metric this surface was built
            // for.
            if (metric.SelectedIndex >= 0 && metric.SelectedIndex != (int)selected)
            {
               // The combo stays disabled so a second change cannot start while the recompute
               // runs.
               metric.IsEnabled = false;
               // The task is not awaited. ApplyComparisonMetricAsync shows model failures in the
               // view itself.
               _ = ApplyComparisonMetricAsync((AnalysisMetric)metric.SelectedIndex);
            }
         };
      }
   }
}
