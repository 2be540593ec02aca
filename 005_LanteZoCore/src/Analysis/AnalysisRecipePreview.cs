/*
 * Read-only recipe preview records; a preview holds the session identity, filters, counts and
 * rows, and decides which rows may be staged.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>One read-only recipe preview row. It is never automatically actionable.</summary>
public sealed record AnalysisRecipeCandidate(ulong PathId, string RootId, string DisplayName,
    AnalysisMeasurement RecordedBytes, AnalysisRecipeFinding Finding)
{
    public ulong? RecordedFilePaths { get; init; }
}

/// <summary>Exact identity plus selected basis, scope, namespace coverage and known-only rows.</summary>
public sealed record AnalysisRecipePreview(SessionIdentity Identity,
    AnalysisRecipeDefinition Definition, ImmutableArray<string> RootIds,
    AnalysisMetric Metric, NamespaceCoverage Coverage, UInt128? MinimumBytes,
    int? MinimumAgeDays, ulong Candidates, ulong Unknown, ulong Excluded,
    ImmutableArray<AnalysisRecipeCandidate> Rows)
{
    public string CoverageNote { get; init; }

    /// <summary>
    /// Only these seven recipe kinds allow staging; for any other recipe, CanInclude rejects every
    /// row.
    /// </summary>
    internal bool SupportsStaging =>
        Definition.Recipe is AnalysisMetadataRecipe.DuplicateDigestGroup
            or AnalysisMetadataRecipe.LargeSparseFile or AnalysisMetadataRecipe.ReparsePoint
            or AnalysisMetadataRecipe.PrefixGap or AnalysisMetadataRecipe.HardLinkGroup
            or AnalysisMetadataRecipe.CompressedFile
            or AnalysisMetadataRecipe.AllocationDifference;

    /// <summary>
    /// All four checks must pass: a zero PathId is rejected, and a row that matched as a candidate
    /// is still excluded when its RootId is not in this preview's RootIds.
    /// </summary>
    internal bool CanInclude(AnalysisRecipeCandidate row) =>
        SupportsStaging && row.PathId != 0 && row.Finding.Match == AnalysisRecipeMatch.Candidate
            && RootIds.Contains(row.RootId);
}
