namespace LanteZo.App.ViewModels;

/// <summary>Where a selection requested for the end of a scan stands; None once it is settled or withdrawn.</summary>
internal enum AnalysisDeferredSelectionState
{
    None,
}
