using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>The tree a chart draws: items by key, each item's parent, name, children and scope value.</summary>
public interface IAnalysisChartData
{
    AnalysisMetric Metric { get; }
    DateTimeOffset ObservedUtc { get; }
    ImmutableDictionary<string, AnalysisTreeItem> Items { get; }
    string? ParentOf(string key);
    string? NameOf(string key);
    UInt128 ScopeValue(string key);
    ImmutableArray<AnalysisTreeItem> ChildrenOf(string key);
}

/// <summary>A chart of one side of a comparison, with the comparison context it was built under.</summary>
public interface IAnalysisComparisonChartData : IAnalysisChartData
{
    bool Previous { get; }
    AnalysisComparisonChartContext Context { get; }
    bool CanExplore(string key);
}
