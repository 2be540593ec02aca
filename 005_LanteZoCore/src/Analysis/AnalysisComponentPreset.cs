namespace LanteZo.Core.Analysis;

/// <summary>Set of result components a scan keeps.</summary>
public enum AnalysisComponentPreset
{
    Standard,
    DetailedAllocation,
    Audit,
    IdenticalContent
}
