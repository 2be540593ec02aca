using System;

namespace LanteZo.Core.Analysis;

/// <summary>The presentation settings saved with one inventory.</summary>
public sealed record AnalysisSavedView(
    AnalysisMetric Metric,
    string Chart,
    string Query,
    string? Root,
    string Scope,
    bool CaseSensitive,
    bool ShowUnknown,
    AnalysisTableSort Sort = AnalysisTableSort.ActiveMetric,
    bool SortDescending = true)
{
    /// <summary>
    /// Sort and SortDescending keep their parameter defaults, so this view sorts by the active
    /// metric in descending order. ColorDimension and Grouping stay at their enum's zero value.
    /// </summary>
    public static AnalysisSavedView Default { get; } = new(
        AnalysisMetric.OnDisk, "Treemap", "", null, "scope", false, false);

    /// <summary>Numeric dimension used to colour the chart, with the version of its colour rule, which starts
    /// at 1.</summary>
    public AnalysisColorDimension ColorDimension { get; init; }
    public int ColorRuleVersion { get; init; } = 1;

    /// <summary>Grouping rule applied to the chart, with the version of its grouping rule, which starts
    /// at 1.</summary>
    public AnalysisGroupingDimension Grouping { get; init; }
    public int GroupRuleVersion { get; init; } = 1;

    /// <summary>Optional root display identifiers; absent unless set.</summary>
    public AnalysisRootDisplayIds? RootDisplayIds { get; init; }

    /// <summary>
    /// Only code in this assembly can set this, but it still counts in the record's generated
    /// equality and hash code.
    /// </summary>
    internal string? PanelFilter { get; init; }
}

public sealed record AnalysisSavedEntry(
    Guid InventoryId,
    string Name,
    long Bytes,
    DateTimeOffset SavedUtc,
    NamespaceCoverage Coverage,
    AnalysisTaint Taint,
    AnalysisSavedView View);

public sealed record AnalysisPendingDeletion(Guid OperationId, AnalysisSavedEntry Entry, bool PayloadPresent);

public sealed record AnalysisPendingReplacement(
    Guid OperationId,
    Guid IncomingId,
    AnalysisSavedEntry Previous,
    AnalysisSavedEntry Current,
    bool OriginalPresent,
    bool IncomingPresent,
    bool PreviousPresent);
