/*
 * Holds the state shared across the partial files of the window's nested types: the session,
 * indexed session and indexed comparison views, plus small helpers. Each helper exposes one public
 * control that its other parts reach. The indexed views build their buttons and check boxes in
 * field initializers, with fixed captions and a starting visibility. The comparison view's chart
 * and bundle buttons start as null! and must be assigned before anything reads them.
 */
using Avalonia.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

// The fields that the pieces of the window and its views use and that no piece declares. The
// session view's constructor assigns its controls; the indexed views create theirs here.
public sealed partial class DiskSpaceWindow
{
    private bool _busy;

    private sealed partial class SessionView
    {
        /// <summary>
        /// Readonly fields without initializers can only be set in SessionView's constructor, so
        /// every control listed here must be created there before the constructor returns.
        /// </summary>
        readonly Button _refreshBranch;
        readonly Button _stopBranchRefresh;
        readonly Button _reviewCleanup;
        readonly Button _reviewMemoryBasketActions;
        readonly AnalysisActions _analysisActions;
        readonly Button _start;
        readonly CheckBox _usePanelFilter;
        readonly CheckBox _usePrivateIndex;
        readonly CheckBox _case;
        readonly AnalysisCommandMenu _searchOptions;
        readonly AnalysisCommandMenu _markMenu;
        readonly Button _noticeChip;
        /// <summary>
        /// Each entry ties a sort order to its header button, the label inside it and the heading
        /// text, so the header that belongs to an order can be found and relabelled.
        /// </summary>
        readonly List<(AnalysisTableSort Order, Button Button, TextBlock Label, string Heading)> _sortHeaders;
        readonly Button _unknown;
        readonly Button _pause;
        readonly Button _stop;
        readonly Button _rescan;
        readonly Button _bindCurrentSource;
        readonly Button _deferSelection;
        readonly Button _cancelDeferredSelection;
        readonly Button _reviewDeferredSelection;
        readonly Button _reviewDuplicates;
        readonly Button _toggleMark;
        readonly Button _exportExternal;
        readonly Button _importExternal;
        readonly Button _fastNtfsScan;
        readonly Button _reviewMarks;
        readonly Button _reviewMemoryBasket;
        readonly Button _markMatches;
        readonly Button _clearMemoryMarks;
        readonly Button _retryMarkCounts;
        readonly Button _openPanelResults;
        readonly Button _revealInPanel;
        readonly Button _previewFile;
        readonly Button _recordedResult;
        readonly Button _cancelRecorded;
        readonly Button _exportReport;
        readonly CheckBox _alwaysShowOptions;
        readonly List<(Button Button, string Label, string Text, string Icon)> _compactButtons;
        readonly Button _inspect;
        readonly Button _save;
        readonly Button _openSaved;
        readonly Button _openComparison;
        readonly Button _compare;
        readonly Button _resultResourceLimits;
        readonly Button _coverageDetails;
        readonly Button _volumeCapacityRibbon;
        readonly Button _copyPath;
        readonly Button _copyDetails;
        readonly Button _showHierarchy;
        readonly Button _markMembers;
        readonly Button _addToReview;
        readonly bool _inventoryOnly;
        /// <summary>
        /// These are not readonly and may stay null, so code using them must check before touching
        /// them.
        /// </summary>
        Button? _comparisonSave;
        Button? _comparisonExport;
        Button? _comparisonReportExport;
        ListBox? _savedComparisons;
        Button? _scanPanelFolder;
        // The backing flag of _persistenceBusy.
        bool _persistenceBusyFlag;
    }

    private sealed partial class IndexedSessionView
    {
        private readonly Button _back = new() { Content = "Back" };
        private readonly Button _forward = new() { Content = "Forward" };
        private readonly Button _parent = new() { Content = "Up" };
        private readonly Button _previous = new() { Content = "Previous page" };
        private readonly Button _next = new() { Content = "Next page" };
        private readonly Button _exploreFolder = new() { Content = "Explore folder" };
        private readonly Button _exploreGroup = new() { Content = "Explore group" };
        /// <summary>
        /// Starts hidden, like the recount, pause, stop, branch-stop and capacity buttons below, so
        /// it appears only when other code sets IsVisible.
        /// </summary>
        private readonly Button _bindIndexedSource = new() { Content = "Bind current source…", IsVisible = false };
        /// <summary>
        /// The caption and checked state here are only starting values: the constructor sets case
        /// and unknown from the filter being shown.
        /// </summary>
        private readonly CheckBox _case = new() { Content = "Case sensitive" };
        private readonly CheckBox _unknown = new() { Content = "Show unknown" };
        /// <summary>
        /// Checked by default to match the constructor's fallback when no saved view gives a sort
        /// direction.
        /// </summary>
        private readonly CheckBox _descending = new() { Content = "Descending", IsChecked = true };
        private readonly Button _markFocused = new() { Content = "Mark" };
        private readonly Button _markMatches = new() { Content = "Mark matching files in this scope" };
        private readonly Button _markMembers = new() { Content = "Mark current members" };
        private readonly Button _clearMarks = new() { Content = "Clear marks" };
        private readonly Button _recountMarks = new() { Content = "Update mark counts", IsVisible = false };
        private readonly Button _stageBasket = new() { Content = "Add to review basket" };
        private readonly Button _reviewBasket = new() { Content = "Review captured basket" };
        private readonly Button _reviewBasketActions = new() { Content = "Review basket actions…" };
        private readonly Button _clearBasket = new() { Content = "Clear basket" };
        private readonly Button _reviewMarked = new() { Content = "Review marked entries" };
        private readonly Button _reviewCleanup = new() { Content = "Review cleanup" };
        private readonly Button _reviewDuplicates = new() { Content = "Review duplicate candidates" };
        private readonly Button _openPanelResults = new() { Content = "Open reviewed matches in a new tab" };
        private readonly Button _showCapturedFolder = new() { Content = "Show in captured folder" };
        private readonly Button _revealInPanel = new() { Content = "Reveal in panel" };
        private readonly Button _previewFile = new() { Content = "Preview file" };
        private readonly Button _copyCapturedPath = new() { Content = "Copy path" };
        private readonly Button _copyInspectorDetails = new() { Content = "Copy details" };
        private readonly Button _groupCharges = new() { Content = "Group charges" };
        private readonly Button _firstCharges = new() { Content = "First charges" };
        private readonly Button _moreCharges = new() { Content = "More charges" };
        private readonly Button _saveInventory = new() { Content = "Save…" };
        private readonly Button _openInventory = new() { Content = "Open saved…" };
        private readonly Button _openIndexedComparison = new() { Content = "Open comparison…" };
        private readonly Button _compareInventory = new() { Content = "Compare…" };
        private readonly Button _importExternal = new() { Content = "Import analysis…" };
        private readonly Button _exportExternal = new() { Content = "Export entire inventory…" };
        private readonly Button _exportReport = new() { Content = "Export report…" };
        private readonly Button _runtimeRescan = new() { Content = "Rescan all" };
        private readonly Button _runtimePause = new() { Content = "Pause", IsVisible = false };
        private readonly Button _runtimeStop = new() { Content = "Stop", IsVisible = false };
        private readonly Button _runtimeBranch = new() { Content = "Refresh branch" };
        private readonly Button _runtimeStopBranch = new() { Content = "Stop branch refresh", IsVisible = false };
        /// <summary>
        /// The caption is a TextBlock rather than a string, so the button's content is a control of
        /// its own.
        /// </summary>
        private readonly Button _volumeCapacityRibbon = new() { Content = new TextBlock { Text = "Volume capacity" }, IsVisible = false };
        /// <summary>
        /// Starts empty; the constructor does not fill it directly.
        /// </summary>
        private readonly List<(AnalysisHierarchySort Order, Button Button, TextBlock Label, string Text)> _indexedSortHeaders = [];
        /// <summary>
        /// One source per view, so cancelling it affects only this view's work.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        // The pages of the selected entry's recorded evidence, in EvidenceAsync's order: first and
        // more aliases, storage facts and issues.
        private readonly Button[] _evidence = [new() { Content = "First aliases" }, new() { Content = "More aliases" },
            new() { Content = "First storage facts" }, new() { Content = "More storage facts" },
            new() { Content = "First issues" }, new() { Content = "More issues" }];
        /// <summary>
        /// A quarter-second delay used for debouncing.
        /// </summary>
        private const int _debounceMilliseconds = 250;
        private bool _needsContext;
        private bool _needsProgress;
        private bool _needsRefresh;
        private bool _compound;
        /// <summary>
        /// A new view starts out owning its session.
        /// </summary>
        private bool _ownsSession = true;
        private string? _rebuildInFlightReady;
    }

    private sealed partial class IndexedComparisonView
    {
        /// <summary>
        /// The comparison view's own case box, separate from the indexed session view's _case.
        /// </summary>
        private readonly CheckBox _case = new() { Content = "Case sensitive" };
        private readonly CheckBox _uncertain = new() { Content = "Show uncertain" };
        private readonly Button _inspect = new() { Content = "Inspect selection" };
        private readonly Button _copyDetails = new() { Content = "Copy details" };
        private readonly Button _previousPage = new() { Content = "Previous page" };
        private readonly Button _nextPage = new() { Content = "Next page" };
        /// <summary>
        /// Hidden at first; the constructor wires it to rerun OnMetric.
        /// </summary>
        private readonly Button _retry = new() { Content = "Retry", IsVisible = false };
        private readonly Button _applyView = new() { Content = "Apply view" };
        private readonly Button _resetView = new() { Content = "Reset view" };
        private readonly TextBox _details = new() { IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        /// <summary>
        /// The null! initializers only silence nullable warnings: these buttons must be assigned
        /// before any handler reads them.
        /// </summary>
        private Button _chartApply = null!;
        private Button _chartAll = null!;
        private Button _chartUp = null!;
        private Button _chartOpenRoot = null!;
        private Button _saveBundle = null!;
        private Button _openBundle = null!;
        private Button _exportBundle = null!;
        private Button _exportReport = null!;
    }

    sealed partial class LocationEditorRow
    {
        /// <summary>
        /// Readonly with no initializer, so LocationEditorRow's constructor must assign it.
        /// </summary>
        readonly Button _remove;
    }

    private sealed partial class ReportOptionsForm
    {
        /// <summary>
        /// Public and null! so that the form's other parts can assign and read the box; it is null
        /// until assigned.
        /// </summary>
        public CheckBox redact = null!;
    }

    private sealed partial class ComparisonReportDialog
    {
        /// <summary>
        /// Same pattern as ReportOptionsForm: the redact box is unset until the dialog's other
        /// parts assign it.
        /// </summary>
        public CheckBox redact = null!;
    }

    private sealed partial class CommandFrameFocus
    {
        /// <summary>
        /// The focus target is assigned by the other parts of CommandFrameFocus before use.
        /// </summary>
        public Button command = null!;
    }

    private sealed partial class ReviewedCopyRowHandler
    {
        /// <summary>
        /// Unset until assigned; anything reading include before then gets null.
        /// </summary>
        public CheckBox include = null!;
    }

    private sealed partial class TabCloseHandler
    {
        /// <summary>
        /// Unset until assigned, like the other helper fields.
        /// </summary>
        public Button close = null!;
    }
}
