/*
 * Lets an indexed chart geometry serve as comparison chart data. The metric, timestamp, scope,
 * items and tree queries are all forwarded to the geometry. The side flag and the context come
 * from the comparison context given at construction, and an owner object is kept only for identity
 * checks.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

sealed class AnalysisIndexedComparisonChartProjection : IAnalysisComparisonChartData
{
    private readonly AnalysisIndexedChart _geometry;
    private readonly object _ownerIdentity;
    private readonly AnalysisComparisonChartContext _context;
    public AnalysisIndexedComparisonChartProjection(AnalysisIndexedChart geometry, object ownerIdentity, AnalysisComparisonChartContext context)
    {
        _geometry = geometry;
        _ownerIdentity = ownerIdentity;
        _context = context;
    }
    public AnalysisMetric Metric => _geometry.Metric;
    public DateTimeOffset ObservedUtc => _geometry.ObservedUtc;
    public bool Previous => _context.PreviousSide;
    public AnalysisComparisonChartContext Context => _context;
    /// <summary>
    /// Matches by reference, not by value, so only the exact object passed to the constructor
    /// qualifies.
    /// </summary>
    internal bool BelongsTo(object identity) => ReferenceEquals(_ownerIdentity, identity);
    public string Scope => _geometry.Scope;
    public bool DetailLimited => _geometry.DetailLimited;
    public ImmutableDictionary<string, AnalysisTreeItem> Items => _geometry.Items;
    public string ParentOf(string key) => _geometry.ParentOf(key);
    public string? NameOf(string key) => _geometry.NameOf(key);
    public UInt128 ScopeValue(string key) => _geometry.ScopeValue(key);
    public ImmutableArray<AnalysisTreeItem> ChildrenOf(string key) => _geometry.ChildrenOf(key);
    /// <summary>
    /// A key can be explored when AnalysisTree.Other recognises it, or when it names a directory
    /// item. A key missing from Items gives false.
    /// </summary>
    public bool CanExplore(string key) => AnalysisTree.Other(key, out _, out _) || (Items.GetValueOrDefault(key)?.Kind == AnalysisKind.Directory);
}
