namespace LanteZo.Core.Analysis;

/// <summary>What a chart's colours show.</summary>
public enum AnalysisColorDimension
{
    HierarchyDepth,
    FileType,
    ModifiedAge,
    Growth,
    Change = Growth
}
