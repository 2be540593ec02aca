/*
 * Runs one analysis walk over the selected roots. Each observation goes into a bounded in-memory
 * preview store and, when storage options are given, through an observation writer that later
 * publishes a dataset. The constructor binds the roots, derives the session identity and scan
 * policy, subscribes to device health and starts ProduceAsync. Pause, Resume, Stop, device-health
 * events and the NTFS control callbacks all move one shared phase under _sync, and the worker
 * honours pauses at PauseBoundaryAsync checkpoints. Snapshots and dataset leases read that shared
 * state. Dispose stops the walk, but the store, the cancellation sources and the dataset are
 * released only once the worker has finished and every snapshot lease has been returned.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Collections;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisSession : IDisposable
{
    /// <summary>
    /// A static semaphore with two slots, so it is shared by every session in the process.
    /// </summary>
    private static readonly SemaphoreSlim GlobalScans = new(2);
    /// <summary>
    /// Guards every mutable field below. Monitor is reentrant, so AcquireSnapshot can call
    /// RetainSnapshot while it already holds this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cancel = new();
    private readonly AnalysisStore _store;
    private readonly DeviceIoScheduler _io;
    private readonly IAnalysisBackend[] _sources;
    /// <summary>
    /// Can be rebound with marked dispositions, unlike _selectedRoots, which keeps the bindings
    /// made at construction for ReserveNextEpoch to compare against.
    /// </summary>
    private ImmutableArray<RootBinding> _roots;
    private readonly ScanPolicy _policy;
    private readonly AnalysisFolderExclusions _folderExclusions;
    private AnalysisPhase _phase = AnalysisPhase.Scanning;
    private readonly AnalysisProgressOrder _reportOrder = new();
    private readonly SessionIdentity _identity;
    /// <summary>
    /// These backends are released one by one in FinishStorageAsync. Each release that throws adds
    /// to _sourceCloseFailures instead of aborting the rest.
    /// </summary>
    private readonly List<IAnalysisBackend> _protected = [];
    /// <summary>
    /// Object identities of private analysis state, compared ordinally; entries whose identity
    /// appears here are treated as protected.
    /// </summary>
    private readonly HashSet<string> _protectedIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Both sets compare backends by reference, so two equal-looking backends are still tracked
    /// separately.
    /// </summary>
    private readonly HashSet<IAnalysisBackend> _protectedSources = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<IAnalysisBackend> _unavailableSources = new(ReferenceEqualityComparer.Instance);
    private readonly IProgress<AnalysisProgress>? _progress;
    private bool _partial;
    private bool _disposed;
    private bool _workerFinished;
    private bool _released;
    private bool _epochSuccessorReserved;
    /// <summary>
    /// The number of outstanding snapshot leases. RetainSnapshot caps it at eight, and the last
    /// return after disposal triggers Release.
    /// </summary>
    private int _snapshotLeases;
    /// <summary>
    /// The last revision handed out. Every Capture and the finalizing identity pre-increment it.
    /// </summary>
    private long _revision;
    private TaskCompletionSource? _resume;
    private AnalysisSnapshot? _final;
    private AnalysisIoDevices? _activeDevice;
    private readonly AnalysisStorageOptions? _storage;
    private AnalysisObservationWriter? _writer;
    private readonly Queue<AnalysisIssue> _captureIssues = new();
    private readonly CancellationTokenSource _finalizeCancel = new();
    private AnalysisDataset? _dataset;
    private Task _datasetClose = Task.CompletedTask;
    private AnalysisFreshness _freshness;
    /// <summary>
    /// Raw enumeration counters. Capture clamps them against each other before they reach coverage.
    /// </summary>
    private ulong _enumerationRequested, _enumerationCompleted, _enumerationFailed, _sourceCloseFailures;
    /// <summary>
    /// Updated with Interlocked in CountObserved, so the walk can count entries without taking
    /// _sync.
    /// </summary>
    private long _observedBytes, _observedFiles, _observedFolders;
    /// <summary>
    /// Gives each progress report an increasing number, which _reportOrder uses to deliver reports
    /// in order even though they are sent outside the lock.
    /// </summary>
    private long _reportSequence;
    private bool _previewLimited, _indexing, _captureIssueOverflow, _memoryFallback;
    /// <summary>
    /// The highest record id the writer has returned so far. It counts toward the 10000000 path
    /// budget of the NTFS walk.
    /// </summary>
    private int _capturedPaths;
    private AnalysisScratchLimit? _scratchLimit;
    private readonly ImmutableArray<RootBinding> _selectedRoots;
    private readonly IAnalysisNtfsScan? _ntfs;
    /// <summary>
    /// Stays true from construction until the NTFS capture returns. While it is set, Resume leaves
    /// the phase for ReportNtfsPaused to change.
    /// </summary>
    private bool _ntfsDiscoveryPending;
    private bool _ntfsControlReady;
    private bool _ntfsAuthorizationDeclined;
    /// <summary>
    /// The latest discovery record count reported by the capture. It is null until the first
    /// report, which is how progress shows that authorization is still awaited.
    /// </summary>
    private uint? _ntfsDiscoveryRecords;
    private ImmutableDictionary<string, AnalysisVolumeCapacity> _volumeCapacities = ImmutableDictionary<string, AnalysisVolumeCapacity>.Empty;

    /// <summary>
    /// Never default: the constructor normalizes a default array to Empty.
    /// </summary>
    internal ImmutableArray<AnalysisFolderExclusion> FolderExclusions { get; }

    public ulong SourceCloseFailures
    {
        get { lock (_sync) return _sourceCloseFailures; }
    }

    /// <summary>The bound roots as the walk now holds them: private and unreadable roots already marked.</summary>
    public ImmutableArray<RootBinding> Roots
    {
        get { lock (_sync) return _roots; }
    }

    /// <summary>
    /// Accepts an observation identity only while the session is not disposed and the session id,
    /// epoch and host profile all match. The revision must lie between this epoch's first revision
    /// and the last one handed out. For example, a first revision of 3 and _revision of 5 accept
    /// revisions 3, 4 and 5.
    /// </summary>
    internal bool OwnsObservation(SessionIdentity identity)
    {
        lock (_sync)
            return !_disposed && identity.SessionId == _identity.SessionId && identity.Epoch == _identity.Epoch &&
                   identity.HostProfile == _identity.HostProfile && identity.Revision >= _identity.Revision &&
                   identity.Revision <= _revision;
    }

    internal bool HasFinishedObservations
    {
        get { lock (_sync) return _phase == AnalysisPhase.Finished; }
    }

    /// <summary>
    /// The producer task started at the end of the constructor. ReserveNextEpoch requires it to
    /// have completed successfully.
    /// </summary>
    public Task Completion { get; }

    internal AnalysisSession(DeviceIoScheduler io, IAnalysisBackend[] sources, IProgress<AnalysisProgress>? progress,
        string profileIdentity, AnalysisComponentPreset components, AnalysisStorageOptions? storage = null,
        SessionIdentity? nextEpoch = null, IAnalysisNtfsScan? ntfs = null,
        ImmutableArray<AnalysisFolderExclusion> exclusions = default)
    {
        FolderExclusions = exclusions.IsDefault ? ImmutableArray<AnalysisFolderExclusion>.Empty : exclusions;
        _folderExclusions = new AnalysisFolderExclusions(sources, FolderExclusions);
        _storage = storage;
        _io = io;
        _sources = sources;
        _progress = progress;
        _ntfs = ntfs;
        // With an NTFS scan, discovery is pending from the start, so CanPause stays false until
        // the capture's control first reports.
        _ntfsDiscoveryPending = ntfs is not null;
        AnalysisStore? opened = null;
        var subscribed = false;
        try
        {
            // Creating the store is inside the try block, so a later failure disposes it. The
            // preview cap defaults to 10000000 paths when no storage options are given.
            _store = opened = new AnalysisStore(storage is not null, storage?.PreviewPaths ?? 10000000);
            // Root ids are the 1-based position as invariant text ("1", "2", …). Kind and observed
            // identity come from each source's root entry.
            _roots = [.. sources.Select((s, i) => s.Root with
            {
                Id = (i + 1).ToString(CultureInfo.InvariantCulture),
                Kind = s.RootEntry.Kind,
                ObservedObjectIdentity = s.RootEntry.Identity
            })];
            _selectedRoots = _roots;
            var now = DateTimeOffset.UtcNow;
            // Appending now makes the sequence non-empty, so Min cannot throw with zero sources,
            // and the start can never be later than now.
            var started = sources.Select(s => s.RootEntry.ObservedUtc ?? now).Append(now).Min();
            // A fresh session gets a new id at epoch 1, revision 1. A reserved successor keeps its
            // id, epoch and revision but takes new timestamps.
            _identity = nextEpoch is null
                ? new SessionIdentity(Guid.NewGuid(), 1, 1, profileIdentity, started, now)
                : nextEpoch with { StartedUtc = started, ObservedUtc = now };
            // Set one below the identity's revision, so the first Capture yields exactly that
            // revision.
            _revision = _identity.Revision - 1;
            if (nextEpoch is not null) _phase = AnalysisPhase.Refreshing;
            IEnumerable<string> bases = sources.Select(source => source.Basis);
            // Only the detailed preset adds extra allocation bases. OfType<string> drops backends
            // that report none, and Distinct below removes repeats.
            if (components == AnalysisComponentPreset.DetailedAllocation)
                bases = bases.Concat(sources.OfType<IAnalysisDetailedBackend>().Select(source => source.ExtraAllocationBasis).OfType<string>());
            // Exclusions add the private-analysis-state rule only when storage options exist.
            _policy = new ScanPolicy
            {
                BasisIds = [.. bases.Distinct(StringComparer.Ordinal)],
                PackagePolicy = "contents-included",
                ComponentPreset = components switch
                {
                    AnalysisComponentPreset.DetailedAllocation => "detailed",
                    _ => "standard"
                },
                Limits = AnalysisLimits.EffectivePolicy,
                Exclusions = storage is null
                    ? _folderExclusions.PolicyRules
                    : _folderExclusions.PolicyRules.Add("lantezo-private-analysis-state")
            };
            // Added only after this analysis has its runtime queues and private boundaries.
            // Thrown rollback must not leave a static delegate behind.
            _io.HealthChanged += OnDeviceHealth;
            subscribed = true;
            // The worker starts last, so no failure earlier in the constructor can leave a running
            // producer behind.
            Completion = Task.Run(ProduceAsync);
        }
        catch
        {
            // Undoes the work in reverse: unsubscribe if the subscription happened, dispose the
            // store if it was opened, and always dispose both cancellation sources before
            // rethrowing.
            if (subscribed) _io.HealthChanged -= OnDeviceHealth;
            try { opened?.Dispose(); }
            finally { _cancel.Dispose(); _finalizeCancel.Dispose(); }
            throw;
        }
    }

    /// <summary>
    /// After a stop the frozen final snapshot is returned. Otherwise every call captures afresh and
    /// consumes one revision.
    /// </summary>
    public AnalysisSnapshot Snapshot()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _final ?? Capture();
        }
    }

    /// <summary>
    /// Must run under _sync. Namespace coverage is Full only when the walk finished with no partial
    /// marks, no preview limit and no NTFS scan.
    /// </summary>
    private AnalysisSnapshot Capture()
    {
        var snapshot = _store.Snapshot(_identity with
        {
            Revision = ++_revision,
            ObservedUtc = DateTimeOffset.UtcNow
        }, _roots, _policy, _phase,
            _partial || _previewLimited || _phase != AnalysisPhase.Finished || _ntfs is not null ? NamespaceCoverage.Partial : NamespaceCoverage.Full) with
        {
            Freshness = _freshness,
            Taint = SourceTaint
        };
        // A snapshot claimed as Verified is downgraded when any fact it holds was measured as
        // changed.
        if (snapshot.Freshness == AnalysisFreshness.Verified &&
            snapshot.Facts.Any(f => f.Measurement.State == MeasurementState.Changed))
            snapshot = snapshot with { Freshness = AnalysisFreshness.PossiblyStale };
        // When the preview filled, the enumeration count is clamped to the directories the preview
        // holds. Example: requested 10, 6 preview directories, completed 5, failed 3 gives
        // reported 6, completed 5 and failed min(3, 1) = 1.
        var reported = _previewLimited
            ? Math.Min(_enumerationRequested,
                (ulong)snapshot.Nodes.Count(n => n.Kind == AnalysisKind.Directory))
            : _enumerationRequested;
        var completed = Math.Min(_enumerationCompleted, reported);
        var failed = Math.Min(_enumerationFailed, reported - completed);
        var coverage = AnalysisCoverage.Create(snapshot, reported, completed, failed);
        // NTFS scope may be observed while files are still opening. Publish only
        // the ability to show an approximate branch, never a value.
        if (_ntfs is not null)
        {
            // Counts directories that the NTFS walk would descend into: included by policy, with
            // complete metadata and not cloud-backed.
            var eligible = (ulong)snapshot.Nodes.Count(n => n.Kind == AnalysisKind.Directory && n.IncludedByPolicy &&
                n.MetadataState == MeasurementState.Complete && n.Cloud != true);
            coverage = coverage with
            {
                Qualification = new(false, eligible, false, snapshot.Freshness != AnalysisFreshness.Verified),
                StaleScopeNodes = [.. coverage.StaleScopeNodes.Order()],
                StaleRootIds = [.. coverage.StaleRootIds.Order(StringComparer.Ordinal)]
            };
        }
        return snapshot with { CoverageDetails = coverage };
    }

    /// <summary>
    /// Behaves like Snapshot but wraps the result in a lease, which counts toward the
    /// eight-consumer cap.
    /// </summary>
    public AnalysisSnapshotLease AcquireSnapshot()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return RetainSnapshot(_final ?? Capture());
        }
    }

    /// <summary>
    /// Throws once Release has run. The lease gets a return callback and a callback that retains
    /// the same snapshot again, so each copy counts separately. The return that brings the count to
    /// zero after disposal and worker completion performs the deferred Release.
    /// </summary>
    private AnalysisSnapshotLease RetainSnapshot(AnalysisSnapshot snapshot)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_released, this);
            if (_snapshotLeases >= 8) throw new InvalidOperationException("This analysis already has eight active snapshot consumers.");
            _snapshotLeases++;
            return new(snapshot, () =>
            {
                lock (_sync)
                {
                    _snapshotLeases--;
                    if (_disposed && _workerFinished && _snapshotLeases == 0) Release();
                }
            }, () => RetainSnapshot(snapshot));
        }
    }

    /// <summary>
    /// Ignored once disposed or finished, while NTFS control is not ready, or outside scanning and
    /// refreshing. The worker turns Pausing into Paused at its next checkpoint. Continuations run
    /// asynchronously, so completing the waiter in Resume does not run the worker on the caller's
    /// thread.
    /// </summary>
    public void Pause()
    {
        lock (_sync)
        {
            if (_disposed || _workerFinished || !CanPause || _phase is not
                (AnalysisPhase.Scanning or AnalysisPhase.Refreshing)) return;
            _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _phase = AnalysisPhase.Pausing;
        }
        Report();
    }

    public void Resume()
    {
        TaskCompletionSource? waiter;
        lock (_sync)
        {
            // Accepts both Pausing and Paused. While NTFS discovery is pending, the phase is left
            // for ReportNtfsPaused to restore.
            if (_disposed || _workerFinished || _phase is not (AnalysisPhase.Pausing or AnalysisPhase.Paused)) return;
            waiter = _resume;
            _resume = null;
            if (!_ntfsDiscoveryPending) _phase = _identity.Epoch > 1 ? AnalysisPhase.Refreshing : AnalysisPhase.Scanning;
        }
        // The waiter is completed outside the lock, after _resume was cleared inside it.
        waiter?.TrySetResult();
        Report();
    }

    /// <summary>
    /// The worker's pause checkpoint. It marks Paused only if a pause is still requested, then
    /// waits for Resume. Cancelling _cancel ends the wait with an OperationCanceledException.
    /// </summary>
    private async Task PauseBoundaryAsync()
    {
        Task? waiter;
        lock (_sync)
        {
            waiter = _resume?.Task;
            if (waiter is not null && !_disposed && _phase == AnalysisPhase.Pausing) _phase = AnalysisPhase.Paused;
        }
        if (waiter is not null)
        {
            Report();
            await waiter.WaitAsync(_cancel.Token).ConfigureAwait(false);
        }
    }

    public void Stop()
    {
        Stop(null);
    }

    /// <summary>
    /// Only the first stop of a running session takes effect. An issue code is recorded as failed
    /// and marks the source unavailable. Finalization is cancelled only while indexing. The store
    /// is sealed before the final capture, so later Snapshot calls return that frozen result.
    /// </summary>
    private void Stop(string? issue, bool ntfsAuthorizationDeclined = false)
    {
        lock (_sync)
        {
            if (_disposed || _workerFinished || _phase == AnalysisPhase.Stopped) return;
            _ntfsAuthorizationDeclined = ntfsAuthorizationDeclined;
            if (issue is not null)
            {
                _store.Issue(issue, null, MeasurementState.Failed);
                _freshness = AnalysisFreshness.SourceUnavailable;
            }
            _writer?.RequestStop(issue);
            if (_indexing) _finalizeCancel.Cancel();
            _cancel.Cancel();
            _store.Seal();
            _partial = true;
            _phase = AnalysisPhase.Stopped;
            _final = Capture();
        }
        Report();
    }

    /// <summary>
    /// Reacts only to NotResponding, and only for a device in the active device set.
    /// </summary>
    private void OnDeviceHealth(string key, DeviceHealth health)
    {
        if (health != DeviceHealth.NotResponding) return;
        // The lock covers just the check. Stop takes the lock again itself.
        lock (_sync) if (_disposed || _workerFinished || _activeDevice?.Contains(key) != true) return;
        Stop("device-not-responding");
    }

    /// <summary>
    /// Finished ends a directory's enumeration, Limited marks an entry too large to page, and Carry
    /// holds an entry deferred to the next call.
    /// </summary>
    private sealed record Batch(List<AnalysisEntry> Entries, bool Finished, bool Limited,
        AnalysisEntry? Carry = null, string? Error = null);

    /// <summary>
    /// Reads a small, count- and latency-bounded page.
    /// </summary>
    private static Batch ReadBatch(IAnalysisBackend source, AnalysisEntry directory,
        IEnumerator<AnalysisEntry> iterator, AnalysisEntry? carry)
    {
        // Validates the read scope again when a page ends, as well as before reading it.
        Batch Finish(Batch batch)
        {
            source.ValidateReadScope(directory);
            return batch;
        }
        // An admission refusal aborts the read before any entry is pulled.
        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null) throw new InvalidOperationException(refusal);
        source.ValidateReadScope(directory);
        // A page ends at 512 entries, at 262144 bytes, or once 20 ms have passed, whichever comes
        // first.
        const int MaximumCount = 512;
        const int MaximumBytes = 262144;
        const long MillisecondBudget = 20;
        var rows = new List<AnalysisEntry>();
        long bytes = 0;
        var stopwatch = Stopwatch.StartNew();
        while (rows.Count < MaximumCount)
        {
            if (carry is null)
            {
                // Enumeration errors end the directory as finished with an error code instead of
                // propagating. A changed source maps to "source-changed-or-boundary".
                try { if (!iterator.MoveNext()) return Finish(new Batch(rows, true, false)); }
                catch (AnalysisSourceChangedException) { return Finish(new Batch(rows, true, false, null, "source-changed-or-boundary")); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { return Finish(new Batch(rows, true, false, null, AnalysisReadFailure.Code(error))); }
            }

            // A carried entry is consumed before the iterator is advanced again.
            var entry = carry ?? iterator.Current;
            carry = null;
            var length = AnalysisPendingPayload.EntryBytes(entry, false);
            // An entry larger than the whole byte bound can never fit a page, so enumeration ends
            // as limited.
            if (length > MaximumBytes)
                return Finish(new Batch(rows, true, true));
            // The entry that would overflow is carried to the next call. For example, with 200000
            // bytes used, a 70000-byte entry returns as Carry.
            if (bytes + length > MaximumBytes) return Finish(new Batch(rows, false, false, entry));
            bytes += length;
            rows.Add(entry);
            // The time check comes after adding an entry, so every call returns at least one entry
            // when one is available.
            if (stopwatch.ElapsedMilliseconds >= MillisecondBudget) break;
        }
        return Finish(new Batch(rows, false, false));
    }

    /// <summary>
    /// Needs the writer and an unprotected root. It resolves private boundary ids, validates the
    /// volume, records the root, runs the capture, then walks the catalog depth-first. Each
    /// directory's children are read in pages, measured, appended, checked for issues and queued as
    /// branches. Total accounted records are compared with the catalog count.
    /// </summary>
    private async Task WalkNtfsAsync(IAnalysisNtfsScan scan, RootBinding root)
    {
        AnalysisNtfsDiscovery? catalog = null;
        try
        {
            if (_writer is null || _protectedSources.Contains(scan.Source) || IsProtected(scan.Source.RootEntry))
            {
                FailNtfsDiscovery(MeasurementState.Unsupported);
                return;
            }
            var token = _cancel.Token;
            HashSet<UInt128> boundaries = [];
            foreach (var protection in _protected)
            {
                var id = await AnalysisIo.Run(_io, new AnalysisIoDevices(scan.Source.IoDeviceKey, protection.IoDeviceKey), _ => scan.GetPrivateBoundaryId(protection), token).ConfigureAwait(false);
                // A boundary id of zero or equal to the scanned root's id is treated as a changed
                // source.
                if (id is not null && (id.Value == 0 || id.Value == scan.RootId)) throw new AnalysisSourceChangedException();
                if (id is not null) boundaries.Add(id.Value);
            }
            // Discovery does not need private destinations but still must not
            // straddle a checkpoint that validates the complete protection view.
            await PauseBoundaryAsync().ConfigureAwait(false);
            await AnalysisIo.Run(_io, scan.Source.IoDeviceKey, cancel =>
            {
                scan.ValidateVolume(cancel);
                return true;
            }, token).ConfigureAwait(false);
            // The root's record id becomes the parent of the top-level entries and the node for
            // root-wide issues.
            var rootRecord = await AppendObservationAsync(scan.Source.RootEntry, 0, root.Id, scan.Source.Basis).ConfigureAwait(false)
                ?? throw new IOException("The private analysis store could not record the approved NTFS root.");
            var discovery = await OnStorageDeviceAsync(() => _writer!.CreateNtfsDiscoveryAsync(scan.RootId, token)).ConfigureAwait(false);
            catalog = discovery;
            // The control exposes the pause request and reports pause state and discovery counts
            // back into this session's phase and progress.
            var control = new AnalysisNtfsControl(() => NtfsPauseRequested(), ReportNtfsPaused , v => ReportNtfsDiscovery(v));
            Report();
            AnalysisNtfsOutcome outcome;
            try
            {
                outcome = await OnStorageDeviceAsync(() => scan.CaptureAsync(discovery, control, token)).ConfigureAwait(false);
            }
            finally
            {
                // Discovery is over, so normal checkpoints govern pausing from here. If Resume
                // already cleared the waiter, a leftover pausing phase returns to scanning.
                lock (_sync)
                {
                    _ntfsDiscoveryPending = false;
                    _ntfsControlReady = false;
                    if (_resume is null && _phase is AnalysisPhase.Pausing or AnalysisPhase.Paused) _phase = AnalysisPhase.Scanning;
                }
            }
            // Cancellation and declined authorization end the run as a stop without an issue code.
            // A decline is also shown in progress.
            if (outcome is AnalysisNtfsOutcome.Cancelled or AnalysisNtfsOutcome.AuthorizationDeclined)
            {
                Stop(null, outcome == AnalysisNtfsOutcome.AuthorizationDeclined);
                return;
            }
            Report();
            if (outcome == AnalysisNtfsOutcome.Partial)
                Issue("ntfs-discovery-record-limit", rootRecord, MeasurementState.Unsupported, root.Id);
            // This issue is recorded on every completed discovery, not only a partial one.
            Issue("ntfs-discovery-alias-coverage-incomplete", rootRecord, MeasurementState.Unsupported, root.Id);
            await FlushCaptureIssuesAsync().ConfigureAwait(false);

            // The number of records the catalog indexed, compared against accounted after the
            // walk.
            var indexed = await OnStorageDeviceAsync(() => discovery.CountAsync(token)).ConfigureAwait(false);
            var expected = indexed; var accounted = 0ul;
            Stack<NtfsDirectoryCursor> directories = [];
            // The root cursor starts at depth 0 with twice the locator's length as its locator
            // bytes, and it is always measurable.
            directories.Push(new NtfsDirectoryCursor(new NtfsDirectory(scan.RootId, rootRecord, root.CanonicalLocator.Length * 2, 0, true), 0));
            List<AnalysisNtfsObservation> ancestry = [];
            var detailed = _policy.ComponentPreset == "detailed";
            var ordinaryUnavailable = false;
            var captureWatch = Stopwatch.StartNew();
            // Depth-first walk: a directory stays on the stack until its child pages are exhausted
            // and its queued branches have been visited.
            while (directories.TryPeek(out var parent))
            {
                token.ThrowIfCancellationRequested();
                await PauseBoundaryAsync().ConfigureAwait(false);
                if (!parent.Branches.TryDequeue(out var child))
                {
                    // A null offset means the last page was read, so the directory is finished.
                    // Measurable non-root directories pop the ancestry entry pushed when they were
                    // entered.
                    if (parent.Offset is null)
                    {
                        directories.Pop();
                        if (parent.Depth > 0 && parent.Directory.CanMeasure) ancestry.RemoveAt(ancestry.Count - 1);
                        continue;
                    }
                    // Reads the next page of children, passing 32. NextOffset becomes null after
                    // the last page.
                    var page = await OnStorageDeviceAsync(
                        () => discovery.ReadChildrenAsync(parent.Directory.Id, parent.Offset.Value, token, 32)).ConfigureAwait(false);
                    parent.Offset = page.NextOffset;
                    // Ambiguous names count as accounted even though they yield no observation.
                    // The checked addition throws rather than wrapping.
                    accounted = checked(accounted + (ulong)page.Observations.Length + (uint)page.AmbiguousNames);
                    if (page.AmbiguousNames != 0)
                        Issue("ntfs-discovery-ambiguous-name", parent.Directory.Path, MeasurementState.Changed, root.Id);
                    List<AnalysisNtfsObservation> valid = new(page.Observations.Length);
                    List<(ulong Record, int Bytes)> records = new(page.Observations.Length);
                    for (var i = 0; i < page.Observations.Length; i++)
                    {
                        var candidate = page.Observations[i];
                        // Children that are private boundaries are skipped with an exclusion
                        // issue, so neither they nor their contents are captured.
                        if (boundaries.Contains(candidate.ObjectId))
                        {
                            Issue("private-analysis-state-excluded", parent.Directory.Path, MeasurementState.Excluded, root.Id);
                            continue;
                        }
                        // Each child adds two bytes plus its raw name length to the parent's
                        // locator bytes. Past 262144 the child is skipped with an issue.
                        var locatorBytes = checked(parent.Directory.LocatorBytes + 2 + candidate.RawName.Length);
                        if (locatorBytes > 262144)
                        {
                            Issue("frontier-read-witness-limit",
                                parent.Directory.Path, MeasurementState.Unsupported, root.Id);
                            continue;
                        }
                        valid.Add(candidate);
                        records.Add((page.Records[i], locatorBytes));
                    }
                    // Caps the total at 10000000 captured paths. Example: with 9999990 captured
                    // and 32 valid children, 10 are kept and the walk ends after this page.
                    var remaining = 10000000 - _capturedPaths;
                    var recordOverflow = valid.Count > remaining;
                    if (recordOverflow) valid.RemoveRange(remaining, valid.Count - remaining);
                    // An unmeasurable parent yields all-null observations, so every child falls
                    // back to its catalog entry.
                    AnalysisEntry?[] observed = parent.Directory.CanMeasure && valid.Count != 0
                        ? await AnalysisIo.Run(_io, scan.Source.IoDeviceKey,
                            cancel => scan.Measure(ancestry, valid, detailed, cancel), token).ConfigureAwait(false)
                        : new AnalysisEntry?[valid.Count];
                    // Measurements are matched by index, so a differing count cannot be paired
                    // safely and aborts the walk.
                    if (observed.Length != valid.Count)
                        throw new InvalidDataException("The ordinary NTFS observation batch could not be correlated.");
                    var now = DateTimeOffset.UtcNow;
                    var entries = new AnalysisEntry[valid.Count];
                    for (var i = 0; i < entries.Length; i++)
                    {
                        // A missing measurement falls back to the catalog's own entry and flags
                        // the root-wide ordinary-unavailable issue.
                        entries[i] = observed[i] ?? valid[i].ToEntry(now);
                        ordinaryUnavailable |= observed[i] is null;
                    }
                    var batch = await AppendCapturedBatchAsync(entries, parent.Directory.Path, root.Id, scan.Source.Basis).ConfigureAwait(false);
                    for (var i = 0; i < batch.Length; i++)
                    {
                        var entry = entries[i];
                        CountObserved(entry);
                        if (entry.IssueCode is not null) Issue(entry.IssueCode, batch[i], entry.MetadataState, root.Id);
                        if (entry.ExtraAllocation?.Measurement.State == MeasurementState.Changed)
                            Issue("extra-data-changed-during-observation", batch[i], MeasurementState.Changed, root.Id);
                        if (entry.Kind == AnalysisKind.Link) Issue("navigation-link-not-followed", batch[i], MeasurementState.Excluded, root.Id);
                        if (entry.Kind == AnalysisKind.Directory && entry.Cloud == true) Issue("cloud-directory-not-enumerated", batch[i], MeasurementState.Excluded, root.Id);
                        // Only included, fully observed, non-cloud directories are descended into.
                        // With a parent at depth 255, a child would reach depth 256 and is
                        // refused.
                        if (entry.Kind == AnalysisKind.Directory && entry.IncludedByPolicy && entry.MetadataState == MeasurementState.Complete && entry.Cloud != true)
                        {
                            if (parent.Depth + 1 >= 256)
                                Issue("depth-limit", batch[i], MeasurementState.Unsupported, root.Id);
                            else parent.Branches.Enqueue(new NtfsDirectory(valid[i].ObjectId, batch[i], records[i].Bytes, records[i].Record, observed[i]?.Identity is not null));
                        }
                    }
                    // Issues raised for this page go to the writer before the next page is read.
                    await FlushCaptureIssuesAsync().ConfigureAwait(false);
                    if (recordOverflow)
                    {
                        Issue("memory-or-observation-limit", rootRecord, MeasurementState.Unsupported, root.Id);
                        return;
                    }
                    // Progress is reported at most about every 250 ms during the capture, plus at
                    // phase changes.
                    if (captureWatch.ElapsedMilliseconds >= 250)
                    {
                        Report();
                        captureWatch.Restart();
                    }
                    continue;
                }

                // Ancestry holds the observation of each measurable directory on the current path,
                // which Measure receives for every page beneath it.
                if (child.CanMeasure)
                    ancestry.Add(await OnStorageDeviceAsync(
                        () => discovery.ReadObservationAsync(child.Record, token)).ConfigureAwait(false));
                directories.Push(new NtfsDirectoryCursor(child, parent.Depth + 1));
            }
            // More records than indexed means some were counted twice, which is an error. Fewer
            // means some were unreachable or excluded, which is only an issue.
            if (accounted > expected) throw new InvalidDataException("The NTFS discovery tree accounted for a record more than once.");
            if (accounted != expected) Issue("ntfs-discovery-unreachable-or-excluded", rootRecord, MeasurementState.Unsupported, root.Id);
            if (ordinaryUnavailable) Issue("ntfs-discovery-ordinary-measurement-unavailable", rootRecord, MeasurementState.Unsupported, root.Id);
        }
        finally
        {
            // The catalog is disposed on every exit path once it was created, including early
            // returns and exceptions.
            if (catalog is not null) await catalog.DisposeAsync();
        }
    }

    /// <summary>
    /// The offset starts at 0 and becomes null after the last page. Branches holds eligible child
    /// directories in page order.
    /// </summary>
    private sealed class NtfsDirectoryCursor(NtfsDirectory directory, int depth)
    {
        internal NtfsDirectory Directory { get; } = directory;
        internal int Depth { get; } = depth;
        internal ulong? Offset { get; set; } = 0;
        internal Queue<NtfsDirectory> Branches { get; } = new();
    }

    private readonly record struct NtfsDirectory(UInt128 Id, ulong Path, int LocatorBytes, ulong Record, bool CanMeasure);

    /// <summary>
    /// Any state other than Excluded marks the run partial. A node id past the preview store's
    /// count is passed to the store as null, and the issue is also queued for the writer.
    /// </summary>
    private void Issue(string code, ulong? node = null, MeasurementState state = MeasurementState.Failed, string? rootId = null, bool atLimit = false)
    {
        lock (_sync)
        {
            if (state != MeasurementState.Excluded) _partial = true;
            // Only a Verified freshness is downgraded; other values are kept.
            if (state == MeasurementState.Changed || code == "source-changed-or-boundary") if (_freshness == AnalysisFreshness.Verified) _freshness = AnalysisFreshness.PossiblyStale;
            _store.Issue(code, node <= (ulong)_store.Count ? node : null, state, rootId, atLimit);
            QueueCaptureIssue(code, node, state, rootId);
        }
    }

    /// <summary>
    /// Bytes are added only for included entries with a complete, nonzero allocation. Each entry is
    /// clamped to 2305843009213693951 before the cast to long.
    /// </summary>
    private void CountObserved(AnalysisEntry entry)
    {
        if (entry.Kind == AnalysisKind.File) Interlocked.Increment(ref _observedFiles);
        else if (entry.Kind == AnalysisKind.Directory) Interlocked.Increment(ref _observedFolders);
        if (!entry.IncludedByPolicy || entry.Allocation.State != MeasurementState.Complete ||
            entry.Allocation.Value is not { } allocation || allocation == 0) return;
        Interlocked.Add(ref _observedBytes, (long)UInt128.Min(allocation, 2305843009213693951));
    }

    /// <summary>
    /// Builds the progress under the lock and delivers it outside, ordered by sequence. The path
    /// count is the preview count without storage or in memory fallback, and the captured path
    /// count otherwise. Observer exceptions are swallowed.
    /// </summary>
    private void Report()
    {
        AnalysisProgress progress;
        long sequence;
        lock (_sync)
        {
            if (_disposed) return;
            sequence = ++_reportSequence;
            progress = new AnalysisProgress(_storage is null || _memoryFallback ? _store.Count : _capturedPaths, _store.IssueCount, _phase)
            {
                SourceCloseFailures = _sourceCloseFailures,
                PreviewPaths = _store.Count,
                PreviewLimited = _previewLimited,
                DatasetReady = _dataset is not null,
                MemoryFallback = _memoryFallback,
                ObservedBytes = ((ulong)Interlocked.Read(ref _observedBytes)),
                ObservedFiles = Interlocked.Read(ref _observedFiles),
                ObservedFolders = Interlocked.Read(ref _observedFolders),
                SessionId = _identity.SessionId,
                Epoch = _identity.Epoch,
                NtfsDiscoveryRecords = _ntfsDiscoveryPending ? _ntfsDiscoveryRecords : null,
                WaitingForNtfsAuthorization = _ntfsDiscoveryPending && !_ntfsDiscoveryRecords.HasValue,
                NtfsAuthorizationDeclined = _ntfsAuthorizationDeclined,
            };
        }
        _reportOrder.Deliver(sequence, () =>
        {
            try { _progress?.Report(progress); }
            catch (Exception) { /* A faulty UI observer cannot change the committed analysis. */ }
        });
    }

    /// <summary>
    /// Stops first, which does nothing if the run already stopped or finished. It then drops the
    /// final snapshot and releases right away only when the worker has finished and no leases
    /// remain. Otherwise the last returned lease releases.
    /// </summary>
    public void Dispose()
    {
        Stop();
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // The dataset-producing worker may still be publishing; cancel its
            // optional finalization.
            _finalizeCancel.Cancel();
            _final = null;
            if (_workerFinished && _snapshotLeases == 0) Release();
        }
    }

    /// <summary>
    /// Runs once. The dataset is disposed asynchronously, and that task is exposed through
    /// DatasetCloseCompletion.
    /// </summary>
    private void Release()
    {
        if (_released) return;
        _released = true;
        _store.Dispose();
        _cancel.Dispose();
        _finalizeCancel.Dispose();
        var dataset = _dataset;
        if (dataset is not null)
        {
            _dataset = null;
            _datasetClose = dataset.DisposeAsync().AsTask();
        }
    }

    internal bool RuntimeHasSuccessor
    {
        get { lock (_sync) return _epochSuccessorReserved; }
    }

    /// <summary>
    /// Returns the exclusion paths below a branch, relative to it. Example: components "a","b" give
    /// prefix "a/b/", so "a/b/c" becomes "c" and "a/x" is dropped.
    /// </summary>
    internal ImmutableArray<AnalysisFolderExclusion> ExclusionsForBranch(int rootIndex, IReadOnlyList<AnalysisBranchComponent> components)
    {
        lock (_sync)
        {
            IEnumerable<string> paths = _folderExclusions.PathsFor(_roots, rootIndex);
            if (components.Count != 0)
            {
                var prefix = string.Join('/', components.Select(child => child.Name)) + "/";
                paths = paths.Where(path => path.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(path => path[prefix.Length..]);
            }
            return [.. paths.Distinct(StringComparer.Ordinal).Select(path => new AnalysisFolderExclusion(0, path))];
        }
    }

    /// <summary>
    /// A rescan must use the same scheduler and profile, come after a successful, fully closed run
    /// with a final snapshot, and leave no earlier successor reserved. NTFS sessions cannot be
    /// rescanned this way.
    /// </summary>
    internal SessionIdentity ReserveNextEpoch(DeviceIoScheduler io, string profile,
        IReadOnlyList<IAnalysisBackend> sources)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_ntfs is not null) throw new InvalidOperationException("Start a standard analysis or explicitly approve a new fast NTFS scan.");
            if (!ReferenceEquals(io, _io) || profile != _identity.HostProfile)
                throw new InvalidOperationException("A rescan must use its original runtime scheduler and profile.");
            if (!Completion.IsCompletedSuccessfully || !_workerFinished || _sourceCloseFailures != 0 || _final is null)
                throw new InvalidOperationException("Wait for actual producer and source closure before rescanning.");
            if (_epochSuccessorReserved)
                throw new InvalidOperationException("This epoch already has a successor. Rescan the latest runtime epoch.");
            if (sources.Count != _selectedRoots.Length) throw new InvalidOperationException("Changed root selection requires a new analysis.");
            for (var i = 0; i < sources.Count; i++)
            {
                var old = _selectedRoots[i];
                var candidate = sources[i].Root;
                var observed = sources[i].RootEntry;
                // New backend objects are required, and each must bind the same root with the same
                // observed kind and identity. The connection identity is compared only for
                // non-file schemes.
                if (_sources.Any(existing => ReferenceEquals(existing, sources[i])) ||
                    old.ObservedObjectIdentity is null || candidate.Scheme != old.Scheme || candidate.CanonicalLocator != old.CanonicalLocator ||
                    candidate.SourceIdentity != old.SourceIdentity || old.Scheme != "file" && candidate.ConnectionIdentityReference != old.ConnectionIdentityReference ||
                    candidate.TraversalBoundary != old.TraversalBoundary || candidate.NameRules != old.NameRules ||
                    observed.Kind != old.Kind || observed.Identity != old.ObservedObjectIdentity)
                    throw new InvalidOperationException("A selected root changed or cannot be revalidated. Choose the location in a new analysis.");
            }
            // The successor continues the final identity at the next epoch, with revisions
            // starting after the last one issued here.
            var identity = _final.Identity with
            {
                Epoch = _identity.Epoch + 1,
                Revision = _revision + 1
            };
            // Only one successor may be reserved. RollbackEpochReservation clears the reservation
            // when starting the successor fails.
            _epochSuccessorReserved = true;
            return identity;
        }
    }

    internal void RollbackEpochReservation()
    {
        lock (_sync) _epochSuccessorReserved = false;
    }

    public Task DatasetCloseCompletion
    {
        get { lock (_sync) return _datasetClose; }
    }

    public AnalysisDatasetDescriptor? DatasetDescriptor
    {
        get { lock (_sync) return _dataset?.Descriptor; }
    }

    public bool UsesMemoryFallback
    {
        get { lock (_sync) return _memoryFallback; }
    }

    internal AnalysisScratchLimit? ScratchLimitReached
    {
        get { lock (_sync) return _scratchLimit; }
    }

    public long? ScratchReservedBytes
    {
        get
        {
            lock (_sync)
                return _writer?.ScratchReservations.ReservedBytes ?? _dataset?.ScratchReservedBytes;
        }
    }

    /// <summary>
    /// Authorizes a viewer lifetime. Callers must dispose the returned lease.
    /// </summary>
    public Task<AnalysisDatasetLease?> AcquireDatasetAsync(CancellationToken cancellation = default)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var dataset = _dataset;
            // The dataset reference is taken under the lock, and the lease is acquired
            // asynchronously after the lock is left. Without a dataset the result is null.
            return dataset is null ? Task.FromResult<AnalysisDatasetLease?>(null) : Lease(dataset);

            async Task<AnalysisDatasetLease?> Lease(AnalysisDataset owned) =>
                await owned.AcquireAsync(cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Memory fallback is allowed only once, with no NTFS scan, before any path was captured, for
    /// I/O, access or unsupported errors, and while every storage device is responsive and
    /// admission is not refused.
    /// </summary>
    private bool CanUseMemory(Exception error) => _ntfs is null &&
        _storage?.AllowMemoryFallback == true && !_cancel.IsCancellationRequested && _capturedPaths == 0 &&
        !_memoryFallback && error is IOException or UnauthorizedAccessException or NotSupportedException &&
        _storage.Devices.Keys.All(key => _io.GetHealth(key) == DeviceHealth.Responsive) &&
        AnalysisAdmission.Refusal() is null;

    /// <summary>
    /// The failed writer is disposed before the store switches. Queued issues are dropped because
    /// no writer remains to record them.
    /// </summary>
    private async Task SwitchToMemoryAsync()
    {
        var failedWrite = _writer;
        if (failedWrite is not null)
        {
            await failedWrite.DisposeAsync().ConfigureAwait(false);
            _writer = null;
        }
        _cancel.Token.ThrowIfCancellationRequested();

        lock (_sync)
        {
            _store.UseBoundedMemory();
            _memoryFallback = true;
            _captureIssues.Clear();
            _captureIssueOverflow = false;
        }
        Report();
    }

    /// <summary>
    /// Publishes the enumeration counters to the writer without NTFS. They are copied under the
    /// lock so all three belong to the same moment.
    /// </summary>
    private Task PublishEnumerationAsync()
    {
        if (_writer is null || _ntfs is not null) return Task.CompletedTask;
        AnalysisEnumerationProgress progress;
        lock (_sync) progress = new(_enumerationRequested, _enumerationCompleted, _enumerationFailed);
        return OnStorageDeviceAsync(async () =>
        {
            await _writer!.PublishEnumerationAsync(progress, _cancel.Token).ConfigureAwait(false);
            return true;
        });
    }

    private bool IsProtected(AnalysisEntry entry) => IsPrivateAnalysisIdentity(entry.Identity);

    internal bool IsPrivateAnalysisIdentity(string? identity) => identity is not null && _protectedIdentities.Contains(identity);

    /// <summary>
    /// Marks the storage devices as active while the work runs, so a NotResponding report for them
    /// stops the session. The previous set is restored even when the work throws. Requires storage
    /// options.
    /// </summary>
    private async Task<T> OnStorageDeviceAsync<T>(Func<Task<T>> work)
    {
        AnalysisIoDevices? previous;
        lock (_sync)
        {
            previous = _activeDevice;
            _activeDevice = _storage!.Devices;
        }
        try { return await work().ConfigureAwait(false); }
        finally { lock (_sync) _activeDevice = previous; }
    }

    /// <summary>
    /// Keeps the entry's place but strips its identity, timestamps, flags and measurements, and
    /// marks it excluded with the private-state issue code.
    /// </summary>
    private static AnalysisEntry ExcludedPrivate(AnalysisEntry entry) => entry with
    {
        Identity = null, Version = string.Empty, IncludedByPolicy = false,
        MetadataState = MeasurementState.Excluded, ModifiedUtc = null, CreatedUtc = null,
        CreatedPrecisionTicks = null, ChangedUtc = null, ChangedPrecisionTicks = null,
        Sparse = null, Compressed = null, Cloud = null,
        LogicalLength = AnalysisMeasurement.Missing(MeasurementState.Excluded),
        Allocation = AnalysisMeasurement.Missing(MeasurementState.Excluded),
        Links = AnalysisMeasurement.Missing(MeasurementState.Excluded),
        IssueCode = "private-analysis-state-excluded", ExtraAllocation = null
    };

    /// <summary>
    /// Without a writer, only the preview store is written. A write failure that qualifies for
    /// memory fallback switches the store and retries there, and other failures propagate.
    /// </summary>
    private async Task<ulong?> AppendObservationAsync(AnalysisEntry entry, ulong parent, string root, string? basis)
    {
        if (_writer is null) return _store.Append(entry, parent, root, basis, _policy.ComponentPreset == "detailed");
        try
        {
            var records = await AppendCapturedBatchAsync([entry], parent, root, basis).ConfigureAwait(false);
            return records[0];
        }
        catch (Exception error) when (CanUseMemory(error))
        {
            await OnStorageDeviceAsync(async () =>
            {
                await SwitchToMemoryAsync().ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
            return _store.Append(entry, parent, root, basis, _policy.ComponentPreset == "detailed");
        }
    }

    /// <summary>
    /// Splits entries into writes of at most 512 entries and 262144 bytes. Each record id is
    /// mirrored into the preview store until it fills, and the preview id must match the record id.
    /// </summary>
    private async Task<ImmutableArray<ulong>> AppendCapturedBatchAsync(IReadOnlyList<AnalysisEntry> entries,
        ulong parent, string root, string? basis)
    {
        if (entries.Count == 0) return [];
        var result = ImmutableArray.CreateBuilder<ulong>(entries.Count);
        var next = 0;
        while (next < entries.Count)
        {
            var batch = ImmutableArray.CreateBuilder<AnalysisObservationItem>();
            long bytes = 0;
            while (next < entries.Count && batch.Count < 512)
            {
                var entry = entries[next];
                var length = AnalysisObservationWriter.RecordBytes(entry, root, basis);
                if (length > 262144)
                    throw new IOException("One metadata observation exceeds the producer payload bound.");
                // A batch always takes its first entry, so the loop advances even when one entry
                // nearly fills the bound.
                if (batch.Count != 0 && bytes + length > 262144) break;
                bytes += length;
                batch.Add(new(entry, parent, root, basis, _policy.ComponentPreset == "detailed"));
                next++;
            }
            AnalysisIoDevices? previous;
            lock (_sync)
            {
                previous = _activeDevice;
                _activeDevice = _storage!.Devices;
            }
            ImmutableArray<ulong> records;
            try { records = await _writer!.AppendBatchAsync(batch.ToImmutable(), _cancel.Token).ConfigureAwait(false); }
            finally { lock (_sync) _activeDevice = previous; }
            lock (_sync)
                for (var i = 0; i < records.Length; i++)
                {
                    // Record ids are taken as the captured path count, and the checked cast throws
                    // past int range.
                    _capturedPaths = checked((int)records[i]);
                    if (!_previewLimited)
                    {
                        var observed = batch[i];
                        var preview = _store.Append(observed.Entry, observed.Parent, root, basis, observed.DirectoryAllocation);
                        if (preview is null) _previewLimited = true;
                        else if (preview != records[i]) throw new InvalidDataException("Preview and captured path identities diverged.");
                    }
                }
            foreach (var record in records) result.Add(record);
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Called under _sync from Issue. At 1024 queued issues the queue stops growing, the run is
    /// marked partial and the writer is asked to stop.
    /// </summary>
    private void QueueCaptureIssue(string code, ulong? node, MeasurementState state, string? root)
    {
        if (_storage is null || _memoryFallback || _cancel.IsCancellationRequested) return;
        if (_captureIssues.Count >= 1024)
        {
            _captureIssueOverflow = true;
            _partial = true;
            _writer?.RequestStop();
            return;
        }
        _captureIssues.Enqueue(new(code, node, state)
        {
            RootId = root
        });
    }

    /// <summary>
    /// Issues are dequeued one at a time under the lock and written outside it, with the storage
    /// devices marked active.
    /// </summary>
    private async Task FlushCaptureIssuesAsync()
    {
        if (_writer is null || _cancel.IsCancellationRequested || _captureIssueOverflow) return;
        for (;;)
        {
            AnalysisIssue issue;
            lock (_sync)
            {
                if (_captureIssues.Count == 0) return;
                issue = _captureIssues.Dequeue();
            }
            AnalysisIoDevices? previous;
            lock (_sync) { previous = _activeDevice; _activeDevice = _storage!.Devices; }
            try { await _writer.RecordIssueAsync(issue.Code, issue.NodeId, issue.State, issue.RootId, _cancel.Token).ConfigureAwait(false); }
            finally { lock (_sync) _activeDevice = previous; }
        }
    }

    /// <summary>
    /// Releases protections, flushes issues and asks the writer to complete the dataset. The
    /// session keeps the published dataset only if it was neither disposed nor cancelled meanwhile.
    /// Failures clear the final snapshot, and the writer is always disposed last.
    /// </summary>
    private async Task FinishStorageAsync()
    {
        try
        {
            try
            {
                foreach (var protection in _protected)
                {
                    try
                    {
                        await AnalysisIo.ReleaseAsync(_io, protection).ConfigureAwait(false);
                    }
                    catch
                    {
                        lock (_sync) _sourceCloseFailures++;
                    }
                }
                _protected.Clear();
                // With no writer, or after a scratch limit, no dataset is completed.
                if (_writer is null || ScratchLimitReached.HasValue) return;
                try
                {
                    await FlushCaptureIssuesAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
                {
                }
                SessionIdentity identity;
                AnalysisPhase phase, ended;
                NamespaceCoverage coverage;
                AnalysisFreshness freshness;
                lock (_sync)
                {
                    if (_disposed) return;
                    _indexing = true;
                    _activeDevice = _storage!.Devices;
                    // The phase moves to Finalizing unless the run already stopped or failed; the
                    // recorded dataset keeps the phase the walk ended in.
                    ended = _phase;
                    phase = _phase is AnalysisPhase.Stopped or AnalysisPhase.Failed ? _phase : AnalysisPhase.Finalizing;
                    // Full coverage needs a finished, non-partial walk without NTFS, the same rule
                    // Capture uses for snapshots.
                    coverage = !_partial && _phase == AnalysisPhase.Finished && _ntfs is null ? NamespaceCoverage.Full : NamespaceCoverage.Partial;
                    freshness = _freshness;
                    _phase = phase;
                    // Freezes a final snapshot before finalizing, unless Stop already froze one.
                    _final ??= Capture();
                    identity = _identity with { Revision = ++_revision, ObservedUtc = DateTimeOffset.UtcNow };
                }
                var publish = await _writer!.CompleteAsync(identity, ended, coverage, _finalizeCancel.Token, freshness).ConfigureAwait(false);
                var retain = false;
                lock (_sync)
                {
                    // The dataset is kept only if neither Dispose nor finalization cancellation
                    // arrived during completion. Otherwise it is disposed here.
                    retain = !_disposed && !_finalizeCancel.IsCancellationRequested;
                    if (retain) _dataset = publish;
                }
                if (!retain) await publish.DisposeAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_finalizeCancel.IsCancellationRequested)
            {
                // Stop or dispose retires the incomplete store during cleanup.
            }
            catch (AnalysisScratchLimitException limit)
            {
                RecordScratchLimit(limit);
                lock (_sync) _final = null;
            }
            catch (Exception)
            {
                Issue("analysis-index-unavailable");
                lock (_sync) _final = null;
            }
        }
        finally
        {
            // Runs on every exit path, so _indexing and the active device are cleared even when
            // completion fails.
            var datasetWriter = _writer;
            if (datasetWriter is not null)
            {
                try { await datasetWriter.DisposeAsync().ConfigureAwait(false); }
                catch { lock (_sync) _sourceCloseFailures++; }
            }
            lock (_sync)
            {
                _writer = null;
                _indexing = false;
                _activeDevice = null;
            }
        }
    }

    /// <summary>
    /// Only the first limit reached is kept, while every call records an issue.
    /// </summary>
    private void RecordScratchLimit(AnalysisScratchLimitException error)
    {
        lock (_sync) _scratchLimit ??= error.Limit;
        Issue(error.Limit == AnalysisScratchLimit.Total ? "analysis-scratch-budget-reached" :
            "analysis-scratch-reserve-reached");
    }


    internal bool CanPause
    {
        // Pausing is allowed without NTFS discovery, or once the capture has reported through its
        // control.
        get { lock (_sync) return !_ntfsDiscoveryPending || _ntfsControlReady; }
    }

    private AnalysisTaint SourceTaint =>
        _ntfs is not null ? AnalysisPrivacy.Join(AnalysisTaint.PrivilegedDerived) :
        AnalysisTaint.OrdinarySensitive;

    /// <summary>
    /// Repeated counts, and counts arriving after a stop, are not reported again.
    /// </summary>
    private void ReportNtfsDiscovery(uint records)
    {
        lock (_sync)
        {
            if (_phase == AnalysisPhase.Stopped || _ntfsDiscoveryRecords == records) return;
            _ntfsDiscoveryRecords = records;
        }
        Report();
    }

    private bool NtfsPauseRequested()
    {
        lock (_sync) return _resume is not null && !_disposed && _phase != AnalysisPhase.Stopped;
    }

    /// <summary>
    /// The first call marks the control ready, which enables Pause. A report is sent only when
    /// readiness or the phase changed.
    /// </summary>
    private void ReportNtfsPaused(bool paused)
    {
        bool changed;
        lock (_sync)
        {
            if (!_ntfsDiscoveryPending || _disposed || _phase == AnalysisPhase.Stopped) return;
            var wasReady = _ntfsControlReady;
            _ntfsControlReady = true;
            var original = _phase;
            if (paused && _resume is not null && _phase == AnalysisPhase.Pausing) _phase = AnalysisPhase.Paused;
            if (!paused && _resume is null && _phase is AnalysisPhase.Pausing or AnalysisPhase.Paused)
                _phase = AnalysisPhase.Scanning;
            changed = !wasReady || original != _phase;
        }
        if (changed) Report();
    }

    /// <summary>
    /// Recorded against the first root, so at least one root must be bound. A stopped run keeps its
    /// Stopped phase.
    /// </summary>
    private void FailNtfsDiscovery(MeasurementState state)
    {
        Issue("ntfs-discovery-unavailable", null, state, _roots[0].Id);
        lock (_sync) if (_phase != AnalysisPhase.Stopped) _phase = AnalysisPhase.Failed;
    }

    /// <summary>
    /// Roots whose sources are unavailable are marked as unavailable private boundaries, and their
    /// identity and coverage links are cleared.
    /// </summary>
    private RootBinding ExcludePrivateRoot(RootBinding root, int i) => !_unavailableSources.Contains(_sources[i]) ? root : root with
    { Disposition = AnalysisRootDisposition.UnavailablePrivateBoundary, CoveredByRootId = null, CoveredRelativePath = null, ObservedObjectIdentity = null, SourceIdentity = null, Assurance = IdentityAssurance.Unknown };

    public ImmutableDictionary<string, AnalysisVolumeCapacity> VolumeCapacities
    {
        get { lock (_sync) return _volumeCapacities; }
    }

    /// <summary>
    /// Protected sources lose their identity. A covered root becomes excluded private state, and an
    /// unavailable private boundary is left as it is.
    /// </summary>
    private RootBinding ReadableRoot(RootBinding root, int i) => _protectedSources.Contains(_sources[i]) &&
        root.Disposition != AnalysisRootDisposition.UnavailablePrivateBoundary ? root with
        {
            ObservedObjectIdentity = null,
            SourceIdentity = null,
            Assurance = IdentityAssurance.Unknown,
            Disposition = root.Disposition == AnalysisRootDisposition.Covered
                ? AnalysisRootDisposition.ExcludedPrivateState : root.Disposition,
            CoveredByRootId = null,
            CoveredRelativePath = null
        } : root;
}
