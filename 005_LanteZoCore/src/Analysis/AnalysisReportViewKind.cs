namespace LanteZo.Core.Analysis;

/// <summary>Which view of a result a report shows.</summary>
public enum AnalysisReportViewKind
{
    Current,
    GroupOverview,
    GroupMembers,
    SmallGroups,
    SmallGroupMembers,
    SmallItems,
    // The captures, the report dialog and its callers name these six views differently; each name below is one of them.
    AccountingGroups = GroupOverview,
    SharedReferences = SmallGroups,
    FileTypes = Current,
    ArchivesAndPaths = SmallItems,
    FileTypesInGroup = GroupOverview,
    ArchivesAndPathsInGroup = SmallGroups,
    FileTypesInProduct = GroupMembers,
    ArchivesAndPathsInProduct = SmallGroupMembers,
    Type = GroupOverview,
    ContainerType = SmallGroups,
    TypeFiles = GroupMembers,
    ContainerTypeFiles = SmallGroupMembers,
    DirectoryPage = Current,
    DirectoryHierarchy = SmallItems,
    ExtensionPage = GroupOverview,
    ScopedExtension = SmallGroups,
    ScopedDirectoryPage = GroupMembers,
    ScopedDirectoryHierarchy = SmallGroupMembers,
    AccountingGroupPaths = GroupMembers,
    SharedReferencePaths = SmallGroupMembers,
    OtherSmallItems = SmallItems,
    AllGroups = GroupOverview,
    TopLevelPage = GroupOverview,
    Group = GroupMembers,
    FolderChildPage = GroupMembers,
    OtherInScope = SmallItems,
    GroupTruncatedPage = SmallItems,
    OtherGroups = SmallGroups,
    TopLevelTruncatedPage = SmallGroups,
    GroupOutsideOther = SmallGroupMembers,
    FolderChildTruncatedPage = SmallGroupMembers
}
