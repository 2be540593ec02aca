using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.Core.Jobs;

/// <summary>
/// The operations queue. Every reviewed change is submitted here as a <see cref="Job"/>: the manager
/// checks it against the write admission, journals it, runs its executor on the job's own thread,
/// and keeps it in <see cref="Jobs"/> so the operations list can show, pause, cancel and answer it.
/// Ordinary transfers (see <see cref="JobExecutors.MayThrottle"/>) wait while the background-work
/// cap is full; everything else starts at once.
/// </summary>
public sealed partial class JobManager
{
    /// <summary>A declared write that may land anywhere.</summary>
    internal const string UnboundedWriteScope = "*";

    private readonly object _gate = new();
    private readonly List<Job> _jobs = [];
    private readonly Dictionary<Job, ArchiveJobOperation> _archiveOperations = [];
    private readonly HashSet<Job> _running = [];
    private readonly ProviderRegistry _providers;
    private readonly string _journals;
    private readonly ArchiveJobBackends _archiveBackends;
    private readonly IStorageTransforms _storageTransforms;
    private readonly int _backgroundCap;
    private readonly Func<string, CancellationToken, PermissionJournalFile>? _permissionJournalFactory;
    private readonly AccountMutationCoordinator? _mutationOwner;
    private readonly LinuxHeldJournalDirectory? _heldJournals;

    /// <param name="backgroundCap">How many ordinary transfers run at once; two when null.</param>
    /// <param name="keepFinished">How many finished jobs stay in the list; 200 when null.</param>
    internal JobManager(
        IFileSystemOperations files,
        ProviderRegistry providers,
        string journals,
        ArchiveJobBackends archiveBackends,
        IStorageTransforms storageTransforms,
        int? backgroundCap = null,
        int? keepFinished = null,
        Func<string, CancellationToken, PermissionJournalFile>? permissionJournalFactory = null,
        AccountMutationCoordinator? mutationOwner = null,
        LinuxHeldJournalDirectory? heldJournals = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentException.ThrowIfNullOrEmpty(journals);
        FileOperations = files;
        _providers = providers;
        _journals = journals;
        _archiveBackends = archiveBackends ?? ArchiveJobBackends.Empty;
        _storageTransforms = storageTransforms;
        _backgroundCap = Math.Max(1, backgroundCap ?? 2);
        KeepFinished = keepFinished ?? 200;
        _permissionJournalFactory = permissionJournalFactory;
        _mutationOwner = mutationOwner;
        _heldJournals = heldJournals;
    }

    /// <summary>How many finished jobs stay in <see cref="Jobs"/>, newest kept; older ones are retired.</summary>
    public int KeepFinished { get; set; }

    /// <summary>The file system every executor works through.</summary>
    public IFileSystemOperations FileOperations { get; }

    /// <summary>Every job of this session that is unfinished or finished recently, oldest first.</summary>
    public IReadOnlyList<Job> Jobs
    {
        get { lock (_gate) return _jobs.ToArray(); }
    }

    /// <summary>Whether any job is unfinished.</summary>
    public bool HasActiveWork
    {
        get { lock (_gate) return _jobs.Any(j => !j.State.IsFinished()); }
    }

    /// <summary>Refuses a change by its declared writes: null admits it, otherwise the reason.</summary>
    public Func<IReadOnlyList<string>, string?>? WriteAdmission { get; set; }

    /// <summary>Raised on the job's thread after each job finished.</summary>
    public event Action<Job>? JobFinished;

    /// <summary>Raised when a job changes state or asks a question.</summary>
    public event Action<Job>? JobChanged;

    /// <summary>Raised when a finished job leaves <see cref="Jobs"/>.</summary>
    public event Action<Job>? JobRetired;

    /// <summary>Raised when a job already registered is withdrawn before it changed anything, because it could
    /// not be admitted after all (its registration failed, or its journal could not be written).</summary>
    public event Action<Job>? JobAdmissionRolledBack;

    internal void RaiseChanged(Job job) => JobChanged?.Invoke(job);

    /// <summary>The jobs an earlier session left unfinished, from their journals.</summary>
    public InterruptedJobScan InterruptedJobs()
    {
        HashSet<string> live;
        lock (_gate) live = _jobs.Select(JobJournal.NameFor).ToHashSet(StringComparer.Ordinal);
        var scan = JournalRecovery.ScanAll(_journals);
        return scan with { Jobs = scan.Jobs.Where(j => !live.Contains(Path.GetFileName(j.JournalPath))).ToArray() };
    }

    /// <summary>Whether a declared write may land anywhere, so no disk check can admit it.</summary>
    public static bool IsUnboundedWriteScope(string write) => write == UnboundedWriteScope;

    // ---- submission ----

    public Job Submit(JobRequest request) => SubmitWithRegistration(request, null);

    /// <summary>Submits a job; <paramref name="register"/> sees it before it can start.</summary>
    public Job SubmitWithRegistration(JobRequest request, Action<Job>? register) =>
        Enqueue(new Job(this, request, TitleOf(request)), register);

    /// <summary>Submits a reviewed permission change; the job takes the operation over.</summary>
    internal Job SubmitPermissions(ReviewedPermissionOperation operation, Action<Job>? register = null)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (_permissionJournalFactory is null)
            throw new InvalidOperationException("Permission changes need a private journal, which this session does not have.");
        var request = new JobRequest { Kind = JobKind.Permissions, Sources = operation.Targets.Select(t => t.Source).ToArray() };
        operation.TransferToJob();
        var job = new Job(this, request, TitleOf(request))
        {
            PermissionOperation = operation,
            PermissionReviewScope = operation.Scope,
            PermissionUsesServerPath = operation.UsesServerPath,
            PermissionTreeTemplate = operation.TreeSource?.Subject.DisplayPath,
            ReviewedTreeSummary = operation.Tree?.Summary,
        };
        try { return Enqueue(job, register); }
        catch
        {
            operation.ReleaseFromJob();
            throw;
        }
    }

    /// <summary>Submits an archive change; the job takes the password over.</summary>
    internal Job SubmitArchive(ArchivePlan plan, ArchiveJobPassword? password, QueueMode mode, string description, Action<Job>? register)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var folder = Path.GetDirectoryName(plan.ArchivePath);
        var request = new JobRequest
        {
            Kind = JobKind.ArchiveUpdate,
            Archive = plan,
            Mode = mode,
            Description = description,
            Destination = string.IsNullOrEmpty(folder) ? null : Location.FileSystem(folder),
        };
        var job = new Job(this, request, TitleOf(request));
        var operation = new ArchiveJobOperation(plan, password);
        lock (_gate) _archiveOperations[job] = operation;
        try { return Enqueue(job, register); }
        catch
        {
            lock (_gate) _archiveOperations.Remove(job);
            operation.Dispose();
            throw;
        }
    }

    /// <summary>Submits the Undo a reservation holds.</summary>
    public Job SubmitUndo(UndoReservation reservation)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        var request = new JobRequest { Kind = JobKind.Undo, UndoPlan = reservation.Plan, Description = "Undo " + reservation.Original.Title };
        var job = new Job(this, request, TitleOf(request));
        Job? accepted = null;
        if (!reservation.TryAdmit(job, () => accepted = Enqueue(job, null)) || accepted is null)
            throw new InvalidOperationException("This job's Undo is no longer available.");
        return accepted;
    }

    /// <summary>Submits the copy and removal steps of one reviewed synchronization. Removals are held
    /// back until every transfer finished without failure.</summary>
    public SyncGroup SubmitSyncGroup(IReadOnlyList<JobRequest> requests, string source, string target, string reviewedPlan)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var jobs = requests.Select(r =>
        {
            var job = new Job(this, r, TitleOf(r));
            if (r.Kind is JobKind.Recycle) job.Pause();
            return job;
        }).ToArray();
        var group = new SyncGroup(this, source, target, reviewedPlan, jobs);
        foreach (var job in jobs) Admit(job);
        lock (_gate) _jobs.AddRange(jobs);
        group.Begin();
        Schedule();
        return group;
    }

    /// <summary>Submits a reviewed analysis copy; the job takes the operation and its resources over.</summary>
    internal Task<Job> SubmitReviewedAnalysisCopyAsync(ReviewedAnalysisCopyOperation operation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ct.ThrowIfCancellationRequested();
        operation.Consume();
        var request = new JobRequest
        {
            Kind = JobKind.ReviewedAnalysisCopy,
            Sources = operation.Entries.Select(e => e.Source).ToArray(),
            Destination = operation.Destination,
        };
        return Task.FromResult(Enqueue(new Job(this, request, TitleOf(request)) { ReviewedAnalysisCopy = operation }, null));
    }

    /// <summary>Submits a reviewed analysis copy of <paramref name="entries"/> into <paramref name="destination"/>,
    /// each copied by <paramref name="copy"/>; the caller keeps its resources.</summary>
    internal Task<Job> SubmitReviewedAnalysisCopyAsync(
        System.Collections.Immutable.ImmutableArray<ReviewedAnalysisCopyEntry> entries, string destination,
        Func<int, CancellationToken, Task> copy, CancellationToken ct) =>
        SubmitReviewedAnalysisCopyAsync(new ReviewedAnalysisCopyOperation(Location.FileSystem(destination), entries, copy, null!), ct);

    /// <summary>The job of a reviewed analysis copy with nothing to copy: it is listed, finished at once, and
    /// writes nothing.</summary>
    internal Job CreateReviewedAnalysisCopy(string destination, System.Collections.Immutable.ImmutableArray<ReviewedAnalysisCopyEntry> entries)
    {
        if (!entries.IsDefaultOrEmpty)
            throw new ArgumentException("Files to copy are submitted with their copy operation.", nameof(entries));
        var request = new JobRequest { Kind = JobKind.ReviewedAnalysisCopy, Destination = Location.FileSystem(destination) };
        var job = new Job(this, request, TitleOf(request)) { TotalsFinal = true };
        Admit(job);
        lock (_gate) _jobs.Add(job);
        job.Started();
        job.Finished(JobState.Succeeded, "Nothing was selected, so nothing was copied.");
        JobFinished?.Invoke(job);
        return job;
    }

    private Job Enqueue(Job job, Action<Job>? register)
    {
        Admit(job);
        if (job.Request.Mode is QueueMode.Later) job.Pause();
        lock (_gate) _jobs.Add(job);
        try { register?.Invoke(job); }
        catch
        {
            RollBack(job);
            throw;
        }
        Schedule();
        return job;
    }

    private void Admit(Job job)
    {
        if (WriteAdmission is { } admission && admission(DeclaredWrites(job.Request)) is { } refusal)
            throw new InvalidOperationException(refusal);
    }

    /// <summary>Where a request may write: its destination, the sources it changes, or anywhere.</summary>
    internal static IReadOnlyList<string> DeclaredWrites(JobRequest request)
    {
        var writes = new List<string>();
        void Add(Location? location)
        {
            if (location is null) return;
            writes.Add(location.IsFileSystem ? location.Path : location.ToString());
        }
        switch (request.Kind)
        {
            case JobKind.ApplyCommand or JobKind.Registry or JobKind.Undo:
                writes.Add(UnboundedWriteScope);
                break;
            case JobKind.ArchiveUpdate when request.Archive is not null:
                writes.Add(request.Archive.ArchivePath);
                break;
            case JobKind.Copy or JobKind.Extract or JobKind.CreateDirectory or JobKind.CreateFile or JobKind.CreateLink
                or JobKind.CopyToDevice or JobKind.RemoteCreateDirectory or JobKind.ReviewedAnalysisCopy:
                Add(request.Destination);
                break;
            case JobKind.Move:
                Add(request.Destination);
                foreach (var source in request.Sources) writes.Add(source.FileSystemPath ?? source.ToString());
                break;
            default:
                foreach (var source in request.Sources) writes.Add(source.FileSystemPath ?? source.ToString());
                if (request.Sources.Count == 0) Add(request.Destination);
                break;
        }
        return writes;
    }

    private static string TitleOf(JobRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Description)) return request.Description;
        var what = request.Sources.Count switch
        {
            0 => request.Archive is { } archive ? Path.GetFileName(archive.ArchivePath) : "",
            1 => request.Sources[0].Name,
            var n => $"{n:N0} items",
        };
        // The kind in words, as the terminal shows a kind: "MoveToTrash" reads "Move to trash".
        var kind = System.Text.RegularExpressions.Regex.Replace(request.Kind.ToString(), "(?<=.)[A-Z]", m => " " + m.Value.ToLowerInvariant());
        return (what.Length == 0 ? kind : kind + " " + what)
            + (request.Destination is { } destination && request.Kind is JobKind.Copy or JobKind.Move or JobKind.Extract
                ? " to " + (request.NewName is { } name ? Path.Join(destination.Path, name) : destination.Path) : "");
    }

    /// <summary>Withdraws a job that changed nothing yet.</summary>
    private void RollBack(Job job)
    {
        lock (_gate)
        {
            _jobs.Remove(job);
            _running.Remove(job);
        }
        job.Finished(JobState.Cancelled, "Not admitted; nothing was changed.");
        JobAdmissionRolledBack?.Invoke(job);
    }

    /// <summary>
    /// Clears finished jobs from <see cref="Jobs"/> before the history limit would, with their reports and
    /// unused Undo; it changes no files. Jobs not finished, or already gone, stay as they are.
    /// </summary>
    public void Retire(IEnumerable<Job> jobs)
    {
        List<Job> retired;
        lock (_gate) retired = jobs.Distinct().Where(j => j.State.IsFinished() && _jobs.Remove(j)).ToList();
        foreach (var job in retired) JobRetired?.Invoke(job);
    }

    // ---- the queue ----

    /// <summary>Starts every waiting job that may start now.</summary>
    internal void Schedule()
    {
        var start = new List<Job>();
        List<Job> retired;
        lock (_gate)
        {
            var finished = _jobs.Where(j => j.State.IsFinished()).OrderByDescending(j => j.FinishedUtc).ToList();
            retired = finished.Skip(Math.Max(0, KeepFinished)).ToList();
            foreach (var job in retired) _jobs.Remove(job);
            int throttled = _running.Count(j => JobExecutors.MayThrottle(j.Request));
            foreach (var job in _jobs)
            {
                if (job.State is not JobState.Waiting || _running.Contains(job)) continue;
                if (job.IsCancellationRequested) { start.Add(job); _running.Add(job); continue; }
                if (job.IsPaused) continue;
                if (JobExecutors.MayThrottle(job.Request))
                {
                    if (throttled >= _backgroundCap) continue;
                    throttled++;
                }
                _running.Add(job);
                start.Add(job);
            }
        }
        foreach (var job in retired) JobRetired?.Invoke(job);
        foreach (var job in start)
            _ = Task.Factory.StartNew(() => Run(job), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void Run(Job job)
    {
        ArchiveJobOperation? archiveOperation;
        lock (_gate) _archiveOperations.Remove(job, out archiveOperation);
        var storage = TakeStorageOwner(job);
        var storageOwner = storage?.Owner;
        FileStream? storageJournal = null;
        // The journal comes first: a job that cannot be journaled is withdrawn, having changed nothing.
        JobJournal journal;
        try
        {
            _heldJournals?.VerifyNamed();
            journal = job.PermissionOperation is { } permissions
                ? JobJournal.CreatePermissions(
                    _permissionJournalFactory!(PermissionJournalNames.Name(job.CreatedUtc, job.Id), job.Token), job, permissions)
                : JobJournal.Create(_journals, job);
            storageJournal = OpenStorageJournal(job, journal, storage?.Header);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            archiveOperation?.Dispose();
            storageOwner?.Dispose();
            job.PermissionOperation?.ReleaseFromJob();
            job.AddIssue(new JobIssue(IssueSeverity.Error, _journals,
                "The job journal could not be written, so nothing was changed: " + ErrorText.Describe(ex), StepOutcome.CanceledBeforeChange));
            RollBack(job);
            Schedule();
            return;
        }
        Continued(job, null);
        AccountMutationCoordinator.Lease? lease = null;
        var state = JobState.Failed;
        try
        {
            job.Token.ThrowIfCancellationRequested();
            if (_mutationOwner is not null)
            {
                lease = _mutationOwner.TryAcquire()
                    ?? throw new IOException("Another LanteZo window is changing files for this account; nothing was changed.");
            }
            job.Started();
            job.UndoOf?.UndoRunning();
            var executor = JobExecutors.Create(job, FileOperations, _providers, journal, _archiveBackends, archiveOperation, _storageTransforms, storageOwner);
            executor.Execute();
            state = job.SettledState();
        }
        catch (OperationCanceledException) when (job.IsCancellationRequested)
        {
            state = JobState.Cancelled;
        }
        catch (Exception ex)
        {
            job.AddIssue(new JobIssue(IssueSeverity.Error, job.CurrentItem ?? string.Empty, ErrorText.Describe(ex), StepOutcome.Failed)
            {
                Cause = ErrorText.Classify(ex),
            });
            state = JobState.Failed;
        }
        finally
        {
            FinishStorageJournal(job, journal);
            try { journal.Finish(state, job.Summary.Length == 0 ? null : job.Summary); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                job.AddIssue(new JobIssue(IssueSeverity.Warning, journal.Path, "The job journal could not be finished: " + ex.Message, StepOutcome.Uncertain));
            }
            journal.Dispose();
            Continued(job, state);
            storageJournal?.Dispose();
            archiveOperation?.Dispose();
            storageOwner?.Dispose();
            job.PermissionOperation?.ReleaseFromJob();
            lease?.Dispose();
            job.Finished(state);
            if (job.UndoOf is { } original && job.UndoReport is { } report) original.UndoFinished(report);
            lock (_gate) _running.Remove(job);
        }
        JobFinished?.Invoke(job);
        Schedule();
    }

    /// <summary>Cancels several jobs at once, so none of them starts when another stops.</summary>
    internal void CancelTogether(IReadOnlyList<Job> jobs)
    {
        lock (_gate)
            foreach (var job in jobs) job.Cancel();
        Schedule();
    }

    /// <summary>Cancels every unfinished job, as when the program closes.</summary>
    public void CancelActiveWork() => CancelTogether(Jobs.Where(j => !j.State.IsFinished()).ToArray());

    /// <summary>Holds the account's mutation owner for a change made outside the queue; null without an owner.</summary>
    public AccountMutationCoordinator.Lease? BeginDirectMutation() =>
        _mutationOwner is null
            ? null
            : _mutationOwner.TryAcquire()
              ?? throw new InvalidOperationException("Another LanteZo window is changing files for this account; try again when it is done.");

    // ---- archives ----

    internal ArchiveJobAvailability ArchiveAvailability(ArchivePlan plan) => _archiveBackends.Availability(plan);

    internal ArchiveJobAvailability ArchiveAvailabilityNow(ArchivePlan plan) => _archiveBackends.AvailabilityNow(plan);

    internal bool CanReviewArchive(ArchivePlan plan) => _archiveBackends.CanReview(plan);

    /// <summary>Whether a registered archive backend covers this plan.</summary>
    internal bool CoversArchive(ArchivePlan plan) => _archiveBackends.Covers(plan);

    /// <summary>Reviews an archive before a change to it; with <paramref name="freshSafetyEvidence"/> the
    /// backend's availability is checked again first instead of trusted from before. An archive protected otherwise
    /// than the profile asks is reviewed under the protection it has (the callers read it back from the review).</summary>
    internal Task<ArchiveTargetReview> ReviewArchiveUpdateAsync(
        string path, ArchiveWriteProfile profile, ArchiveJobPassword? password, CancellationToken ct,
        bool freshSafetyEvidence = false, string? expected = null)
    {
        if (freshSafetyEvidence)
        {
            var now = _archiveBackends.AvailabilityNow(new ArchivePlan(path, null, Array.Empty<ArchiveChange>(),
                System.IO.Compression.CompressionLevel.Optimal, false, profile));
            if (!now.Available)
                throw new ArchiveWriteException(ArchiveWriteReason.WorkerUnavailable, now.Reason ?? ArchiveJobAvailability.Unqualified.Reason);
        }
        return _archiveBackends.ReviewUpdateAsync(path, profile, password, ct, preserveEncryption: true, expected);
    }

    /// <summary>Reads the archive a review retained, while it is held.</summary>
    internal T ReadReviewedArchive<T>(ArchiveTargetReview review, Func<IArchiveRetainedFile, T> read, CancellationToken ct) =>
        _archiveBackends.ReadRetainedTarget(review, read, ct);
}
