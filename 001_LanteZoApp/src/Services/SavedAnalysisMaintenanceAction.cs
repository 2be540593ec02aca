namespace LanteZo.App.Services;

// The maintenance a saved-analysis picker returns instead of opening the chosen analysis.
internal enum SavedAnalysisMaintenanceAction
{
    // Review removal of the selected private copy.
    Delete,
    // Restore an analysis whose removal is pending.
    Restore,
    // Review a pending replacement of the selected analysis.
    Replacement,
}
