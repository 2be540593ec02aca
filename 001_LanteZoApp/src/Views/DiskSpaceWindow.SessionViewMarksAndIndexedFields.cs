/*
 * Reviews marked or basket entries in a paged dialog, starts analysis from a single picked
 * location or from the setup form's rows, and declares the indexed session view's branch refresh
 * wiring, branch folder choice and state fields. ReviewMarksAsync nests a work interaction, a
 * retained snapshot lease and the review flags, and releases them in reverse order through nested
 * finally blocks, even on early return. LoadStart hands one location to the model, then reloads
 * the start lists and moves keyboard focus only when no analysis began. BranchFolder derives the
 * folder a branch refresh targets from grouping, scope and focus state.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using System.Runtime.InteropServices;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// When basket is true the review covers the basket instead of marks, and the dialog's
        /// texts and button labels switch with it.
        /// </summary>
        private async Task ReviewMarksAsync(bool basket = false)
        {
            // The flag keeps a second review from opening over a running one, and the tree is
            // copied to a local so every page and description in this review reads that same tree.
            if (_disposed || _reviewingMarks || Model.Tree is not { } tree)
                return;
            // The live basket or marks; the review pages a copy captured when it opens.
            ImmutableHashSet<ulong> Captured() => MarkedEntryIds(basket);
            // An empty capture returns before any interaction, lease or flag is taken, so nothing
            // needs releasing on this path.
            if (Captured().Count == 0)
                return;
            // Entered first and disposed in the outermost finally, so it spans the lease, the
            // dialog and the closing Refresh.
            IDisposable reviewInteraction = _actualWork.Enter();
            try
            {
                // The lease is held for the whole dialog and disposed only after the inner finally
                // has reset the flags and refreshed the view.
                AnalysisSnapshotLease reviewLease = Model.RetainDisplayedOwner();
                try
                {
                    // These assignments sit inside the try whose finally undoes them, so an
                    // exception or early return cannot leave the review flag set or
                    // Model.Interaction on.
                    _reviewingMarks = true;
                    DialogCloser review = new();
                    // Stored so other code can close this dialog; the finally clears it only if it
                    // still refers to this review.
                    _markReviewCloser = review;
                    Model.Interaction(true);
                    try
                    {
                        // Read again inside the lease. The pages list this capture in id order,
                        // while each row reads its state from the live set.
                        var page = new MarkedEntriesPage
                        {
                            View = this, Basket = basket, Tree = tree, Captured = Captured(),
                            Describe = id => MarkedEntryDetails(tree, id), Current = Captured,
                        };
                        // The sorted ids are taken once from the capture, so paging stays stable
                        // while rows read their state from the live set through Current.
                        page.Ids = page.SortedCaptured();
                        // Another dialog may have opened meanwhile. Returning here still runs the
                        // finally blocks, which reset the flags and release the lease.
                        if (_disposed || _window._dialogs.IsOpen)
                            return;
                        // The height bounds make longer pages scroll inside the list rather than
                        // stretching the dialog.
                        ListBox list = new() { MinHeight = 120, MaxHeight = 300 };
                        AutomationProperties.SetName(
                            list, basket ? "Captured basket entries" : "Captured marked entries");
                        TextBlock label = new() { TextWrapping = TextWrapping.Wrap };
                        TextBlock details = new() { TextWrapping = TextWrapping.Wrap };
                        AutomationProperties.SetName(
                            details, basket ? "Captured basket entry details" : "Captured marked entry details");
                        Button previous = new()
                        {
                            Content = basket ? "Previous basket entries" : "Previous marked entries"
                        };
                        Button next = new()
                        {
                            Content = basket ? "Next basket entries" : "Next marked entries"
                        };
                        Button remove = new()
                        {
                            Content = basket ? "Remove selected from basket" : "Unmark selected entry"
                        };
                        StackPanel panel = new()
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = basket
                                        ? "Captured entries for review, including entries hidden by the current scope or filters. "
                                        + "Removing an entry changes only this basket."
                                        : "Captured marks, including entries elsewhere or hidden by filters. "
                                        + "Unmarking changes only marks; the review basket is independent. "
                                        + "No files are changed here.",
                                    TextWrapping = TextWrapping.Wrap
                                },
                                label, list,
                                new WrapPanel
                                {
                                    ItemSpacing = 8,
                                    LineSpacing = 8,
                                    Children = { previous, next, remove }
                                },
                                details
                            }
                        };
                        // The page's handlers reach the controls through these properties, so they
                        // are assigned before any handler is attached and before Show runs.
                        page.List = list; page.Label = label; page.Details = details;
                        page.Previous = previous; page.Next = next; page.Remove = remove;
                        list.SelectionChanged += page.OnSelectionChanged;
                        previous.Click += page.OnPrevious;
                        next.Click += page.OnNext;
                        remove.Click += page.OnRemove;
                        // The first page is shown before the dialog opens, so it appears with the
                        // list already filled.
                        page.Show(0);
                        // Awaits until the dialog closes, either through its single close button
                        // or through the review closer stored above.
                        await _window._dialogs.ShowCustomAsync(
                            basket ? "Review captured basket" : "Review marked entries",
                            panel,
                            [new DialogButton("Keep files / Close review", false, true, true)],
                            close: review);
                    }
                    finally
                    {
                        // Close is also reached when the method returned before the dialog was
                        // shown.
                        review.Close();
                        // A newer review may have replaced the stored closer; clearing only our
                        // own leaves that one closable.
                        if (ReferenceEquals(_markReviewCloser, review))
                            _markReviewCloser = null;
                        _reviewingMarks = false;
                        Model.Interaction(false);
                        // Refresh runs after the flags reset so the view reflects any unmarking or
                        // basket removal made during the review.
                        if (!_disposed)
                            Refresh();
                    }
                }
                finally
                {
                    reviewLease?.Dispose();
                }
            }
            finally
            {
                reviewInteraction?.Dispose();
            }
        }

        /// <summary>
        /// Starts analysis for one location; button is the label quoted in the status text, and
        /// pressed is the control that triggered the start.
        /// </summary>
        private async Task LoadStart(string location, string button, Button pressed)
        {
            if (_disposed || _window._dialogs.IsOpen)
                return;
            // Cancels a pending start-view load before the model starts, so a late load result is
            // not applied over the new state.
            _startViewLoad?.Cancel();
            // The owner re-validates every destination and confirms a Drive target immediately
            // before FileSystemScan can request a volume snapshot or walk anything. (DS-026)
            await Model.StartAsync(
                new[] { location }, ImmutableArray<AnalysisFolderExclusion>.Empty,
                _usePanelFilter.IsChecked == true, _usePrivateIndex.IsChecked == true);
            if (!_disposed)
            {
                // When the model reports exactly this location under review, the status asks the
                // user to confirm by choosing the same button again, and states that the form's
                // locations were left as they were.
                ImmutableArray<string> locations = Model.LocationsUnderReview;
                if (locations.Length == 1 && locations[0] == location)
                    Model.SetStatus("Review the resolved location shown above, then choose "
                        + button + " again to scan it. The locations in the form are unchanged.");
            }
            // Runs after the start attempt whether or not the view was disposed meanwhile; the
            // check below decides whether focus is moved.
            await LoadStartListsAgain();
            // Focus is moved only when the start left no phase running and no tree, meaning the
            // view is still on its start lists.
            if (_disposed || Model.Phase != AnalysisPhase.None || Model.Tree is not null)
                return;
            // The pressed button keeps focus while it is still attached to a top level; if the
            // reload removed it, the first enabled button among volumes, then recent folders,
            // takes focus instead.
            Button? target = TopLevel.GetTopLevel(pressed) is not null ? pressed
                : _volumes.Children.Concat(_recentFolders.Children).OfType<Button>().FirstOrDefault(button => button.IsEffectivelyEnabled);
            // No attached pressed button and no enabled list button leaves focus untouched.
            if (target is null)
                return;
            target.Focus(NavigationMethod.Tab);
        }

        /// <summary>
        /// Starts analysis from the setup form, using only editor rows with non-blank text.
        /// </summary>
        private async Task StartFromSetupAsync()
        {
            if (_window._dialogs.IsOpen)
                return;
            // Row indices are kept rather than texts so CaptureFolderExclusions reads the same
            // rows; for editors "C:\", blank and "D:\" the rows are 0 and 2, and two locations are
            // started.
            int[] rows = Enumerable.Range(0, _rootEditors.Count)
                .Where(row => !string.IsNullOrWhiteSpace(_rootEditors[row].Text)).ToArray();
            await Model.StartAsync(rows.Select(row => _rootEditors[row].Text!).ToArray(),
                CaptureFolderExclusions(rows),
                _usePanelFilter.IsChecked == true, _usePrivateIndex.IsChecked == true);
        }
    }

    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Puts the refresh button inside its help border, adds that border and the stop button to
        /// the toolbar, and wires both buttons.
        /// </summary>
        private void AddBranchRefreshControls(WrapPanel toolbar)
        {
            _runtimeBranchHelp.Child = _runtimeBranch;
            // Lets the help border show a focus frame while the refresh button it holds is
            // disabled.
            FocusFrameWhileOff(_runtimeBranchHelp, _runtimeBranch);
            toolbar.Children.Add(_runtimeBranchHelp);
            toolbar.Children.Add(_runtimeStopBranch);
            AutomationProperties.SetName(_runtimeBranchHelp, "Refresh captured folder");
            // Passing null starts a refresh without an explicit folder argument.
            _runtimeBranch.Click += async (_, _) => await StartBranchRefreshAsync(null);
            // Stopping only cancels the current branch refresh token, and does nothing when none
            // is running.
            _runtimeStopBranch.Click += (_, _) => _runtimeBranchCancel?.Cancel();
            ToolTip.SetTip(_runtimeStopBranch, new RichTip("Stop branch refresh",
                null, "Close the pending result and keep the earlier captured observations.", null));
        }

        /// <summary>
        /// Null whenever a grouping is shown or the explorer holds another scope key, so a branch
        /// refresh targets only the plain folder hierarchy.
        /// </summary>
        private ulong? BranchFolder
        {
            get
            {
                if (_grouping is not null || _explorer!.OtherScopeKey is not null)
                    return null;
                // With a focus set, the result is that focus only if the shown inspection row is
                // visible, is a folder and has the same id; otherwise null, with no fall back to
                // the scope.
                if (_focus != 0)
                {
                    AnalysisHierarchyRow? row = _shownInspection?.Row;
                    return row is { IsVisible: true, Path: { Kind: AnalysisKind.Folder } path } && path.Id == _focus
                        ? path.Id : null;
                }
                // Without a focus, the scope is used, and scope 0 yields null; for example focus 0
                // and scope 42 give 42.
                return _scope == 0 ? null : _scope;
            }
        }

        private string? _runtimeBranchHelpText;

        private readonly Border _runtimeBranchHelp;

        /// <summary>
        /// Cancelled by the stop button, which checks it for null first.
        /// </summary>
        private CancellationTokenSource? _runtimeBranchCancel;

        private readonly DiskSpaceWindow _window;
        private readonly AnalysisSessionAdmission.Slot _admission;
        private readonly AnalysisViewWork _actualWork;
        private readonly AnalysisDatasetLease _source;
        /// <summary>
        /// Initialized with null!, so it must be assigned before any code reads it.
        /// </summary>
        internal IAsyncDisposable _historyOwner = null!;
        private AnalysisDatasetExplorer? _explorer;
        /// <summary>
        /// Holds its default value until a first page is shown.
        /// </summary>
        private AnalysisExplorerPage _shownPage = default;
        /// <summary>
        /// Holds its default value until a first chart is shown.
        /// </summary>
        private AnalysisIndexedChart _shownChart = default;
        private AnalysisExplorerInspection? _shownInspection;
        private readonly ComboBox _metric;
        private readonly ComboBox _chartMode;
        private readonly ComboBox _color;
        private readonly AnalysisColorLegend _legend;
        private readonly ComboBox _sort;
        private readonly ComboBox _roots;
        private readonly TextBox _query;
        private readonly TextBlock _status;
        private readonly TextBlock _summary;
        private readonly TextBlock _range;
        private readonly TextBlock _inspectorStatus;
        private readonly TextBlock _coverageLine;
        // The stacked summary below wraps to the panel width, which changes with the chart's size and
        // the window's. Three independently wrapping narrow panels are a different tree from one wide
        // table; narrow readers therefore receive the complete summary on the focusable path line.
        private readonly TextBlock _readingScope;

        private readonly TextBlock _readingDetails;

        private readonly ReadingStatus _readingStatus;

        private string _plainSummary = "";

        // Whether the reading is complete — what an error dialog needs to know — without reading
        // a path line that names a folder.
        private string _coverageDetail = "";

        private readonly StackPanel _resultSummary;
        private readonly ScrollViewer _resultControls;
        private readonly TextBlock _historyNotice;
        private readonly TextBox _details;
        private readonly SelectionReading _inspectionReading;
        private readonly Grid _body;
        private readonly StackPanel _main;
        private readonly StackPanel _inspector;
        private readonly Border _inspectorSurface;
        /// <summary>
        /// Nullable so a layout not yet chosen is told apart from the narrow layout's false.
        /// </summary>
        private bool? _wide;
        private readonly StackPanel _breadcrumbs;
        private readonly StackPanel _buckets;
        internal const double LeastChartHeight = 300;

        internal const double LeastListHeight = 420;
        private readonly ListBox _list;
        private readonly TreemapControl _treemap;
        private readonly SunburstControl _sunburst;
        /// <summary>
        /// Navigation entries store scope, offset and a skip count, so a step back or forward
        /// restores that exact position.
        /// </summary>
        private readonly List<(ulong Scope, ulong Offset, int Skipped)> _past = [];
        private readonly List<(ulong Scope, ulong Offset, int Skipped)> _future = [];
        private readonly List<ulong> _pageOffsets = [];
        private CancellationTokenSource? _buildCancel;
        private CancellationTokenSource? _navigationCancel;
        private Task _buildTask = Task.CompletedTask;
        private TaskCompletionSource? _interactionEnd;
        private bool _interacting;
        private int _interactionDepth;
        private double? _interactionStatusHeight;
        private ulong _scope;
        private ulong _offset;
        private ulong _focus;
        private string? _chartFocusKey;
        private int _navigation;
        private int _inspection;
        private bool _disposed;
        private bool _building;
        private bool _again;
        private bool _publishing;
        private string? _rootId;

        private RebuildChange? _rebuildChange;

        // The acquisition has been changed already; the link reported to the user and any message
        // safe to publish if this rebuild fails are replaced once it succeeds.
        private RebuildChange? _rebuildInFlight;

        private string? _rebuildStatus;

        private CapturedFolderRequest? _requestedFolder;

        private string? _panelFilter;
        private AnalysisFilterRequest? _requestedFilter;
        private readonly TextBlock _draftMarker;
        private readonly TextBlock _draftError;

        /// <summary>
        /// Pairs the failed filter request with its error, so the message stays tied to the query
        /// that produced it.
        /// </summary>
        private (AnalysisFilterRequest Request, string Error)? _failedQuery;

        // The value last observed, not a check of the clipboard's current content — nothing may
        // read it, and checking would race anything that later wrote to the clipboard.
        private string? _clipboardPath;
        private string? _clipboardRefusal;
        /// <summary>
        /// Keeps one context menu per control.
        /// </summary>
        private readonly Dictionary<Control, ContextMenu> _entryMenus = [];

        // Never started while null or wrapped in an offload, since reading a target's type makes
        // the UI thread wait on a file system scan.
        private Task _inspecting = Task.CompletedTask;
        private readonly ComboBox _group;
        private readonly WrapPanel _groupEvidence;
        private AnalysisDatasetGroupExplorer? _grouping;
        // The dimension on display; No grouping and Folder hierarchy both leave _grouping null.
        private AnalysisGroupingDimension _shownGrouping;
        /// <summary>
        /// The group explorer's own page; the folder hierarchy's pages are kept in _shownPage
        /// instead.
        /// </summary>
        private GroupPage _groupPage;
        private string? _groupKey;
        private string? _groupFocus;
        private string? _chargeScope;

        // Set in either form, and cleared as soon as the complete trees are shown again. The
        // inspector is per focused path rather than per group, so without this the object's
        // charge match, which lives in the group page, would report a broken link. (DS-029)
        private AnalysisTreeItem? _selectedGroupedItem;

        private AnalysisDatasetPage<AnalysisObjectCharge>? _chargePage;
        private ulong? _chargeOwner;

        /// <summary>
        /// Group navigation history is keyed by a nullable group key rather than a scope id, with
        /// the same offset and skip count as the hierarchy history.
        /// </summary>
        private readonly List<(string? Key, ulong Offset, int Skipped)> _groupPast = [], _groupFuture = [];

        /// <summary>
        /// Starts empty.
        /// </summary>
        private ImmutableHashSet<ulong> _visibilityMarks = ImmutableHashSet<ulong>.Empty;
        private object? _visibilityOwner;
        private string? _visibilityScope;
        private AnalysisSelectionVisibility? _markVisibility;
        private string? _visibilityError;
        private CancellationTokenSource? _markVisibilityCancel;
        /// <summary>
        /// The generation counter and the running and again flags belong to the mark visibility
        /// work, together with its cancellation source above.
        /// </summary>
        private int _visibilityGeneration;
        private bool _visibilityRunning;
        private bool _visibilityAgain;

        private readonly AppServices _services;
        private bool _revisionSaved;
        private CommandFocus? _commandFocus;
        private bool _inventoryPending;
        private string? _savedInventoryName;
        private Guid? _savedInventoryId;
        private string? _persistenceNotice;
        private CancellationTokenSource? _inventoryCancel;
        private DialogCloser? _inventoryCloser;

        private RangeAnchor? _rangeAnchor;

        private IndexedOrder? _rangeOwner;
        private IndexedOrder? _keyboardOwner;
        /// <summary>
        /// Nullable, so no range in progress is told apart from a range that began with an empty
        /// set.
        /// </summary>
        private ImmutableHashSet<ulong>? _rangeBaseline;
        private ImmutableHashSet<ulong>? _rangePublishedMarks;
        private ulong? _keyboardPosition;
        private KeyboardRange? _keyboardRange;
        private CancellationTokenSource? _tableRangeCancel;
        private CancellationTokenSource? _rangeKeyCancel;
        /// <summary>
        /// The range generation counter and the changing and running flags belong to the range
        /// selection work and its two cancellation sources above.
        /// </summary>
        private int _rangeGeneration;
        private bool _rangeSelectionChanging;
        private bool _rangeKeysRunning;

        private readonly Border _runtimeRescanHelp;

        private CancellationTokenSource? _runtimeRescanCancel;

        // Presence of a provisional acquisition means an issue is outstanding. Omitting the reference
        // falls back to the dataset root without aliasing a query explorer's root. (DS-038, DS-040)
        internal AnalysisIndexedAcquisition? _runtimeAcquisition;

        private AnalysisIndexedAcquisition? _runtimeRefresh;
        private bool _runtimeRescanIssued;
        private AnalysisPhase _runtimePhase;
        private readonly AnalysisSelectionState _selection;
        /// <summary>
        /// Created with the view, unlike the other cancellation sources here, which stay null until
        /// work begins.
        /// </summary>
        private readonly CancellationTokenSource _selectionLifetime = new();
        private CancellationTokenSource? _memberCaptureCancel;
        private bool _capturingMembers;
        private bool _updatingMarks;
        private bool _reviewingBasket;
        private ulong? _basketInspection;
        private string? _referenceInspectionLabel;
        private readonly TextBlock _selectionSummary;
        /// <summary>
        /// Starts empty, with no list level total until one is set.
        /// </summary>
        private ImmutableDictionary<string, int> _listShares = ImmutableDictionary<string, int>.Empty;
        private UInt128? _listLevelTotal;
        private readonly TextBlock _measureHeading;
        private readonly TextBlock _runtimeChangeHint;
        private readonly DispatcherTimer _runtimeChangeTimer;
    }
}
