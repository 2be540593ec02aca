/*
 * Runs an approved storage transform over reviewed, pinned roots and reports an outcome for each
 * object it meets. Execute builds a source bitmask per pinned identity, gets the root order from
 * StorageExecutionPlan, then opens a traversal for each top-level root and walks it depth-first
 * with an explicit stack of Frame objects. Each frame is admitted into a bounded visit ledger and
 * gets at most one call through StorageObjectCallRunner. A frame is enumerated, one entry per loop
 * turn, only when it is a directory, its call resolved and the scope is ExistingDescendants.
 * Outcomes, incompleteness and byte estimates collect in shared accounting that Publish snapshots
 * to the job, and Drain plus the final loop in Execute account for whatever was left unvisited.
 */
using System.Numerics;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Consumes reviewed pins through a bounded, one-entry traversal and one target per outcome.</summary>
internal sealed partial class StorageTransformExecutor(
    Job job,
    IStorageTransforms adapter,
    StorageReviewOwner owner,
    StorageTransformJournalWriter writer,
    int observationLimit = 1000000,
    long byteLimit = 67108864L) : IJobExecutor
{
    private readonly StorageTransformRequest _request = job.Request.StorageTransform
        ?? throw new InvalidOperationException("Missing storage approval.");
    /// <summary>
    /// A recovery session exists only when the request carries EFS consent; OpenRoot uses its
    /// presence to choose the EFS opening path.
    /// </summary>
    private readonly StorageEfsRecoverySession? _recovery = job.Request.StorageTransform?.EfsConsent is { } consent
        ? new StorageEfsRecoverySession(consent)
        : null;
    /// <summary>
    /// The stack holds the current path from the traversal root down to the object being worked on;
    /// its depth is what the 64-level limit in Walk checks.
    /// </summary>
    private readonly Stack<Frame> _frames = [];
    private readonly StorageVisitLedger _visited = new(observationLimit, byteLimit);
    /// <summary>
    /// Maps each pinned identity to a pin index and a bitmask of every request source that selected
    /// it, so one object named by several roots is handled once for all of them.
    /// </summary>
    private readonly Dictionary<StorageObjectIdentity, (int Index, ulong Sources)> _selected = [];
    /// <summary>
    /// Assigned at the start of Execute; _plan stays null if plan building throws, which KnownRoot
    /// allows for.
    /// </summary>
    private StorageExecutionAccounting _account = null!;
    private StorageExecutionPlan _plan = null!;
    private bool _stop;
    /// <summary>
    /// Index of the lowest source bit of the plan root being walked; it is passed to the call
    /// runner for every object under that root.
    /// </summary>
    private int _source;
    /// <summary>
    /// Identity of the current traversal root; Begin compares each object's volume and volume
    /// binding against it.
    /// </summary>
    private StorageObjectIdentity _volumeRoot;
    private long _bytesDone, _bytesDropped;

    public void Execute()
    {
        // Both checks come before any native work, so a wrong action, a retired owner or a writer
        // bound to another job fails without touching storage.
        ReviewedStorageRoots.RequireAction(adapter, _request.Action);
        if (!owner.IsAlive || writer.Header.JobId != job.Id)
            throw new InvalidOperationException("Execution requires its reviewed owner and durable writer.");
        // The adapter's native calls run under the process-wide native slot, bound to this job's thread.
        using var native = StorageReviewResources.EnterNative(job.Token, job);
        _account = new(_request);
        var pins = owner.Leases;
        foreach (var root in _request.Roots)
        {
            var identity = root.Observation.Identity;
            // Roots sharing an identity have their source bits ORed together, and the later root's
            // pin index wins; sources 0 and 2 on one identity give a mask of 0b101 = 5.
            _selected[identity] = _selected.TryGetValue(identity, out var selected)
                ? (root.PinIndex, selected.Sources | (1UL << root.SourceIndex))
                : (root.PinIndex, 1UL << root.SourceIndex);
        }
        IDisposable? count = null;
        try
        {
            count = StartCount(pins);
            _plan = StorageExecutionPlan.Build(owner, _request, OpenRoot, job.Checkpoint, job.Token);
            foreach (var root in _plan.Roots)
            {
                if (_stop) break;
                job.Checkpoint();
                // Roots with a parent pin are reached while their ancestor root is walked, and a
                // root whose sources are already reached was covered by an earlier walk.
                if (root.ParentPin is not null || _account.Reached(root.Sources))
                    continue;
                _source = BitOperations.TrailingZeroCount(root.Sources);
                if (root.Problem is { } resolution) { KnownRoot(root.PinIndex, resolution); Publish(); continue; }
                try
                {
                    using var traversal = OpenRoot(pins[root.PinIndex]);
                    // The traversal must reopen exactly the identity that was reviewed; anything
                    // else becomes an IdentityChanged problem and the root is reported as not
                    // processed.
                    if (traversal.Root.Identity != pins[root.PinIndex].Observation.Identity)
                        throw Changed("The reviewed root no longer has its pinned identity.");
                    _volumeRoot = traversal.Root.Identity;
                    _frames.Push(new(traversal.Root, root.Sources, pins[root.PinIndex].Observation.IsDirectory));
                    // Drain runs even when Walk throws, so every leased frame is accounted for and
                    // released before the next root starts.
                    try { Walk(traversal); } finally { Drain(); }
                }
                catch (Exception ex) when (Operational(ex)) { KnownRoot(root.PinIndex, Problem(ex, "root-open")); }
                Publish();
            }
        }
        catch (OperationCanceledException) { _account.Canceled = true; _stop = true; }
        catch (Exception ex) when (Operational(ex) || ex is InvalidOperationException)
        {
            _stop = true;
            _account.Reason(Problem(ex, "execution-failed"));
            // A failure while the writer is faulted or still holds pending data means outcomes may
            // not be durable, so the job is marked for review.
            if (writer.IsFaulted || writer.Collector.Pending is not null)
            {
                _account.PersistenceFault = true;
                _account.ReviewPending = true;
            }
        }
        finally
        {
            StopCount(count);
            Drain();
            _account.Canceled |= job.IsCancellationRequested;
            // Any pin whose sources were never reached gets an explicit not-reached outcome;
            // without this, roots skipped after a stop would silently drop out of the totals.
            for (var pin = 0; pin < pins.Length; pin++)
                if (!_account.Reached(_selected[pins[pin].Observation.Identity].Sources))
                    KnownRoot(pin, new(StorageReasonKind.LanteZoBoundary, "root-not-reached",
                        "This reviewed root was not reached; its descendants were not counted.", false));
            // Root summaries are written only while the writer is healthy; otherwise the job is
            // flagged for persistence review instead.
            if (!writer.IsFaulted && writer.Collector.Pending is null)
            {
                try
                {
                    for (var index = 0; index < _request.Roots.Length; index++)
                        writer.RootSummary(_account.RootSummary(index));
                }
                catch (IOException error)
                {
                    _account.PersistenceFault = true;
                    _account.ReviewPending = true;
                    _account.Reason(Problem(error, "root-summary-failed"));
                }
            }
            else { _account.PersistenceFault = true; _account.ReviewPending = true; }
            job.SetCurrent(null);
            Publish();
        }
    }

    private static void StopCount(IDisposable? count)
    {
        // Errors from stopping the count are swallowed so the rest of the finally block still
        // runs.
        try { count?.Dispose(); }
        catch (Exception error) when (Operational(error) || error is InvalidOperationException) { }
    }

    private void Estimate(Frame frame, bool called)
    {
        // Guarded so each frame's bytes are counted once, either as done (native call attempted)
        // or as dropped, never both; negative estimates are clamped to zero.
        if (frame.Estimated) return;
        frame.Estimated = true;
        var bytes = Math.Max(0, frame.Held.RewrittenBytes(_request.Action));
        if (called) _bytesDone += bytes; else _bytesDropped += bytes;
    }

    private IStorageTraversal OpenRoot(IStorageReviewLease pin)
        => StorageExecutionRetry.Run(job, pin.Target.Path, () => _recovery is not null && adapter is IStorageEfsJobAdapter efs
            ? efs.OpenReviewedEfsRoot(pin, job, BitOperations.TrailingZeroCount(_selected[pin.Observation.Identity].Sources), _recovery, job.Token)
            : adapter.OpenReviewedRoot(pin, _request.Action, job.Token));

    private void Walk(IStorageTraversal traversal)
    {
        // One unit of work per turn. An unstarted top frame is begun, and a started one yields its
        // next child, which is pushed and begun on the next turn, so objects are handled before
        // their contents.
        while (_frames.Count > 0 && !_stop)
        {
            job.Checkpoint();
            var frame = _frames.Peek();
            job.SetCurrent(frame.Held.Path);
            if (!frame.Started)
            {
                Begin(frame);
                if (!frame.Descend || _stop)
                {
                    // A stop raised during Begin leaves a descending directory unenumerated, so
                    // its scope is marked incomplete before popping.
                    if (_stop && frame.Descend) { frame.Complete = false; _account.Incomplete(frame.Owners, true); }
                    Pop();
                }
                else if (_frames.Count >= 64)
                {
                    ScopeProblem(frame, new(StorageReasonKind.LanteZoBoundary, "depth-limit",
                        "The 64-level traversal limit was reached; additional contents were not discovered.", false));
                    Pop();
                }
                else
                {
                    try { frame.Entries = traversal.Entries(frame.Held, job.Token).GetEnumerator(); }
                    catch (Exception error) when (Operational(error)) { ScopeProblem(frame, Problem(error, "enumeration-failed")); Pop(); }
                }
                continue;
            }
            StorageTraversalEntry? entry = null;
            bool more;
            try
            {
                // Enumeration failures are scope problems: the frame pops incomplete rather than
                // ending the whole job.
                more = frame.Entries!.MoveNext();
                if (more) entry = Resolve(frame.Entries.Current);
            }
            catch (Exception error) when (Operational(error))
            { ScopeProblem(frame, Problem(error, "enumeration-failed")); Pop(); continue; }
            if (!more) { Pop(); continue; }
            var held = entry!.Object;
            // An entry without a lease is still an observation and counts against the ledger
            // limit; exceeding it stops the job after recording this entry as not processed.
            if (held is null)
            {
                _account.ObservationCounts = true;
                if (!_visited.ObserveUnbound()) { _stop = true; _account.Outcome(frame.Owners, entry.Path, StorageEffect.NotProcessed,
                    new(StorageReasonKind.LanteZoBoundary, "observation-limit",
                        "The bounded observation limit was reached; this known entry was not admitted.", true), false);
                    _account.Incomplete(frame.Owners, true); frame.Complete = false; Publish(); return; }
                var problem = entry.Problem ?? new(StorageReasonKind.Unknown, "child-unavailable",
                    "A discovered child could not be admitted.", true);
                // A sharing-skipped problem from Resolve counts as Skipped, while every other
                // admission problem counts as Failed.
                _account.Outcome(frame.Owners, entry.Path, problem.Code == "sharing-skipped" ? StorageEffect.Skipped : StorageEffect.Failed,
                    problem, false);
                // Unless the entry is known not to be a directory, its unseen descendants are
                // counted as incomplete too.
                _account.Incomplete(frame.Owners, entry.IsDirectory is not false);
                frame.Complete = false;
                Publish();
            }
            else if (entry.Problem is not null || entry.Path != held.Path)
            {
                held.Dispose();
                ScopeProblem(frame, Changed("The discovered lease did not match its cursor entry.").Problem);
            }
            else _frames.Push(new(held, frame.Owners, entry.IsDirectory));
        }
    }

    private StorageTraversalEntry Resolve(StorageTraversalEntry entry)
    {
        // Retries happen only for unleased entries reporting sharing-violation that offer a Retry
        // delegate; every other entry passes through unchanged.
        if (entry.Object is not null || entry.Problem?.Code != "sharing-violation" || entry.Retry is null)
            return entry;
        var first = true;
        try
        {
            return StorageExecutionRetry.Run(job, entry.Path, () => {
                // The first attempt reuses the entry already in hand; later attempts call Retry. A
                // still-blocked result is thrown as StorageInspectionException so the retry loop
                // sees a failure.
                var next = first ? entry : entry.Retry(job.Token);
                first = false;
                return next.Object is not null || next.Problem?.Code != "sharing-violation"
                    ? next : throw new StorageInspectionException(next.Problem, null);
            });
        }
        catch (StorageInspectionException error) when (error.Problem.Code == "sharing-skipped")
        { return entry with { Problem = error.Problem, Retry = null }; }
    }

    private void Begin(Frame frame)
    {
        frame.Started = true;
        var identity = frame.Held.Identity;
        // Crossing onto another volume binding gets no call; Receipt is still -1 here, so NoCall
        // settles nothing in the ledger.
        if (identity.Volume != _volumeRoot.Volume || identity.VolumeBinding != _volumeRoot.VolumeBinding)
        {
            _account.ObservationCounts = true;
            if (!_visited.ObserveUnbound()) _stop = true;
            NoCall(frame, StorageEffect.NotProcessed, Changed("A discovered object crossed the admitted root's volume binding.").Problem);
            return;
        }
        // Selected is nonzero only when this object is itself a reviewed root, and its sources are
        // added to the owners inherited from the parent.
        frame.Selected = _selected.TryGetValue(identity, out var selected) ? selected.Sources : 0;
        frame.Owners |= frame.Selected;
        var admission = _visited.Admit(identity, frame.Owners, out var receipt);
        if (admission is StorageVisitAdmission.Ambiguous or StorageVisitAdmission.Known
            || (frame.Selected != 0 && _account.Reached(frame.Selected)))
        {
            frame.Owners = frame.Inherited;
            frame.Selected = 0;
            _account.ObservationCounts = true;
            _account.AmbiguousDuplicates++;
            frame.Estimated = true;
            NoCall(frame, StorageEffect.NotProcessed, Changed("This identity was already encountered; its earlier outcome cannot establish this scope's current subtree.").Problem);
            return;
        }
        // Reach is recorded before the limit check, so a root that hit the ledger limit is not
        // later reported as never reached.
        _account.Reach(frame.Selected);
        if (admission == StorageVisitAdmission.Limit)
        {
            _stop = true;
            NoCall(frame, StorageEffect.NotProcessed, new(StorageReasonKind.LanteZoBoundary, "observation-limit",
                "The bounded observation ledger is full; additional work was not admitted.", true));
            return;
        }
        frame.Receipt = receipt;
        // A selected root the plan flagged with a problem is admitted and settled but never
        // called.
        if (frame.Selected != 0 && _plan.Roots[_selected[identity].Index].Problem is { } resolution)
        {
            NoCall(frame, StorageEffect.NotProcessed, resolution);
            return;
        }
        StorageObjectCallResult result;
        try { result = StorageObjectCallRunner.Run(job, writer, _source, frame.Held); }
        catch (OperationCanceledException)
        {
            _account.Canceled = true;
            _stop = true;
            NoCall(frame, StorageEffect.NotProcessed, null);
            return;
        }
        catch (Exception error) when (Operational(error))
        { NoCall(frame, StorageEffect.Failed, Problem(error, "observation-failed")); return; }
        frame.Directory = result.Result.Before.IsDirectory;
        _account.ObservationCounts |= result.Result.Problem?.Kind == StorageReasonKind.IdentityChanged;
        _account.Outcome(frame.Owners, frame.Held.Path, result.Result.Effect, result.Result.Problem,
            result.Result.NativeCallAttempted);
        Estimate(frame, result.Result.NativeCallAttempted);
        _visited.Settle(receipt, result.Result.Effect);
        frame.Settled = true;
        var resolved = result.Result.Effect is StorageEffect.Completed or StorageEffect.Skipped;
        frame.Complete &= resolved;
        // Only a resolved directory is descended, and only under ExistingDescendants; a Failed or
        // Uncertain directory's contents count as incomplete instead.
        frame.Descend = resolved && frame.Directory == true && _request.Scope == StorageScope.ExistingDescendants;
        if (!resolved) _account.Incomplete(frame.Owners, RecursiveDirectory(frame));
        if (result.PersistenceProblem is { } problem) _account.Reason(problem);
        _account.Canceled |= result.Canceled;
        _account.PersistenceFault |= result.PersistenceFault;
        // Uncertain effects and persistence faults both leave the job needing review.
        _account.ReviewPending |= result.PersistenceFault || result.Result.Effect == StorageEffect.Uncertain;
        _stop |= result.MustStop;
        Publish();
    }

    private bool RecursiveDirectory(Frame frame)
        => _request.Scope == StorageScope.ExistingDescendants && frame.Directory != false;

    private void NoCall(Frame frame, StorageEffect effect, StorageProblem? problem)
    {
        _account.Outcome(frame.Owners, frame.Held.Path, effect, problem, false);
        Estimate(frame, false);
        // Only admitted frames have a ledger receipt to settle; Settled lets Pop close it later.
        if (frame.Receipt >= 0) { _visited.Settle(frame.Receipt, effect); frame.Settled = true; }
        frame.Complete = false;
        frame.Descend = false;
        _account.Incomplete(frame.Owners, RecursiveDirectory(frame));
        Publish();
    }

    private void ScopeProblem(Frame frame, StorageProblem problem)
    {
        frame.Complete = false;
        _account.Incomplete(frame.Owners, true);
        _account.Reason(problem);
        Publish();
    }

    private void Pop()
    {
        var frame = _frames.Pop();
        bool cleanupComplete = true;
        // The enumerator is disposed before the lease. Only a lease-disposal failure prevents
        // closing the ledger entry, while either failure stops the job and marks the frame
        // incomplete.
        try { frame.Entries?.Dispose(); }
        catch (Exception error) when (Operational(error)) { CleanupFailed(error); }
        finally
        {
            try { frame.Held.Dispose(); }
            catch (Exception error) when (Operational(error))
            { cleanupComplete = false; CleanupFailed(error); }
            finally
            {
                // Closing requires a settled receipt, so admitted-but-unsettled frames stay open
                // in the ledger.
                if (cleanupComplete && frame.Receipt >= 0 && frame.Settled) _visited.Close(frame.Receipt, frame.Complete);
                _account.Finish(frame.Selected, frame.Complete);
                // Completeness flows upward: one incomplete child leaves every ancestor
                // incomplete.
                if (_frames.TryPeek(out var parent)) parent.Complete &= frame.Complete;
            }
        }
        void CleanupFailed(Exception error)
        {
            _stop = true;
            frame.Complete = false;
            _account.ReviewPending = true;
            _account.Incomplete(frame.Owners, RecursiveDirectory(frame));
            _account.Reason(Problem(error, "owner-retirement-failed"));
        }
    }

    private void Drain()
    {
        // Empties the stack after a stop or exception. Every remaining frame is forced incomplete,
        // and unstarted frames are still admitted and given a not-processed outcome so they are
        // counted.
        while (_frames.Count > 0)
        {
            var frame = _frames.Peek();
            frame.Complete = false;
            if (!frame.Started)
            {
                var identity = frame.Held.Identity;
                // Sources already reached elsewhere are not claimed again, so a root cannot be
                // finished twice.
                frame.Selected = _selected.TryGetValue(identity, out var selected) && !_account.Reached(selected.Sources) ? selected.Sources : 0;
                frame.Owners |= frame.Selected;
                _account.Reach(frame.Selected);
                var admission = _visited.Admit(identity, frame.Owners, out var receipt);
                if (admission == StorageVisitAdmission.New) frame.Receipt = receipt;
                else if (admission is StorageVisitAdmission.Ambiguous or StorageVisitAdmission.Known)
                { _account.ObservationCounts = true; _account.AmbiguousDuplicates++; }
                frame.Started = true;
                NoCall(frame, StorageEffect.NotProcessed, null);
            }
            _account.Incomplete(frame.Owners, RecursiveDirectory(frame));
            // This covers a started frame that was admitted but never settled, which can happen
            // when Begin was interrupted before the call finished.
            if (frame.Receipt >= 0 && !frame.Settled) NoCall(frame, StorageEffect.NotProcessed, null);
            Pop();
        }
    }

    private void KnownRoot(int pin, StorageProblem problem)
    {
        var lease = owner.Leases[pin];
        var sources = _selected[lease.Observation.Identity].Sources;
        // The early return keeps a root from being reported twice, e.g. by a root-open failure and
        // again by the not-reached loop in Execute.
        if (_account.Reached(sources)) return;
        // Outcomes are attributed to the root's ancestor sources when a plan exists, otherwise to
        // the root's own sources.
        var owners = _plan?.AncestorSources(pin) ?? sources;
        _account.Reach(sources);
        // A newly admitted identity is settled and closed as incomplete right away, so the ledger
        // never holds an open receipt for a root that was never walked.
        if (_visited.Admit(lease.Observation.Identity, owners, out var receipt) == StorageVisitAdmission.New)
        { _visited.Settle(receipt, StorageEffect.NotProcessed); _visited.Close(receipt, false); }
        _account.Outcome(owners, lease.Target.Path, StorageEffect.NotProcessed, problem, false);
        _account.Incomplete(owners, _request.Scope == StorageScope.ExistingDescendants && lease.Observation.IsDirectory);
        _account.Finish(sources, false);
    }

    private void Publish()
    {
        // Each snapshot carries the job's current item and the time it was taken.
        job.SetStorageResult(_account.Snapshot(writer.Prefix) with { CurrentPath = job.CurrentItem, ObservedUtc = DateTime.UtcNow });
        job.StorageProgress.Settled(_account.Counts.Observed, _bytesDone, _bytesDropped);
    }

    /// <summary>
    /// Only these exception types are treated as per-object failures; any other type propagates to
    /// Execute's outer handlers or out of the job.
    /// </summary>
    private static bool Operational(Exception error) => error is IOException or UnauthorizedAccessException or NotSupportedException;

    private static StorageInspectionException Changed(string message) =>
        new(new(StorageReasonKind.IdentityChanged, "scope-changed", message, true), null);

    /// <summary>
    /// Inspection exceptions keep their own problem; other messages are cut to 2000 characters, and
    /// UnauthorizedAccessException becomes AccessDenied.
    /// </summary>
    private static StorageProblem Problem(Exception error, string code) => error is StorageInspectionException conflict
        ? conflict.Problem : new(error is UnauthorizedAccessException ? StorageReasonKind.AccessDenied : StorageReasonKind.Unknown,
            code, error.Message.Length <= 2000 ? error.Message : error.Message[..2000], true);

    /// <summary>
    /// Per-object traversal state. Receipt -1 means not admitted. Complete starts true and only
    /// ever drops to false. Descend stays false until Begin allows enumeration, and Inherited keeps
    /// the parent's owners for the duplicate fallback.
    /// </summary>
    private sealed class Frame(IStorageObjectLease held, ulong inherited, bool? directory)
    {
        internal readonly IStorageObjectLease Held = held;
        internal readonly ulong Inherited = inherited;
        internal ulong Owners = inherited;
        internal ulong Selected;
        internal bool? Directory = directory;
        internal int Receipt = -1;
        internal bool Started, Settled;
        internal bool Complete = true, Descend, Estimated;
        internal IEnumerator<StorageTraversalEntry>? Entries;
    }
}
