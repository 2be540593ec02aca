namespace LanteZo.Core.Analysis;

/// <summary>Order of comparison rows.</summary>
public enum AnalysisComparisonOrder
{
    MetricImpact,
    RelativeChange,
    CurrentAmount,
    Path,
    Attribution = MetricImpact
}
