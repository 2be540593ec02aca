namespace LanteZo.Core.Analysis;

/// <summary>Order of comparison rows.</summary>
public enum AnalysisComparisonOrder
{
    CurrentAmount,
    RelativeChange,
    Path,
    Attribution,
    MetricImpact = CurrentAmount
}
