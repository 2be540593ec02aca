namespace LanteZo.Core.Analysis;

/// <summary>How a comparison view is drawn, in the order the chart-view switch offers them; None (the table alone) draws no chart.</summary>
public enum AnalysisComparisonChartMode
{
    None,
    Treemap,
    Sunburst
}
