/*
 * Builds the complete interface of one disk-space analysis session as a five-row grid and connects
 * every control to the shared DiskSpaceViewModel. Row 0 holds the scrollable setup area, with its
 * source locations, options and start lists. Row 1 holds scope navigation, the reading summary and
 * the toolbar. Row 2 holds the explorer: chart, splitter, ranked table and selection inspector.
 * Rows 3 and 4 hold the review basket footer and the status line. User input writes into Model and
 * usually calls Model.RebuildAsync, while Model.Changed, bounds changes and a 500 ms timer call
 * Refresh so the controls follow the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using LanteZo.Core;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Metadata;
using LanteZo.Core.Platform;
using LanteZo.Core.Selection;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Interactivity;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// Creates every child control first, then copies the model's current choices into them,
        /// and only after that attaches the change handlers. Because of this order, the initial
        /// assignments (query, case, metric, mode, color, grouping) do not start rebuilds. The
        /// roots list seeds the location editors, and the admission slot is kept in a field for the
        /// life of the view.
        /// </summary>
        public SessionView(LanteZo.App.Views.DiskSpaceWindow window, LanteZo.App.ViewModels.DiskSpaceViewModel model, IReadOnlyList<string> roots, LanteZo.App.Services.AnalysisSessionAdmission.Slot admission)
        {
            _window = window;
            Model = model;
            _admission = admission;
            _refreshBranch = new Button { Content = "Refresh branch" };
            _stopBranchRefresh = new Button { Content = "Stop branch refresh", IsVisible = false };
            _refreshBranchHelp = new Border { Focusable = true };
            _reviewCleanup = new Button { Content = "Review cleanup" };
            _reviewMemoryBasketActions = new Button { Content = "Review basket actions…" };
            // Starting as completed tasks means code that awaits the comparison chart work or the
            // start-list loading before any such work exists continues at once, instead of meeting
            // a null task.
            _comparisonChartWork = Task.CompletedTask;
            _actualWork = new AnalysisViewWork();
            _openedLocations = Array.Empty<string>();
            _setup = new StackPanel { Spacing = 6, Margin = new Thickness(10) };
            _setupOptionsPanel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            _setupOptions = new Expander { Header = "Options", HorizontalAlignment = HorizontalAlignment.Stretch };
            _analysisActions = new AnalysisActions();
            _setupActions = new WrapPanel { ItemSpacing = 7, LineSpacing = 5 };
            _setupOpenActions = new WrapPanel { ItemSpacing = 7, LineSpacing = 5 };
            _basketHost = new WrapPanel { ItemSpacing = 10, Margin = new Thickness(10, 5) };
            _basketFooter = new StackPanel { Spacing = 4 };
            _resolved = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _start = new Button { Content = "Start analysis", IsDefault = true };
            _start.Classes.Add("primary");
            _components = new ComboBox();
            _usePanelFilter = new CheckBox { Content = new TextBlock { Text = UsePanelFilterLabel, TextWrapping = TextWrapping.Wrap } };
            _usePrivateIndex = new CheckBox { Content = new TextBlock { Text = UsePrivateIndexLabel, TextWrapping = TextWrapping.Wrap } };
            _panelFilterStatus = ReadingLabel("Secondary", FontWeight.Normal);
            _query = new TextBox { Watermark = "Search within observations…", MinWidth = 180, MaxLength = 8192 };
            _case = new CheckBox { Content = "Case sensitive" };
            _metric = new ComboBox
            {
                ItemsSource = new[] { "File size", "Unique file size", "On disk — reported", "Files" },
                SelectedIndex = 2,
                MinWidth = 155
            };
            _mode = new AnalysisViewSwitch("Chart view", new[] { "Treemap", "Sunburst", "Table" });
            _searchOptions = new AnalysisCommandMenu("Search options", "Case sensitivity and clearing the display query.") { Content = "▾" };
            _markMenu = new("Mark…", "Mark the matching files in this scope. Marked entries can then be reviewed together.");
            _noticeChip = new Button { IsVisible = false };
            _color = AnalysisColorLegend.CreateSelector();
            _group = new ComboBox
            {
                ItemsSource = Enum.GetValues<AnalysisGroupingDimension>().Select(AnalysisGroupingRules.Title).ToArray(),
                MinWidth = 160
            };
            _legend = new AnalysisColorLegend();
            _sortHeaders = new();
            _breadcrumbs = new WrapPanel { ItemSpacing = 5, LineSpacing = 4 };
            _typedLocation = new TextBox { IsVisible = false, MinWidth = 160, VerticalContentAlignment = VerticalAlignment.Center };
            _rootFilter = new ComboBox { MinWidth = 140, MaxWidth = 240 };
            _unknown = new Button { Content = "Inspect uncertain results", IsVisible = false };
            _shownRoots = ImmutableArray<RootBinding>.Empty;
            _pause = new Button { Content = "Pause" };
            _stop = new Button { Content = "Stop" };
            _scanSlot = new Panel();
            _scanControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            _scanSlotWindowWidth = -1;
            _scanProgressBar = new ProgressBar { Minimum = 0, Maximum = 100, Width = 88, MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center };
            _scanProgressText = new TextBlock { VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap };
            _scanProgress = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, IsVisible = false };
            _scanTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _rescan = new Button { Content = "Rescan all" };
            _rescanHelp = new Border { Focusable = true };
            _summary = MeasureLabel();
            _summaryDetails = ReadingLabel("Secondary", FontWeight.Normal);
            _folderBoundaryCounts = ReadingLabel("Secondary", FontWeight.Normal);
            _folderExclusionDetail = "";
            _scope = ReadingLabel("Secondary", FontWeight.Normal);
            _coverage = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _coverageHeadline = ReadingLabel("Secondary", FontWeight.Normal);
            _resultNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _basket = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _selectionReading = new SelectionReading();
            _inspectorExact = ReadingLabel("Secondary", FontWeight.Normal);
            _measurementDetails = new Expander { Header = "Measurement details", IsVisible = false };
            _inspectorPanel = new StackPanel { Spacing = 8, Margin = new Thickness(10) };
            _list = new AnalysisTreeTable { SelectionMode = SelectionMode.Single, Focusable = true };
            _treemap = new TreemapControl();
            _sunburst = new SunburstControl();
            // Rows 16*, Auto and 9* share the height between the chart, the splitter and the
            // table. With 500 pixels left after the splitter, the chart gets about 320 and the
            // table about 180. The 300-pixel second column is kept for the selection inspector.
            _explorer = new Grid
            {
                RowDefinitions = new RowDefinitions("16*,Auto,9*"),
                ColumnDefinitions = new ColumnDefinitions("*,300"),
                MinHeight = 240
            };
            _chartHost = new Grid();
            _table = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            _tableHeader = new RankedColumns(true) { Margin = new Thickness(8, 3, TreeExpanderTarget, 3) };
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _tableOverhead = 60;
            _bindCurrentSource = new Button { Content = "Bind current source…", IsVisible = false };
            _deferSelection = new Button { Content = "Select all after scan completes" };
            _cancelDeferredSelection = new Button { Content = "Cancel deferred selection" };
            _reviewDeferredSelection = new Button { Content = "Review deferred matches" };
            _deferredSelectionSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _deferredSelectionHost = new StackPanel { Spacing = 4 };
            _reviewDuplicates = DuplicateReviewButton();
            _entryMenus = new();
            _toggleMark = new Button { Content = "Mark" };
            _exportExternal = new Button { Content = "Export entire inventory…" };
            _importExternal = new Button { Content = "Import analysis…" };
            _fastNtfsScan = new Button { Content = "Fast NTFS scan…" };
            _fastNtfsHelp = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _folderExclusionSetup = new Expander { Header = "Exclude folders…" };
            _folderExclusionRows = new StackPanel { Spacing = 6 };
            _folderExclusionEditors = new();
            _reviewMarks = new Button { Content = "Review marked entries" };
            _reviewMemoryBasket = new Button { Content = "Review captured basket" };
            _markMatches = new Button { Content = "Mark matching files in this scope" };
            _clearMemoryMarks = new Button { Content = "Clear marks" };
            _retryMarkCounts = new Button { Content = "Update mark counts", IsVisible = false };
            _openPanelResults = ResultsButton();
            _revealInPanel = RevealButton();
            _previewFile = PrimaryPreviewButton();
            _previewNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _recordedResult = new Button { Content = "Open recorded result" };
            _cancelRecorded = new Button { Content = "Stop opening", IsVisible = false };
            _recordedHelp = new Border { Focusable = true };
            _exportReport = new Button { Content = "Export report…" };
            _runtimeChangeHint = CreateRuntimeChangeHint();
            _alwaysShowOptions = new CheckBox { Content = new TextBlock { Text = AlwaysShowOptionsLabel, TextWrapping = TextWrapping.Wrap } };
            _startLists = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            _volumes = new StackPanel { Spacing = 4 };
            _recentFolders = new StackPanel { Spacing = 4 };
            _volumesHeading = SectionLabel("Volumes");
            _recentHeading = SectionLabel("Recent folders");
            _startListsLoading = Task.CompletedTask;
            _compactButtons = new();
            // At this point no handler is attached to these controls yet, so copying the model's
            // values in is silent and does not write back to the model.
            _query.Text = Model.Query;
            _case.IsChecked = Model.CaseSensitive;
            _metric.SelectedIndex = (int)Model.Metric;
            _mode.SelectedIndex = Model.Chart switch { "Sunburst" => 1, "Table" => 2, _ => 0 };
            _color.SelectedIndex = (int)Model.ColorDimension;
            _group.SelectedIndex = (int)Model.Grouping;
            _roots = new StackPanel { Spacing = 5 };
            _rootEditors = [];
            RowDefinitions = new("Auto,Auto,*,Auto,Auto");
            AddScanPanelFolder();
            _setup.Children.Add(SectionLabel("Locations to scan"));
            _setup.Children.Add(_roots);
            // There is always at least one location editor: if no roots were passed, an empty row
            // is added so the user has somewhere to type.
            foreach (string root in roots) AddRoot(root);
            if (_rootEditors.Count == 0) AddRoot("");
            // Takes a snapshot of the editor texts as they were when the view opened, with null
            // text read as an empty string.
            _openedLocations = _rootEditors.Select(editor => editor.Text ?? "").ToArray();
            _dataControls = [];

            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 5 };
            actions.Children.Add(_start);
            // The button does nothing once 32 editors exist, which keeps the limit given in its
            // tooltip.
            actions.Children.Add(ActionButton("Add location", () => { if (_rootEditors.Count < 32) AddRoot(""); },
                "Add one explicit filesystem location, up to 32."));
            actions.Children.Add(ActionButton("Choose folders…", () => _ = ChooseFoldersAsync(),
                "Choose source folders without changing the main panels."));
            actions.Children.Add(ActionButton("Choose files…", () => _ = ChooseFilesAsync(),
                "Choose explicit file paths. Hard links remain separate paths but share verified object charges."));
            _setup.Children.Add(actions);
            _components.ItemsSource = new[] { "Standard allocation", "Detailed allocation" };
            _components.SelectedIndex = (int)Model.Components;
            _components.MinWidth = 250;
            _components.SelectionChanged += (_, _) => Model.Components = (AnalysisComponentPreset)Math.Clamp(_components.SelectedIndex, 0, 1);
            AutomationProperties.SetName(_components, "Allocation components");
            ToolTip.SetTip(_components, new RichTip("Allocation components", null,
                "Standard records reported file allocation. Detailed also records supported directory self-allocation. Detailed scans can record named streams on NTFS and resource forks on APFS. Separate extended attribute allocation is unavailable.",
                null, null));
            string? scratch = Model.HistoryServices?.Paths.AnalysisScratchDirectory;
            Button scratchLimits = window.ResourceLimitsButton(scratch, () => Model.ScratchReservedBytes);
            _setupOptionsPanel.Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 5, Children = { _components, scratchLimits } });
            if (Model.CanChooseStandardIndex)
            {
                AutomationProperties.SetName(_usePrivateIndex, UsePrivateIndexLabel);
                ToolTip.SetTip(_usePrivateIndex, new RichTip("Private scratch index", null,
                    "Keep recorded metadata for exploration after the scan. Scratch and free-space limits apply. Secure scratch must be available.",
                    null, null));
                _setupOptionsPanel.Children.Add(_usePrivateIndex);
            }
            _setupOptionsPanel.Children.Add(new TextBlock
            {
                Text = "Scans stay within each filesystem and record links as boundaries. Cloud files use local metadata.",
                TextWrapping = TextWrapping.Wrap
            });
            AddFolderExclusionSetup();
            // The panel filter has three cases. Null offers nothing. An empty array shows an
            // explanation that the filter cannot be used, and the user is told to enter a display
            // query after the scan. Anything else is restored into a Mask, and the checkbox is
            // offered with the filter's resolved description in its tooltip.
            if (Model.OfferedPanelFilter is not null)
            {
                if (Model.OfferedPanelFilter.Length == 0)
                {
                    _setupOptionsPanel.Children.Add(new TextBlock {
                        Text = "This panel filter uses regular expressions or exceeds the display filter limits. Enter a display query after the scan.",
                        TextWrapping = TextWrapping.Wrap });
                }
                else
                {
                    Mask filter = AnalysisPanelFilter.Restore(Model.OfferedPanelFilter);
                    AutomationProperties.SetName(_usePanelFilter, UsePanelFilterLabel);
                    ToolTip.SetTip(_usePanelFilter, new RichTip("Panel filter", null,
                        AnalysisNames.Display(filter.ResolvedDescription, 240, true) + ". The inventory includes everything in the scan scope.",
                        null, null));
                    _setupOptionsPanel.Children.Add(_usePanelFilter);
                }
            }
            AddFastNtfsSetup();
            AddAlwaysShowOptions();
            _setup.Children.Add(_setupOptions);
            AddStartLists();
            _setup.Children.Add(_resolved);
            _setup.Children.Add(_setupOpenActions);
            // The setup stack is wrapped in a viewport capped at 250 pixels high, so a long list
            // of locations and options cannot push the analysis rows off the window.
            _setupViewport = AnalysisControlsViewport(_setup, "Analysis setup controls");
            _setupViewport.MaxHeight = 250;
            Children.Add(_setupViewport);

            var toolbar = new WrapPanel { ItemSpacing = 6, LineSpacing = 4 };
            var scopeHistory = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 8, 0) };
            AddScopeHistoryButton(scopeHistory, "Back", Model.Back, "Return to the previous analysis scope.", "nav.back");
            AddScopeHistoryButton(scopeHistory, "Forward", Model.Forward, "Return to the next analysis scope.", "nav.forward");
            AddScopeHistoryButton(scopeHistory, "Up", Model.Parent, "Inspect the parent scope without changing the captured sources.", "nav.parent");
            var goTo = ActionButton("Go to…", ShowTypedLocation,
                "Type a folder's path within this analysis, from its captured location or the folder shown, and press Enter to go there.");
            AutomationProperties.SetName(goTo, "Type a location");
            AutomationProperties.SetName(_typedLocation, "Captured location to go to");
            AutomationProperties.SetHelpText(_typedLocation, "Enter goes to this folder or entry of the analysis; Esc returns to the breadcrumbs.");
            // The handler is registered as tunnelling, so it sees keys before the TextBox. Any
            // modifier is ignored. Escape hides the box with true and Enter navigates; both mark
            // the key handled so the TextBox does not also act on it.
            _typedLocation.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.KeyModifiers != KeyModifiers.None) return;
                if (e.Key == Key.Escape) { e.Handled = true; HideTypedLocation(true); return; }
                if (e.Key == Key.Enter) { e.Handled = true; GoToTypedLocation(); }
            }, RoutingStrategies.Tunnel);
            // Leaving the box hides it with false, so it cannot stay open unseen. The visibility
            // check stops this from firing again after Escape or Enter has already hidden it.
            _typedLocation.LostFocus += (_, _) => { if (_typedLocation.IsVisible) HideTypedLocation(false); };
            // The breadcrumbs and the typed-location box share one grid cell, and their visibility
            // decides which one shows. In the DockPanel the history buttons dock left, Go to docks
            // right, and the location grid, added last, fills the space between.
            var location = new Grid { Children = { _breadcrumbs, _typedLocation } };
            var scopeNavigation = new DockPanel { Children = { scopeHistory, goTo, location } };
            DockPanel.SetDock(scopeHistory, Dock.Left);
            DockPanel.SetDock(goTo, Dock.Right);
            _dataControls.Add(scopeNavigation);
            toolbar.Children.Add(_mode);
            toolbar.Children.Add(_group);
            toolbar.Children.Add(_metric);
            _searchOptions.Commands.Children.Add(_case);
            toolbar.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
                Children = { _query, _searchOptions } });
            toolbar.Children.Add(_rootFilter);

            _scanControls.Children.Add(_pause);
            _scanControls.Children.Add(_stop);
            _rescanHelp.Child = _rescan;
            DiskSpaceWindow.FocusFrameWhileOff(_rescanHelp, _rescan);
            _scanSlot.Children.Add(_scanControls);
            _scanSlot.Children.Add(_rescanHelp);
            toolbar.Children.Add(_scanSlot);
            // The slot's minimum width only ever grows, to the widest size it has had. When its
            // content changes between the pause/stop pair and the rescan button, the toolbar items
            // after it do not shift.
            _scanSlot.SizeChanged += (_, change) =>
            {
                if (change.NewSize.Width <= _scanSlotWidth) return;
                _scanSlotWidth = change.NewSize.Width;
                _scanSlot.MinWidth = _scanSlotWidth;
            };
            AutomationProperties.SetName(_rescanHelp, "Rescan all locations");
            _rescan.Click += async (_, _) => await RescanAllAsync();
            AddBranchRefreshControls(toolbar);
            AddRecipeControls((WrapPanel)_analysisActions.Commands);
            AutomationProperties.SetName(_metric, "Analysis metric");
            AutomationProperties.SetName(_group, "Analysis grouping");
            ToolTip.SetTip(_group, new RichTip("Group captured measurements", null,
                "Explore by captured folders, file type, extension, modification age or location. Shared charges are counted once. Changing grouping keeps marks and the review basket."));
            _inspect = ActionButton("Inspect selection", () => _ = InspectAsync(),
                "Open full selection details and actions, including on a narrow screen.");
            _save = ActionButton("Save…", () => _ = SaveAsync(),
                "Save the displayed analysis, including all captured paths and metadata. The current display filter does not reduce the saved inventory.");
            _openSaved = ActionButton("Open saved…", () => _ = OpenSavedAsync(false),
                "Open a named inventory from this private profile as inert observations. No source is reconnected or scanned.");
            toolbar.Children.Add(_save);
            // Import, inventory export, report export and History all depend on history services,
            // and they stay hidden when Model.HistoryServices is null.
            _importExternal.IsVisible = Model.HistoryServices is not null;
            _importExternal.Click += async (_, _) => await ImportExternalAsync();
            ToolTip.SetTip(_importExternal, new RichTip("Import offline observations", null,
                "Choose a local .fcdsa inventory or .fcdsc comparison. Imported paths never reconnect sources or authorize file actions. Large inputs must fit the applicable private scratch or comparison-memory limits."));
            _exportExternal.IsVisible = Model.HistoryServices is not null;
            _exportExternal.Click += async (_, _) => await ExportExternalAsync();
            _analysisActions.Commands.Children.Add(_exportExternal);
            ToolTip.SetTip(_exportExternal, new RichTip("Export entire captured inventory", null,
                "Choose a folder and new filename, then review sensitive paths and metadata. Display filters do not limit this inventory; existing files are preserved."));
            _exportReport.IsVisible = Model.HistoryServices is not null;
            _exportReport.Click += async (_, _) => await ExportReportAsync();
            _analysisActions.Commands.Children.Add(_exportReport);
            ToolTip.SetTip(_exportReport, new RichTip("Export a captured report (individual analysis)", null,
                "Choose Markdown, HTML, spreadsheet-safe CSV or the current PNG/SVG chart, the explicit captured scope, and whether to omit names and locations. Existing files are kept."));
            // The summary text is built when the button is clicked, from the scope line, the
            // model's scope summary and the coverage text, so it matches what is on screen at that
            // moment.
            _analysisActions.Commands.Children.Add(ActionButton("Copy summary", () => _ = CopyCapturedTextAsync(($"{_scope.Text}\n{Model.ScopeSummary}\n{_coverage.Text}", ""), "the summary"), "Copy the displayed scope, totals and measurement coverage as text."));
            var history = ActionButton("History…", () => _ = ShowHistoryAsync(),
                "Browse, open, pin and review removal of this profile's rolling analysis history.");
            history.IsVisible = Model.HistoryServices is not null;
            _analysisActions.Commands.Children.Add(history);
            _openComparison = ActionButton("Open comparison…", () => _ = OpenComparisonSavedAsync(),
                "Open both captured inventories and saved comparison settings from this private profile. Sources remain disconnected.");
            _compare = ActionButton("Compare…", () => _ = CompareAsync(),
                "Compare the entire captured revision with a saved inventory. Opening and comparison remain offline.");
            toolbar.Children.Add(_compare);
            _markMenu.Commands.Children.Add(_markMatches);
            toolbar.Children.Add(_markMenu);
            toolbar.Children.Add(_analysisActions);
            toolbar.Children.Add(_inspect);
            CompactWith(_save, "app.saveWorkspace");
            CompactWith(_compare, "compare.dirs");
            CompactWith(_rescan, "nav.refresh");
            CompactWith(_markMenu, "mark.select");
            CompactWith(_analysisActions, "file.contextMenu");
            CompactWith(_inspect, "file.properties");
            _resultResourceLimits = window.ResourceLimitsButton(scratch, () => Model.ScratchReservedBytes);
            _analysisActions.Commands.Children.Add(_resultResourceLimits);
            // The details text is built on demand from the coverage text, the folder exclusion
            // detail, component coverage, the result notice and runtime change hints. Empty or
            // null parts are dropped before joining with newlines, so there are no blank lines.
            _coverageDetails = window.CoverageDetails(
                () => string.Join("\n", new[] { _coverage.Text, _folderExclusionDetail,
                    Model.Tree?.ComponentCoverageDescription,
                    _resultNotice.Text,
                    Model.RuntimeChangeHints(false) }.Where(part => !string.IsNullOrEmpty(part))),
                null, UnreadItemsListAsync);
            _searchOptions.Commands.Children.Add(ActionButton("Clear filter", () =>
            {
                Model.ShowUnknownFilterResults = false;
                _query.Text = "";
                _filterTimer.Stop();
                Model.Query = "";
                Model.PanelFilter = null;
                _ = Model.RebuildAsync(true);
            }, "Remove the display query; scan boundaries remain captured."));
            AutomationProperties.SetName(_breadcrumbs, "Analysis location breadcrumbs");
            // The ribbon reads capacities and roots through callbacks each time it needs them.
            // With no tree loaded, the roots callback gives an empty array instead of null.
            _volumeCapacityRibbon = window.VolumeCapacityRibbon(() => Model.VolumeCapacities,
                () => Model.Tree?.Snapshot.Roots ?? ImmutableArray<RootBinding>.Empty,
                FullVolumeAllocation,
                CurrentAnalysisCapacityContext);
            // All three buttons are styled as analysis links, and the notice chip is also marked
            // as a warning. Clicking the chip raises a Click on _coverageDetails, so both open the
            // same coverage details.
            Button[] routeTextButtons = [_coverageDetails, _volumeCapacityRibbon, _noticeChip];
            foreach (var button in routeTextButtons) button.Classes.Add("analysisLink");
            _noticeChip.Classes.Add("warning");
            _noticeChip.Click += (_, _) => _coverageDetails.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var header = new StackPanel { Spacing = 4 };
            header.Children.Add(toolbar);
            header.Children.Add(_setupActions);
            header.Children.Add(_error);
            AddRecordedResultControls(header);
            header.Children.Add(_runtimeChangeHint);
            _dataControls.AddRange(new Control[] { _mode, _metric, _group, _pause, _inspect, _save, _compare,
                _markMenu, _summary, _coverageHeadline, _analysisActions, _coverageDetails,
                _query, _searchOptions });
            _toolbarViewport = AnalysisControlsViewport(header, "Analysis view controls");
            _coverageStatus = new ReadingStatus(_coverageHeadline);
            AutomationProperties.SetAutomationId(_scope, "AnalysisReadingScope");
            AutomationProperties.SetAutomationId(_summary, "AnalysisReadingAmount");
            AutomationProperties.SetAutomationId(_coverageHeadline, "AnalysisReadingCoverage");
            // The scope reading stays on one line no wider than 420 pixels and ends in an
            // ellipsis, so a long path cannot wrap and push down the rest of the context row.
            _scope.MaxLines = 1;
            _scope.TextWrapping = TextWrapping.NoWrap;
            _scope.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            _scope.FontWeight = FontWeight.SemiBold;
            _scope.VerticalAlignment = VerticalAlignment.Center;
            _scope.MaxWidth = 420;
            _summary.TextWrapping = TextWrapping.NoWrap;
            _summary.VerticalAlignment = VerticalAlignment.Center;
            _scanProgress.Children.Add(_scanProgressBar);
            _scanProgress.Children.Add(_scanProgressText);
            AutomationProperties.SetName(_scanProgress, "Scan progress");
            AutomationProperties.SetName(_scanProgressBar, "Scan progress");
            AutomationProperties.SetLiveSetting(_scanProgressText, AutomationLiveSetting.Off);
            ToolTip.SetTip(_scanProgress, new RichTip("Scan progress", null,
                ScanProgressHelp));
            _scanTicker.Tick += (_, _) => RefreshScanProgress();
            // The context row gathers the scope, amount, progress, coverage, filter and notice
            // readings into one wrapping line. Each item is centred vertically so mixed text and
            // buttons line up.
            var context = new WrapPanel { ItemSpacing = 10, LineSpacing = 2, Children =
                { _scope, _summary, _scanProgress, _coverageStatus, _summaryDetails, _folderBoundaryCounts, _panelFilterStatus, _noticeChip,
                  _unknown, _coverageDetails,
                  _volumeCapacityRibbon } };
            foreach (Control item in context.Children)
                item.VerticalAlignment = VerticalAlignment.Center;
            _viewSummary = ReadingSurface(context, new Thickness(7,2), new Thickness(2,0,0,0), "Accent");
            var top = new StackPanel { Margin = new Thickness(10, 0, 10, 2), Spacing = 3 };
            top.Classes.Add("analysisHeader");
            top.Children.Add(scopeNavigation);
            top.Children.Add(_viewSummary);
            top.Children.Add(_toolbarViewport);
            // The header block takes row 1, below the setup viewport: scope navigation on top,
            // then the summary surface, then the toolbar.
            Grid.SetRow(top, 1);
            Children.Add(top);
            _color.MinWidth = 0;
            // The color selector docks left, and the legend, added after it, fills the remaining
            // width.
            var switches = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            switches.Children.Add(_color);
            switches.Children.Add(_legend);
            DockPanel.SetDock(_color, Dock.Left);
            _legend.Margin = new Thickness(8, 0, 0, 0);
            // Row 0 of the chart host holds the color switches. The treemap and sunburst both sit
            // in row 1, on top of each other, and which one shows is decided elsewhere.
            _chartHost.RowDefinitions = new RowDefinitions("Auto,*");
            _treemap.SetValue(Grid.RowProperty, 1); _sunburst.SetValue(Grid.RowProperty, 1);
            _chartHost.Children.Add(switches); _chartHost.Children.Add(_treemap); _chartHost.Children.Add(_sunburst);
            _explorer.Children.Add(_chartHost);
            var splitter = new GridSplitter { Height = 5, ResizeDirection = GridResizeDirection.Rows, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetRow(splitter, 1);
            _explorer.Children.Add(splitter);
            // When a drag ends, the chart share is saved on the window as the chart row's fraction
            // of the two content rows, clamped to 0.1–0.9. For example, 300 and 200 pixels give
            // 0.6, and 40 and 960 give 0.04, stored as 0.1. The sum check avoids dividing by zero
            // before layout.
            splitter.DragCompleted += (_, _) =>
            {
                double age = _explorer.RowDefinitions[0].ActualHeight;
                double analysis = _explorer.RowDefinitions[2].ActualHeight;
                if (age + analysis > 0) _window.ChartShare = Math.Clamp(age / (age + analysis), .1, .9);
                ApplySplit(false);
            };
            // Each row is built by Row for its AnalysisTreeItem. A null item gets an empty Border,
            // so the template always returns a control.
            _list.ItemTemplate = new FuncDataTemplate<AnalysisTreeItem>((item, _) => item is null ? new Border() : Row(item));
            _list.SelectionChanged += (_, _) =>
            {
                // The _updating guard keeps selection changes made while the view updates the list
                // from feeding back into Model.Focus. A Ctrl or Shift press leaves the row to its
                // release, so a Shift-click keeps the range anchor.
                if (!_updating && !(_tablePress && _modifiedPress) && _list.SelectedItem is AnalysisTreeItem item) Model.Focus(item.Key, false, false);
            };
            // Row state and expansion are handed to the model. Items that are not AnalysisTreeItem
            // get no row state, and expanding them is ignored.
            _list.RowState = item => item is AnalysisTreeItem tabled ? Model.TableRow(tabled) : null;
            _list.ExpandRow = (item, open) => { if (item is AnalysisTreeItem tabled) Model.SetExpanded(tabled.Key, open); };
            ConfigureTableSelection();
            // The handler tunnels, so it runs before the list's own key handling. Space goes to a
            // focused checkbox. Unmodified Left or Right, when no dialog is open, expand or
            // collapse through TreeKey if it reports success. Enter, Space and any key the window
            // maps to a disk-analysis command go to HandleKeys.
            _list.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Space && _window.FocusManager?.GetFocusedElement() is CheckBox) return;
                if ((e.Key is Key.Left or Key.Right) && e.KeyModifiers == KeyModifiers.None && !_window._dialogs.IsOpen && TreeKey(e.Key == Key.Right)) { e.Handled = true; return; }
                if (e.Key == Key.Enter || e.Key == Key.Space || _window.ResolveAnalysisKey(e, CommandContext.DiskAnalysis) is not null)
                    HandleKeys(e);
            }, RoutingStrategies.Tunnel);
            // Only a plain double-tap activates. Double-taps with modifiers are left alone, so
            // Ctrl and Shift selection gestures do not open entries.
            _list.DoubleTapped += (_, e) => { if (e.KeyModifiers == KeyModifiers.None && _list.SelectedItem is AnalysisTreeItem item) ActivateItem(item.Key, false, true); };
            // Both handlers also receive events that were already handled. The press is tunnelled,
            // so the table sees it before the list items mark it handled.
            _list.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, TablePressed, RoutingStrategies.Tunnel, true);
            _list.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, ActivityReleased, RoutingStrategies.Bubble, true);
            // Losing capture ends the tracked press, so a later release is not treated as the
            // end of that press.
            _list.PointerCaptureLost += TablePointerCaptureLost;
            // While attached, the window also ends the press on a release anywhere or when it is
            // deactivated; detaching unwires that and ends any open press.
            _list.AttachedToVisualTree += ActivityWindowAttached;
            _list.DetachedFromVisualTree += ActivityWindowDetached;
            // The labels and sorts arrays match index for index. Column 0, Mark, has no sort, so
            // it stays a plain label with empty visible text but keeps an automation name. Measure
            // and % of parent both order by the active metric.
            string[] columnLabels = ["Mark", "Name", "Measure", "% of parent", "File size", "Files", "State"];
            AnalysisTableSort?[] sorts = [null, AnalysisTableSort.Name, AnalysisTableSort.ActiveMetric, AnalysisTableSort.ActiveMetric,
                AnalysisTableSort.FileSize, AnalysisTableSort.FilePaths, AnalysisTableSort.MeasurementState];
            for (int itemIndex = 0; itemIndex < columnLabels.Length; itemIndex++)
            {
                TextBlock label = ReadingLabel("Secondary", FontWeight.SemiBold);
                label.Text = itemIndex == 0 ? "" : columnLabels[itemIndex];
                label.TextAlignment = itemIndex is >= 2 and <= 5
                    ? TextAlignment.Right : TextAlignment.Left;
                AutomationProperties.SetName(label, columnLabels[itemIndex]);
                Control columnHeader = label;
                // Sortable columns get a flat, transparent button around the label. Each button's
                // click handler uses its own column's sort, and the order, button, label and name
                // are stored in _sortHeaders so RefreshSortHeaders can update them later.
                if (sorts[itemIndex] is { } tableSort)
                {
                    AnalysisTableSort order = tableSort;
                    var button = new Button { Content = label, Padding = new Thickness(),
                        MinHeight = 0, MinWidth = 0, Background = Brushes.Transparent,
                        BorderThickness = new Thickness(), HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = itemIndex is >= 2 and <= 5
                            ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                    string columnName = columnLabels[itemIndex];
                    AutomationProperties.SetName(button, $"Order by {columnName}");
                    ToolTip.SetTip(button, new RichTip($"Order by {columnName}", null,
                        "Click again to reverse the order. Numeric sorting uses exact recorded integers; missing values follow known amounts either way, and partial amounts rank by their known subtotal. Charts keep their accounting order."));
                    button.Click += (_, _) => SortBy(order);
                    _sortHeaders.Add((order, button, label, columnName));
                    columnHeader = button;
                }
                Grid.SetColumn(columnHeader, itemIndex);
                _tableHeader.Children.Add(columnHeader);
            }
            // When the header switches between wide and narrow layouts, the sort headers are
            // refreshed to match.
            _tableHeader.WideChanged += RefreshSortHeaders;
            // The local style sets every ListBoxItem in the table to 4/1 padding with no minimum
            // height, which keeps the ranked rows compact.
            _list.Styles.Add(new Avalonia.Styling.Style(selector => Avalonia.Styling.Selectors.OfType<ListBoxItem>(selector))
            {
                Setters = { new Avalonia.Styling.Setter(TemplatedControl.PaddingProperty, new Thickness(4,1)),
                            new Avalonia.Styling.Setter(Layoutable.MinHeightProperty, 0d) }
            });
            // The header sits in row 0 of the table grid, inside a surface with a divider line
            // under it, and the list fills row 1. The table then takes row 2 of the explorer,
            // below the splitter.
            _table.Children.Add(ReadingSurface(_tableHeader, default, new Thickness(0, 0, 0, 1), "Divider"));
            _list.SetValue(Grid.RowProperty, 1);
            _table.Children.Add(_list);
            Grid.SetRow(_table, 2);
            _explorer.Children.Add(_table);
            var inspectorHeading = SectionLabel("Selection inspector");
            ToolTip.SetTip(inspectorHeading, "Recorded observations, not live files: acting on an entry first reviews its current state.");
            _inspectorPanel.Children.Add(inspectorHeading);
            _inspectorPanel.Children.Add(_selectionReading);
            _measurementDetails.Content = _inspectorExact;
            _inspectorPanel.Children.Add(_measurementDetails);
            var inspectorActions = new WrapPanel { ItemSpacing = 6, LineSpacing = 4 };
            _previewFile.Click += (_, _) => _ = PreviewFocusedAsync();
            _previewFile.Classes.Add("primary");
            inspectorActions.Children.Add(_previewFile);
            _revealInPanel.Click += (_, _) => _ = RevealFocusedPathAsync(FocusedRevealPath, Model.Tree?.Snapshot.Identity);
            _revealInPanel.Classes.Add("primary");
            inspectorActions.Children.Add(_revealInPanel);
            _bindCurrentSource.Click += (_, _) => { if (RecordedChoice() is { } choice) _ = BindRecordedSourceAsync(choice); };
            inspectorActions.Children.Add(_bindCurrentSource);
            _copyPath = ActionButton("Copy path", () => _ = CopyCapturedTextAsync(Model.FocusedClipboardPath(), "the path"),
                "Copy the selected path as literal text.");
            inspectorActions.Children.Add(_copyPath);
            _copyDetails = ActionButton("Copy details", () => _ = CopyCapturedTextAsync(($"{_selectionReading.PlainText}\n\n{_inspectorExact.Text}", ""), "the details"),
                "Copy the selection explanation and exact captured measurements.");
            inspectorActions.Children.Add(_copyDetails);
            _showHierarchy = ActionButton("Show in captured folder", () => _ = Model.ShowFocusedInHierarchyAsync(), "Show this observed entry in the captured folder hierarchy. This does not open or reconnect its current filesystem location.");
            inspectorActions.Children.Add(_showHierarchy);
            _markMembers = ActionButton("Mark current members", Model.MarkCurrentMembers,
                "Capture this group's current real members. Future observations are not selected.");
            inspectorActions.Children.Add(_markMembers);
            _addToReview = ActionButton("Add to review basket", Model.StageSelection,
                AddToBasketHelp);
            inspectorActions.Children.Add(_addToReview);
            _inspectorPanel.Children.Add(inspectorActions);
            // Horizontal scrolling is turned off so the inspector content wraps to the 300-pixel
            // column instead of widening it.
            _inspectorScroll = new ScrollViewer { Content = _inspectorPanel,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var inspectorBorder = ReadingSurface(_inspectorScroll, default, new Thickness(1, 0, 0, 0), "Divider");
            // The inspector spans all three explorer rows in column 1, so it runs the full height
            // beside the chart, splitter and table.
            Grid.SetColumn(inspectorBorder, 1);
            Grid.SetRowSpan(inspectorBorder, 3);
            _explorer.Children.Add(inspectorBorder);
            Grid.SetRow(_explorer, 2);
            Children.Add(_explorer);
            _basketHost.Children.Add(_basket);
            AddMemorySelectionControls();
            AddEntryMenus();
            // The basket controls scroll inside at most 180 pixels, so a large review basket
            // cannot take over the window. The footer then takes grid row 3, with the status line
            // in row 4.
            var reviewControls = new ScrollViewer {
                Content = _basketHost,
                MaxHeight = 180,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            AutomationProperties.SetName(reviewControls, "Selection and review controls");
            _basketFooter.Children.Add(reviewControls);
            // Review cleanup always asks for a Remove review. The help text says what it reviews:
            // marked entries, or the focused real entry when nothing is marked.
            _reviewCleanup.Click += (_, _) => _ = ReviewCleanupAsync(AnalysisVerb.Remove, false);
            AutomationProperties.SetHelpText(_reviewCleanup,
                "Review marked entries, or the focused real entry when there are no marks.");
            _reviewCleanup.HorizontalAlignment = HorizontalAlignment.Left;
            _reviewCleanup.Margin = new Thickness(10, 0, 10, 4);
            _basketFooter.Children.Add(_reviewCleanup);
            Grid.SetRow(_basketFooter, 3);
            Children.Add(_basketFooter);
            Grid.SetRow(_status, 4);
            _status.Margin = new Thickness(10, 3, 10, 8);
            Children.Add(_status);
            _start.Click += async (_, _) => await StartFromSetupAsync();
            _pause.Click += (_, _) => Model.PauseOrResume();
            _stop.Click += (_, _) => Model.Stop();
            // Switching the chart only changes how the data is shown, so it calls Refresh instead
            // of rebuilding the model. The color selector does the same, with its index clamped to
            // 0–2.
            _mode.SelectionChanged += (_, _) => { Model.Chart = _mode.SelectedIndex switch { 1 => "Sunburst", 2 => "Table", _ => "Treemap" }; Refresh(); };
            _color.SelectionChanged += (_, _) => { Model.ColorDimension = (AnalysisColorDimension)Math.Clamp(_color.SelectedIndex, 0, 2); Refresh(); };
            // Grouping and metric changes are ignored while _updating is set, so the view's own
            // refresh cannot write back into the model. Grouping also ignores a cleared selection
            // (-1), and the metric maps -1 to the first metric. A real change requests a rebuild.
            _group.SelectionChanged += (_, _) =>
            {
                if (_updating || _group.SelectedIndex < 0) return;
                Model.Grouping = (AnalysisGroupingDimension)_group.SelectedIndex;
                _ = Model.RebuildAsync(true);
            };
            _metric.SelectionChanged += (_, _) =>
            {
                if (_updating) return;
                Model.Metric = (AnalysisMetric)Math.Max(0, _metric.SelectedIndex);
                _ = Model.RebuildAsync(true);
            };
            // Each text change restarts the 250 ms debounce. Typing several characters quickly
            // leads to one rebuild 250 ms after the last keystroke, not one per character.
            _query.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty && !_updating) { _filterTimer.Stop(); _filterTimer.Start(); } };
            // A case-sensitivity change is applied at once with a rebuild, without the query
            // debounce.
            _case.IsCheckedChanged += (_, _) => { Model.CaseSensitive = _case.IsChecked == true; _ = Model.RebuildAsync(true); };
            _rootFilter.SelectionChanged += (_, _) =>
            {
                // Only a RootChoice item updates the root filter, so a cleared selection or a
                // refresh while _updating leaves the model's filter as it is.
                if (!_updating && _rootFilter.SelectedItem is RootChoice choice) { Model.RootFilter = choice.Id; _ = Model.RebuildAsync(true); }
            };
            // Each click switches between showing and hiding results whose query outcome is
            // unknown, then rebuilds.
            _unknown.Click += (_, _) => { Model.ShowUnknownFilterResults = !Model.ShowUnknownFilterResults; _ = Model.RebuildAsync(true); };
            ToolTip.SetTip(_rootFilter, new RichTip("Filter captured location", null,
                "Choose one captured binding. Covered locations refer to their observed subtree, without scanning it twice."));
            ToolTip.SetTip(_unknown, new RichTip("Uncertain query results", null,
                "Missing metadata may leave a predicate unknown. Inspect that explicit cohort separately from confirmed matches."));
            // The tick stops the timer first, so one debounced change leads to exactly one query
            // update and rebuild.
            _filterTimer.Tick += (_, _) => { _filterTimer.Stop(); Model.Query = _query.Text ?? ""; _ = Model.RebuildAsync(true); };
            // Both charts share activation and interaction handling. While a chart reports an
            // active interaction, the color selector is disabled and comes back when the
            // interaction ends.
            foreach (var chart in new AnalysisChartControl[] { _treemap, _sunburst })
            {
                chart.Activated += ActivateItem;
                chart.InteractionChanged += Model.Interaction;
                chart.InteractionChanged += active => _color.IsEnabled = !active;
            }
            // The periodic tick only rebuilds while the view is effectively visible. It awaits the
            // rebuild before refreshing rescan availability and runtime hints, so those read the
            // rebuilt state.
            _timer.Tick += async (_, _) =>
            {
                if (IsEffectivelyVisible)
                {
                    await Model.RebuildAsync(false);
                    RefreshRescanAvailability();
                    RefreshRuntimeChangeHint();
                }
            };
            // Attaching starts the timer and asks for a rebuild straight away, so a view shown
            // again does not wait for the first tick. Detaching stops the timer, so hidden
            // sessions stop polling.
            AttachedToVisualTree += (_, _) => { _timer.Start(); _ = Model.RebuildAsync(false); };
            DetachedFromVisualTree += (_, _) =>
            {
                _timer.Stop();
            };
            Model.Changed += Refresh;
            AutomationProperties.SetName(_list, "Ranked analysis entries");
            AutomationProperties.SetName(_query, "Filter observations");
            AutomationProperties.SetName(_rootFilter, "Filter captured location");
            AutomationProperties.SetName(_unknown, "Inspect uncertain query results");
            AutomationProperties.SetAutomationId(_status, "Analysis status");
            AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
            PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) Refresh(); };
            // Disabled commands are wrapped in focusable Borders, such as the rescan, branch
            // refresh and recorded-result help frames. When such a frame takes focus and its
            // button is disabled and has help text, the status line shows for example "Rescan all
            // is unavailable: …". The button's name falls back to its automation name, then to
            // "This command".
            AddHandler(InputElement.GotFocusEvent, (_, e) =>
            {
                if (e.Source is not Border { Child: Button button } || button.IsEnabled) return;
                string? reason = AutomationProperties.GetHelpText(button);
                if (string.IsNullOrEmpty(reason)) return;
                _statusHint = $"{(button.Content as string ?? AutomationProperties.GetName(button) ?? "This command")} is unavailable: {reason}";
                _status.Text = _statusHint;
            }, RoutingStrategies.Bubble, true);
            // When a hint is showing and a Border loses focus, the hint is cleared and the status
            // goes back to the model's status. Other focus changes leave a hint in place.
            AddHandler(InputElement.LostFocusEvent, (_, e) =>
            {
                if (_statusHint is null || e.Source is not Border) return;
                _statusHint = null;
                _status.Text = Model.Status;
            }, RoutingStrategies.Bubble, true);
            // If the model already holds a comparison, it is shown before the first Refresh, so
            // the first render includes it.
            if (Model.Comparison is { } opened) ShowComparison(opened);
            Refresh();
        }
    }
}
