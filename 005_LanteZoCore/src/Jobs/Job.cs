using System.Collections.Immutable;
using System.Diagnostics;
using LanteZo.Core.Archives;
using LanteZo.Core.Permissions;
using LanteZo.Core.Verification;

namespace LanteZo.Core.Jobs;

/// <summary>What became of one root of a job.</summary>
public enum JobRootOutcome
{
    None,
    Committed,
    Failed,
    Mixed,
}

/// <summary>Where an Undo of a finished job stands.</summary>
public enum UndoAttemptState
{
    None,
    Admitted,
    Running,
    Finished,
}

/// <summary>Whether the job may make its next storage call now.</summary>
public enum StorageCallAdmission
{
    Admitted,
    Paused,
    Canceled,
    Closed,
}

/// <summary>The archive a native edit commit published, for reading it back.</summary>
public sealed record ArchiveEditPublication(string Path, ArchiveWriteProfile Profile);

/// <summary>
/// One queued operation: its request, state, progress counters, retained issues and questions.
/// Created by <see cref="JobManager"/> only; its executor runs on the job's own thread and reports
/// through it, while screens read it from any thread.
/// </summary>
public sealed class Job
{
    /// <summary>Issues beyond this many are counted, not kept.</summary>
    internal const int RetainedIssueLimit = 10000;
    internal const int RetainedCommandResultLimit = 1000;

    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly ManualResetEventSlim _running = new(true);
    private readonly Stopwatch _clock = new();
    private readonly List<JobIssue> _issues = [];
    private readonly List<JobCommandResult> _commandResults = [];
    private readonly Dictionary<string, DecisionAction> _remembered = new(StringComparer.Ordinal);
    private readonly Dictionary<int, JobRootOutcome> _roots = [];
    private readonly List<UndoStep> _undo = [];
    private readonly List<UndoRemainder> _undoRemainder = [];
    private long _undoRemainderCount;
    private bool _undoTruncated;
    private long _issueTotal, _issueInfo, _issueWarning, _issueError, _accessIssues;
    private long _commandTotal;
    private long _itemsDone, _itemsSkipped, _itemsFailed, _itemsTotal;
    private long _bytesDone, _bytesTotal, _verifyDone, _verifyTotal, _dataProcessed;
    private long _itemBytes, _itemDone;
    private volatile JobState _state = JobState.Waiting;
    private JobState _stateBeforeQuestion = JobState.Running;
    private volatile bool _paused;
    private volatile string? _current;
    private volatile string _summary = string.Empty;
    private UndoReservation? _undoReservation;
    private UndoAttemptState _undoState;
    private ArchiveJobPhase? _archivePhase;
    private StorageResultSnapshot? _storageResult;
    private ImmutableArray<PermissionResult> _permissionResults = ImmutableArray<PermissionResult>.Empty;

    internal Job(JobManager? manager, JobRequest request, string title)
    {
        ArgumentNullException.ThrowIfNull(request);
        Manager = manager;
        Request = request;
        Title = title;
        ShortId = "#" + Id.ToString("N")[..6];
        StorageProgress = new StorageProgress(WaitWhilePaused);
    }

    internal JobManager? Manager { get; }

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>A short name screens show for the job, such as "#1a2b3c".</summary>
    public string ShortId { get; }

    public JobRequest Request { get; }

    public JobKind Kind => Request.Kind;

    public string Title { get; }

    public DateTime CreatedUtc { get; } = DateTime.UtcNow;

    public DateTime? StartedUtc { get; private set; }

    public DateTime? FinishedUtc { get; private set; }

    /// <summary>Time since the executor started; zero while queued.</summary>
    public TimeSpan ElapsedSinceStart => _clock.Elapsed;

    public JobState State => _state;

    /// <summary>The last words of the job about itself.</summary>
    public string Summary => _summary;

    /// <summary>The item the executor works on now, or null between items.</summary>
    public string? CurrentItem => _current;

    public CancellationToken Token => _cts.Token;

    public bool IsCancellationRequested => _cts.IsCancellationRequested;

    public bool IsPaused => _paused;

    /// <summary>The question this job waits on, or null.</summary>
    public PendingDecision? Decision { get; private set; }

    public long ItemsDone => Interlocked.Read(ref _itemsDone);
    public long ItemsSkipped => Interlocked.Read(ref _itemsSkipped);
    public long ItemsFailed => Interlocked.Read(ref _itemsFailed);
    public long ItemsTotal => Interlocked.Read(ref _itemsTotal);

    /// <summary>Whether the totals are all counted, so progress against them is exact.</summary>
    public bool TotalsFinal { get; set; }

    public long BytesDone => Interlocked.Read(ref _bytesDone);
    public long BytesTotal => Interlocked.Read(ref _bytesTotal);
    public long VerifyBytesDone => Interlocked.Read(ref _verifyDone);
    public long VerifyBytesTotal => Interlocked.Read(ref _verifyTotal);

    /// <summary>Bytes written and bytes read back, together: the work the progress bar measures.</summary>
    public long WorkBytesDone => BytesDone + VerifyBytesDone;
    public long WorkBytesTotal => BytesTotal + VerifyBytesTotal;

    /// <summary>Every byte the job read or wrote, whether copied or verified.</summary>
    public long DataBytesProcessed => Interlocked.Read(ref _dataProcessed);

    /// <summary>Average speed since the start.</summary>
    public double BytesPerSecond
    {
        get
        {
            var seconds = _clock.Elapsed.TotalSeconds;
            return seconds <= 0 ? 0 : BytesDone / seconds;
        }
    }

    /// <summary>The size of the current item and how much of it is done.</summary>
    public (long Bytes, long Done) CurrentItemProgress => (Interlocked.Read(ref _itemBytes), Interlocked.Read(ref _itemDone));

    public JobIssueTotals IssueTotals
    {
        get
        {
            lock (_lock) return new(_issueTotal, _issues.Count, _issueInfo, _issueWarning, _issueError);
        }
    }

    /// <summary>Issues that an access denial caused.</summary>
    public long AccessIssueCount => Interlocked.Read(ref _accessIssues);

    /// <summary>Failed roots whose failure an access denial caused, by index.</summary>
    public IReadOnlyList<int> AccessDeniedRoots
    {
        get
        {
            lock (_lock)
            {
                var denied = _issues.Where(i => i.Cause == "access").Select(i => i.Path).ToArray();
                return _roots.Where(r => r.Value is JobRootOutcome.Failed or JobRootOutcome.Mixed)
                    .Select(r => r.Key)
                    .Where(index => index < Request.Sources.Count && SourceEvidenceAt(index) is { } source
                        && denied.Any(path => IsAtOrBelow(path, source)))
                    .OrderBy(index => index).ToArray();
            }
        }
    }

    public JobCommandResultTotals CommandResultTotals
    {
        get
        {
            lock (_lock) return new(_commandTotal, _commandResults.Count, Math.Max(0, _commandTotal - _commandResults.Count));
        }
    }

    public int CompletedRootCount { get { lock (_lock) return _roots.Count(r => r.Value == JobRootOutcome.Committed); } }

    public int FailedRootCount { get { lock (_lock) return _roots.Count(r => r.Value is JobRootOutcome.Failed or JobRootOutcome.Mixed); } }

    public IReadOnlyList<int> CompletedRootIndices
    {
        get { lock (_lock) return _roots.Where(r => r.Value == JobRootOutcome.Committed).Select(r => r.Key).OrderBy(i => i).ToArray(); }
    }

    /// <summary>Whether the Undo of this job was asked for by a retry with administrator rights.</summary>
    public bool RetriedAsAdministrator => Request.AdministratorFileRetry;

    /// <summary>What the checksum and signature checks of this job found.</summary>
    public VerificationReport? VerificationReport { get; internal set; }

    /// <summary>The report of the Undo that ran against this job, once it ran.</summary>
    public UndoReport? UndoReport { get; internal set; }

    public UndoAttemptState UndoState { get { lock (_lock) return _undoState; } }

    /// <summary>Whether the job finished with recorded inverses that no other Undo holds.</summary>
    public bool CanUndo
    {
        get
        {
            lock (_lock)
                return State.IsFinished() && _undo.Count > 0 && _undoReservation is null
                    && _undoState is UndoAttemptState.None;
        }
    }

    /// <summary>The storage result so far; null before the first settlement.</summary>
    public StorageResultSnapshot? StorageResult { get { lock (_lock) return _storageResult; } }

    public StorageProgress StorageProgress { get; }

    public ArchiveJobPhase? ArchivePhase { get { lock (_lock) return _archivePhase; } }

    /// <summary>The archive a native edit commit published, once it did.</summary>
    public ArchiveEditPublication? ArchiveEditPublication { get; internal set; }

    internal ReviewedPermissionOperation? PermissionOperation { get; init; }

    internal ReviewedAnalysisCopyOperation? ReviewedAnalysisCopy { get; init; }

    public IReadOnlyList<PermissionResult> PermissionResults { get { lock (_lock) return _permissionResults; } }

    public PermissionScope? PermissionReviewScope { get; init; }

    public string? PermissionTreeTemplate { get; init; }

    public bool PermissionUsesServerPath { get; init; }

    internal PermissionTreeSummary? ReviewedTreeSummary { get; init; }

    // ---- progress, called by executors ----

    public void SetCurrent(string? item) => _current = item;

    public void SetSummary(string summary) => _summary = summary ?? string.Empty;

    public void AddTotals(long items, long bytes = 0)
    {
        Interlocked.Add(ref _itemsTotal, items);
        Interlocked.Add(ref _bytesTotal, bytes);
    }

    public void AddBytes(long bytes)
    {
        Interlocked.Add(ref _bytesDone, bytes);
        Interlocked.Add(ref _itemDone, bytes);
        Interlocked.Add(ref _dataProcessed, bytes);
    }

    /// <summary>Starts an item of the given size of which <paramref name="done"/> bytes are already done.</summary>
    public void BeginItem(long bytes, long done)
    {
        Interlocked.Exchange(ref _itemBytes, bytes);
        Interlocked.Exchange(ref _itemDone, done);
    }

    /// <summary>Adds bytes to read back; with <paramref name="alsoWork"/> they count as transfer work too.</summary>
    public void AddVerifyTotal(long bytes, bool alsoWork)
    {
        Interlocked.Add(ref _verifyTotal, bytes);
        if (alsoWork) Interlocked.Add(ref _bytesTotal, bytes);
    }

    public void AddVerified(long bytes) => Interlocked.Add(ref _verifyDone, bytes);

    public void AddDataProcessed(long bytes) => Interlocked.Add(ref _dataProcessed, bytes);

    public void ItemDone() => Interlocked.Increment(ref _itemsDone);

    public void ItemSkipped() => Interlocked.Increment(ref _itemsSkipped);

    public void ItemFailed() => Interlocked.Increment(ref _itemsFailed);

    public void RootCompleted(int index) => MarkRoot(index, JobRootOutcome.Committed);

    public void RootFailed(int index) => MarkRoot(index, JobRootOutcome.Failed);

    private void MarkRoot(int index, JobRootOutcome outcome)
    {
        lock (_lock)
        {
            _roots[index] = _roots.TryGetValue(index, out var was) && was != JobRootOutcome.None && was != outcome
                ? JobRootOutcome.Mixed
                : outcome;
        }
    }

    public JobRootOutcome RootOutcomeAt(int index)
    {
        lock (_lock) return _roots.TryGetValue(index, out var outcome) ? outcome : JobRootOutcome.None;
    }

    /// <summary>The path of a source root as the request named it, or null past the sources.</summary>
    public string? SourceEvidenceAt(int index) =>
        index >= 0 && index < Request.Sources.Count
            ? Request.Sources[index].FileSystemPath ?? Request.Sources[index].ToString()
            : null;

    public void AddIssue(JobIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        lock (_lock)
        {
            _issueTotal++;
            switch (issue.Severity)
            {
                case IssueSeverity.Info: _issueInfo++; break;
                case IssueSeverity.Warning: _issueWarning++; break;
                default: _issueError++; break;
            }
            if (issue.Cause == "access") _accessIssues++;
            if (_issues.Count < RetainedIssueLimit) _issues.Add(issue);
        }
    }

    /// <summary>Every retained issue, oldest first.</summary>
    public IReadOnlyList<JobIssue> Issues
    {
        get { lock (_lock) return _issues.ToArray(); }
    }

    /// <summary>Up to <paramref name="count"/> retained issues from <paramref name="first"/> on.</summary>
    public IReadOnlyList<JobIssue> ReadIssues(int first, int count)
    {
        lock (_lock)
        {
            if (first < 0 || count <= 0 || first >= _issues.Count) return [];
            return _issues.GetRange(first, Math.Min(count, _issues.Count - first)).ToArray();
        }
    }

    internal void AddCommandResult(JobCommandResult result)
    {
        lock (_lock)
        {
            _commandTotal++;
            if (_commandResults.Count < RetainedCommandResultLimit) _commandResults.Add(result);
        }
    }

    public IReadOnlyList<JobCommandResult> ReadCommandResults(int first, int count)
    {
        lock (_lock)
        {
            if (first < 0 || count <= 0 || first >= _commandResults.Count) return [];
            return _commandResults.GetRange(first, Math.Min(count, _commandResults.Count - first)).ToArray();
        }
    }

    internal void RecordPermissionResults(ImmutableArray<PermissionResult> results)
    {
        lock (_lock) _permissionResults = results;
    }

    internal void SetStorageResult(StorageResultSnapshot result)
    {
        lock (_lock) _storageResult = result;
    }

    internal void SetArchivePhase(ArchiveJobPhase phase)
    {
        lock (_lock) _archivePhase = phase;
    }

    // ---- cancel and pause ----

    /// <summary>Throws when the job is canceled, and holds the executor while the job is paused.</summary>
    public void Checkpoint()
    {
        Token.ThrowIfCancellationRequested();
        if (_paused) WaitWhilePaused(Token);
        Token.ThrowIfCancellationRequested();
    }

    private void WaitWhilePaused(CancellationToken ct)
    {
        if (!_paused) return;
        SetState(JobState.Paused);
        try { _running.Wait(ct); }
        finally { if (!IsCancellationRequested) SetState(JobState.Running, JobState.Paused); }
    }

    public void Cancel()
    {
        if (State.IsFinished()) return;
        if (State is not JobState.Waiting) SetState(JobState.Cancelling);
        _cts.Cancel();
        _running.Set();
        Manager?.Schedule();
    }

    public void Pause()
    {
        if (State.IsFinished()) return;
        _paused = true;
        _running.Reset();
    }

    /// <summary>Lets a paused job go on, or a job held back in the queue start.</summary>
    public void Resume()
    {
        if (State.IsFinished()) return;
        _paused = false;
        _running.Set();
        Manager?.Schedule();
    }

    /// <summary>Admits the one native call a flushed storage intent stands for, unless the job is canceled,
    /// paused or closed; a call not admitted is denied for good.</summary>
    internal StorageCallAdmission TryAdmitStorageCall(StorageJournalCall call)
    {
        lock (_lock)
        {
            var admission = IsCancellationRequested ? StorageCallAdmission.Canceled
                : _paused ? StorageCallAdmission.Paused
                : State.IsFinished() ? StorageCallAdmission.Closed
                : StorageCallAdmission.Admitted;
            if (admission == StorageCallAdmission.Admitted)
                return call.TryAdmit() ? admission : StorageCallAdmission.Closed;
            call.TryDeny();
            return admission;
        }
    }

    /// <summary>Waits out a pause, then admits the single permission call unless a pause came meanwhile.</summary>
    internal bool AdmitPermissionCall()
    {
        Checkpoint();
        lock (_lock) return !_paused && !IsCancellationRequested;
    }

    // ---- questions ----

    /// <summary>Asks the user and waits for the answer. A remembered "apply to all" answer for the same
    /// class of question is given at once; cancellation ends the wait.</summary>
    public Decision Ask(DecisionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_lock)
            if (_remembered.TryGetValue(request.ClassKey, out var remembered))
                return new Decision(remembered, true);
        var pending = new PendingDecision(this, request);
        lock (_lock)
        {
            Decision = pending;
            _stateBeforeQuestion = State is JobState.Paused ? JobState.Paused : JobState.Running;
        }
        SetState(JobState.AwaitingDecision);
        try
        {
            var decision = pending.Task.Wait(Timeout.Infinite, Token) ? pending.Task.Result : throw new OperationCanceledException(Token);
            if (decision.ApplyToAll)
                lock (_lock) _remembered[request.ClassKey] = decision.Action;
            return decision;
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            throw new OperationCanceledException(Token);
        }
        finally
        {
            lock (_lock) if (ReferenceEquals(Decision, pending)) Decision = null;
            SetState(_stateBeforeQuestion, JobState.AwaitingDecision);
        }
    }

    /// <summary>Whether an "apply to all" answer is remembered for this class of question.</summary>
    public bool Remembers(string classKey)
    {
        lock (_lock) return _remembered.ContainsKey(classKey);
    }

    /// <summary>Whether the remembered answer for this class of question is to skip.</summary>
    public bool HasRememberedSkip(string classKey)
    {
        lock (_lock) return _remembered.TryGetValue(classKey, out var action) && action == DecisionAction.Skip;
    }

    /// <summary>Runs a user interaction that a storage job needs (an EFS key dialog), shown as a question.</summary>
    internal T RunEfsRecoveryInteraction<T>(Func<T> interaction)
    {
        ArgumentNullException.ThrowIfNull(interaction);
        Checkpoint();
        SetState(JobState.AwaitingDecision);
        try { return interaction(); }
        finally { SetState(JobState.Running, JobState.AwaitingDecision); }
    }

    // ---- undo ----

    /// <summary>Past this many changes a job keeps no Undo at all, rather than a partial one.</summary>
    internal const int UndoStepLimit = 100_000;

    /// <summary>Whether the job made more changes than an Undo records, so it recorded none.</summary>
    public bool UndoTruncated { get { lock (_lock) return _undoTruncated; } }

    /// <summary>Records the inverse of a change this job made.</summary>
    internal void RecordUndo(UndoStep step)
    {
        lock (_lock)
        {
            if (_undoTruncated) return;
            if (_undo.Count >= UndoStepLimit)
            {
                _undoTruncated = true;
                _undo.Clear();
                return;
            }
            _undo.Add(step);
        }
    }

    /// <summary>Records work this job did that no Undo can reverse.</summary>
    internal void RecordUndoRemainder(string path, string reason)
    {
        lock (_lock)
        {
            _undoRemainderCount++;
            if (_undoRemainder.Count < RetainedIssueLimit) _undoRemainder.Add(new UndoRemainder(path, reason));
        }
    }

    /// <summary>The inverses of this job, newest last, as a detached plan.</summary>
    public UndoPlan SnapshotUndo()
    {
        lock (_lock) return new UndoPlan(Id, Title, _undo.ToArray(), _undoRemainder.ToArray(), _undoRemainderCount);
    }

    /// <summary>Reserves this job's Undo for one review; null when it is gone or held.</summary>
    public UndoReservation? TryReserveUndo()
    {
        lock (_lock)
        {
            if (!State.IsFinished() || _undo.Count == 0 || _undoReservation is not null || _undoState is not UndoAttemptState.None)
                return null;
            _undoReservation = new UndoReservation(this, SnapshotUndo());
            return _undoReservation;
        }
    }

    internal bool AdmitUndo(UndoReservation reservation, Job attempt, Action admission)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(_undoReservation, reservation) || _undoState is not UndoAttemptState.None) return false;
            admission();
            _undoState = UndoAttemptState.Admitted;
            attempt.UndoOf = this;
            return true;
        }
    }

    internal void ReleaseUndo(UndoReservation reservation)
    {
        lock (_lock)
            if (ReferenceEquals(_undoReservation, reservation)) _undoReservation = null;
    }

    /// <summary>The job whose Undo this job runs.</summary>
    internal Job? UndoOf { get; private set; }

    internal void UndoRunning()
    {
        lock (_lock) if (_undoState is UndoAttemptState.Admitted) _undoState = UndoAttemptState.Running;
    }

    internal void UndoFinished(UndoReport report)
    {
        lock (_lock)
        {
            _undoState = UndoAttemptState.Finished;
            UndoReport = report;
        }
    }

    // ---- life, called by the manager ----

    internal void Started()
    {
        lock (_lock)
        {
            StartedUtc = DateTime.UtcNow;
            _clock.Start();
        }
        SetState(_paused ? JobState.Paused : JobState.Running);
    }

    internal void Finished(JobState state, string? summary = null)
    {
        lock (_lock)
        {
            _clock.Stop();
            FinishedUtc = DateTime.UtcNow;
            _current = null;
            if (summary is not null) _summary = summary;
            _state = state;
        }
        _running.Set();
        Manager?.RaiseChanged(this);
    }

    /// <summary>The settled state from what the executor recorded.</summary>
    internal JobState SettledState()
    {
        if (IsCancellationRequested) return JobState.Cancelled;
        var totals = IssueTotals;
        return ItemsFailed > 0 || totals.Error > 0 || totals.Warning > 0 ? JobState.CompletedWithIssues : JobState.Succeeded;
    }

    private void SetState(JobState state, JobState? onlyFrom = null)
    {
        lock (_lock)
        {
            if (_state.IsFinished()) return;
            if (onlyFrom is { } from && _state != from) return;
            if (_state == JobState.Cancelling && state != JobState.Cancelling) return;
            if (_state == state) return;
            _state = state;
        }
        Manager?.RaiseChanged(this);
    }

    private static bool IsAtOrBelow(string path, string root) =>
        path.Equals(root, StringComparison.Ordinal)
        || path.Length > root.Length && path.StartsWith(root, StringComparison.Ordinal)
            && (path[root.Length] is '/' or '\\' || root.EndsWith('/') || root.EndsWith('\\'));

    public override string ToString() => ShortId + " " + Title;
}
