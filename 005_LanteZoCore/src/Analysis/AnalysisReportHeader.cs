namespace LanteZo.Core.Analysis;

/// <summary>
/// What a human-readable report states before its rows: the metric and scope, when and how
/// completely the source was captured, the scope's totals, and how many rows follow.
/// </summary>
public sealed record AnalysisReportHeader(
    AnalysisMetric Metric,
    AnalysisReportScope Scope,
    DateTimeOffset StartedUtc,
    DateTimeOffset ObservedUtc,
    NamespaceCoverage Coverage,
    AnalysisFreshness Freshness,
    AnalysisTaint Taint,
    AnalysisTotals Totals,
    AnalysisLogicalTotals Logical,
    string ScopeLabel,
    ulong Rows,
    bool DetailLimited)
{
    public AnalysisReportViewKind ViewKind { get; set; }
    /// <summary>The summary totals describe the source scope, not the selected rows.</summary>
    public bool SummaryDescribesSourceScope { get; set; }
    /// <summary>Rows are real namespace entries; synthetic accounting buckets are left out.</summary>
    public bool NamespaceRowsOnly { get; set; }
    public bool IncludesAccountingReferences { get; set; }
    public bool HasUnmeasuredEvidence { get; set; }
    public bool HasUnmeasuredLogicalEvidence { get; set; }
    public AnalysisReportBases? MeasurementBases { get; set; }
    public bool DetailedAllocation { get; set; }
    public AnalysisReportOrder? TableOrder { get; set; }
    /// <summary>The capture's time zone, in which filter times were read.</summary>
    public string? FilterTimeZone { get; set; }
    public AnalysisReportFilterContext? FilterContext { get; set; }
}
