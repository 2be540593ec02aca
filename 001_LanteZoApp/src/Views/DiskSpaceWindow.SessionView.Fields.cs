/*
 * Holds the state of one analysis session view and adds three groups of behaviour: refreshing a
 * single captured folder branch, formatting values for the comparison view, and gathering cleanup
 * evidence from a snapshot. A branch refresh runs in three steps. RefreshBranchAvailability works
 * out whether the refresh button may run from the model's tree, runtime, selection and the
 * window's admission pool. StartBranchRefreshAsync checks the same conditions again and stores a
 * linked cancellation source in _branchRefresh while it awaits the window's refresh. The stop
 * button cancels that stored source, and the finally block clears it so both buttons return to
 * their idle state. The comparison helpers are pure static formatters over measurements, deltas
 * and rows.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Collections;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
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
using LanteZo.Platform.Windows;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        readonly Border _refreshBranchHelp;
        /// <summary>
        /// Non-null only while StartBranchRefreshAsync is running. The stop button cancels this
        /// source, and RefreshBranchAvailability reads it as "already running".
        /// </summary>
        CancellationTokenSource? _branchRefresh;
        /// <summary>
        /// Passed by reference to SetBranchAvailability together with each newly computed refusal.
        /// </summary>
        string _branchHelpText = "";
        StackPanel? _comparisonHeading;
        StackPanel? _comparisonFooter;
        ComboBox? _comparisonStatus;
        TextBox? _comparisonQuery;
        AnalysisComparisonQueryResult? _comparisonQueryResult;
        CancellationTokenSource? _comparisonQueryCancel;
        int _comparisonQueryGeneration;
        ListBox? _comparisonRows;
        StackPanel? _comparisonChartHost;
        AnalysisComparisonChart? _comparisonChartData;
        TreemapControl? _comparisonTreemap;
        SunburstControl? _comparisonSunburst;
        CancellationTokenSource? _comparisonChartCancel;
        CancellationTokenSource? _comparisonMetricCancel;
        Task? _comparisonChartWork;
        int _comparisonChartGeneration;
        int _comparisonMetricGeneration;
        bool _comparisonChartBusy;
        bool _comparisonChartUnapplied;
        TextBlock? _comparisonPersistenceStatus;
        readonly DiskSpaceWindow _window;
        readonly AnalysisSessionAdmission.Slot _admission;
        readonly AnalysisViewWork _actualWork;
        readonly string[] _openedLocations;
        readonly StackPanel _setup;
        readonly StackPanel _setupOptionsPanel;
        readonly Expander _setupOptions;
        readonly ScrollViewer _setupViewport;
        readonly ScrollViewer _toolbarViewport;
        readonly Border _viewSummary;
        readonly WrapPanel _setupActions;
        readonly WrapPanel _setupOpenActions;
        readonly StackPanel _roots;
        readonly List<TextBox> _rootEditors;
        readonly List<Control> _dataControls;
        readonly WrapPanel _basketHost;
        readonly StackPanel _basketFooter;
        readonly TextBlock _resolved;
        readonly ComboBox _components;
        const string UsePanelFilterLabel = "Use panel filter for display after scan";
        const string UsePrivateIndexLabel = "Use a private index for standard analysis";
        readonly TextBlock _panelFilterStatus;
        readonly TextBox _query;
        readonly ComboBox _metric;
        readonly AnalysisViewSwitch _mode;
        readonly ComboBox _color;
        readonly ComboBox _group;
        readonly AnalysisColorLegend _legend;
        readonly WrapPanel _breadcrumbs;
        readonly TextBox _typedLocation;
        ImmutableArray<AnalysisBreadcrumb> _shownBreadcrumbs;
        readonly ComboBox _rootFilter;
        ImmutableArray<RootBinding> _shownRoots;
        readonly Panel _scanSlot;
        string? _statusHint;
        readonly StackPanel _scanControls;
        double _scanSlotWidth;
        double _scanSlotWindowWidth;
        readonly ProgressBar _scanProgressBar;
        readonly TextBlock _scanProgressText;
        readonly StackPanel _scanProgress;
        readonly DispatcherTimer _scanTicker;
        readonly Border _rescanHelp;
        readonly TextBlock _summary;
        readonly TextBlock _summaryDetails;
        readonly TextBlock _folderBoundaryCounts;
        string? _folderExclusionDetail;
        readonly TextBlock _scope;
        readonly TextBlock _coverage;
        readonly TextBlock _coverageHeadline;
        readonly ReadingStatus _coverageStatus;
        readonly TextBlock _resultNotice;
        readonly TextBlock _status;
        readonly TextBlock _error;
        readonly TextBlock _basket;
        readonly SelectionReading _selectionReading;
        readonly TextBlock _inspectorExact;
        readonly Expander _measurementDetails;
        readonly StackPanel _inspectorPanel;
        readonly AnalysisTreeTable _list;
        // Whether the last single left press on the table held Ctrl or Shift.
        bool _modifiedPress;
        readonly TreemapControl _treemap;
        readonly SunburstControl _sunburst;
        readonly Grid _explorer;
        readonly Grid _chartHost;
        readonly ScrollViewer _inspectorScroll;
        readonly Grid _table;
        readonly RankedColumns _tableHeader;
        ScrollViewer? _viewport;
        readonly DispatcherTimer _timer;
        readonly DispatcherTimer _filterTimer;
        bool _updating;
        bool _disposed;
        ImmutableArray<AnalysisTreeItem> _shownRows;
        long _tableFocusRevision;
        const string ScanProgressHelp = "Files and bytes read so far, and the time spent reading. A percentage shows only when the scan covers whole volumes, against their used space; it stays below 100% until the scan finishes, because hard links, compression and sparse files can make the bytes read exceed the used space.";
        double _tableOverhead;
        readonly TextBlock _deferredSelectionSummary;
        readonly StackPanel _deferredSelectionHost;
        DialogCloser? _deferredReviewCloser;
        bool _reviewingDeferredSelection;
        readonly Dictionary<Control, ContextMenu> _entryMenus;
        readonly TextBlock _fastNtfsHelp;
        readonly Expander _folderExclusionSetup;
        readonly StackPanel _folderExclusionRows;
        readonly Dictionary<TextBox, (StackPanel Row, TextBlock Label, TextBox Editor)> _folderExclusionEditors;
        bool _reviewingMarks;
        DialogCloser? _markReviewCloser;
        CommandFocus _commandFocus;
        bool _commandFocusApplied;
        readonly TextBlock _previewNotice;
        readonly Border _recordedHelp;
        CancellationTokenSource? _recordedOpenCancel;
        bool _openingRecorded;
        string? _recordedReason;
        string? _rescanReason;
        readonly TextBlock _runtimeChangeHint;
        const string AlwaysShowOptionsLabel = "Always show options before scanning";
        readonly StackPanel _startLists;
        readonly StackPanel _volumes;
        readonly StackPanel _recentFolders;
        readonly TextBlock _volumesHeading;
        readonly TextBlock _recentHeading;
        CancellationTokenSource? _startViewLoad;
        bool _startListsLoaded;
        Task? _startListsLoading;
        bool? _compactToolbar;
        const double TreeIndent = 16d;
        const double TreeExpanderSize = 16d;
        internal const double TreeExpanderTarget = 24d;
        void AddBranchRefreshControls(WrapPanel toolbar)
        {
            // The refresh button sits inside _refreshBranchHelp, and that border is what goes into
            // the toolbar and what carries the accessible name.
            _refreshBranchHelp.Child = _refreshBranch;
            FocusFrameWhileOff(_refreshBranchHelp, _refreshBranch);
            toolbar.Children.Add(_refreshBranchHelp);
            toolbar.Children.Add(_stopBranchRefresh);
            AutomationProperties.SetName(_refreshBranchHelp, "Refresh captured folder");
            // StartBranchRefreshAsync handles cancellation and expected errors itself, so this
            // awaited handler only sees failures outside those cases.
            _refreshBranch.Click += async (_, _) => await StartBranchRefreshAsync();
            // If no refresh is running, _branchRefresh is null and the click does nothing.
            _stopBranchRefresh.Click += (_, _) => _branchRefresh?.Cancel();
            ToolTip.SetTip(_stopBranchRefresh, new RichTip("Stop branch refresh",
                body: "Close the pending result and keep the earlier captured observations."));
        }
        /// <summary>The selected real-folder row, if any.</summary>
        ulong? BranchFolder
        {
            get
            {
                // Returns null unless the tree uses the namespace projection and the scope has no
                // "other:" prefix.
                var tree = Model.Tree;
                // A branch exists only in the captured folder tree (no grouping or Folder
                // hierarchy), and never for scopes prefixed with "other:".
                if (tree is null || !AnalysisGroupingRules.UsesNamespaceProjection(tree.GroupingDimension) ||
                    Model.Selection.Scope.StartsWith("other:", StringComparison.Ordinal)) return null;
                // Breadcrumb is the selected parent; otherwise a chart-selected child is already the branch.
                var scope = Model.Selection.Focus is { } parent
                    ? tree.Items.GetValueOrDefault(parent) : tree.Items.GetValueOrDefault(Model.Selection.Scope);
                // Only directory items that carry a node id count as a branch. A selected file, or
                // a synthetic item without a node id, yields null.
                return scope is { Kind: AnalysisKind.Directory, NodeId: { } id } ? id : null;
            }
        }
        void RefreshBranchAvailability()
        {
            // The help border shows whenever a tree exists, even when the button inside it is
            // disabled. The stop button shows only while a refresh holds _branchRefresh.
            _refreshBranchHelp.IsVisible = Model.Tree is not null;
            _stopBranchRefresh.IsVisible = _branchRefresh is not null;
            // The first failing condition supplies the refusal, in order: running, no runtime, no
            // real folder, no admission capacity. A null refusal means the refresh is available.
            var refusal = _branchRefresh is not null ? "A branch refresh is already running."
                : Model.BranchRuntime is null ? "Available from a finished live result after its sources finish closing."
                : BranchFolder is null ? "Select a real folder in the captured folder hierarchy."
                : !_window._admissionPool.HasCapacity ? _window._admissionPool.Refusal : null;
            SetBranchAvailability(_refreshBranch, _refreshBranchHelp, refusal, ref _branchHelpText);
        }
        async Task StartBranchRefreshAsync()
        {
            // These are the same conditions RefreshBranchAvailability checks, re-checked at click
            // time because state may have changed since the button was enabled. The method returns
            // silently if any of them fails.
            if (_disposed || _branchRefresh is not null || Model.BranchRuntime is not { } runtime ||
                BranchFolder is not { } folder || Model.HistoryServices is not { } services ||
                Model.Tree is not { } tree || !_window._admissionPool.HasCapacity) return;
            // Keeps an entry in _actualWork for the whole refresh. It is released when the method
            // exits, whether it succeeds, is cancelled or fails.
            using var actual = _actualWork.Enter();
            // Linked to Model.HistoryLifetime, so the refresh stops either when the history
            // lifetime ends or when the stop button is pressed.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime);
            try
            {
                // The source is stored before availability is refreshed, so the stop button
                // becomes visible and the refresh button reports that a refresh is already
                // running.
                _branchRefresh = cancel;
                RefreshBranchAvailability();
                await _window.RefreshBranchAsync(runtime, services, tree.Snapshot.Identity, folder,
                    Model.PublishedReportView, cancel.Token,
                    status => Model.SetStatus(status));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Reached only when this refresh's own source was cancelled. Cancellations that
                // come from elsewhere are not caught here and propagate.
                if (!_disposed) Model.SetStatus("Branch refresh stopped. The earlier observations were kept.");
            }
            catch (Exception ex) when (IndexedExpectedError(ex))
            {
                // Close failures that could not be confirmed are also recorded with the window, in
                // addition to the status message.
                if (AnalysisCloseUnconfirmedException.IsPresent(ex)) _window.RecordIndexedCloseFailure(ex);
                if (!_disposed) Model.SetStatus("Branch refresh unavailable: " + AnalysisNames.Display(ex.Message) + " The earlier observations were kept.");
            }
            finally
            {
                // The finally block runs before the using declarations dispose the source at
                // method exit. From this point a stop click no longer reaches that source.
                _branchRefresh = null;
                if (!_disposed) RefreshBranchAvailability();
            }
        }
        /// <summary>Node id of the focused non-synthetic item in the current displayed result, if any.</summary>
        ulong? FocusedCleanupPath =>
            Model.Selection.Focus is { } path && Model.Tree?.Items.GetValueOrDefault(path) is { Synthetic: false, NodeId: { } id } ? id : null;
        /// <summary>
        /// Runs on the thread pool, and cancellation is checked before every object and every fact.
        /// When the path has an object id, the first object with that id supplies the metadata;
        /// otherwise the metadata stays null.
        /// </summary>
        static Task<AnalysisCleanupReviewEvidence> ReadMemoryCleanupEvidenceAsync(AnalysisSnapshot snapshot, AnalysisPathMetadata path, CancellationToken cancellation) => Task.Run(() =>
        {
            AnalysisObjectMetadata? metadata = null;
            if (path.ObjectId is { } objectId)
                foreach (var candidate in snapshot.Objects)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (candidate.Id != objectId) continue;
                    metadata = AnalysisObjectMetadata.From(candidate);
                    break;
                }
            var builder = ImmutableArray.CreateBuilder<StorageFact>();
            foreach (var fact in snapshot.Facts)
            {
                cancellation.ThrowIfCancellationRequested();
                // Facts are matched by object id when the path has one, and by directory id
                // otherwise.
                if (path.ObjectId is { } target ? fact.ObjectId != target : fact.DirectoryId != path.Id) continue;
                // Collection stops at 64 facts. A 65th match returns the first 64 with true as the
                // third argument. Exactly 64 matches reach the end of the loop and return false.
                if (builder.Count == 64) return new AnalysisCleanupReviewEvidence(metadata, builder.ToImmutable(), true);
                builder.Add(fact);
            }
            return new AnalysisCleanupReviewEvidence(metadata, builder.ToImmutable(), false);
        }, cancellation);
        /// <summary>
        /// Sums the heading and footer heights, adds the chart host's height only while it is
        /// visible, and then adds 220; absent parts count as 0. For example, a heading of 40 and a
        /// footer of 30 with the chart hidden give 290.
        /// </summary>
        double ComparisonMinimumHeight => (_comparisonHeading?.DesiredSize.Height ?? 0)
            + (_comparisonFooter?.DesiredSize.Height ?? 0)
            + (_comparisonChartHost?.IsVisible == true ? _comparisonChartHost.DesiredSize.Height : 0) + 220;
        /// <summary>Concise comparison metric name.</summary>
        static string ComparisonMetric(AnalysisMetric metric) => metric switch
        { AnalysisMetric.FileSize => "File size", AnalysisMetric.UniqueFileSize => "Unique file size",
            AnalysisMetric.OnDisk => "On disk — reported", _ => "Files" };
        /// <summary>
        /// Unchanged and NoObservedMetadataChange share one label. Any value not listed falls to
        /// "Unknown", which differs from the "Previously unknown" label used for
        /// AnalysisChange.Unknown.
        /// </summary>
        static string ChangeLabel(AnalysisChange change) => change switch
        {
            AnalysisChange.Added => "+ Added", AnalysisChange.Removed => "− Removed",
            AnalysisChange.Grew => "↑ Growing", AnalysisChange.Shrank => "↓ Shrinking",
            AnalysisChange.IdentityMoved => "Moved / renamed", AnalysisChange.AttributionMoved => "Attribution movement",
            AnalysisChange.ObjectReplaced => "Different observed object", AnalysisChange.MetadataChanged => "Metadata changed",
            AnalysisChange.Unchanged or AnalysisChange.NoObservedMetadataChange => "No observed metadata change", AnalysisChange.Unknown => "Previously unknown", _ => "Unknown"
        };
        /// <summary>
        /// A known measurement is formatted with ExactAmount or Amount depending on exact. An
        /// unknown measurement shows the unavailable label for its state and never reads Value.
        /// </summary>
        static string ComparisonValue(AnalysisMeasurement measurement, AnalysisMetric metric, bool exact = false) => measurement.IsKnown
            ? (exact ? DiskSpaceViewModel.ExactAmount(measurement.Value!.Value, metric) : DiskSpaceViewModel.Amount(measurement.Value!.Value, metric))
            : DiskSpaceViewModel.UnavailableLabel(measurement.State);
        static string ComparisonDelta(AnalysisDelta? delta, AnalysisMetric metric, bool exact = false)
        {
            // A missing delta reads "Unknown" rather than zero.
            if (delta is not { } value) return "Unknown";
            // A zero magnitude gets no sign. A negative one gets the Unicode minus sign "−" rather
            // than a hyphen, so a shrink of 5 units shows as "−" followed by the formatted amount.
            var mark = value.Magnitude == 0 ? "" : value.Negative ? "−" : "+";
            return mark + (exact ? DiskSpaceViewModel.ExactAmount(value.Magnitude, metric) : DiskSpaceViewModel.Amount(value.Magnitude, metric));
        }
        /// <summary>
        /// A row with no previous or current side shows "none" for that side. This is distinct from
        /// a side that exists but whose measurement is unknown, which shows its unavailable label.
        /// </summary>
        static string ComparisonExact(AnalysisComparisonRow row, AnalysisMetric metric) =>
            $"Exact: previous {(row.Previous is { } previous ? ComparisonValue(previous.Value, metric, true) : "none")} · current {(row.Current is { } current ? ComparisonValue(current.Value, metric, true) : "none")} · difference {ComparisonDelta(row.Delta, metric, true)}.";
        /// <summary>
        /// A missing delta and a missing percentage are reported differently. With a delta but no
        /// percentage the text is "New / zero baseline". The format gives 12.3456 as "+12.346%",
        /// -0.5 as "-0.5%" and 0 as "0%", using the current culture.
        /// </summary>
        static string RelativeChange(AnalysisComparisonRow row) => row.Delta is null ? "Relative change unknown"
            : row.RelativePercent is { } value ? value.ToString("+0.###;-0.###;0") + "%" : "New / zero baseline";
        /// <summary>
        /// Every evidence value other than the two named ones is labelled as path-based.
        /// </summary>
        static string ComparisonEvidence(AnalysisComparisonEvidence evidence) => evidence switch
        { AnalysisComparisonEvidence.SourceIdentity => "Compatible observed identity and version",
            AnalysisComparisonEvidence.Structural => "Explicit structural comparison", _ => "Path-based observations" };
        TextBlock SessionText(string text, double? size = null)
        {
            // Without a size the block has no font-size binding and keeps whatever font size it
            // would otherwise get.
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            if (size is { } value)
            {
                // The font size follows the window's FontSize but never drops below the requested
                // size. With size 18, a window at 14 gives 18 and a window at 20 gives 20.
                block.Bind(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = _window, Converter = new FuncValueConverter<double, double>(actual => Math.Max(actual, value)) });
                // Any requested size of 18 or more also makes the text semibold.
                if (value >= 18) block.FontWeight = FontWeight.SemiBold;
            }
            return block;
        }
    }
}
