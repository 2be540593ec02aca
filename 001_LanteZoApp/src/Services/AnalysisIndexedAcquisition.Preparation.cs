/*
 * Prepares the private scratch folder and its native protection roots for an analysis, then starts
 * a standard, rescan or fast NTFS session that takes ownership of them. It also builds and runs
 * reviewed duplicate reads against the live session, prepares export-only instances, and closes
 * everything down. Owned handles (`_scratch`, `_quotaDirectory`, `_protection`) move out of the
 * object through `Interlocked.Exchange`, so at most one taker gets each one: either a session or
 * the close path. `_gate` guards session state, and a non-null `_close` makes later starts and
 * reads refuse. `PrepareScratchAsync` runs before `Start`, and `Start` succeeds at most once.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
    /// <summary>
    /// Tries a custom scratch path first when it differs from the default path at index 3 and no
    /// memory fallback is recorded. It opens and protects that path on the custom path's device. If
    /// that works, it also protects the default folder when it exists, then returns. If the custom
    /// attempt fails, or a memory fallback was already recorded, index 1 is reset to the default
    /// path. Preparation then runs once more on the default device.
    /// </summary>
    private async Task PrepareScratchAsync(CancellationToken cancellation, Action<string>? deviceChanged)
    {
        var defaultPath = _privatePaths[3];
        if (!PathUtil.SafetyComparer.Equals(_privatePaths[1], defaultPath))
        {
            if (MemoryPreparationNotice is null)
            {
                var customDevice = PathUtil.GetDeviceKey(_privatePaths[1]);
                // Reports each device switch before its I/O is queued, so the caller can show
                // which device preparation is waiting on.
                deviceChanged?.Invoke(customDevice);
                var customUsable = await AnalysisIo.Run(_services.Io, customDevice, token =>
                {
                    CheckPreparation(1, token);
                    try { _scratch = OpenShared(1); }
                    catch (Exception exception) when (StorageUnavailable(exception))
                    {
                        UseMemoryPreparation("The selected private scratch folder is unavailable.");
                        return false;
                    }
                    CheckPreparation(1, token);
                    PrepareProtection(1, token);
                    // A set guard means protection was captured at an ancestor rather than at the
                    // custom folder itself. The custom folder is then abandoned: its protection,
                    // witness and scratch are dropped and false is returned, so the default path
                    // is used instead.
                    if (!_ancestorGuard[1])
                    {
                        RequireSamePrivateRoot(_scratch, _protection[1]!);
                        return true;
                    }
                    DisposePreparedOnWorker(Interlocked.Exchange(ref _protection[1], null));
                    _ancestorGuard[1] = false;
                    _privateWitnesses[1] = null!;
                    DisposePreparedOnWorker(Interlocked.Exchange(ref _scratch, null));
                    return false;
                }, cancellation).ConfigureAwait(false);
                if (customUsable)
                {
                    var defaultDevice = PathUtil.GetDeviceKey(defaultPath);
                    deviceChanged?.Invoke(defaultDevice);
                    await AnalysisIo.Run(_services.Io, defaultDevice, token =>
                    {
                        CheckPreparation(3, token);
                        // A missing default folder needs no protection. Any other attribute
                        // failure propagates out of the run.
                        try { File.GetAttributes(defaultPath); }
                        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return true; }
                        PrepareProtection(3, token);
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    return;
                }
            }
            _privatePaths[1] = defaultPath;
        }
        var deviceKey = PathUtil.GetDeviceKey(defaultPath);
        deviceChanged?.Invoke(deviceKey);
        await AnalysisIo.Run(_services.Io, deviceKey, token =>
        {
            CheckPreparation(1, token);
            // Scratch is opened only when no memory fallback has been recorded.
            // `PrepareProtection` still runs, so the protection root is captured either way.
            if (MemoryPreparationNotice is null)
            {
                try { _scratch = OpenShared(1); }
                catch (Exception exception) when (StorageUnavailable(exception)) { UseMemoryPreparation("Secure private storage is unavailable."); }
            }
            CheckPreparation(1, token);
            PrepareProtection(1, token);
            // The identity match is only possible when protection sits on the scratch folder
            // itself. With an ancestor guard, `Start` instead marks the root as needing disjoint
            // sources.
            if (_scratch is not null && !_ancestorGuard[1]) RequireSamePrivateRoot(_scratch, _protection[1]!);
            return true;
        }, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Called before and after each blocking step. Cancellation, a stopped I/O service and an
    /// unavailable device for the path at this index each end preparation with a distinct
    /// exception.
    /// </summary>
    private void CheckPreparation(int index, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (_services.Io.IsStopped) throw new OperationCanceledException("Analysis preparation I/O has stopped.");
        if (_services.Io.GetHealth(PathUtil.GetDeviceKey(_privatePaths[index])) == DeviceHealth.Unavailable)
            throw new AnalysisDeviceUnavailableException();
    }

    /// <summary>
    /// Walks from the path toward its ancestors and stops at the first level that opens as a
    /// directory backend. It tries at most 257 levels, depth 0 through 256. Example: if
    /// `…\b\scratch` cannot be opened but `…\b` can, depth is 1, so the ancestor guard is set.
    /// Every level that fails records a memory fallback first. Reaching a path with no parent
    /// throws.
    /// </summary>
    private void PrepareProtection(int index, CancellationToken cancellation)
    {
        var path = _privatePaths[index];
        for (var depth = 0; depth <= 256; depth++)
        {
            CheckPreparation(index, cancellation);
            IAnalysisBackend? backend = null;
            try { backend = PrepareRoot(path); }
            catch (Exception exception) when (StorageUnavailable(exception)) { }
            if (backend is not null)
            {
                // Re-checks after the open so the new backend is disposed, not leaked, when
                // cancellation or device loss arrived during the open.
                try { CheckPreparation(index, cancellation); }
                catch
                {
                    DisposePreparedOnWorker(backend);
                    throw;
                }
                if (backend.RootEntry.Kind == AnalysisKind.Directory)
                {
                    _protection[index] = backend;
                    _ancestorGuard[index] = depth > 0;
                    // The witness keeps the root together with the kind and object identity
                    // observed right now, so the same native object can be recognised later.
                    _privateWitnesses[index] = backend.Root with { Kind = backend.RootEntry.Kind, ObservedObjectIdentity = backend.RootEntry.Identity };
                    return;
                }
                DisposePreparedOnWorker(backend);
            }
            UseMemoryPreparation("Secure private storage is unavailable.");
            path = Path.GetDirectoryName(path) ?? throw new IOException("A native private-state boundary could not be captured.");
        }
        throw new IOException("The native private-state boundary exceeds the preparation depth limit.");
    }

    /// <summary>
    /// Throws when the opened private directory and the protection backend resolve to different
    /// native objects.
    /// </summary>
    internal static void RequireSamePrivateRoot(AnalysisPrivateDirectory directory, IAnalysisBackend protection)
    {
        if (!directory.MatchesRoot(protection)) throw new IOException("The private directory and its exclusion root identify different native objects.");
    }

    internal AnalysisSession Start(IReadOnlyList<IAnalysisBackend> sources, IProgress<AnalysisProgress>? progress = null, AnalysisComponentPreset components = AnalysisComponentPreset.IdenticalContent, ImmutableArray<AnalysisFolderExclusion> exclusions = default) =>
        Start(sources, progress, components, null, exclusions);

    /// <summary>
    /// Fast NTFS discovery is refused for portable use, memory fallback, or non-indexed
    /// preparation. Otherwise it runs on the selection's device worker.
    /// </summary>
    internal Task<WindowsAnalysisBackend.NtfsScan> PrepareNtfsAsync(string selection, nint owner, CancellationToken cancellation)
    {
        if (!_indexedStorage || MemoryPreparationNotice is not null || _services.Paths.IsPortable)
            throw new NotSupportedException("Fast NTFS analysis requires installed LanteZo and verified private scratch. Use standard analysis here.");
        return AnalysisIo.Run(_services.Io, PathUtil.GetDeviceKey(selection), token =>
            WindowsAnalysisBackend.PrepareNtfsDiscovery(selection, _services.Paths.IsPortable, _services.Paths.ElevationExchangeDirectory, owner, token), cancellation);
    }

    internal AnalysisSession StartNtfs(WindowsAnalysisBackend.NtfsScan scan, IProgress<AnalysisProgress> progress, AnalysisComponentPreset components) =>
        Start([scan.Source], progress, components, scan, default);

    /// <summary>
    /// Validates and starts under `_gate`. It refuses after close, after an earlier session or
    /// import, for fewer than 1 or more than 32 sources, and when admission refuses. Protection
    /// roots and scratch are passed as factories, so ownership moves only when the coordinator
    /// invokes them.
    /// </summary>
    private AnalysisSession Start(IReadOnlyList<IAnalysisBackend> sources, IProgress<AnalysisProgress>? progress, AnalysisComponentPreset components, IAnalysisNtfsScan? ntfs, ImmutableArray<AnalysisFolderExclusion> exclusions)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_close is not null, this);
            if (_session is not null || _importStarted) throw new InvalidOperationException("This indexed preparation already owns an acquisition or inventory load.");
            if (sources.Count is < 1 or > 32) throw new ArgumentException("Choose between one and 32 prepared roots.", nameof(sources));
            var refusal = AnalysisAdmission.Refusal();
            if (refusal is not null) throw new InvalidOperationException(refusal);
            // Reopen locations are captured only for non-NTFS sources. `ExecuteDuplicateReadAsync`
            // later copies them from `_runtimeLocations`.
            var locations = ntfs is not null ? [] : sources.Select(RuntimeReopenLocator).ToArray();
            var protection = ImmutableArray.ToImmutableArray(Enumerable.Range(0, _protection.Length).Where(index => _protection[index] is not null)
                .Select(index => new AnalysisPrivateRoot(PathUtil.GetDeviceKey(_privatePaths[index]), () => TakeProtection(index))
                { RequiresDisjointSource = _ancestorGuard[index] }));
            var options = new AnalysisStorageOptions(PathUtil.GetDeviceKey(_privatePaths[1]), () => Share(1, Interlocked.Exchange(ref _scratch, null) ?? throw new IOException("Private scratch ownership has already transferred.")), protection, 4096)
            {
                // The profile quota is offered only for indexed storage without a memory fallback.
                // In every other case the session is told to run memory-only.
                CreateProfileQuota = _indexedStorage && MemoryPreparationNotice is null ? OpenProfileQuota : null,
                ProfileDeviceKey = PathUtil.GetDeviceKey(_privatePaths[0]),
                AllowMemoryFallback = true,
                MemoryOnly = !_indexedStorage || MemoryPreparationNotice is not null
            };
            var coordinator = new AnalysisCoordinator(_services.Io, ProfileIdentity);
            // This check runs before any session is created, so a refused NTFS start leaves no
            // session behind.
            if (ntfs is not null && _rescanPredecessor is not null) throw new InvalidOperationException("Fast NTFS analysis requires a new, explicitly approved session.");
            _session = ntfs is null
                ? _rescanPredecessor is { } predecessor ? coordinator.Rescan(predecessor, sources, progress, components, options) : coordinator.Start(sources, progress, components, options, exclusions)
                : coordinator.StartNtfs(ntfs, options, progress, components);
            // A rescan predecessor is consumed by one start. A later start cannot reuse it.
            _rescanPredecessor = null;
            _runtimeLocations = locations;
            _runtimeComponents = components;
            // History capture is chained to this session at start, so `CloseAsync` can await it
            // even if no one else does.
            HistoryCompletion = CompleteHistoryAsync(_session);
            return _session;
        }
    }

    /// <summary>
    /// If the session completion faults, capture is skipped and the fault surfaces through
    /// `HistoryCompletion`.
    /// </summary>
    private async Task<AnalysisRollingCaptureOutcome> CompleteHistoryAsync(AnalysisSession session)
    {
        await session.Completion.ConfigureAwait(false);
        return await _services.AnalysisHistory.CaptureCompletedAsync(session).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the quota directory once, shares it, and opens the quota over it. If the open fails,
    /// the shared or borrowed directory is released before rethrowing.
    /// </summary>
    private AnalysisProfileQuota OpenProfileQuota()
    {
        var directory = Share(0, Interlocked.Exchange(ref _quotaDirectory, null) ?? throw new IOException("Private profile capacity ownership has already transferred."));
        try { return AnalysisProfileQuota.Open(_profile, directory); }
        catch { DisposePreparedOnWorker(directory); throw; }
    }

    /// <summary>
    /// Each analysis borrows the profile's private directory at this index (0 snapshots, 1 scratch)
    /// while another still holds it, and the one this preparation opened is closed; otherwise this
    /// one becomes the shared directory. So the directories are held once, not once per tab.
    /// </summary>
    private AnalysisPrivateDirectory Share(int index, AnalysisPrivateDirectory own)
    {
        // A directory that is already shared, such as one `OpenShared` borrowed, is returned
        // unchanged.
        if (own is AnalysisSharedPrivateDirectory) return own;
        var kept = _services.AnalysisProtection.SharedDirectories;
        lock (kept)
        {
            if (Borrow(index) is { } borrowed)
            {
                // If closing the redundant own directory fails, the borrowed reference is released
                // too, so neither is left held.
                try { DisposePreparedOnWorker(own); }
                catch { borrowed.Dispose(); throw; }
                return borrowed;
            }
            var shared = new AnalysisSharedPrivateDirectory(own);
            // The slot records the path as well, because `Borrow` reuses it only when the path
            // still matches.
            kept[index] = (_privatePaths[index], shared);
            return shared;
        }
    }

    /// <summary>The profile's shared directory at this index while an analysis holds it, else a newly opened one.</summary>
    private AnalysisPrivateDirectory OpenShared(int index) => Borrow(index) ?? OpenDirectory(_privatePaths[index]);

    /// <summary>
    /// Takes the same lock as `Share`. It returns a retained reference only when the slot exists
    /// and holds this index's path under `SafetyComparer`, and null otherwise.
    /// </summary>
    private AnalysisSharedPrivateDirectory? Borrow(int index)
    {
        var kept = _services.AnalysisProtection.SharedDirectories;
        lock (kept)
            return index < kept.Length && kept[index] is { } held && PathUtil.SafetyComparer.Equals(held.Path, _privatePaths[index])
                ? held.Directory.BorrowRetained() : null;
    }

    private IAnalysisBackend TakeProtection(int index) =>
        Interlocked.Exchange(ref _protection[index], null) ?? throw new IOException("Private exclusion ownership has already transferred.");

    private static IAnalysisBackend PrepareRoot(string path) =>
        OperatingSystem.IsWindows() ? new WindowsAnalysisBackend(path) : new UnixAnalysisBackend(path);

    private static AnalysisPrivateDirectory OpenDirectory(string path)
    {
        // The directory is opened by parent and name. A path with no parent throws instead.
        var parent = Path.GetDirectoryName(path) ?? throw new IOException("The private profile parent is unavailable.");
        return OperatingSystem.IsWindows()
            ? new WindowsAnalysisPrivateDirectory(parent, Path.GetFileName(path))
            : new UnixAnalysisPrivateDirectory(parent, Path.GetFileName(path));
    }

    /// <summary>
    /// Idempotent: the first caller creates `_close` under `_gate`, and later callers get the same
    /// task. Closing runs outside the lock. `RunContinuationsAsynchronously` keeps awaiters'
    /// continuations off the thread that completes the close.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (_close is not null) return new ValueTask(_close);
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _close = completion.Task;
        }
        _ = CompleteCloseAsync(completion);
        return new ValueTask(completion.Task);
    }

    private async Task CompleteCloseAsync(TaskCompletionSource completion)
    {
        try
        {
            await CloseAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Each step runs even when an earlier one failed. Every failure goes through
    /// `PreserveCloseFailure` with the earlier one, and the kept failure is rethrown at the end
    /// with its original stack. The session is stopped before its completion and history are
    /// awaited, and disposed only after both.
    /// </summary>
    private async Task CloseAsync()
    {
        Exception? failure = null;
        try { await _imports.CloseAsync().ConfigureAwait(false); }
        catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
        try { await CloseRuntimeChangeHintsAsync().ConfigureAwait(false); }
        catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
        if (_session is { } session)
        {
            try { session.Stop(); } catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
            try { await session.Completion.ConfigureAwait(false); } catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
            try { await HistoryCompletion.ConfigureAwait(false); } catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
            if (_services.AnalysisHistory.UnconfirmedClose is { } historyFailure) failure = AnalysisViewWork.PreserveCloseFailure(failure, historyFailure);
            try { session.Dispose(); } catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
            try { await session.DatasetCloseCompletion.ConfigureAwait(false); } catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
            if (session.SourceCloseFailures != 0) failure = AnalysisViewWork.PreserveCloseFailure(failure, new AnalysisCloseUnconfirmedException(new IOException("Captured analysis sources reported unconfirmed closure.")));
        }
        // Only protections never taken by a session are still held here. The others were exchanged
        // to null by `TakeProtection`.
        for (var index = 0; index < _protection.Length; index++)
        {
            var protection = Interlocked.Exchange(ref _protection[index], null);
            if (protection is not null)
            {
                try { await AnalysisIo.ReleaseAsync(_services.Io, protection).ConfigureAwait(false); }
                catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
            }
        }
        try { await CloseUnusedStorageAsync().ConfigureAwait(false); }
        catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Releases scratch and quota directories that no session took, each on its own device. Both
    /// are attempted even if the first fails.
    /// </summary>
    private async Task CloseUnusedStorageAsync()
    {
        Exception? failure = null;
        if (Interlocked.Exchange(ref _scratch, null) is { } scratch)
        {
            try { await AnalysisIo.ReleaseAsync(_services.Io, PathUtil.GetDeviceKey(_privatePaths[1]), scratch).ConfigureAwait(false); }
            catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
        }
        if (Interlocked.Exchange(ref _quotaDirectory, null) is { } quota)
        {
            try { await AnalysisIo.ReleaseAsync(_services.Io, PathUtil.GetDeviceKey(_privatePaths[0]), quota).ConfigureAwait(false); }
            catch (Exception exception) { failure = AnalysisViewWork.PreserveCloseFailure(failure, exception); }
        }
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Reviewed reads need Windows, a rescan context, and imports with no unconfirmed close. Once
    /// `_imports` records an unconfirmed close, this stays false.
    /// </summary>
    internal bool CanReviewContentReads => OperatingSystem.IsWindows() && HasRuntimeRescanContext && !_imports.HasUnconfirmedClose;

    private static void RequireLiveDuplicateRevision(AnalysisOrigin origin, AnalysisPhase phase, AnalysisTaint taint)
    {
        // Only a finished, ordinary, live observation qualifies. Any other origin, phase or taint
        // throws.
        if (origin != AnalysisOrigin.Live || phase != AnalysisPhase.Succeeded || taint != AnalysisTaint.Ordinary)
            throw new NotSupportedException("Read review requires a finished, ordinary live observation.");
    }

    /// <summary>
    /// Turns eligible estimate rows into read items while charging each against a retained-byte
    /// budget. The root id lookup throws for an id not in `roots`. A path whose returned id
    /// differs, an unresolved target, or a repeated target identity counts as refused instead.
    /// </summary>
    private async Task<AnalysisDuplicateReadPlan> BuildReadPlanAsync(AnalysisSession session, AnalysisDuplicateEstimate estimate, ImmutableArray<RootBinding> roots, Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readPath, Func<string, CancellationToken, Task<AnalysisObjectMetadata>> readObject, CancellationToken cancellation)
    {
        var active = roots.ToDictionary(root => root.Id, StringComparer.Ordinal);
        var items = ImmutableArray.CreateBuilder<AnalysisPrimaryReadItem>();
        var distinct = new HashSet<string>(StringComparer.Ordinal);
        // Parent directory reads are cached for the whole plan, so rows in one folder read each
        // parent only once.
        var cachedDirectories = new Dictionary<ulong, AnalysisPathMetadata>();
        long retainedBytes = 0;
        int refused = 0;
        foreach (var row in estimate.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            if (row.State != AnalysisDuplicateCandidateState.Eligible) continue;
            var root = active[row.RootId];
            var path = await readPath(row.PathId, cancellation).ConfigureAwait(false);
            var item = path.Id == row.PathId ? await ReadPrimaryTargetAsync(root, path, async (parentId, cancellation) =>
            {
                if (cachedDirectories.TryGetValue(parentId, out var cached)) return cached;
                var parent = await readPath(parentId, cancellation).ConfigureAwait(false);
                cachedDirectories[parentId] = parent;
                return parent;
            }, readObject, cancellation).ConfigureAwait(false) : null;
            if (item is null || !distinct.Add(item.Target.Identity)) { refused++; continue; }
            // Text is charged at 2 bytes per character, plus 512 per item and 64 per parent.
            // Example: path 10, identity 20, version 8, and one parent with name 5 and identity 20
            // give 512+20+40+16+(64+10+40) = 702 bytes.
            retainedBytes += 512 + item.RelativePath.Length * 2L + item.Target.Identity.Length * 2L + item.Target.Version.Length * 2L + item.Target.Parents.Sum(part => 64 + part.Name.Length * 2L + part.Identity.Length * 2L);
            // Exceeding the budget rejects the whole plan rather than truncating it.
            if (retainedBytes > AnalysisDuplicateReadContract.MaximumRetainedBytes)
                throw new InvalidOperationException("This primary selection exceeds the finite reviewed-read budget.");
            items.Add(item);
        }
        // The runtime is re-checked after the awaits, so a plan is never built for a session
        // replaced meanwhile.
        lock (_gate) RequirePrimaryReadRuntime(session);
        return new AnalysisDuplicateReadPlan(estimate.Identity, items.ToImmutable(), refused, (scope, token) => ExecuteDuplicateReadAsync(
            session, estimate.Identity, scope, token));
    }

    /// <summary>
    /// Callers hold `_gate`. Throws after close, when reviews are unavailable, or when `_session`
    /// is no longer this session.
    /// </summary>
    private void RequirePrimaryReadRuntime(AnalysisSession session)
    {
        ObjectDisposedException.ThrowIf(_close is not null, this);
        if (!CanReviewContentReads || !ReferenceEquals(_session, session))
            throw new InvalidOperationException("The live analysis changed. Open the read from the current result.");
    }

    /// <summary>
    /// Reads each scoped file's primary content once, in the scope's order, through a freshly
    /// reopened source bound to the reviewed root, and digests it. A file whose read fails keeps
    /// the state its failure maps to; a failure that maps to none ends the read. The runtime is
    /// checked again before each file and on the worker just before its bytes are read.
    /// </summary>
    private async Task<AnalysisDuplicateReadResult> ExecuteDuplicateReadAsync(AnalysisSession session, SessionIdentity identity, AnalysisDuplicateReadScope? scope, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(scope);
        string[] locations;
        IDisposable lease;
        // Locations and the import lease are taken under the same lock as the check, so they
        // belong to the verified session. The lease is held until every row is done.
        lock (_gate)
        {
            RequirePrimaryReadRuntime(session);
            locations = (string[])_runtimeLocations.Clone();
            lease = _imports.Enter();
        }
        using (lease)
        {
            var rows = ImmutableArray.CreateBuilder<AnalysisDuplicateReadRow>(scope.Items.Length);
            foreach (var item in scope.Items)
            {
                cancellation.ThrowIfCancellationRequested();
                lock (_gate) RequirePrimaryReadRuntime(session);
                try
                {
                    var location = PrimaryRuntimeLocation(item.Root, locations);
                    var proof = await AnalysisIo.Run(_services.Io, PathUtil.GetDeviceKey(location), token =>
                    {
                        // On the worker, content is disposed before the source close, because
                        // `using` releases in reverse order.
                        var source = OpenPrimarySourceOnWorker(location, item.Root)(token);
                        using var sourceClose = new AnalysisWorkerClose(source);
                        using var content = OpenPrimaryContentOnWorker(source, item.Target)(token);
                        lock (_gate) RequirePrimaryReadRuntime(session);
                        return AnalysisPrimaryContentProof.Read(item.Target, content, token);
                    }, cancellation).ConfigureAwait(false);
                    rows.Add(new AnalysisDuplicateReadRow(item, AnalysisDuplicateReadState.Read, proof));
                }
                catch (Exception error) when (ClassifyDuplicateReadFailure(error) is { } state)
                { rows.Add(new AnalysisDuplicateReadRow(item, state)); }
                catch (Exception error) when (AnalysisCloseUnconfirmedException.IsPresent(error))
                { _imports.RecordUnconfirmedClose(error); throw; }
            }
            // A final check ensures no result is returned for a session replaced or closed while
            // the last file was read.
            lock (_gate) RequirePrimaryReadRuntime(session);
            return new AnalysisDuplicateReadResult(identity, rows.MoveToImmutable());
        }
    }

    /// <summary>
    /// Prepares without indexed storage. On macOS, when scratch protection sits at an ancestor, it
    /// re-captures protection on the scratch folder itself. It opens the folder and a root there,
    /// requires they match, swaps the root in, clears the guard, and disposes the old root. Any
    /// failure disposes the whole instance before rethrowing.
    /// </summary>
    internal static async Task<AnalysisIndexedAcquisition> PrepareExportAsync(AppServices services, CancellationToken cancellation)
    {
        var owner = await PrepareAsync(services, cancellation, indexedStorage: false).ConfigureAwait(false);
        try
        {
            if (OperatingSystem.IsMacOS() && owner._ancestorGuard[1]) await AnalysisIo.Run(services.Io, PathUtil.GetDeviceKey(owner._privatePaths[1]), token =>
            {
                owner.CheckPreparation(1, token);
                var directory = OpenDirectory(owner._privatePaths[1]);
                IAnalysisBackend desired = null!;
                IAnalysisBackend old = null!;
                try
                {
                    desired = PrepareRoot(owner._privatePaths[1]);
                    RequireSamePrivateRoot(directory, desired);
                    old = owner._protection[1]!;
                    owner._protection[1] = desired;
                    // Clearing `desired` after the swap stops the `finally` from disposing the
                    // root the owner now holds. The directory is only needed for the match and is
                    // always disposed.
                    desired = null!;
                    owner._ancestorGuard[1] = false;
                    if (old is not null) DisposePreparedOnWorker(old);
                }
                finally { try { if (desired is not null) DisposePreparedOnWorker(desired); } finally { DisposePreparedOnWorker(directory); } }
                return true;
            }, cancellation).ConfigureAwait(false);
            return owner;
        }
        catch
        {
            await owner.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each export gets a fresh `Guid`. The target file name comes from `InventoryName(name)`, and
    /// the dataset is written by the snapshot exporter.
    /// </summary>
    internal Task<AnalysisExportReceipt> ExportInventoryAsync(AnalysisSnapshot source, string folder, string name, CancellationToken cancellation) =>
        ExportCoreAsync(folder, InventoryName(name), (factory, devices) => AnalysisInventoryFormat.ExportSnapshotNewAsync(source, Guid.NewGuid(), _services.Io, devices, name, factory, cancellation), cancellation);

    internal Task<AnalysisExportReceipt> ExportInventoryAsync(AnalysisDatasetLease source, string folder, string name, CancellationToken cancellation) =>
        ExportCoreAsync(folder, InventoryName(name), (factory, devices) => source.ExportInventoryNewAsync(name, Guid.NewGuid(), devices, factory, cancellation), cancellation);
}
