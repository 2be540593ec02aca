namespace LanteZo.Core.Jobs;

/// <summary>Where a job is in its life. Several names stand for one state, as the screens that show them call it.</summary>
public enum JobState
{
    /// <summary>Queued; waits for its turn or for the user to start it.</summary>
    Waiting,
    Running,
    Paused,
    AwaitingDecision,
    Cancelling,
    Succeeded,
    CompletedWithIssues,
    Cancelled,
    Failed,
    /// <summary>Interrupted by the end of the process and left for recovery.</summary>
    Abandoned,

    Working = Running,
    PausedOverSize = Paused,
    WaitingForUser = AwaitingDecision,
    NeedsDecision = AwaitingDecision,
    Completed = Succeeded,
    CompletedWithErrors = CompletedWithIssues,
    PartiallyCompleted = CompletedWithIssues,
    Canceled = Cancelled,
    Unable = Failed,
    /// <summary>A check that stopped on an error before it reached every file.</summary>
    Unverified = Failed,
    /// <summary>Stopped by the user; what it did stays as it was left.</summary>
    RolledBack = Cancelled,
    Interrupted = Abandoned,
}
