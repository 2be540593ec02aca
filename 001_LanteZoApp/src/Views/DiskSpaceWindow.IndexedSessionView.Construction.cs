/*
 * Builds the tab that browses one retained indexed dataset. The tab has a summary block, a
 * scrolling bar of query, location, measure, grouping, order and chart choices, and a body grid
 * with the chart-and-list column beside an inspector for the focused entry. The query, case and
 * unknown boxes only mark the draft as not applied until Enter applies it. Changing the location,
 * measure or grouping starts a rebuild at once. Most selection handlers skip work while
 * _publishing or _disposed is set. The constructor publishes the prepared explorer page last,
 * after every handler is attached.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView
    {
        /// <summary>
        /// Builds the tab over a retained indexed dataset and the explorer CreateAsync prepared,
        /// with its first page already loaded. The view owns the lease, the explorer, the group
        /// explorer and the admission slot from here on.
        /// </summary>
        private IndexedSessionView(DiskSpaceWindow window, AnalysisDatasetLease source, AnalysisDatasetExplorer explorer,
            AnalysisFilterRequest filter, AnalysisSessionAdmission.Slot admission, AnalysisSavedView? saved, string? notice,
            AnalysisDatasetGroupExplorer? groups, GroupPage? groupPage, AppServices? services)
        {
            _window = window;
            _source = source;
            _explorer = explorer;
            _admission = admission;
            // services may be null; the ! only silences the warning, so uses of _services must
            // allow for that.
            _services = services!;
            _grouping = groups;
            // The shown grouping comes from the group explorer, else the saved view, else None.
            _shownGrouping = groups?.Dimension ?? saved?.Grouping ?? AnalysisGroupingDimension.None;
            // groupPage may be null here despite the !, which happens whenever no grouping page
            // was prepared.
            _groupPage = groupPage!;
            _groupKey = groupPage?.Scope?.Definition.Key;
            _rootId = filter.RootId;
            _panelFilter = filter.PanelFilter;
            _actualWork = new AnalysisViewWork();
            _selection = new AnalysisSelectionState();
            _selection.BindIdentity(source.Descriptor.Identity);
            // Without an explorer page the scope is 0.
            _scope = explorer.Page?.ParentId ?? 0;
            // The group page's offset wins, then the explorer page's child offset, else 0.
            _offset = groupPage?.Offset ?? explorer.Page?.Children.Offset ?? 0;
            Spacing = 8;
            Margin = new Thickness(10);

            // The item lists follow the enum orders, since the selected index is read back as the
            // enum value.
            _metric = Choice("Measure", ["File size", "Unique file size", "On disk — reported", "Files"], (int)(groups?.Metric ?? explorer.Metric));
            _group = Choice("Group by", Enum.GetValues<AnalysisGroupingDimension>().Select(AnalysisGroupingRules.Title).ToArray(),
                (int)_shownGrouping);
            _sort = Choice("Order", ["Measure", "Name", "File size", "Files", "State"],
                (int)(saved is null ? AnalysisHierarchySort.Default : SavedIndexedSort(saved.Sort)));
            _descending.IsChecked = saved?.SortDescending ?? true;
            _chartMode = Choice("Chart view", ["Treemap", "Sunburst", "Table"], 0);
            _color = AnalysisColorLegend.CreateSelector();
            _legend = new AnalysisColorLegend();
            var roots = source.Descriptor.Roots;
            // The "All locations" entry shifts every root by one. If the filter's root id is the
            // second root, IndexOf gives 1 and the box selects index 2. An id that matches no root
            // gives -1 + 1 = 0, which is All locations.
            _roots = Choice("Captured location", ["All locations", .. roots.Select(root => AnalysisNames.Display(root.Label, 120, false))],
                filter.RootId is { } rootId ? roots.IndexOf(roots.FirstOrDefault(root => root.Id == rootId)) + 1 : 0);
            _query = new TextBox { Watermark = "Search within observations…", MinWidth = 180, MaxLength = 8192, Text = filter.Text };
            AutomationProperties.SetName(_query, "Indexed query");
            _case.IsChecked = filter.CaseSensitive;
            _unknown.IsChecked = filter.UnknownOnly;
            _draftMarker = new TextBlock { Text = "Not applied", IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
            _draftError = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };

            // A notice passed in is shown at once in the status line.
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = notice ?? "" };
            AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
            _summary = MeasureLabel();
            _readingScope = ReadingLabel("Accent", FontWeight.SemiBold);
            _readingDetails = ReadingLabel("Secondary");
            _coverageLine = ReadingLabel("Secondary");
            _readingStatus = new ReadingStatus(_coverageLine);
            _range = ReadingLabel("Secondary");
            _historyNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
            _selectionSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _measureHeading = new TextBlock { FontWeight = FontWeight.SemiBold };
            _runtimeChangeHint = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
            // The one-second timer is created but not started here.
            _runtimeChangeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _inspectorStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _inspectionReading = new SelectionReading { IsVisible = false };
            _details = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 320 };
            AutomationProperties.SetName(_details, "Captured entry details");
            // Both help borders take keyboard focus so keyboard users can reach them.
            _runtimeRescanHelp = new Border { Focusable = true };
            _runtimeBranchHelp = new Border { Focusable = true };
            _breadcrumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            _buckets = new StackPanel { Spacing = 4 };
            // Group evidence is visible only when a group explorer exists.
            _groupEvidence = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, IsVisible = groups is not null };
            _treemap = new TreemapControl { Height = LeastChartHeight };
            _sunburst = new SunburstControl { Height = LeastChartHeight, IsVisible = false };
            _list = new ListBox
            {
                SelectionMode = SelectionMode.Single,
                MinHeight = LeastListHeight,
                ItemTemplate = new FuncDataTemplate<object>((row, _) => row is null ? null : IndexedRow(row), false)
            };
            AutomationProperties.SetName(_list, "Captured entries");
            _main = new StackPanel { Spacing = 8 };
            _inspector = new StackPanel { Spacing = 8, Margin = new Thickness(10) };
            _inspectorSurface = new Border { Child = _inspector, BorderBrush = Brushes.Gray };
            _body = new Grid();
            _resultSummary = new StackPanel { Spacing = 4 };
            var bar = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            _resultControls = new ScrollViewer { Content = new StackPanel { Spacing = 8, Children = { bar, actions } } };

            // The bar shows controls in this array's order.
            foreach (var control in new Control[] { _back, _forward, _parent, _query, _case, _unknown, _draftMarker,
                _roots, _metric, _group, _sort, _descending, _chartMode, _color })
                bar.Children.Add(control);
            AddRuntimeRescanControls(bar);
            AddIndexedPersistenceControls(bar, actions);
            foreach (var control in new Control[] { _bindIndexedSource, _volumeCapacityRibbon })
                actions.Children.Add(control);
            _bindIndexedSource.Click += async (_, _) => await BindIndexedSourceAsync();
            // Capacity, roots and allocation are read when the button is clicked, not when it is
            // built.
            _volumeCapacityRibbon.Click += async (_, _) => await _window.ShowVolumeCapacityAsync(CurrentCapacity,
                _source.Descriptor.Roots, FullVolumeAllocation(), CurrentAnalysisCapacityContext());

            foreach (var control in new Control[] { _readingScope, _summary, _readingDetails, _readingStatus, _historyNotice, _status, _draftError })
                _resultSummary.Children.Add(control);
            AddRuntimeChangeHint(_resultSummary);

            // Navigation and paging.
            _back.Click += async (_, _) => await HistoryAsync(false);
            _forward.Click += async (_, _) => await HistoryAsync(true);
            _parent.Click += async (_, _) => await ParentAsync();
            _previous.Click += async (_, _) => await PreviousPageAsync();
            _next.Click += async (_, _) => await NextPageAsync();
            _exploreFolder.Click += (_, _) => OpenEntry();
            _exploreGroup.Click += (_, _) => ExploreGroup();
            // The query applies on Enter; any edit only marks the draft as not applied.
            _query.KeyDown += (_, e) =>
            {
                // Only Enter applies; marking it handled stops it from bubbling on to the window's
                // key handler.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                ApplyDraft();
            };
            _query.TextChanged += (_, _) => RefreshDraftMarker();
            _case.IsCheckedChanged += (_, _) => RefreshDraftMarker();
            _unknown.IsCheckedChanged += (_, _) => RefreshDraftMarker();
            _roots.SelectionChanged += (_, _) =>
            {
                if (_publishing || _disposed) return;
                // An index of 0 (All locations) or -1 (no selection) clears the root. Otherwise
                // the index minus one picks the root, so index 2 means the second root.
                _rootId = _roots.SelectedIndex <= 0 ? null : _source.Descriptor.Roots[_roots.SelectedIndex - 1].Id;
                // The draft is captured before the rebuild starts, so the rebuild uses the
                // location just chosen.
                _requestedFilter = DraftFilter();
                RefreshDraftMarker();
                _ = RebuildAsync(null, RebuildChange.Location);
            };
            _metric.SelectionChanged += (_, _) => { if (!_publishing && !_disposed) _ = RebuildAsync(null, RebuildChange.Measure); };
            _group.SelectionChanged += (_, _) => { if (!_publishing && !_disposed) _ = RebuildAsync(null, RebuildChange.Grouping); };
            // The order controls call OrderChanged without the _publishing guard used by the boxes
            // above.
            _sort.SelectionChanged += (_, _) => OrderChanged();
            _descending.IsCheckedChanged += (_, _) => OrderChanged();
            _chartMode.SelectionChanged += (_, _) => UpdateCharts();
            _color.SelectionChanged += (_, _) => UpdateCharts();
            _list.SelectionChanged += (_, _) => SelectEntry();
            _list.DoubleTapped += (_, _) => OpenEntry();
            foreach (var chart in new AnalysisChartControl[] { _treemap, _sunburst })
            {
                chart.Activated += ActivateChart;
                chart.InteractionChanged += Interaction;
            }

            // Inspector: the reading, the details and the evidence actions of the focused entry.
            var evidence = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            foreach (var button in new[] { _previewFile, _revealInPanel, _showCapturedFolder, _copyCapturedPath, _copyInspectorDetails })
                evidence.Children.Add(button);
            _previewFile.Click += async (_, _) => await PreviewFocusedAsync();
            _revealInPanel.Click += async (_, _) => await RevealFocusedAsync();
            _copyCapturedPath.Click += async (_, _) => await CopyCapturedPathAsync();
            _copyInspectorDetails.Click += async (_, _) => await CopyCapturedTextAsync(_details.Text, "the details");
            var pages = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            for (var action = 0; action < _evidence.Length; action++)
            {
                // A for loop shares one variable across iterations, so each handler copies the
                // index. Otherwise every button would see the final value, 6, and go out of range.
                var page = action;
                _evidence[page].Click += async (_, _) => await EvidenceAsync(page);
                pages.Children.Add(_evidence[page]);
            }
            foreach (var control in new Control[] { _inspectorStatus, _inspectionReading, evidence, _details, pages })
                _inspector.Children.Add(control);
            // Called after the inspector children are added, so group evidence is set up on a
            // complete inspector.
            AddGroupEvidence();

            var paging = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _previous, _next, _exploreFolder, _exploreGroup, _range } };
            foreach (var control in new Control[] { _breadcrumbs, _buckets, _treemap, _sunburst, _legend, IndexedTableHeader(), _list, paging })
                _main.Children.Add(control);
            AddSelectionControls();
            ConfigureIndexedRanges();
            AddEntryMenus();
            _body.Children.Add(_main);
            _body.Children.Add(_inspectorSurface);
            // Lays out for width 0 before the real size is known; SizeChanged then relays out with
            // the actual width.
            LayoutMode(0);
            SizeChanged += (_, e) => LayoutMode(e.NewSize.Width);

            Children.Add(_resultSummary);
            Children.Add(_resultControls);
            Children.Add(_body);
            // Publishing comes last so the first page lands in controls that already have all
            // their handlers.
            Publish(explorer);
        }

        /// <summary>
        /// Same as the comparison view's Choice but wider; the index is set before any handler is
        /// attached.
        /// </summary>
        private static ComboBox Choice(string name, string[] items, int selected)
        {
            var box = new ComboBox { ItemsSource = items, SelectedIndex = selected, MinWidth = 140 };
            AutomationProperties.SetName(box, name);
            return box;
        }

        /// <summary>
        /// One table row: the mark box, then the columns of IndexedTableHeader. Rows that do not
        /// map to a displayed item, such as pages of another mode, show nothing.
        /// </summary>
        private Control? IndexedRow(object row)
        {
            if (DisplayItem(row) is not { } item) return null;
            // A grouping's metric takes precedence over the explorer's for the amount column.
            var metric = _grouping?.Metric ?? _explorer.Metric;
            // Rows without a node id get id 0 and no mark box, leaving column 0 empty.
            var ranked = new RankedRow { owner = this, id = item.NodeId ?? 0, grid = new RankedColumns(false) { Margin = new Thickness(4, 1) } };
            if (item.NodeId is not null)
            {
                // The box's Tag keeps the node id and its checked state comes from the current
                // selection.
                var check = new CheckBox { IsChecked = Selected(item.NodeId), Tag = item.NodeId, MinWidth = 0, MinHeight = 0, Padding = default, VerticalAlignment = VerticalAlignment.Center };
                check.Click += new RankedRowCheck { row = ranked, check = check }.Check_Click;
                AutomationProperties.SetName(check, "Mark " + item.Name);
                ranked.grid.Children.Add(check);
            }
            var name = new TextBlock { Text = AnalysisNames.Display(item.Name, 260, false), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            ranked.grid.Children.Add(name);
            // Only an unknown row whose value is 0 reads "Unknown"; an unknown row with a nonzero
            // value still shows its amount.
            ranked.AddCell(item.Unknown && item.Value == 0 ? "Unknown" : DiskSpaceViewModel.Amount(item.Value, metric), 2);
            // When ListShare gives null, the share cell gets null text.
            ranked.AddCell(ListShare(item) is { } share ? DiskSpaceViewModel.ShareText(share) : null, 3);
            ranked.AddCell(item.LogicalUnknown ? "Unknown" : DiskSpaceViewModel.Bytes(item.LogicalSize), 4);
            ranked.AddCell(item.Files.ToString("N0"), 5);
            // Incomplete takes precedence over Shared; a row that is neither gets an empty state
            // cell.
            ranked.AddCell(item.Unknown ? "Incomplete" : item.SharedElsewhere ? "Shared" : "", 6);
            AutomationProperties.SetName(ranked.grid, item.Name);
            return ranked.grid;
        }
    }
}
