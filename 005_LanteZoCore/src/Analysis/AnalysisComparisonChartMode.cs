namespace LanteZo.Core.Analysis;

/// <summary>How a comparison view is drawn, in the order the chart-view switch offers them; None draws no chart.</summary>
public enum AnalysisComparisonChartMode
{
    Treemap,
    Sunburst,
    Table,
    None
}
