/*
 * Builds the comparison tab that sets two captured sides against each other. It contains the
 * metric and query controls, a paged row list, previous and current side panels, charts, outputs
 * and summary text. The constructor stores the leases, result and admission slot, then adds the
 * controls in display order and wires the handlers. It then shows the totals, publishes the first
 * page and refreshes. Because Choice sets each SelectedIndex before any handler is attached, the
 * starting selections trigger no work.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedComparisonView
    {
        /// <summary>
        /// Builds the comparison tab over two retained indexed inputs and their computed comparison,
        /// showing its first page. The view owns the leases, the result and the admission slot from
        /// here on; the structural root mapping is null for a comparison by recorded identity.
        /// </summary>
        internal IndexedComparisonView(DiskSpaceWindow window, AnalysisSessionAdmission.Slot admission,
            AnalysisDatasetLease previous, AnalysisDatasetLease current, AnalysisIndexedComparison result,
            ImmutableDictionary<string, string>? mapping, string previousLabel, DisplayPage page,
            IndexedComparisonBuilder compare, AppServices services)
        {
            _window = window;
            _admission = admission;
            _previousSource = previous;
            _currentSource = current;
            _result = result;
            // The ! only silences the warning; for a comparison by recorded identity this field
            // really holds null.
            _mapping = mapping!;
            _compare = compare;
            _services = services;
            _previousLabel = previousLabel;
            // No display ids are remapped for a live comparison: queries name the recorded root ids.
            _previousRootIds = null!;
            _currentRootIds = null!;
            _work = new AnalysisViewWork();
            // The applied view and the published metric both start at the result's metric, so the
            // first published page matches what was computed.
            _applied = _applied with { Metric = _publishedMetric = result.Metric };
            Spacing = 8;
            Margin = new Thickness(10);

            // The item order must follow AnalysisMetric, because (int)result.Metric picks the
            // entry; reordering the strings would show the wrong metric. The query side list below
            // depends on its enum order the same way.
            _metric = Choice("Comparison metric", ["File size", "Unique file size", "On disk — reported", "Files"], (int)result.Metric);
            _queryText = new TextBox { Watermark = "Query both captured sides…", MinWidth = 220, MaxLength = 8192 };
            AutomationProperties.SetName(_queryText, "Comparison query");
            _querySide = Choice("Query side", ["Current; Previous for removed rows", "Current side", "Previous side", "Either side"], (int)_applied.QuerySide);
            // Cohort and order boxes start at their first entry, matching a fresh applied view.
            _cohort = Choice("Comparison cohort", ["All changes", "Growing", "Shrinking", "Added", "Removed", "Moved", "Attribution", "Replaced", "Metadata changed", "No observed metadata change", "Unknown / previously unknown"], 0);
            _order = Choice("Comparison order", ["Absolute difference", "Relative change", "Current amount", "Path"], 0);
            _appliedDescription = Text("");
            _summary = Text("", heading: true);
            _compatibility = Text("");
            _status = Text("");
            AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
            _range = Text("");
            _growth = CreateGrowthInsight();
            // Without recycling, each row gets a fresh control from RenderRow.
            _rows = new ListBox
            {
                MinHeight = 180,
                MaxHeight = 460,
                ItemTemplate = new FuncDataTemplate<DisplayRow>(RenderRow, supportsRecycling: false),
            };
            AutomationProperties.SetName(_rows, "Comparison rows");
            // The flag is true for the previous side, which goes in the left column below.
            _before = new Side(true);
            _after = new Side(false);
            _chartChoice = Choice("Comparison chart", ["Table", "Treemap", "Sunburst"], 0);
            _chartSide = Choice("Comparison chart side", ["Current", "Previous"], 0);
            _chartRoot = new ComboBox { MinWidth = 160 };
            _chartHost = new StackPanel { Spacing = 6 };
            _chartCaption = Text("");
            _chartTreemap = new TreemapControl { Height = 360, IsVisible = false };
            _chartSunburst = new SunburstControl { Height = 360, IsVisible = false };
            _chartLegend = new AnalysisColorLegend { IsVisible = false };

            Children.Add(Text("Comparison with " + AnalysisNames.Display(previousLabel, 240, false), heading: true));
            Children.Add(_summary);
            Children.Add(_compatibility);
            Children.Add(_growth);
            var summaryCopy = Button("Copy summary", OnComparisonSummaryCopy, "Copy the totals and the comparison basis as text.");
            var recipe = new Button { Content = "Growth recipe" };
            ToolTip.SetTip(recipe, new RichTip("Growth recipe", null, "Query the previous side for growing entries, largest first."));
            recipe.Click += OnRecipe;
            // The retry button sits in the metric row but stays hidden until shown elsewhere.
            Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 6, Children = { _metric, summaryCopy, recipe, _retry } });
            Children.Add(new WrapPanel
            {
                ItemSpacing = 8,
                LineSpacing = 6,
                Children = { _queryText, _querySide, _cohort, _order, _case, _uncertain, _applyView, _resetView },
            });
            Children.Add(_appliedDescription);
            Children.Add(_status);
            Children.Add(_rows);
            Children.Add(new WrapPanel { ItemSpacing = 8, Children = { _previousPage, _range, _nextPage, _inspect, _copyDetails } });
            // Two equal star columns, so the previous and current panels share the width evenly.
            var sides = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
            sides.Children.Add(SidePanel(_before, "Previous"));
            var currentPanel = SidePanel(_after, "Current");
            Grid.SetColumn(currentPanel, 1);
            sides.Children.Add(currentPanel);
            Children.Add(sides);
            Children.Add(_details);
            // Added after the side panels, so charts and outputs come below them in the stack.
            AddCharts();
            AddOutputs();

            _metric.SelectionChanged += MetricChanged;
            _rows.SelectionChanged += InspectedRowChanged;
            _applyView.Click += (_, _) => OnView();
            _resetView.Click += (_, _) => OnClear();
            _retry.Click += (_, _) => OnMetric();
            _previousPage.Click += (_, _) => OnPrevious();
            _nextPage.Click += (_, _) => OnNext();
            _inspect.Click += (_, _) => OnInspect();
            _copyDetails.Click += (_, _) => OnRowCopy();
            foreach (Side side in new[] { _before, _after })
            {
                // Each handler captures its own side, so paging or selecting in one panel never
                // acts on the other.
                Side owner = side;
                side.Back.Click += async (_, _) => await BrowseMembersAsync(owner, false);
                side.Next.Click += async (_, _) => await BrowseMembersAsync(owner, true);
                // Selection changes made while _publishing is set come from filling the list, so
                // they are not taken as the user choosing a location.
                side.Members.SelectionChanged += async (_, _) => { if (!_publishing) await AcceptLocationAsync(owner); };
                // Copies nothing when no path is selected. The copy task is discarded, so the
                // click handler does not wait for it.
                side.CopyPath.Click += (_, _) => { if (owner.SelectedDisplayPath is { } path) _ = CopyComparisonTextAsync(path, "the recorded path"); };
            }
            // Totals, then the first page, then a refresh: all three run after every control and
            // handler exists.
            ShowTotals(result);
            Publish(page);
            Refresh();
        }

        /// <summary>
        /// SelectedIndex is set while the box is built, before any SelectionChanged handler is
        /// attached.
        /// </summary>
        private static ComboBox Choice(string name, string[] items, int selected)
        {
            var box = new ComboBox { ItemsSource = items, SelectedIndex = selected, MinWidth = 120 };
            AutomationProperties.SetName(box, name);
            return box;
        }

        private static Control SidePanel(Side side, string heading)
        {
            // Both sides use the same member template; only the accessible names differ by
            // heading.
            side.Members.ItemTemplate = new FuncDataTemplate<AnalysisPathMetadata>((path, scope) => MemberItem(path, scope), supportsRecycling: false);
            AutomationProperties.SetName(side.Members, heading + " members");
            AutomationProperties.SetName(side.Details, heading + " details");
            return new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Text(heading, heading: true),
                    side.Details,
                    side.Members,
                    new WrapPanel { ItemSpacing = 8, Children = { side.Back, side.Range, side.Next, side.CopyPath } },
                },
            };
        }

        /// <summary>
        /// A side's full input total in the comparison's metric: the known amount, with the
        /// identity-unverified part and the paths whose measurement is missing noted. Totals on
        /// incompatible bases have no combined amount.
        /// </summary>
        private string Bytes(AnalysisTotals totals, bool exact = false)
        {
            // Without a compatible basis there is no amount or missing-path note at all, only this
            // sentence.
            if (!totals.CompatibleBasis) return "No combined amount (the locations measure differently)";
            AnalysisMetric metric = _result.Metric;
            string text = exact ? DiskSpaceViewModel.ExactAmount(totals.Known, metric) : DiskSpaceViewModel.Amount(totals.Known, metric);
            // The unverified part is appended only when it is nonzero, in the same exact or
            // rounded style as the known amount.
            if (totals.IdentityUnverified > 0)
                text += " (" + (exact ? DiskSpaceViewModel.ExactAmount(totals.IdentityUnverified, metric) : DiskSpaceViewModel.Amount(totals.IdentityUnverified, metric)) + " identity unverified)";
            // Sums the missing-path counts across all keys, for example 3 and 2 give 5.
            ulong missing = totals.Missing.Values.Aggregate(0UL, (sum, count) => sum + count);
            // With missing counts 3 and 2 the text ends in " · 5 paths unmeasured"; with none the
            // suffix is left off.
            return missing == 0 ? text : text + $" · {missing:N0} paths unmeasured";
        }
    }
}
