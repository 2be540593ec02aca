namespace LanteZo.Core.Analysis;

/// <summary>The durable, complete facts used to turn a comparison into a chart.</summary>
/// <remarks>The two coverage contexts, freshness states, taint, and compatibility are
/// deliberately separate.</remarks>
public sealed record AnalysisComparisonChartContext(
    SessionIdentity Previous,
    SessionIdentity Current,
    bool PreviousSide,
    NamespaceCoverage PreviousCoverage,
    NamespaceCoverage CurrentCoverage,
    AnalysisFreshness PreviousFreshness,
    AnalysisFreshness CurrentFreshness,
    AnalysisTaint Taint,
    AnalysisComparisonCompatibility Compatibility,
    bool Structural);
