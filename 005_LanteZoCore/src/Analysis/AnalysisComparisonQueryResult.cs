/*
 * Holds a read lease on a comparison result along with two materialized row sets. All members
 * throw ObjectDisposedException after Dispose, and Taint is read from the lease itself.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// Disposable materialized query projection. It borrows the root-global
/// comparison and exposes no path index, raw name, pagination cursor, history
/// or content/class/extension value.
public sealed class AnalysisComparisonQueryResult : IDisposable
{
    AnalysisComparisonResult.ReadLease? _lease;
    ImmutableArray<AnalysisComparisonRow> _matches,_unknown;
    internal AnalysisComparisonQueryResult(AnalysisComparisonResult.ReadLease lease,
        ImmutableArray<AnalysisComparisonRow> matches,ImmutableArray<AnalysisComparisonRow> unknown)
    {_lease=lease;_matches=matches;_unknown=unknown;}
    public ImmutableArray<AnalysisComparisonRow> Matches
        =>_lease is null?throw new ObjectDisposedException(nameof(AnalysisComparisonQueryResult)):_matches;
    public ImmutableArray<AnalysisComparisonRow> Unknown
        =>_lease is null?throw new ObjectDisposedException(nameof(AnalysisComparisonQueryResult)):_unknown;
    public AnalysisTaint Taint=>_lease?.Taint??throw new ObjectDisposedException(nameof(AnalysisComparisonQueryResult));
    public void Dispose()
    {
        // The atomic swap lets only one caller get the lease, so it is disposed once even when
        // Dispose runs repeatedly or concurrently.
        AnalysisComparisonResult.ReadLease? lease=Interlocked.Exchange(ref _lease,null);
        // The arrays are emptied so the rows are no longer kept by this object.
        _matches=ImmutableArray<AnalysisComparisonRow>.Empty;_unknown=ImmutableArray<AnalysisComparisonRow>.Empty;
        lease?.Dispose();
    }
}
