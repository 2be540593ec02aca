/*
 * Holds the outcome of comparing two analysis sessions. It stores per-item rows, totals and a net
 * change, and it shares the rows and their backing memory through one reference-counted payload.
 * The result owns the first reference. Each call to Retain adds a ReadLease with its own
 * reference, so readers can keep the rows alive after the result is disposed. When the last holder
 * is disposed, the rows are cleared, the memory is disposed and CloseCompletion finishes.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisComparisonEntity(ImmutableArray<ulong> NodeIds, ImmutableArray<string> Paths, AnalysisMeasurement Value, string ObservedIdentity, string VersionEvidence, DateTimeOffset? ModifiedUtc, bool Fresh)
{
    internal ImmutableArray<string> Keys { get; init; } = [];
    internal string AttributionKey { get; init; } = "";
    internal string MetadataFingerprint { get; init; } = "";
    internal bool Mapped { get; init; }
}
public sealed record AnalysisComparisonRow(AnalysisComparisonEntity? Previous, AnalysisComparisonEntity? Current, AnalysisChange Change, AnalysisComparisonEvidence Evidence, AnalysisDelta? Delta, string Explanation)
{
    /// <summary>
    /// This is null unless there is a delta and the previous value is known, because the percentage
    /// is taken relative to the previous value.
    /// </summary>
    public double? RelativePercent => Delta is { } delta && Previous?.Value is { IsKnown: true } old ? delta.RelativePercent(old.Value.Value) : null;
}
public sealed class AnalysisComparisonResult : IDisposable
{
    /// <summary>
    /// The result's own reference. Dispose sets it to null, after which Rows and Retain throw
    /// ObjectDisposedException.
    /// </summary>
    private Payload? _payload;
    private readonly object _gate = new();
    internal AnalysisComparisonResult(AnalysisMetric metric, AnalysisComparisonCompatibility compatibility, AnalysisTotals previous, AnalysisTotals current, ImmutableArray<AnalysisComparisonRow> rows, AnalysisTaint taint, IDisposable memory, SessionIdentity previousIdentity, SessionIdentity currentIdentity, AnalysisComparisonChartContext context)
    {
        Metric = metric; Compatibility = compatibility; PreviousTotals = previous; CurrentTotals = current;
        // The payload is created with a count of one, which belongs to this result.
        _payload = new(rows, memory, taint, metric, previousIdentity, currentIdentity, context); Taint = taint; CloseCompletion = _payload.Closed.Task;
        // A net change is given only when the totals are comparable, both bases are compatible,
        // and neither side has missing or identity-unverified entries. Otherwise it is null.
        NetChange = compatibility.ComparableTotals && previous.CompatibleBasis && current.CompatibleBasis && previous.Missing.Count == 0 && current.Missing.Count == 0
            && previous.IdentityUnverified == 0 && current.IdentityUnverified == 0 ? AnalysisDelta.Between(previous.Known, current.Known) : null;
    }
    public AnalysisMetric Metric { get; }
    public AnalysisComparisonCompatibility Compatibility { get; }
    public AnalysisTotals PreviousTotals { get; }
    public AnalysisTotals CurrentTotals { get; }
    public ImmutableArray<AnalysisComparisonRow> Rows { get { lock (_gate) return (_payload ?? throw new ObjectDisposedException(nameof(AnalysisComparisonResult))).Rows; } }
    public ReadLease Retain()
    {
        // The reference is added while this object's lock is held, so a concurrent Dispose cannot
        // drop the last reference between the null check and the increment.
        lock (_gate) { Payload payload = _payload ?? throw new ObjectDisposedException(nameof(AnalysisComparisonResult)); payload.AddReference(); return new(payload); }
    }
    public AnalysisTaint Taint { get; }
    public AnalysisDelta? NetChange { get; }
    public Task CloseCompletion { get; }
    public void Dispose()
    {
        // Swapping the field to null under the lock means only the first Dispose call releases a
        // reference. Release then runs outside the lock.
        Payload? payload; lock (_gate) { payload = _payload; _payload = null; } payload?.Release();
    }
    internal sealed class Payload(ImmutableArray<AnalysisComparisonRow> rows, IDisposable memory, AnalysisTaint taint, AnalysisMetric metric, SessionIdentity previousIdentity, SessionIdentity currentIdentity, AnalysisComparisonChartContext context)
    {
        private IDisposable? Memory = memory; private readonly object _gate = new(); private int _references = 1;
        internal TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal ImmutableArray<AnalysisComparisonRow> Rows { get; private set; } = rows;
        internal AnalysisTaint Taint { get; } = taint;
        internal AnalysisMetric Metric { get; } = metric;
        internal SessionIdentity PreviousIdentity { get; } = previousIdentity;
        internal SessionIdentity CurrentIdentity { get; } = currentIdentity;
        internal AnalysisComparisonChartContext Context { get; } = context;
        /// <summary>
        /// Once the count has reached zero the memory is already disposed, so adding a reference
        /// throws. The checked increment throws on overflow instead of wrapping.
        /// </summary>
        internal void AddReference() { lock (_gate) { ObjectDisposedException.ThrowIf(_references is 0, this); _references = checked(_references + 1); } }
        internal void Release()
        {
            // Only the release that brings the count to zero goes on. Rows is emptied under the
            // lock so no rows are handed out once the memory is disposed.
            lock (_gate) { if (--_references != 0) return; Rows = []; }
            // A disposal failure reaches both awaiters of Closed and the caller.
            try { Memory!.Dispose(); Closed.TrySetResult(); } catch (Exception exception) { Closed.TrySetException(exception); throw; }
        }
    }
    /// <summary>
    /// Each lease owns exactly one payload reference and releases it once, on Dispose, in the same
    /// way as the result.
    /// </summary>
    public sealed class ReadLease : IDisposable
    {
        private Payload? _payload; private readonly object _gate = new();
        internal ReadLease(Payload payload) => _payload = payload;
        public ImmutableArray<AnalysisComparisonRow> Rows { get { lock (_gate) return (_payload ?? throw new ObjectDisposedException(nameof(ReadLease))).Rows; } }
        public AnalysisTaint Taint { get { lock (_gate) return (_payload ?? throw new ObjectDisposedException(nameof(ReadLease))).Taint; } }
        public AnalysisMetric Metric { get { lock (_gate) return (_payload ?? throw new ObjectDisposedException(nameof(ReadLease))).Metric; } }
        /// <summary>
        /// Passing true returns the previous session's identity, and false returns the current one.
        /// </summary>
        public SessionIdentity Identity(bool previous) { lock (_gate) { Payload payload = _payload ?? throw new ObjectDisposedException(nameof(ReadLease)); return previous ? payload.PreviousIdentity : payload.CurrentIdentity; } }
        internal AnalysisComparisonChartContext Context { get { lock (_gate) return (_payload ?? throw new ObjectDisposedException(nameof(ReadLease))).Context; } }
        public ReadLease Retain()
        {
            lock (_gate) { Payload payload = _payload ?? throw new ObjectDisposedException(nameof(ReadLease)); payload.AddReference(); return new(payload); }
        }
        public void Dispose() { Payload? payload; lock (_gate) { payload = _payload; _payload = null; } payload?.Release(); }
    }
}
