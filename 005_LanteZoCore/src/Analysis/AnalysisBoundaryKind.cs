/*
 * Six distinct values, 0 to 5; every later name is an alias equal to one of them.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Why a scan stopped at an entry.</summary>
public enum AnalysisBoundaryKind
{
    FolderExclusion,
    Mount,
    NavigationLink,
    CloudDirectory,
    SpecialEntry,
    UnverifiedRootOverlap,
    ExcludedFolder = FolderExclusion,
    Excluded = FolderExclusion,
    MountOrVolume = Mount,
    Link = NavigationLink,
    Cloud = CloudDirectory,
    Special = SpecialEntry
}
