namespace LanteZo.Core.Analysis;

/// <summary>What an action's answer rests on.</summary>
public enum AnalysisAssurance
{
    ObservedMetadata
}
