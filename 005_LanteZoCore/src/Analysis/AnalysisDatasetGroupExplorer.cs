/*
 * Wraps either a full grouping or one retained subset behind one API, and forwards each read to
 * whichever of the two was set at construction. CreateScopeAsync counts pending scope requests
 * under _gate and links the caller's token to the explorer's lifetime token. It then hands
 * ownership of the newly opened grouping or subset to a new explorer. DisposeAsync marks the
 * explorer disposed and cancels the lifetime token. CloseAsync disposes the owned grouping or
 * subset only once the pending count reaches zero, started by DisposeAsync or by the last request
 * to finish, and completes the task that DisposeAsync returns.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>Captured rows, geometry, and charges sharing one metric and filter.</summary>
/// <remarks>
/// The explorer either retains a complete snapshot or opens one forward-only retained
/// subset for each grouping key. Filtering observes each canonical row once and retains
/// only its admitted members and charge rows. It streams members directly into a new
/// unpredictable same-volume subset, then retains that single subset for the explorer's
/// lifetime. No source scan is replayed for pages, aggregate rows, geometry, or
/// charges. Requests retain the source only until completing; dispose cancels active
/// work without proving prior injected readers stopped. Scope creation is limited
/// to eight overlapping requests and blocks disposal before returning.
/// </remarks>
public sealed class AnalysisDatasetGroupExplorer : IAsyncDisposable
{
  /// <summary>
  /// Exactly one of these two is set, by whichever private constructor ran, and members test
  /// _subset to choose the path.
  /// </summary>
  private readonly AnalysisDatasetGrouping? _groups;
  private readonly AnalysisDatasetGrouping.Subset? _subset;
  /// <summary>
  /// Set once by DisposeAsync under _gate; after that, no new scope requests are accepted and no
  /// finished scope is handed out.
  /// </summary>
  private bool _disposed;
  /// <summary>
  /// Guards CloseAsync so it starts at most once.
  /// </summary>
  private bool _closing;
  /// <summary>
  /// Read and written only under _cancelGate, so the lifetime token is cancelled at most once and
  /// never after CloseAsync has disposed it.
  /// </summary>
  private bool _cancelled;
  /// <summary>
  /// Counts CreateScopeAsync requests between acceptance and their final cleanup; close waits for
  /// this to reach zero.
  /// </summary>
  private int _active;
  private readonly object _gate = new();
  private readonly object _cancelGate = new();
  private readonly CancellationTokenSource _lifetime = new();
  /// <summary>
  /// Asynchronous continuations keep awaiters of disposal from running inline on the thread that
  /// finishes the close.
  /// </summary>
  private readonly TaskCompletionSource _closed = new(
    TaskCreationOptions.RunContinuationsAsynchronously);

  private AnalysisDatasetGroupExplorer(AnalysisDatasetGrouping groups) => _groups = groups;
  private AnalysisDatasetGroupExplorer(AnalysisDatasetGrouping.Subset subset) => _subset = subset;

  public AnalysisDatasetDescriptor Descriptor => _subset?.Descriptor
    ?? _groups!.Descriptor;
  public AnalysisMetric Metric => _subset?.Metric ?? _groups!.Metric;
  public AnalysisGroupingDimension Dimension => _subset?.Dimension
    ?? _groups!.Dimension;
  public AnalysisFilterSummary Filter => _subset is not null
    ? _subset.Filter : _groups!.Filter;
  public AnalysisTotals Totals => _subset?.Totals ?? _groups!.Totals;
  public AnalysisLogicalTotals LogicalTotals => _subset?.LogicalTotals
    ?? _groups!.LogicalTotals;
  /// <summary>
  /// A full grouping skips no geometry, so it reports zero.
  /// </summary>
  public int GeometrySkipped => _subset?.Skipped ?? 0;
  public string? GeometryParent => _subset?.ParentKey;
  /// <summary>Canonical owner key for Other, distinct from callers' virtual key.</summary>
  public string? OtherScopeKey => _subset?.ScopeKey;
  internal AnalysisReportBases? ReportBases => _subset?.MeasurementBases
    ?? _groups?.MeasurementBases;

  /// <summary>
  /// The subset's own flag wins when present; otherwise the value comes from the totals, because ??
  /// binds looser than ||. For example, a UniqueFileSize grouping with one unverified identity
  /// reports true even with no missing totals.
  /// </summary>
  public bool Unknown => _subset?.Unknown
    ?? Totals.Missing.Count != 0 || !Totals.CompatibleBasis
    || (Metric == AnalysisMetric.UniqueFileSize
      && Totals.IdentityUnverified != 0);
  /// <summary>
  /// Read under _gate so the count matches the value CreateScopeAsync checks against its limit.
  /// </summary>
  public int PendingScopeRequests { get { lock (_gate) return _active; } }

  /// <summary>
  /// Maps the literal "scope" to null, so callers can name the default scope either way.
  /// </summary>
  private static string? Normalize(string? key) => key == "scope"
    ? null : key;

  /// <summary>
  /// Accepts only the subset's parent key, or null and "scope" when allowDefault is set. With
  /// parent "a", passing "scope" succeeds only with allowDefault and throws otherwise.
  /// </summary>
  private AnalysisDatasetGrouping.Subset SubsetFor(
    string? key,
    bool allowDefault = false)
  {
    if (_subset == null || Normalize(key) != _subset.ParentKey
      && !(allowDefault && Normalize(key) is null))
      throw new InvalidOperationException(
        "This request belongs to another captured grouping scope.");
    return _subset;
  }

  public static async Task<AnalysisDatasetGroupExplorer> CreateAsync(
    AnalysisDatasetLease source,
    AnalysisMetric metric,
    AnalysisGroupingDimension dimension,
    AnalysisFilterRequest? filter = null,
    CancellationToken cancellation = default)
  {
    // The grouping is built before the try, so a failure during the build leaves nothing for this
    // method to dispose.
    var groups = await source.BuildGroupingAsync(
      metric, dimension, filter, cancellation).ConfigureAwait(false);
    try
    {
      cancellation.ThrowIfCancellationRequested();
      var explorer = new AnalysisDatasetGroupExplorer(groups);
      // Clearing the local hands ownership to the explorer, so the finally block disposes the
      // grouping only when cancellation threw first.
      groups = null;
      return explorer;
    }
    finally
    {
      if (groups != null) await groups.DisposeAsync().ConfigureAwait(false);
    }
  }

  public Task<AnalysisDatasetGroup> ReadGroupAsync(string key,
    CancellationToken cancellation = default) => _subset is not null
    ? _subset.ReadGroupAsync(key, cancellation)
    : _groups!.ReadGroupAsync(key, cancellation);

  /// <summary>
  /// In subset mode this passes null to SubsetFor, so it succeeds only when the subset has no
  /// parent key.
  /// </summary>
  public Task<AnalysisDatasetPage<AnalysisDatasetGroup>> ReadGroupsAsync(
    ulong offset = 0,
    int maximum = 128,
    CancellationToken cancellation = default,
    AnalysisTableSort sort = AnalysisTableSort.ActiveMetric,
    bool descending = true) => _subset is not null
      ? SubsetFor(null).ReadGroupsAsync(offset, maximum, sort, descending, cancellation)
      : _groups!.ReadGroupsAsync(offset, maximum, cancellation, sort, descending);

  public Task<AnalysisDatasetPage<AnalysisDatasetGroupRow>> ReadMemberRowsAsync(
    string key,
    ulong offset = 0,
    int maximum = 128,
    AnalysisTableSort sort = AnalysisTableSort.ActiveMetric,
    bool descending = true,
    CancellationToken cancellation = default) => _subset is not null
      ? SubsetFor(key).ReadMemberRowsAsync(offset, maximum, sort, descending, cancellation)
      : _groups!.ReadMemberRowsAsync(key, offset, maximum, sort, descending, cancellation);

  /// <summary>Reads grouped geometry or descends one requested child.</summary>
  public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadGeometryAsync(
    string? key = null,
    ulong offset = 0,
    int maximum = 128,
    CancellationToken cancellation = default)
  {
    // In subset mode, null, "scope" or the parent key reads the subset's own geometry. Any other
    // key descends as a child, and only a subset without a parent key permits that.
    key = Normalize(key);
    if (_subset is not null)
    {
      if (key != null && key != _subset.ParentKey)
      {
        if (_subset.ParentKey != null || key == null)
          throw new InvalidOperationException(
            "This chart belongs to another captured grouping scope.");
        return _subset.ReadChildGeometryAsync(key, offset, maximum, cancellation);
      }
      return _subset.ReadGeometryAsync(offset, maximum, cancellation);
    }
    return _groups!.ReadGeometryAsync(key, offset, maximum, cancellation);
  }

  public Task<AnalysisDatasetPage<AnalysisObjectCharge>> ReadChargesAsync(
    string key,
    ulong? ownerPath = null,
    ulong offset = 0,
    int maximum = 128,
    CancellationToken cancellation = default) => _subset is not null
      ? _subset.ReadChargesAsync(key, ownerPath, offset, maximum, cancellation)
      : _groups!.ReadChargesAsync(key, ownerPath, offset, maximum, cancellation);

  public Task<AnalysisSelection> CaptureMembersAsync(
    string? key = null,
    int maximumPaths = 100_000,
    CancellationToken cancellation = default)
  {
    // The grouping path receives the key unnormalized; only the subset path maps "scope" to null,
    // which selects the whole subset.
    if (_subset is null) return _groups!.CaptureMembersAsync(
      key, maximumPaths, cancellation);
    key = Normalize(key);
    return key is null
      ? _subset.CaptureMembersAsync(maximumPaths, cancellation)
      : _subset.CaptureGroupMembersAsync(key, maximumPaths, cancellation);
  }

  public Task<AnalysisSelection> CaptureMatchingFilesAsync(
    string? key = null,
    int maximumPaths = 100_000,
    CancellationToken cancellation = default)
  {
    if (_subset is null) return _groups!.CaptureMatchingFilesAsync(
      key, maximumPaths, cancellation);
    key = Normalize(key);
    return key is null
      ? _subset.CaptureMatchingFilesAsync(maximumPaths, cancellation)
      : _subset.CaptureGroupMatchingFilesAsync(key, maximumPaths, cancellation);
  }

  /// <summary>
  /// allowDefault lets a null or "scope" key classify marks against the whole subset.
  /// </summary>
  public Task<AnalysisSelectionVisibility> ClassifyMarksAsync(
    ImmutableHashSet<ulong> marks,
    string? key = null,
    CancellationToken cancellation = default) => _subset is not null
      ? SubsetFor(key, allowDefault: true).ClassifyMarksAsync(marks, cancellation)
      : _groups!.ClassifyMarksAsync(marks, key, cancellation);

  public Task<AnalysisCapturedTableRange> CaptureTableRangeAsync(
    string key,
    ulong first,
    ulong last,
    AnalysisTableSort sort = AnalysisTableSort.ActiveMetric,
    bool descending = true,
    CancellationToken cancellation = default) => _subset is not null
      ? SubsetFor(key).CaptureTableRangeAsync(first, last, sort, descending, cancellation)
      : _groups!.CaptureTableRangeAsync(key, first, last, sort, descending, cancellation);

  public Task<AnalysisDatasetGroupExplorer> CreateScopeAsync(
    string key,
    int skipped = 0,
    CancellationToken cancellation = default)
  {
    // Argument, disposal, cancellation and limit checks run before the first await, so they throw
    // from the call itself rather than through the returned task.
    if (skipped < 0) throw new ArgumentOutOfRangeException(nameof(skipped));
    key = Normalize(key);
    CancellationTokenSource linked;
    lock (_gate)
    {
      ObjectDisposedException.ThrowIf(_disposed, this);
      cancellation.ThrowIfCancellationRequested();
      if (_active >= 8) throw new InvalidOperationException(
        "Eight grouping scope requests are still completing. Wait before opening another scope.");
      // Linking means either the caller's token or disposal of this explorer aborts the open.
      linked = CancellationTokenSource.CreateLinkedTokenSource(
        cancellation, _lifetime.Token);
      // Incrementing in the same lock as the _disposed check means DisposeAsync either sees this
      // request and defers closing, or this call has already thrown.
      _active++;
    }
    return OpenScopeAsync();

    async Task<AnalysisDatasetGroupExplorer> OpenScopeAsync()
    {
      AnalysisDatasetGrouping? groups = null;
      AnalysisDatasetGrouping.Subset? subset = null;
      try
      {
        // A zero skip count opens a retained copy of the whole scope; a positive count builds a
        // subset or sibling for the key with that many skipped.
        if (skipped == 0)
          groups = _subset is not null
            ? await _subset.OpenSnapshotAsync(linked.Token).ConfigureAwait(false)
            : await _groups!.RetainAsync(linked.Token).ConfigureAwait(false);
        else subset = _subset is not null
          ? await _subset.CreateSiblingAsync(key!, skipped, linked.Token).ConfigureAwait(false)
          : await _groups!.CreateSubsetAsync(key!, skipped, linked.Token).ConfigureAwait(false);
        // Rechecks under _gate after the awaits, so a result opened after disposal or cancellation
        // is disposed below instead of being returned.
        lock (_gate)
        {
          linked.Token.ThrowIfCancellationRequested();
          ObjectDisposedException.ThrowIf(_disposed, this);
          AnalysisDatasetGroupExplorer explorer = subset != null ? new(subset) : new(groups!);
          // Clearing both locals transfers ownership to the new explorer, so the cleanup below
          // disposes nothing it returned.
          groups = null;
          subset = null;
          return explorer;
        }
      }
      finally
      {
        // Nested finally blocks ensure the grouping is disposed even if subset disposal throws,
        // and the counter is released in every case.
        try
        {
          try
          {
            if (subset != null) await subset.DisposeAsync().ConfigureAwait(false);
          }
          finally
          {
            if (groups != null) await groups.DisposeAsync().ConfigureAwait(false);
          }
        }
        finally
        {
          linked.Dispose();
          bool close;
          lock (_gate)
          {
            // If disposal arrived while this request ran and this was the last one, this request
            // performs the close.
            _active--;
            close = BeginClose();
          }
          if (close) await CloseAsync().ConfigureAwait(false);
        }
      }
    }
  }

  /// <summary>
  /// Repeated calls return the same close task without cancelling again.
  /// </summary>
  public ValueTask DisposeAsync()
  {
    bool close;
    lock (_gate)
    {
      if (_disposed) return new(_closed.Task);
      _disposed = true;
      close = BeginClose();
    }
    // Cancels outside _gate; the flag under _cancelGate keeps this from racing CloseAsync's
    // disposal of the token.
    lock (_cancelGate)
      if (!_cancelled)
      {
        _cancelled = true;
        _lifetime.Cancel();
      }
    // Close is not awaited here; its outcome, including any exception, reaches callers through
    // _closed. With requests still pending, the last of them starts the close instead.
    if (close) _ = CloseAsync();
    return new(_closed.Task);
  }

  /// <summary>
  /// Must be called under _gate. It returns true once, for the first caller that finds the explorer
  /// disposed with no pending requests.
  /// </summary>
  private bool BeginClose()
  {
    if (!_disposed || _active != 0 || _closing) return false;
    _closing = true;
    return true;
  }

  /// <summary>
  /// Disposes the owned grouping or subset, then cancels the lifetime token if needed and disposes
  /// it. A failure completes _closed with the exception so awaiting DisposeAsync observes it.
  /// </summary>
  private async Task CloseAsync()
  {
    try
    {
      try
      {
        if (_subset is not null) await _subset.DisposeAsync().ConfigureAwait(false);
        else await _groups!.DisposeAsync().ConfigureAwait(false);
      }
      finally
      {
        lock (_cancelGate)
        {
          if (!_cancelled)
          {
            _cancelled = true;
            _lifetime.Cancel();
          }
          _lifetime.Dispose();
        }
      }
      _closed.TrySetResult();
    }
    catch (Exception exception)
    {
      _closed.TrySetException(exception);
    }
  }
}
