namespace LanteZo.App.ViewModels;

// Why a whole captured analysis is partial, when the reason lies in the capture itself rather
// than in unread folders under the shown scope.
internal enum AnalysisPartialCapture
{
    // The scan stopped before it completed.
    Stopped,
    // The scan failed; what was read before the failure is kept.
    Failed,
    // The capture does not record which folders were enumerated.
    CoverageUnknown,
    // A bounded preview that holds only part of the source.
    Preview,
    // Some issues or pending folders could not be placed under a shown folder.
    Unplaced,
}
