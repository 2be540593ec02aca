namespace LanteZo.Core.Analysis;

/// <summary>How a comparison view is drawn.</summary>
public enum AnalysisComparisonChartMode
{
    Table,
    None,
    Sunburst,
    Treemap
}
