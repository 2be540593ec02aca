using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>The bounds of reviews over an indexed analysis.</summary>
internal static class IndexedReviewLimits
{
    /// <summary>
    /// How many exact paths a deferred selection resolves for review: no more than a marked
    /// selection can hold, since the review's result becomes marks.
    /// </summary>
    internal static int ExactPaths => AnalysisLimits.MaximumMarkedSelection;
}
