namespace LanteZo.App.ViewModels;

// Paging of bounded review lists in the analysis views.
internal static class AnalysisPage
{
    // How many rows one review page shows.
    internal const int DefaultSize = 100;
}

// One deferred match in the review of a selection requested during a scan: its position in the
// whole review, the captured node id and revision it refers to, and its display text.
internal sealed record DeferredSelectionItem(int Ordinal, long Id, ulong After, string Label)
{
    public override string ToString() => $"{Ordinal:N0}. {Label}";
}
