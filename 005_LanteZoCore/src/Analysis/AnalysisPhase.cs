/*
 * Tracks the stage of an analysis run; when its worker ends, ProduceAsync moves an active run to
 * Finished and leaves Failed or Stopped as they are.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Where an analysis run stands.</summary>
public enum AnalysisPhase
{
    Idle,
    Scanning,
    Pausing,
    Paused,
    Refreshing,
    Finalizing,
    Finished,
    Stopped,
    Failed,
    Ready = Idle,
    None = Idle,
    New = Idle,
    Setup = Idle,
    Running = Scanning,
    Indexing = Scanning,
    Rescanning = Refreshing,
    PauseRequested = Pausing,
    Completed = Finished,
    Complete = Finished,
    Succeeded = Finished,
    Current = Finished,
    Cancelled = Stopped,
    Blocked = Failed,
    /// <summary>
    /// Offline follows Blocked, which equals Failed, so Offline through Stopping take fresh values
    /// after Failed; Derived then aliases Finished.
    /// </summary>
    Offline,
    Comparing,
    Partial,
    Stopping,
    Derived = Finished
}
