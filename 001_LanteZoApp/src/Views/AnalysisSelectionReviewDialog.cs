namespace LanteZo.App.Views;

/// <summary>The paged review of a captured selection of an indexed analysis.</summary>
internal static class AnalysisSelectionReviewDialog
{
    /// <summary>Entries read and shown per page, as the indexed tables page their rows.</summary>
    internal const int PageSize = 128;
}
