/*
 * Manages one analysis tab's lifecycle. It prepares or adopts a scan, holds leased snapshots and
 * comparison results, and reports notices and status. Most async operations enter `_actualWork`
 * and take extra leases with `Retain` before doing heavy work on the thread pool, so a concurrent
 * close can wait for them and the snapshots stay alive until each lease is disposed. Close goes
 * through `CloseAcquisitionAsync`. It waits for any pending binding, releases prepared sources and
 * any held acquisition, then awaits outstanding work, and rethrows the close failure it keeps
 * after combining them.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.App.Services;

namespace LanteZo.App.ViewModels;

/// <summary>Owns one inspectable disposable snapshot in an analysis tab.</summary>
public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    private readonly bool _indexedStorage;
    private AnalysisIndexedAcquisition? _acquisition;
    /// <summary>
    /// When set, `CloseAcquisitionAsync` waits on this task before releasing anything.
    /// </summary>
    private TaskCompletionSource? _bindingCompletion;
    /// <summary>
    /// Holds a close failure for `CloseAcquisitionAsync` to rethrow. `ReleaseUnstartedAsync` sets
    /// it with `??=`, so a failure already stored is never overwritten by a later one.
    /// </summary>
    private Exception? _bindingCloseError;
    private bool _privateStorageUnavailable;
    /// <summary>
    /// The two comparison leases are dereferenced with `!` in the metric, chart and query paths, so
    /// those paths assume both are set whenever `Comparison` is non-null.
    /// </summary>
    private AnalysisSnapshotLease? _comparisonCurrent;
    private AnalysisSnapshotLease? _comparisonPrevious;
    /// <summary>
    /// A non-null mapping marks the comparison as structural, and it is passed unchanged into every
    /// `AnalysisComparison.Build`.
    /// </summary>
    private ImmutableDictionary<string, string>? _comparisonRootMapping;
    /// <summary>
    /// Re-entry guard for `ChangeComparisonMetricAsync`. It is cleared in a `finally` block, so a
    /// failed or cancelled change does not block the next one.
    /// </summary>
    private bool _changingComparisonMetric;
    /// <summary>
    /// Cleared while a metric change rebuilds the comparison. `QueryComparisonAsync` refuses to run
    /// until it is set again.
    /// </summary>
    private bool _comparisonReady;
    private AnalysisComparisonView? _savedComparisonView;
    private AnalysisComparisonQueryResult? _restoredComparisonQuery;
    private bool _comparisonDraftChanged;
    private ImmutableDictionary<string, string>? _comparisonPreviousRootIds;
    private ImmutableDictionary<string, string>? _comparisonCurrentRootIds;
    private Guid? _savedComparisonId;

    internal const int UnreadItemsShown = 100;

    private (AnalysisTree Tree, ImmutableArray<(string ContextKey, ulong Directory)> Folders)? _unreadFolders;
    private bool _previewLimited;
    private readonly AppServices? _services;
    private readonly TimeZoneInfo _zone;
    private CancellationTokenSource? _preparationCancel;
    private string? _preparationDevice;
    private AnalysisSession? _session;
    private AnalysisSnapshotLease? _lease;
    private AnalysisSnapshot? _observation;
    private AnalysisSnapshotLease? _capturedOwner;
    private CancellationTokenSource? _projectionCancel;
    private PendingProjection? _pending;
    private AnalysisSavedView? _publishedView;
    private bool _disposed;
    private bool _building;
    private bool _rebuildRequested;
    private int _generation, _interaction;
    private AnalysisGroupingDimension _grouping = AnalysisGroupingDimension.FileType;
    private int _viewHolds;
    private TaskCompletionSource? _buildIdle;
    internal const string SharedHierarchyExplanation = "When several names refer to one file, the chart counts its measured amount once at their common parent in this analysis. Removing one name can leave the file reachable through its other names.";
    private DeferredRequest? _deferredRequest;
    private DeferredRequest? _deferredActive;
    private AnalysisDeferredSelectionReview? _deferredReady;
    private AnalysisDeferredIndexedReview? _deferredIndexedReady;
    private bool _deferredWorkerRunning;
    private const string StandardOnly = "Use standard analysis here.";
    internal const string FastNtfsFolderExclusionsReason = "Fast NTFS reads the whole volume. Use standard analysis to apply folder exclusions.";
    private const bool InstalledFastNtfsQualification = false;
    private bool _fastHelperCheckStarted;
    private bool _fastNtfs;
    private CancellationTokenSource? _markCountCancel;
    private CancellationTokenSource? _matchingCaptureCancel;
    private AnalysisTree? _countTree;
    private ImmutableHashSet<ulong>? _countMarks;
    private string? _countScope;
    private bool _countRunning;
    private bool _countAgain;
    private int _countGeneration;
    private HierarchyTarget? _hierarchyTarget;
    private TableTree? _orderedRows;
    private CancellationTokenSource? _rowOrderCancel;
    private AnalysisInventory? _inventory;
    private SessionIdentity? _savedRevision;
    private Guid? _savedInventoryId;
    private bool _savedCopyLost;
    private AnalysisRootDisplayIds? _rootDisplayIds;
    private string? _capturedPreviewNotice;
    private WeakReference<AnalysisIndexedAcquisition>? _transferredPanelRuntime;
    private AnalysisComponentPreset _runtimeComponents;
    private AnalysisSession? _rescanSession;
    private bool _rescanIssued;
    private bool _scanStarted;
    private int _scanPaths;
    private long _scanFiles;
    private long _scanFolders;
    private ulong _scanBytes;
    private string? _tableAnchor;
    private Guid _tableAnchorSession;
    private long _tableAnchorEpoch;
    private string? _tableAnchorScope;
    private TableTree? _rangeOrderOwner;
    private ImmutableHashSet<ulong>? _rangeBaseline;
    private ImmutableHashSet<ulong>? _rangePublishedMarks;
    internal const int RecentFolderLimit = 8;
    private bool _completingTable;
    private CancellationTokenSource? _tableCancel;
    public string? HistoryNotice { get; internal set; }
    internal AppServices? HistoryServices => _services;
    internal CancellationToken HistoryLifetime => _selectionLifetime.Token;
    internal long? ScratchReservedBytes => _session?.ScratchReservedBytes;
    internal bool CanChooseStandardIndex => _services is not null && !_indexedStorage;
    /// <summary>
    /// Falls back to the captured capacities only when no live session exists.
    /// </summary>
    internal ImmutableDictionary<string, AnalysisVolumeCapacity>? VolumeCapacities => _session?.VolumeCapacities ?? _capturedVolumeCapacities;

    /// <summary>
    /// The factory rejects a prepared source whose root kind no longer matches `kind`, or whose
    /// canonical locator is on the network or is a Windows `\\?\UNC\` path. The source is disposed
    /// on any failure inside the factory before the exception is rethrown, so a rejected source is
    /// not left open.
    /// </summary>
    internal static DiskSpaceViewModel ForCurrentSource(AppServices services, AnalysisKind kind)
        => new(services,path=>{
            var source=Prepare(path); try { if(source.RootEntry.Kind!=kind||PathUtil.IsOnNetwork(source.Root.CanonicalLocator)||(OperatingSystem.IsWindows()&&source.Root.CanonicalLocator.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase))) throw new IOException("The chosen item changed type or resolves to a network location. Choose a current local item again."); return source;}catch{source.Dispose();throw;} },false);

    internal static DiskSpaceViewModel AdoptAcquisition(AnalysisIndexedAcquisition acquisition,AppServices services,AnalysisSavedView? view)
    {
        // Only a session that finished successfully and has no dataset descriptor can be adopted.
        var session=acquisition.RuntimeSession; if(!session.Completion.IsCompletedSuccessfully||session.DatasetDescriptor is not null) throw new InvalidOperationException("Adopt only a completed bounded-memory acquisition here.");
        var identity=acquisition.RuntimeSettings;
        // Roots and components come from the acquisition's runtime settings. The notice flag is
        // set only when the acquisition reported a memory preparation notice.
        var result=new DiskSpaceViewModel(services,acquisition.IndexedStorage){_acquisition=acquisition,_session=session,_runtimeRoots=ImmutableArray.Create(identity.Locations),_runtimeComponents=identity.Components,Components=identity.Components,Phase=session.Snapshot().Phase,SourceCloseFailures=session.SourceCloseFailures,_privateStorageUnavailable=acquisition.MemoryPreparationNotice is not null};
        // History is observed in the background, and the task is kept in `HistoryObservation`.
        result.SetContinuityNotice(acquisition.Profile); result.HistoryObservation=result.ObserveHistoryAsync(acquisition);
        // A saved view, when given, overrides the initializer defaults field by field. Without
        // one, the tab keeps those defaults.
        if(view is not null) { result.Metric=view.Metric;result.Chart=view.Chart;result.ColorDimension=view.ColorDimension;result.Grouping=view.Grouping;result.Query=view.Query;result.CaseSensitive=view.CaseSensitive;result.PanelFilter=view.PanelFilter;result.ShowUnknownFilterResults=view.ShowUnknown;result.RootFilter=view.Root;result._rootDisplayIds=view.RootDisplayIds;result.Sort=view.Sort;result.SortDescending=view.SortDescending; }
        result.SetStatus("Viewing the captured result. Rescan all opens refreshed observations in another tab.");return result;
    }

    /// <summary>
    /// Builds a notice only for roots marked `PrivateStateExcluded`. Both a null snapshot and no
    /// excluded roots give null. Each root shows as its label trimmed to 120 characters followed by
    /// its id trimmed to 64 in brackets. For example, two excluded roots A (id a1) and B (id b2)
    /// give "…verified: A [a1], B [b2]. Other verified locations remain available."
    /// </summary>
    private static string? PrivateBoundaryNotice(AnalysisSnapshot? observations)
    {
        var excluded=observations?.Roots.Where(root=>root.Disposition==AnalysisRootDisposition.PrivateStateExcluded).ToArray()??[];
        return excluded.Length==0?null:"Not read because a private-state boundary could not be verified: "+string.Join(", ",excluded.Select(root=>AnalysisNames.Display(root.Label,120,false)+" ["+AnalysisNames.Display(root.Id,64,false)+"]"))+". Other verified locations remain available.";
    }
    /// <summary>
    /// The bounded-memory notice takes priority over the excluded-locations notice, and the title
    /// follows the same choice.
    /// </summary>
    internal string? AcquisitionWarning => _privateStorageUnavailable ? AcquisitionNotice : PrivateBoundaryNotice(Tree?.Snapshot);
    internal string? AcquisitionWarningTitle => AcquisitionWarning is null ? null : _privateStorageUnavailable ? "Bounded memory" : "Some locations left out";

    internal string? OfferedPanelFilter { get; init; }
    internal string? PanelFilter { get; set; }
    internal bool PanelFilterApplied => _publishedView?.PanelFilter is not null;

    public Task StartAsync(IReadOnlyList<string> roots,
        ImmutableArray<AnalysisFolderExclusion> exclusions = default,
        bool usePanelFilter = false)
        => StartAnalysisAsync(roots,default,exclusions,usePanelFilter);
    /// <summary>
    /// Shows the prepared inputs only while nothing is running or preparing and at least one
    /// prepared source is held.
    /// </summary>
    internal ImmutableArray<string> LocationsUnderReview => _session is null && !IsPreparing && _prepared.Count>0 ? _preparedInput : [];
    internal Task StartAsync(IReadOnlyList<string> roots, ImmutableArray<AnalysisFolderExclusion> exclusions, bool usePanelFilter,bool usePrivateIndex)
        => StartAnalysisAsync(roots,default,exclusions,usePanelFilter,usePrivateIndex:usePrivateIndex);
    /// <summary>
    /// The checks run in order, and the first match wins. For example, 33 blank entries report the
    /// 32-location limit, not the blank-entry message. A list of only blanks reports "Enter a
    /// location" rather than "A location is blank."
    /// </summary>
    internal static string? LocationCountProblem(IReadOnlyList<string> roots)
        => roots.Count > 32 ? "Choose at most 32 locations. Remove some before starting."
            : roots.Count == 0 || roots.All(string.IsNullOrWhiteSpace) ? "Enter a location to scan, or choose folders or files."
            : roots.Any(string.IsNullOrWhiteSpace) ? "A location is blank. Enter it, or remove it before starting." : null;
    /// <summary>
    /// On Windows, "D:" becomes "D:\". A bare drive letter with a colon would otherwise mean the
    /// current directory on that drive rather than its root. Every other input is returned
    /// unchanged.
    /// </summary>
    internal static string TypedRoot(string path)=>OperatingSystem.IsWindows()&&path.Length==2&&char.IsAsciiLetter(path[0])&&path[1]==':'?path+Path.DirectorySeparatorChar:path;
    internal Task StartReviewedCurrentSourceAsync(string path,Func<string,CancellationToken,Task<bool>> review,CancellationToken cancellation)
        =>StartAnalysisAsync([path],fast:null,exclusions:[],usePanelFilter:false,reviewCurrentSource:review,cancellation:cancellation);
    private async Task ObserveHistoryAsync(AnalysisIndexedAcquisition acquisition)
    {
        // Entering `_actualWork` makes a concurrent close wait until the history outcome has been
        // handled.
        using var actual=_actualWork.Enter();
        var outcome=await acquisition.HistoryCompletion;
        // An unconfirmed close is recorded before the disposed check, so it is still captured when
        // the tab closed while history was pending.
        var unconfirmedClose=_services?.AnalysisHistory.UnconfirmedClose;if(unconfirmedClose is not null)_actualWork.RecordUnconfirmedClose(unconfirmedClose);
        if(_disposed) return;
        HistoryNotice=outcome?.Detail;Changed?.Invoke();
    }
    private async Task ReleasePreparedSourceAsync(IAnalysisBackend source)
    {
        // Prepared sources are released through the app's I/O scheduler, so a model built without
        // services cannot release one.
        if(_services is null) throw new InvalidOperationException("A prepared source requires its owning I/O scheduler.");
        await AnalysisIo.ReleaseAsync(_services.Io,source);
    }
    private async Task ReleaseUnstartedAsync()
    {
        // State is detached before any await, so a repeated call finds nothing left to release and
        // cannot release the same source twice.
        var prepared = _prepared.ToArray(); _prepared.Clear(); _preparedInput=ImmutableArray<string>.Empty;
        ResolvedTargets=null;
        var acquisition=_acquisition;_acquisition=null;
        var releases=prepared.Select(ReleasePreparedSourceAsync).ToList();
        if(acquisition is not null)releases.Add(acquisition.DisposeAsync().AsTask());
        // All releases run to completion before the failure surfaces. Only the first stored
        // failure survives in `_bindingCloseError`, and the exception is rethrown to the caller as
        // well.
        try{await Task.WhenAll(releases);}catch(Exception failure){_bindingCloseError??=failure;throw;}
    }
    private async Task CloseAcquisitionAsync(Task actualWork)
    {
        // The pending binding must finish first, so that sources it is still adding are included
        // in the release below.
        var wait=_bindingCompletion;if(wait is not null)await wait.Task;
        Exception? failure=_bindingCloseError;
        // A release failure and a failure from the outstanding work are each merged with any
        // earlier failure, and neither step skips the other.
        try{await ReleaseUnstartedAsync();}catch(Exception release){failure=AnalysisViewWork.PreserveCloseFailure(failure,release);}
        try{await actualWork;}catch(Exception collection){failure=AnalysisViewWork.PreserveCloseFailure(failure,collection);}
        // Rethrowing through `ExceptionDispatchInfo` keeps the failure's original stack trace.
        if(failure is not null)ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public AnalysisComparisonResult? Comparison { get; private set; }
    /// <summary>
    /// Comparison needs private storage, a shown tree, a held lease and no existing comparison.
    /// `CompareRefusal` gives the message for the first of these conditions that fails.
    /// </summary>
    public bool CanCompare => !_disposed && Comparison is null && HasPrivateStorage && Tree is not null && _lease is not null;
    internal string? CompareRefusal => Comparison is not null ? "This tab already shows a comparison."
        : PrivateStorageRefusal ?? (Tree is null || _lease is null ? "Wait until the first results are shown." : null);
    public SessionIdentity? ComparisonPreviousIdentity => _comparisonPrevious?.Snapshot.Identity;
    public SessionIdentity? ComparisonCurrentIdentity => _comparisonCurrent?.Snapshot.Identity;
    internal ImmutableArray<RootBinding> ComparisonCurrentRoots => _comparisonCurrent?.Snapshot.Roots??[];
    public string? ComparisonPreviousName { get; private set; }
    internal bool ComparisonIsStructural => _comparisonRootMapping is not null;
    /// <summary>
    /// Checks run before any work starts: disposal, an undefined metric value, cancellation, then
    /// the presence of a comparison and the re-entry guard.
    /// </summary>
    internal async Task ChangeComparisonMetricAsync(AnalysisMetric metric,CancellationToken cancellation=default)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);if(!Enum.IsDefined(metric))throw new ArgumentOutOfRangeException(nameof(metric));cancellation.ThrowIfCancellationRequested();using var actualWork=_actualWork.Enter();
        var existing=Comparison??throw new InvalidOperationException("Choose a comparison first.");
        if(_changingComparisonMetric)throw new InvalidOperationException("A comparison metric change is already running.");
        // Both snapshots are retained for the whole rebuild, so they stay valid even if the tab's
        // own leases are released meanwhile.
        var before=_comparisonPrevious!.Retain();try{var current=_comparisonCurrent!.Retain();try{AnalysisComparisonResult? replacement=null;_changingComparisonMetric=true;try{
            // The old comparison and any restored query are disposed, and their close is awaited
            // before the new build starts. Its closing can be cancelled through `cancellation`.
            _comparisonReady=false;_restoredComparisonQuery?.Dispose();_restoredComparisonQuery=null;existing.Dispose();await existing.CloseCompletion.WaitAsync(cancellation);var oldSnapshot=before.Snapshot;var currentSnapshot=current.Snapshot;
            // `Task.Run` gets `CancellationToken.None`, so the build always starts and
            // cancellation is observed only inside `Build` and just after it. A build finished
            // after disposal or cancellation is disposed by the `finally` block, because
            // `replacement` is still set.
            replacement=await Task.Run(()=>AnalysisComparison.Build(oldSnapshot,currentSnapshot,metric,_comparisonRootMapping,cancellation),CancellationToken.None);cancellation.ThrowIfCancellationRequested();ObjectDisposedException.ThrowIf(_disposed,this);
            // Publishing sets `replacement` to null, so the `finally` block does not dispose the
            // result that is now in use. It also resets the comparison view to the new metric and
            // clears the draft-changed flag.
            Comparison=replacement;replacement=null;Metric=metric;_comparisonReady=true;ComparisonView=new AnalysisComparisonView{Metric=metric};_comparisonDraftChanged=false;
        }finally{replacement?.Dispose();_changingComparisonMetric=false;}}finally{current.Dispose();}}finally{before.Dispose();}
    }
    internal async Task<AnalysisComparisonChart> BuildComparisonChartAsync(bool previous,CancellationToken cancellation=default)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);using var actualWork=_actualWork.Enter();
        // The chosen side's snapshot and the comparison rows are both retained for the build. The
        // metric is read from `Comparison` only after the rows are retained.
        var snapshot=(previous?_comparisonPrevious:_comparisonCurrent)!.Retain();try{var rows=(Comparison??throw new InvalidOperationException("Choose a comparison first.")).Retain();try{var metric=Comparison.Metric;AnalysisComparisonChart? chart=null;
            // Ownership moves to the caller only on a successful return, with `chart` cleared
            // first. After cancellation or disposal, the `finally` block disposes the unreturned
            // chart.
            try{chart=await Task.Run(()=>AnalysisComparisonChart.Build(snapshot,rows,metric,previous,cancellation),CancellationToken.None);cancellation.ThrowIfCancellationRequested();ObjectDisposedException.ThrowIf(_disposed,this);var ready=chart;chart=null;return ready;}
            finally{chart?.Dispose();}
        }finally{rows.Dispose();}}finally{snapshot.Dispose();}
    }
    internal async Task<AnalysisComparisonQueryResult> QueryComparisonAsync(string query,bool sensitive,AnalysisComparisonSide side,CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);using var actualWork=_actualWork.Enter();
        // Refused while a metric change is rebuilding, even though `Comparison` may still be set.
        if(!_comparisonReady)throw new InvalidOperationException("Wait for an available comparison before applying a query.");
        var comparison=Comparison ?? throw new InvalidOperationException("Choose a comparison before applying a comparison query.");
        var before=_comparisonPrevious!.Retain();try{var current=_comparisonCurrent!.Retain();try{var rows=comparison.Retain();AnalysisComparisonQueryResult? result=null;
        // The retained rows are handed to `Apply`. Once it returns they are no longer disposed
        // here (`rows=null`), while a failure inside `Apply` leaves them for the `finally` block.
        // The query result goes to the caller only after the cancellation check passes.
        try{var previousSnapshot=before.Snapshot;var currentSnapshot=current.Snapshot;var retained=rows;result=await Task.Run(()=>AnalysisComparisonQuery.Apply(previousSnapshot,currentSnapshot,comparison.Metric,retained,query,sensitive,side,cancellation,_comparisonPreviousRootIds,_comparisonCurrentRootIds),CancellationToken.None);rows=null;cancellation.ThrowIfCancellationRequested();var ready=result;result=null;return ready;}
            finally{result?.Dispose();rows?.Dispose();}
        }finally{current.Dispose();}}finally{before.Dispose();}
    }
    /// <summary>
    /// Uses the tab's leases directly, without retaining them, so it returns an empty or partial
    /// result as those leases stand at the time of the call.
    /// </summary>
    internal ImmutableArray<string> ComparisonBases(bool previous,AnalysisComparisonEntity entity)
        => ComparisonBases(previous?_comparisonPrevious?.Snapshot:_comparisonCurrent?.Snapshot,entity);
    internal async Task<(ImmutableArray<string> Previous,ImmutableArray<string> Current)> ComparisonBasesAsync(AnalysisComparisonEntity previous,AnalysisComparisonEntity current,CancellationToken cancellation=default)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);using var actualWork=_actualWork.Enter();
        // Either lease may be absent. A null snapshot is passed through to the synchronous
        // overload.
        var before=_comparisonPrevious?.Retain();try{var now=_comparisonCurrent?.Retain();try{
        var beforeSnapshot=before?.Snapshot;var nowSnapshot=now?.Snapshot;
        // Unlike the other comparison tasks, this one passes `cancellation` to `Task.Run`, so a
        // cancelled token can keep the lookup from starting at all.
        return await Task.Run(()=>(ComparisonBases(beforeSnapshot,previous),ComparisonBases(nowSnapshot,current)),cancellation);
    }finally{now?.Dispose();}}finally{before?.Dispose();}}
}
