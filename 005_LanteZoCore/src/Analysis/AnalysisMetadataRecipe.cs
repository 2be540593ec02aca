/*
 * Lists the metadata-only queries that can run over a captured result. The names from Largest on
 * are aliases that reuse an earlier member's value rather than adding recipes.
 */
namespace LanteZo.Core.Analysis;

/// <summary>A metadata-only recipe over a captured result; the first ten are the built-in recipes.</summary>
public enum AnalysisMetadataRecipe
{
    LargestFiles,
    LargestFolders,
    OldLargeFiles,
    DownloadsInstallers,
    GeneratedBuildOutput,
    ApplicationCache,
    AllocationDifference,
    ManySmallFiles,
    UnmeasuredLocations,
    LargeExtraData,
    CustomFilter,
    UnreadableLocations,
    SmallFiles,
    Duplicates,
    Hardlinks,
    DuplicateDigestGroup,
    LargeSparseFile,
    ReparsePoint,
    PrefixGap,
    HardLinkGroup,
    CompressedFile,
    CapturedIssues,
    LanteZoMonitoredGrowthV1,
    /// <summary>
    /// An alias compares equal to its target, so a switch cannot hold separate cases for both.
    /// </summary>
    Largest = LargestFiles,
    LargeFiles = OldLargeFiles,
    LargeFolders = LargestFolders,
    Folders = LargestFolders,
    LargestDirectories = LargestFiles,
    SmallFileFolders = ManySmallFiles,
    ExtraAllocation = LargeExtraData,
    Differences = AllocationDifference,
    NodeModules = DownloadsInstallers
}
