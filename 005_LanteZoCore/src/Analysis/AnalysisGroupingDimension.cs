namespace LanteZo.Core.Analysis;

/// <summary>What a grouped view groups files by.</summary>
public enum AnalysisGroupingDimension
{
    None,
    ModifiedAge,
    FileType,
    CapturedLocation,
    FolderHierarchy,
    Extension,
    Off = None,
    Unassigned = None,
    Folder = CapturedLocation,
    Directory = CapturedLocation,
    Kind = FileType,
    AllFiles,
    Containment,
    FileTypeAndDate
}
