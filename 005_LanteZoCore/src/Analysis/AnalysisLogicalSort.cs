namespace LanteZo.Core.Analysis;

/// <summary>Order of a logical hierarchy level: largest known size first, or most files first.</summary>
public enum AnalysisLogicalSort
{
    Size,
    Files
}
