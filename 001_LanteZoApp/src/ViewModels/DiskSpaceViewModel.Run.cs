using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

// The scan's pause, resume and stop buttons, what closing the tab would discard, and why a
// result stays in memory.
public sealed partial class DiskSpaceViewModel
{
    /// <summary>
    /// Resumes a paused or pausing scan, or pauses a running one where the session allows it. A
    /// running rescan is the session acted on; the phase follows from the session's next report.
    /// </summary>
    internal void PauseOrResume()
    {
        if (_disposed || (_rescanSession ?? _session) is not { } session) return;
        if (Phase is AnalysisPhase.Pausing or AnalysisPhase.Paused) session.Resume();
        else if (CanPause) session.Pause();
    }

    /// <summary>Stops the running scan or rescan; what it observed so far stays shown.</summary>
    internal void Stop()
    {
        if (_disposed) return;
        (_rescanSession ?? _session)?.Stop();
    }

    /// <summary>
    /// What closing the tab would discard: a comparison not saved as shown, or a scan still
    /// running, a save in progress, marks, a review basket, a pending selection after the scan, or
    /// live results never saved to the private store.
    /// </summary>
    internal bool HasTemporaryWork => !_disposed && (Comparison is not null
        ? ComparisonHasTemporaryWork || IsSaving
        : Running || IsRescanning || IsSaving || HasDeferredSelection
            || Selection.Marks.Count != 0 || Selection.Basket.Count != 0
            || Tree is { Snapshot.Origin: AnalysisOrigin.LiveSession } && SavedInventoryName is null);

    /// <summary>
    /// Why this result is held in bounded memory: its acquisition's preparation notice, or, without
    /// one, that private storage could not be prepared. Null while private storage holds it.
    /// </summary>
    internal string? AcquisitionNotice => !_privateStorageUnavailable ? null
        : _acquisition?.MemoryPreparationNotice
            ?? "This profile's private analysis storage could not be prepared, so this result stays in memory only.";
}
