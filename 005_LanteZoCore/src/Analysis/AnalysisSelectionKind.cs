/*
 * Says which items a selection holds. Items and Exact are aliases of Files.
 */
namespace LanteZo.Core.Analysis;

/// <summary>What a selection holds.</summary>
public enum AnalysisSelectionKind
{
    Files,
    GroupMembers,
    MatchingFiles,
    AllPaths,
    WholeFolder,
    FilteredMembersOnly,
    Marked,
    VisibleMatches,
    Items = Files,
    Exact = Files
}
