namespace LanteZo.Core.Jobs;

/// <summary>
/// A recorded job prompt, held on its job record until a decision resolves it.
/// </summary>
public sealed class PendingDecision
{
    /// <summary>
    /// Awaiters resume off the resolving thread instead of running inline inside Resolve.
    /// </summary>
    private readonly TaskCompletionSource<Decision> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PendingDecision(Job job, DecisionRequest request)
    {
        Job = job;
        Request = request;
    }

    public Job Job { get; }

    public DecisionRequest Request { get; }

    public Task<Decision> Task => _tcs.Task;

    /// <summary>
    /// Skips TryResolve's ownership and cancellation checks; only the first decision counts.
    /// </summary>
    public void Resolve(Decision decision) => _tcs.TrySetResult(decision);

    /// <summary>
    /// Resolve only while this decision still owns its job and that job has not already
    /// been asked to stop.
    /// </summary>
    public bool TryResolve(Decision decision) =>
        !ReferenceEquals(Job.Decision, this)
            ? false
            : Job.IsCancellationRequested
                ? false
                : _tcs.TrySetResult(decision);
}
