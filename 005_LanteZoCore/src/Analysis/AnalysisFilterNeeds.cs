namespace LanteZo.Core.Analysis;

/// <summary>Data a filter has to read.</summary>
[Flags]
public enum AnalysisFilterNeeds
{
    None = 0,
    Path = 1,
    Object = 2,
    State = 4,
    Allocation = 8,
    Roots = 16
}
