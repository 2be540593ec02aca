using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>Coordinates the reviewed copy and removal jobs from one synchronization plan.</summary>
/// <remarks>
/// The copy and removal jobs are independent queue entries; this coordinator retains
/// review of the exact sides and removal paths, finalizes the relationship, and
/// prevents removals from beginning merely because copying succeeded.
/// </remarks>
public sealed class SyncGroup
{
    private readonly JobManager _manager;
    private readonly Job[] _transfers;
    private readonly Job[] _removals;
    private bool _stopRequested;
    private bool _pendingRemovalReview;
    private bool _removalsSkipped;
    private readonly object _lock = new();

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>Identifies the reviewed plan; Synchronize applies only this revision.</summary>
    public Guid ReviewRevision { get; } = Guid.NewGuid();

    public DateTime ReviewedUtc { get; } = DateTime.UtcNow;

    internal SyncGroup(JobManager manager, string source, string target, string reviewedPlan,
        Job[] jobs)
    {
        _manager = manager;
        Source = source;
        Target = target;
        ReviewedPlan = reviewedPlan;
        Steps = Array.AsReadOnly(jobs);
        ChildIds = Array.AsReadOnly(jobs.Select(j => j.Id).ToArray());
        // Steps of other kinds count toward IsFinished and Outcome but are neither transfers nor
        // removals.
        _transfers = jobs.Where(j => j.Kind == JobKind.Copy).ToArray();
        _removals = jobs.Where(j => j.Kind is JobKind.MoveToRecycleBin or JobKind.MoveToTrash).ToArray();
        // Fixed at construction from the reviewed removal requests; it does not shrink as removals
        // finish.
        PendingRemovalPaths = Array.AsReadOnly(_removals
            .SelectMany(j => j.Request.Sources)
            .Select(c => c.FileSystemPath ?? c.ToString())
            .ToArray());
        // Unsubscribed only when every step has finished.
        manager.JobFinished += OnJobFinished;
    }

    public string Source { get; }
    public string Target { get; }
    public string ReviewedPlan { get; }
    public IReadOnlyList<Job> Steps { get; }
    public IReadOnlyList<Guid> ChildIds { get; }
    public IReadOnlyList<string> PendingRemovalPaths { get; }

    public bool IsFinished => Steps.All(j => j.State.IsFinished());

    /// <summary>Whether stopping still applies: running and not already asked to stop.</summary>
    public bool CanStop => !IsFinished && !StopRequested;

    /// <summary>Whether a stop has been ordered (the jobs may still be winding down).</summary>
    public bool StopRequested { get { lock (_lock) return _stopRequested; } }

    /// <summary>Whether transfers completed with failures and removals await review.</summary>
    public bool PendingRemovalReview { get { lock (_lock) return _pendingRemovalReview; } }

    /// <summary>Whether the guarded removal review was declined.</summary>
    public bool RemovalsSkipped { get { lock (_lock) return _removalsSkipped; } }

    /// <summary>Raised on the finishing job's thread when a step finishes or the group's own state changes.</summary>
    public event Action<SyncGroup>? Changed;

    /// <summary>Starts removals immediately if the group has no transfer.</summary>
    internal void Begin()
    {
        // The release in OnJobFinished needs a finishing step; with no transfer nothing would
        // trigger it.
        if (_transfers.Length == 0)
            foreach (var removal in _removals) removal.Resume();
    }

    private void OnJobFinished(Job job)
    {
        // JobFinished fires for every job the manager runs.
        if (!Steps.Contains(job)) return;

        lock (_lock)
        {
            // WHY: a stop ordered while transfers run must not leave held-back removals
            // able to start once those transfers settle (they hold back until then and
            // a finished removal can never be resumed).
            if (!_stopRequested && _removals.Length > 0 && _transfers.All(j => j.State.IsFinished()))
            {
                // WHY: a failed transfer is not reliably detectable through the
                // job's state alone. Three situations qualify: a stop or failed
                // attempt; an item-level failure inside a requeued run; or aggregate
                // error issues (protocol failures and found conflicts). Skips and
                // warnings alone do not hold the removals back.
                if (_removals.Any(j => !j.State.IsFinished() && j.IsPaused))
                {
                    // Any one of these holds back all removals: a halted state, a failed item, or
                    // an error issue.
                    var transferHalted = _transfers.Any(j =>
                        j.State is JobState.Cancelled or JobState.Interrupted or JobState.Failed ||
                        j.ItemsFailed > 0 || j.IssueTotals.Error > 0);
                    if (transferHalted)
                        _pendingRemovalReview = true;
                    else
                        foreach (var removal in _removals) removal.Resume();
                }
            }

            // A closed group also closes removal review. Otherwise a held-back request
            // carrying a stale guarded redundancy can resume with no visible choice,
            // but only after a later unrelated job begins (stale semantic review).
            if (_removals.All(j => j.State.IsFinished()))
                _pendingRemovalReview = false;
        }

        // Changed is raised outside the lock after every own-step finish, even when no group flag
        // changed.
        if (IsFinished) _manager.JobFinished -= OnJobFinished;
        Changed?.Invoke(this);
    }

    /// <summary>Stops every unfinished step without undoing finished copies or deletions.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            // A repeated stop, or one after finishing, changes nothing and raises no Changed.
            if (_stopRequested || IsFinished) return;
            _stopRequested = true;
            // Cleared so ContinueRemovals and SkipRemovals return false from now on.
            _pendingRemovalReview = false;
            _manager.CancelTogether(Steps.Where(j => !j.State.IsFinished()).ToArray());
        }
        Changed?.Invoke(this);
    }

    public bool ContinueRemovals()
    {
        lock (_lock)
        {
            // Answers a review once; without a pending review, or after a stop, nothing happens
            // and false is returned.
            if (!_pendingRemovalReview || _stopRequested) return false;
            _pendingRemovalReview = false;
            foreach (var removal in _removals.Where(j => !j.State.IsFinished())) removal.Resume();
        }
        Changed?.Invoke(this);
        _manager.Schedule();
        return true;
    }

    public bool SkipRemovals()
    {
        lock (_lock)
        {
            if (!_pendingRemovalReview || _stopRequested) return false;
            _pendingRemovalReview = false;
            // Never cleared, so Outcome keeps reporting the skip unless a later stop outranks it.
            _removalsSkipped = true;
            _manager.CancelTogether(_removals.Where(j => !j.State.IsFinished()).ToArray());
        }
        Changed?.Invoke(this);
        return true;
    }

    public string Outcome
    {
        get
        {
            // Totals include removal steps as well as transfers.
            var done = Steps.Sum(j => j.ItemsDone);
            var skipped = Steps.Sum(j => j.ItemsSkipped);
            var failed = Steps.Sum(j => j.ItemsFailed);
            var ended = Steps.Count(j => j.State.IsFinished());
            var progress = $"{ended:N0}/{Steps.Count:N0} steps finished; {done:N0} done, {skipped:N0} skipped, {failed:N0} failed.";
            // Checked in priority order: review, stop, skip, finished; a group stopped after
            // skipping reports the stop.
            if (PendingRemovalReview)
                return $"Transfers stopped or failed. Pending removals are held for review. {progress}";
            if (StopRequested)
                return $"{(IsFinished ? "Synchronization stopped. " : "Stopping synchronization. ")}" +
                       $"Completed changes remain. {progress}";
            if (RemovalsSkipped)
                return $"Pending removals were skipped. {progress}";
            if (IsFinished)
                return $"Synchronization finished. {progress}";
            return $"Synchronization running. {progress}";
        }
    }
}
