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
    AccountingGroups,
    SharedReferences,
    FileTypes,
    ArchivesAndPaths,
    FileTypesInGroup,
    ArchivesAndPathsInGroup,
    FileTypesInProduct,
    ArchivesAndPathsInProduct,
    Type,
    ContainerType,
    TypeFiles,
    ContainerTypeFiles,
    DirectoryPage,
    DirectoryHierarchy,
    ExtensionPage,
    ScopedExtension,
    ScopedDirectoryPage,
    ScopedDirectoryHierarchy,
    AccountingGroupPaths,
    SharedReferencePaths,
    OtherSmallItems,
    // The captured views name the five report views differently; each name below is the same view.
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
