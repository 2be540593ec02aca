/*
 * Keeps a previous and a current snapshot alive so a comparison of them can be exported later as a
 * bundle. Capture retains its own lease on each snapshot and wraps them with a comparison view and
 * optional root maps. Export streams the comparison through AnalysisComparisonFormat into the
 * inventory export pipeline. ReleaseAsync drops both leases. After that, any export throws
 * ObjectDisposedException. Taint joins the taint of both snapshots.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using System.Threading;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed class AnalysisCapturedComparisonBundle : AnalysisCapturedOutput
{
  /// <summary>
  /// Set to null by ReleaseAsync, which is how export detects a released bundle.
  /// </summary>
  private AnalysisSnapshotLease? _previous;
  private AnalysisSnapshotLease? _current;
  /// <summary>
  /// Created once per bundle, so every export of the same bundle writes the same id.
  /// </summary>
  private readonly Guid _id = Guid.NewGuid();
  private readonly AnalysisComparisonView _view;
  private readonly ImmutableDictionary<string, string> _roots;
  private readonly ImmutableDictionary<string, string> _previousRootIds;
  private readonly ImmutableDictionary<string, string> _currentRootIds;
  private readonly string _previousLabel;

  public AnalysisTaint Taint { get; }

  private AnalysisCapturedComparisonBundle(DeviceIoScheduler io, AnalysisSnapshotLease previous,
    AnalysisSnapshotLease current, AnalysisComparisonView view, ImmutableDictionary<string, string> roots, string previousLabel,
    ImmutableDictionary<string, string> previousRootIds, ImmutableDictionary<string, string> currentRootIds) : base(io, null)
  {
    _previous = previous;
    _current = current;
    _view = view;
    _roots = roots;
    _previousLabel = previousLabel;
    _previousRootIds = previousRootIds;
    _currentRootIds = currentRootIds;
    Taint = AnalysisPrivacy.Join([previous.Snapshot.Taint, current.Snapshot.Taint]);
  }

  public static AnalysisCapturedComparisonBundle Capture(DeviceIoScheduler io, AnalysisSnapshotLease previous,
    AnalysisSnapshotLease current, AnalysisComparisonView view, ImmutableDictionary<string, string>? roots = null, string previousLabel = "Previous observations",
    ImmutableDictionary<string, string>? previousRootIds = null, ImmutableDictionary<string, string>? currentRootIds = null)
  {
    ArgumentNullException.ThrowIfNull(io); ArgumentNullException.ThrowIfNull(previous); ArgumentNullException.ThrowIfNull(current);
    // The view is validated before any lease is retained, so an invalid view leaves nothing to
    // release.
    ArgumentNullException.ThrowIfNull(previousLabel); AnalysisComparisonView.Validate(view);

    AnalysisSnapshotLease? retainedPrevious = null;
    AnalysisSnapshotLease? retainedCurrent = null;
    try
    {
      retainedPrevious = previous.Retain();
      retainedCurrent = current.Retain();
      // The null-forgiving operators only silence warnings; null maps are passed on as null to the
      // writer.
      return new AnalysisCapturedComparisonBundle(io, retainedPrevious, retainedCurrent, view, roots!, previousLabel, previousRootIds!, currentRootIds!);
    }
    catch
    {
      // The nested finally disposes the current lease even if disposing the previous one throws.
      try { retainedPrevious?.Dispose(); } finally { retainedCurrent?.Dispose(); }
      throw;
    }
  }

  protected override Task<AnalysisExportReceipt> ExportCoreAsync(string name, AnalysisIoDevices devices,
    Func<AnalysisExportDestination> createDestination, bool redactPaths, CancellationToken cancellation)
  {
    AnalysisPrivateInventoryStore.ValidateComparisonName(name);
    // Redaction is refused outright, because this format always carries exact names and
    // identifiers.
    if (redactPaths) throw new ArgumentException("A comparison bundle includes both complete inventories, exact names, locations and identifiers. Choose a human report to omit paths.", nameof(redactPaths));
    var previous = (_previous ?? throw new ObjectDisposedException(nameof(AnalysisCapturedComparisonBundle))).Snapshot;
    var current = (_current ?? throw new ObjectDisposedException(nameof(AnalysisCapturedComparisonBundle))).Snapshot;
    return AnalysisInventoryFormat.ExportNewAsync(Io, devices, name, createDestination,
      (sink, token) => AnalysisInventoryFormat.WritePreparedPipeAsync(sink, Io, devices,
        (stream, stop) => { AnalysisComparisonFormat.Write(stream, _id, previous, current, _view, _roots, _previousLabel, stop, _previousRootIds, _currentRootIds); return Task.CompletedTask; }, token), cancellation);
  }

  protected override ValueTask ReleaseAsync()
  {
    var previous = _previous;
    var current = _current;
    // Both fields are cleared before disposal, so a second release disposes nothing and exports
    // fail at once.
    _previous = null;
    _current = null;
    Exception? failure = null;
    try { previous?.Dispose(); } catch (Exception ex) { failure = ex; }
    // If both disposals fail, both errors are kept together in an AggregateException.
    try { current?.Dispose(); } catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
    if (failure is not null) throw AnalysisCloseUnconfirmedException.From(failure);
    return ValueTask.CompletedTask;
  }
}
