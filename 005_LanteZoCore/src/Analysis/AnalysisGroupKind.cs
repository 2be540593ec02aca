namespace LanteZo.Core.Analysis;

/// <summary>How a group's rows are accounted.</summary>
public enum AnalysisGroupKind
{
    Entries,
    RowLocal,
    SharedAcrossGroups,
    DirectoryAllocation,
    Reference,
    Known,
    MetadataOnly,
    Member,
    Extension,
    Custom
}
