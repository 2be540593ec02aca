namespace LanteZo.Core.Analysis;

/// <summary>Kind of a hierarchy bucket row.</summary>
public enum AnalysisHierarchyBucketKind
{
    Files,
    Shared,
    HardLinkShared = Shared
}
