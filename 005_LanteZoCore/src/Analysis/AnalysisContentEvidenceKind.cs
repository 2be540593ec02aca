namespace LanteZo.Core.Analysis;

/// <summary>How much of an object's primary content a proof read.</summary>
public enum AnalysisContentEvidenceKind
{
    Full
}
