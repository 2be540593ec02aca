namespace LanteZo.Core.Jobs;

/// <summary>What one step of a job did to the file system.</summary>
public enum StepOutcome
{
    Committed,
    CanceledBeforeChange,
    Skipped,
    Failed,
    PartiallyApplied,
    Uncertain,

    Done = Committed,
    NotAttempted = CanceledBeforeChange,
    Canceled = CanceledBeforeChange,
    FailedProcessed = Failed,
}
