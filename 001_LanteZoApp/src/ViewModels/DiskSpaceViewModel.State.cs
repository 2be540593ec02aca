using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;

namespace LanteZo.App.ViewModels;

// The state that the other pieces of the model read and set: the view settings, the published
// tree and rows, the status line, the interaction hold, the constructors and the shared
// formatting of amounts and times.
public sealed partial class DiskSpaceViewModel
{
    private readonly AnalysisViewWork _actualWork = new();
    private readonly CancellationTokenSource _selectionLifetime = new();
    private readonly Stopwatch _scanClock = new();
    private readonly List<IAnalysisBackend> _prepared = [];
    private readonly Func<ImmutableArray<AnalysisTreeItem>, AnalysisTableSort, bool, CancellationToken, AnalysisOrderedRows> _orderRows;
    private ImmutableArray<string> _preparedInput = ImmutableArray<string>.Empty;
    private ImmutableHashSet<string> _expanded = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
    private ImmutableArray<AnalysisTreeItem> _countRows = ImmutableArray<AnalysisTreeItem>.Empty;
    private ImmutableArray<string> _runtimeRoots = ImmutableArray<string>.Empty;
    private ImmutableDictionary<string, AnalysisVolumeCapacity>? _capturedVolumeCapacities;
    private string? _fastHelperProblem;
    private int _scanPercent = -1;

    /// <summary>A model of the given services, measuring into private storage when indexed.</summary>
    internal DiskSpaceViewModel(AppServices? services, bool indexedStorage = false)
    {
        _services = services;
        _indexedStorage = indexedStorage;
        _zone = TimeZoneInfo.Local;
        _orderRows = AnalysisTableOrder.Apply;
        if (services is not null) services.AnalysisSavedReferences.Track(this);
    }

    /// <summary>A model that holds completed observations without any services or sources.</summary>
    internal DiskSpaceViewModel(AnalysisSnapshot observations)
        : this((AppServices?)null)
    {
        _observation = observations;
        Phase = observations.Phase;
        _capturedVolumeCapacities = ImmutableDictionary<string, AnalysisVolumeCapacity>.Empty;
        Dirty = true;
    }

    /// <summary>A model that owns a snapshot lease taken from a finished acquisition.</summary>
    internal DiskSpaceViewModel(AnalysisSnapshotLease lease, AppServices? services, bool memoryFallback)
        : this(services)
    {
        _lease = lease;
        _observation = lease.Snapshot;
        Phase = lease.Snapshot.Phase;
        _privateStorageUnavailable = memoryFallback;
        Dirty = true;
    }

    /// <summary>Raised on the UI thread whenever what the view shows may have changed.</summary>
    internal event Action? Changed;

    internal AnalysisSelectionState Selection { get; } = new();

    /// <summary>The published tree; null until the first projection is built.</summary>
    internal AnalysisTree? Tree { get; private set; }

    /// <summary>The rows of the published table, in table order.</summary>
    internal ImmutableArray<AnalysisTreeItem> Rows { get; private set; } = ImmutableArray<AnalysisTreeItem>.Empty;

    public AnalysisMetric Metric { get; set; } = AnalysisMetric.OnDisk;

    public string Chart { get; set; } = "Treemap";

    public AnalysisColorDimension ColorDimension { get; set; } = AnalysisColorDimension.FileType;

    public AnalysisGroupingDimension Grouping { get => _grouping; set => _grouping = value; }

    public string Query { get; set; } = "";

    public bool CaseSensitive { get; set; }

    public string? RootFilter { get; set; }

    public bool SortDescending { get; set; } = true;

    public bool ShowUnknownFilterResults { get; set; }

    public AnalysisComponentPreset Components { get; set; }

    public AnalysisPhase Phase { get; set; } = AnalysisPhase.New;

    /// <summary>Why the display query was not applied; null when it was.</summary>
    public string? FilterError { get; private set; }

    public string Status { get; set; } = "";

    public AnalysisComparisonView? ComparisonView { get; set; }

    /// <summary>How many sources of the adopted session failed to close.</summary>
    internal ulong SourceCloseFailures { get; private set; }

    /// <summary>Completes once everything the tab held is released; faults when a release failed.</summary>
    internal Task CloseCompletion { get; private set; } = Task.CompletedTask;

    /// <summary>Ends with the tab: work of the tab's selection stops when it is cancelled.</summary>
    internal CancellationToken Lifetime => _selectionLifetime.Token;

    /// <summary>True while the sources are being prepared, before the scan starts.</summary>
    internal bool IsPreparing => _preparationCancel is not null;

    /// <summary>True while the first scan reads.</summary>
    internal bool Running => _session is not null && !IsRescanning
        && Phase is AnalysisPhase.Running or AnalysisPhase.Pausing or AnalysisPhase.Paused or AnalysisPhase.Stopping;

    /// <summary>Set when the view settings changed since the last build.</summary>
    private bool Dirty { get; set; }

    internal void SetStatus(string status)
    {
        Status = status;
        if (!_disposed) Changed?.Invoke();
    }

    /// <summary>
    /// Begins (true) or ends (false) a user interaction. While one lasts, new results are parked
    /// so the targets under the pointer or menu stay; the last end publishes what was parked,
    /// unless the view settings changed meanwhile, in which case the view is rebuilt.
    /// </summary>
    internal void Interaction(bool begin)
    {
        if (begin)
        {
            _interaction++;
            return;
        }
        if (_interaction == 0) return;
        if (--_interaction > 0 || _pending is not { } pending) return;
        _pending = null;
        if (_disposed || pending.Generation != _generation || pending.Sort != Sort
            || pending.Descending != SortDescending || pending.Scope != Selection.Scope)
        {
            pending.Lease?.Dispose();
            pending.Order.Dispose();
            if (!_disposed) _ = RebuildAsync(true, CancellationToken.None);
            return;
        }
        Publish(pending.Tree, pending.Order, pending.Lease, pending.PublishedScope, pending.Focus, pending.View);
    }

    /// <summary>
    /// Shows a built projection: its tree, table and scope, with the focus it resolved. A new
    /// lease replaces the one held; the table it replaces is released after the handlers ran.
    /// </summary>
    private void Publish(AnalysisTree tree, TableTree order, AnalysisSnapshotLease? lease,
        string scope, string? focus, AnalysisSavedView view)
    {
        if (lease is not null && !ReferenceEquals(lease, _lease))
        {
            var previousLease = _lease;
            _lease = lease;
            previousLease?.Dispose();
        }
        // A grouping change drops the focus: the same key in a grouped tree is a folder without
        // measurements.
        bool regrouped = Tree is { } before && before.GroupingDimension != tree.GroupingDimension;
        Tree = tree;
        _observation = tree.Snapshot;
        _publishedView = view;
        if (scope != Selection.Scope) Selection.ReplaceScope(scope);
        if (focus is not null) Selection.SetFocus(focus);
        else if (Selection.Focus is { } shown && (regrouped || !tree.Items.ContainsKey(shown))) Selection.SetFocus(null);
        ShowTable(order);
        AfterTablePublished();
    }

    /// <summary>
    /// Closes the tab's model: running work is cancelled, scans stop, and the leases it holds are
    /// released. Preparations, the acquisition and the outstanding work are released in the
    /// background; CloseCompletion tells when that ends.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _services?.AnalysisSavedReferences.Untrack(this);
        _selectionLifetime.Cancel();
        _preparationCancel?.Cancel();
        _projectionCancel?.Cancel();
        _rowOrderCancel?.Cancel();
        _tableCancel?.Cancel();
        _markCountCancel?.Cancel();
        _matchingCaptureCancel?.Cancel();
        _deferredRequest?.Cancel();
        _deferredActive?.Cancel();
        _rescanSession?.Stop();
        _session?.Stop();
        _pending?.Lease?.Dispose();
        _pending?.Order.Dispose();
        _pending = null;
        _orderedRows?.Dispose();
        _orderedRows = null;
        _lease?.Dispose();
        _lease = null;
        _capturedOwner?.Dispose();
        _capturedOwner = null;
        _inventory?.Dispose();
        _inventory = null;
        _comparisonPrevious?.Dispose();
        _comparisonCurrent?.Dispose();
        _restoredComparisonQuery?.Dispose();
        // The result holds the process-wide comparison memory lease until its last reader goes.
        Comparison?.Dispose();
        _buildIdle?.TrySetResult();
        Task actual = _actualWork.CloseAsync();
        CloseCompletion = Task.WhenAll(CloseAcquisitionAsync(actual), CloseSelectionWorkAsync(actual));
    }

    /// <summary>A byte amount in the largest unit that keeps it at or above one, e.g. "1.5 GB".</summary>
    internal static string Bytes(UInt128 bytes)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        if (bytes < 1024) return bytes == 1 ? "1 byte" : ((ulong)bytes).ToString("N0", culture) + " bytes";
        ReadOnlySpan<string> units = ["KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"];
        double scaled = (double)bytes / 1024d;
        int unit = 0;
        while (scaled >= 1024d && unit < units.Length - 1) { scaled /= 1024d; unit++; }
        return scaled.ToString(scaled < 10 ? "0.##" : scaled < 100 ? "0.#" : "0", culture) + " " + units[unit];
    }

    /// <summary>A byte amount to the byte, e.g. "1,234,567 bytes".</summary>
    internal static string ExactBytes(UInt128 bytes) =>
        bytes == 1 ? "1 byte" : bytes.ToString("N0", CultureInfo.CurrentCulture) + " bytes";

    /// <summary>An amount of the metric: a count for files, otherwise bytes.</summary>
    internal static string Amount(UInt128 value, AnalysisMetric metric) =>
        metric == AnalysisMetric.Files ? Count((long)UInt128.Min(value, long.MaxValue), "file") : Bytes(value);

    /// <summary>
    /// Whether recorded roots are exactly the given locations, in any order; a location matches a
    /// root by its canonical or its displayed locator.
    /// </summary>
    internal static bool SameLocations(IReadOnlyList<RootBinding> recorded, IReadOnlyList<string> locations)
    {
        if (recorded.Count != locations.Count) return false;
        var wanted = new HashSet<string>(locations.Select(PathUtil.NormalizeForCompare), PathUtil.SafetyComparer);
        return recorded.All(root => wanted.Contains(PathUtil.NormalizeForCompare(root.CanonicalLocator))
            || wanted.Contains(PathUtil.NormalizeForCompare(root.DisplayLocator)));
    }

    /// <summary>The note that part of an amount comes from entries whose identity could not be verified.</summary>
    internal static string IdentityNote(UInt128 unverified, AnalysisMetric metric) =>
        Amount(unverified, metric) + " with unverified identity, shown beside the known total; aliases may be counted more than once";

    internal static string ExactAmount(UInt128 value, AnalysisMetric metric) =>
        metric == AnalysisMetric.Files ? Count((long)UInt128.Min(value, long.MaxValue), "file") : ExactBytes(value);

    /// <summary>The column heading of the metric, as the metric chooser names it.</summary>
    internal static string MeasureHeading(AnalysisMetric metric) => metric switch
    {
        AnalysisMetric.FileSize => "File size",
        AnalysisMetric.UniqueFileSize => "Unique file size",
        AnalysisMetric.OnDisk => "On disk",
        AnalysisMetric.Files => "Files",
        _ => "Measure",
    };

    /// <summary>The metric as a noun within a sentence.</summary>
    internal static string MeasureNoun(AnalysisMetric metric) => metric switch
    {
        AnalysisMetric.FileSize => "of file size",
        AnalysisMetric.UniqueFileSize => "of unique file size",
        AnalysisMetric.OnDisk => "on disk",
        AnalysisMetric.Files => "files",
        _ => "measured",
    };

    /// <summary>A UTC time in local time, to the second.</summary>
    internal static string LocalTime(DateTimeOffset utc) => utc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture);

    /// <summary>
    /// When an observation ran, in local time: the start, and the end too when it differs, with
    /// the date given once when both fall on one day.
    /// </summary>
    internal static string LocalInterval(DateTimeOffset startedUtc, DateTimeOffset observedUtc)
    {
        DateTimeOffset start = startedUtc.ToLocalTime(), end = observedUtc.ToLocalTime();
        CultureInfo culture = CultureInfo.CurrentCulture;
        if (end - start < TimeSpan.FromSeconds(1)) return start.ToString("G", culture);
        return start.Date == end.Date
            ? start.ToString("G", culture) + " – " + end.ToString("T", culture)
            : start.ToString("G", culture) + " – " + end.ToString("G", culture);
    }

    /// <summary>A time for a file name: sortable, and free of characters a file name cannot hold.</summary>
    internal static string FileStamp(DateTime time) => time.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);

    /// <summary>A Windows path without its \\?\ or \\?\UNC\ long-path prefix.</summary>
    internal static string WithoutLongPathPrefix(string path) =>
        path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..]
        : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..]
        : path;
}
