namespace LanteZo.Core.Analysis;

/// <summary>What a grouped view groups files by; None is the ungrouped folder view.</summary>
public enum AnalysisGroupingDimension
{
    None,
    FolderHierarchy,
    FileType,
    Extension,
    ModifiedAge,
    CapturedLocation
}
