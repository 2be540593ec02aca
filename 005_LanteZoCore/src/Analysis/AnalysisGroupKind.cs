/*
 * Classifies how a group's rows are counted. The five names after MetadataOnly all equal Entries,
 * and Reference equals SharedAcrossGroups.
 */
namespace LanteZo.Core.Analysis;

/// <summary>How a group's rows are accounted.</summary>
public enum AnalysisGroupKind
{
    Entries,
    SharedAcrossGroups,
    DirectoryAllocation,
    MetadataOnly,
    RowLocal = Entries,
    Member = Entries,
    Custom = Entries,
    Known = Entries,
    Extension = Entries,
    Reference = SharedAcrossGroups
}
