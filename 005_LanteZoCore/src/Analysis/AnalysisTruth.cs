namespace LanteZo.Core.Analysis;

/// <summary>Three-valued answer of a filter test: a value that was not measured gives Unknown.</summary>
public enum AnalysisTruth
{
    Unknown,
    False,
    True
}
