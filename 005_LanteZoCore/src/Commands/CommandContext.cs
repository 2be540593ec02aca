namespace LanteZo.Core.Commands;

/// <summary>Where a key binding applies. Global bindings apply in every context that does not bind the key itself.</summary>
public enum CommandContext
{
    Global,
    Panel,
    Panels = Panel,
    FilePanels = Panel,
    Viewer,
    QuickSearch,
    CommandLine,
    Find,
    FindCriteria,
    FindResults,
    DiskSpace,
    DiskAnalysis = DiskSpace,
    DiskSpaceDrill = DiskSpace,
    IndexedTable = DiskSpace,
    Workspace = DiskSpace,
    DiskSpaceReview,
    Review = DiskSpaceReview,
}
