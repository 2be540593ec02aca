namespace LanteZo.Core.Jobs;

/// <summary>
/// Plain-language behaviour for job states, kept out of <see cref="JobState"/> — which the rest of
/// the product enumerates and serialises, and where none of this belongs.
/// </summary>
public static class JobStateExtensions
{
    /// <summary>Whether it has come to rest and will change no further.</summary>
    public static bool IsFinished(this JobState s) =>
        s is JobState.Succeeded or JobState.CompletedWithIssues or JobState.Cancelled or JobState.Failed or JobState.Abandoned;

    /// <summary>Whether it is underway and holds the queue slot.</summary>
    public static bool IsActive(this JobState s) =>
        s is JobState.Running or JobState.Paused or JobState.Waiting or JobState.AwaitingDecision or JobState.Cancelling;

    /// <summary>What to tell the user, in the product's own words.</summary>
    public static string Describe(this JobState s) => s switch
    {
        JobState.AwaitingDecision => "Waiting for your decision",
        JobState.CompletedWithIssues => "Completed with issues",
        _ => s.ToString(),
    };
}
