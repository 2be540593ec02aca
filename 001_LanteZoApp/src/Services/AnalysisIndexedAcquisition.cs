/*
 * Prepares and owns the private storage behind an indexed analysis: a profile directory, a scratch
 * area and a history directory. Each is checked through AnalysisIo on its own device key, and a
 * storage failure turns into a bounded-memory notice instead of an error. PrepareAsync builds the
 * instance and disposes it if any step fails. Under _gate the instance tracks a live session and
 * its runtime locations; a branch refresh builds and starts a successor from them, and change
 * hints are started lazily from them. Comparison save, list, load and export calls each enter one
 * busy operation and open private directories only through verifying factories.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using System.Collections.Immutable;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
    private readonly AnalysisRootChangeHints _changeHints = new();
    private readonly CancellationTokenSource _changeHintLifetime = new();
    private Task? _changeHintSetup;
    /// <summary>
    /// Index of the last private path, the default scratch directory, so the per-path arrays sized
    /// Boundary + 1 have slots 0 to 3 matching _privatePaths.
    /// </summary>
    private const int DefaultScratchBoundary = 3;
    private readonly AppServices _services;
    private readonly bool _indexedStorage;
    private readonly string[] _privatePaths;
    private AnalysisPrivateDirectory? _scratch;
    private AnalysisPrivateDirectory? _quotaDirectory;
    /// <summary>
    /// Per-path slots that line up with _privatePaths; PrepareProtection fills slot 0 and slot 2
    /// during PrepareAsync, and RequireSamePrivateRoot compares opened directories against them.
    /// </summary>
    private readonly IAnalysisBackend?[] _protection = new IAnalysisBackend?[DefaultScratchBoundary + 1];
    /// <summary>
    /// When a slot is set, no root comparison is made for that path, and for slot 0 the profile is
    /// cleared to Guid.Empty.
    /// </summary>
    private readonly bool[] _ancestorGuard = new bool[DefaultScratchBoundary + 1];
    /// <summary>
    /// Guards _session, _close, _importStarted, _runtimeLocations and _changeHintSetup across
    /// threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly AnalysisViewWork _imports = new();
    private AnalysisSession? _session;
    private Task? _close;
    private bool _importStarted;
    /// <summary>
    /// Starts as an already completed null result, so awaiting it before any capture does not
    /// block.
    /// </summary>
    internal Task<AnalysisRollingCaptureOutcome?> HistoryCompletion { get; private set; }
        = Task.FromResult<AnalysisRollingCaptureOutcome?>(null);
    /// <summary>
    /// Random per-instance fallback identity: "ephemeral:" followed by the 32 hex digits of a new
    /// Guid, used by ProfileIdentity when no other identity exists.
    /// </summary>
    private readonly string _ephemeralProfile = "ephemeral:" + Guid.NewGuid().ToString("N");
    private Guid _profile;
    private readonly RootBinding?[] _privateWitnesses = new RootBinding?[DefaultScratchBoundary + 1];
    private AnalysisSession? _rescanPredecessor;
    private string[] _runtimeLocations = [];
    private string? _rescanProfileCorrelation;
    private AnalysisComponentPreset _runtimeComponents;

    private AnalysisIndexedAcquisition(
        AppServices services, bool indexedStorage, bool useConfiguredScratch)
    {
        _services = services;
        _indexedStorage = indexedStorage;
        // Slot order matters to every index used below: 0 snapshots/profile, 1 scratch (configured
        // or default), 2 history, 3 default scratch.
        _privatePaths =
        [
            services.Paths.AnalysisSnapshotsDirectory,
            useConfiguredScratch
                ? services.Paths.AnalysisScratchDirectory
                : services.Paths.DefaultAnalysisScratchDirectory,
            services.Paths.AnalysisHistoryDirectory,
            services.Paths.DefaultAnalysisScratchDirectory
        ];
        // A configured scratch that could not be selected records its own error as the memory
        // notice, so later fallbacks keep this first reason.
        if (useConfiguredScratch
            && services.Paths.AnalysisScratchSelectionError is { } configuredBoundaryError)
        {
            UseMemoryPreparation(configuredBoundaryError);
        }
    }

    /// <summary>
    /// Runs the preparation in order: profile directory (slot 0), scratch, history directory (slot
    /// 2), optional release of unused storage, then the native host profile. Each storage step runs
    /// through AnalysisIo on its path's device key, and preparationDeviceChanged is told each key
    /// before that step starts.
    /// </summary>
    internal static async Task<AnalysisIndexedAcquisition> PrepareAsync(
        AppServices services, CancellationToken cancellation = default,
        bool indexedStorage = true, Action<string>? preparationDeviceChanged = null,
        bool useConfiguredScratch = true)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Admission is checked before anything is created, so a refusal leaves nothing to dispose.
        if (AnalysisAdmission.Refusal() is { } refused) throw new InvalidOperationException(refused);
        cancellation.ThrowIfCancellationRequested();
        var owner = new AnalysisIndexedAcquisition(services, indexedStorage, useConfiguredScratch);
        try
        {
            preparationDeviceChanged?.Invoke(PathUtil.GetDeviceKey(owner._privatePaths[0]));
            await AnalysisIo.Run(services.Io,
                PathUtil.GetDeviceKey(owner._privatePaths[0]), token =>
            {
                owner.CheckPreparation(0, token);
                // Opening the shared directory or loading the profile may fail with a storage
                // error; that only sets the memory notice, and the profile stays Guid.Empty.
                try
                {
                    owner._quotaDirectory = owner.OpenShared(0);
                    using var store = new AnalysisPrivateInventoryStore(owner._quotaDirectory, true);
                    owner._profile = new AnalysisPrivateProfileState(store).LoadOrCreate(token);
                }
                catch (Exception error) when (StorageUnavailable(error))
                { owner.UseMemoryPreparation(); }
                owner.CheckPreparation(0, token);
                owner.PrepareProtection(0, token);
                // A guarded slot 0 drops the profile, which later makes comparison operations and
                // the host profile read unavailable.
                if (owner._ancestorGuard[0]) owner._profile = Guid.Empty;
                if (owner._quotaDirectory is { } directory && !owner._ancestorGuard[0])
                {
                    RequireSamePrivateRoot(directory, owner._protection[0]!);
                    // Reloading the profile after protection was prepared proves it did not change
                    // between the two reads; a different Guid fails preparation with an
                    // IOException.
                    if (owner._profile != Guid.Empty)
                    {
                        using var store = new AnalysisPrivateInventoryStore(directory, true);
                        if (new AnalysisPrivateProfileState(store).LoadOrCreate(token) != owner._profile)
                            throw new IOException("The private profile changed during indexed preparation.");
                    }
                }
                return true;
            }, cancellation).ConfigureAwait(false);

            // Scratch is prepared between the profile and history steps and reports its own device
            // changes.
            await owner.PrepareScratchAsync(cancellation, preparationDeviceChanged)
                .ConfigureAwait(false);
            preparationDeviceChanged?.Invoke(PathUtil.GetDeviceKey(owner._privatePaths[2]));
            await AnalysisIo.Run(services.Io, PathUtil.GetDeviceKey(owner._privatePaths[2]), token =>
            {
                owner.CheckPreparation(2, token);
                AnalysisPrivateDirectory? directory = null;
                try { directory = OpenDirectory(owner._privatePaths[2]); }
                catch (Exception error) when (StorageUnavailable(error))
                { owner.UseMemoryPreparation(); }
                try
                {
                    owner.PrepareProtection(2, token);
                    if (directory is not null && !owner._ancestorGuard[2])
                        RequireSamePrivateRoot(directory, owner._protection[2]!);
                }
                finally { if (directory is not null) DisposePreparedOnWorker(directory); }
                return true;
            }, cancellation).ConfigureAwait(false);
            // Without indexed storage, or once any fallback happened, CloseUnusedStorageAsync is
            // called before the instance is returned.
            if (!indexedStorage || owner.MemoryPreparationNotice is not null)
                await owner.CloseUnusedStorageAsync().ConfigureAwait(false);
            // The host profile is read only when a non-empty profile Guid survived preparation;
            // otherwise Profile stays null.
            if (owner._profile != Guid.Empty)
            {
                preparationDeviceChanged?.Invoke("analysis-host-context");
                owner.Profile = await AnalysisIo.Run(services.Io, "analysis-host-context",
                    _ => AnalysisNativeHostProfile.Read(owner._profile), cancellation)
                    .ConfigureAwait(false);
            }
            cancellation.ThrowIfCancellationRequested();
            return owner;
        }
        catch
        {
            // Any failure, including cancellation, disposes the partly prepared owner before the
            // original exception is rethrown.
            await owner.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// IO, invalid data, access and unsupported errors count as unavailable storage, unless an
    /// unconfirmed close appears anywhere in the error, which must still propagate.
    /// </summary>
    private static bool StorageUnavailable(Exception error) =>
        !AnalysisCloseUnconfirmedException.IsPresent(error)
        && (error is IOException or InvalidDataException or UnauthorizedAccessException
            or NotSupportedException);

    /// <summary>
    /// A disposal failure is rethrown as AnalysisCloseUnconfirmedException, so StorageUnavailable
    /// never treats it as a plain storage fallback.
    /// </summary>
    private static void DisposePreparedOnWorker(IDisposable source)
    {
        try { source.Dispose(); }
        catch (Exception error) when (error is not AnalysisCloseUnconfirmedException)
        { throw new AnalysisCloseUnconfirmedException(error); }
    }

    private void UseMemoryPreparation(
        string reason = "Secure private storage is unavailable.")
    {
        // The first reason wins: a later fallback keeps the existing notice, and the fixed
        // sentence is appended to the reason only once.
        MemoryPreparationNotice = MemoryPreparationNotice
            ?? string.Concat(reason, " Using bounded memory; existing private state was preserved.");
    }

    internal bool HasRuntimeBranchContext
    {
        // True only while the instance is open and the session finished successfully with zero
        // source close failures, has finished observations and has at least one runtime location.
        get { lock (_gate) return _close is null && _session is { Completion.IsCompletedSuccessfully: true,
            SourceCloseFailures: 0 } current && current.HasFinishedObservations
            && _runtimeLocations.Length > 0; }
    }

    /// <summary>
    /// Builds a successor instance through RefreshAsync and starts it on a single branch taken from
    /// the finished session, excluding what the session records for that branch.
    /// </summary>
    internal async Task<AnalysisIndexedAcquisition> BeginBranchRefreshAsync(
        SessionIdentity expected, ulong directory,
        IProgress<AnalysisProgress>? progress = null,
        CancellationToken cancellation = default,
        Action<string>? preparationDeviceChanged = null)
    {
        var runtime = await CaptureRuntimeBranchAsync(expected, directory, cancellation).ConfigureAwait(false);
        var next = await RefreshAsync(this, cancellation, preparationDeviceChanged).ConfigureAwait(false);
        // The successor is not linked as a rescan of this instance.
        next._rescanPredecessor = null;
        IAnalysisBackend? branch = null;
        try
        {
            branch = await OpenRuntimeBranchAsync(_services.Io, runtime.Location,
                runtime.Selection, cancellation, preparationDeviceChanged).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // If this instance started closing while the branch opened, the refresh fails and the
            // catch releases both the branch and the successor.
            lock (_gate) ObjectDisposedException.ThrowIf(_close is not null, this);
            next.Start([branch], progress, runtime.Components,
                runtime.Session.ExclusionsForBranch(runtime.RootIndex,
                    runtime.Selection.Children));
            // Start now owns the branch; clearing the local keeps the catch from releasing it a
            // second time.
            branch = null;
            return next;
        }
        catch (Exception failure)
        {
            List<Task> cleanup = [next.DisposeAsync().AsTask()];
            if (branch is not null) cleanup.Add(AnalysisIo.ReleaseAsync(_services.Io, branch));
            // Both cleanups run together. If one fails with an unconfirmed close, the original and
            // cleanup failures are thrown together in AnalysisCloseUnconfirmedException; after a
            // clean cleanup the original failure is rethrown.
            try { await Task.WhenAll(cleanup).ConfigureAwait(false); }
            catch (Exception cleanupFailure)
                when (AnalysisCloseUnconfirmedException.IsPresent(cleanupFailure))
            { throw new AnalysisCloseUnconfirmedException(new AggregateException(failure, cleanupFailure)); }
            throw;
        }
    }

    private async Task<RuntimeBranch> CaptureRuntimeBranchAsync(
        SessionIdentity expected, ulong path, CancellationToken cancellation,
        bool includeFile = false, bool selectFolder = false)
    {
        AnalysisSession session;
        string[] locations;
        AnalysisComponentPreset components;
        lock (_gate)
        {
            if (!HasRuntimeBranchContext)
                throw new InvalidOperationException(
                    "Wait for the live analysis and its source cleanup to finish.");
            session = _session!;
            // The session, a copy of the locations and the components are taken under one lock so
            // they belong to the same moment; the copy keeps later changes to the field out of
            // this refresh.
            locations = (string[])_runtimeLocations.Clone();
            components = _runtimeComponents!;
        }
        var branch = (await ResolveBranchAsync(session, expected, path,
            cancellation, includeFile, selectFolder).ConfigureAwait(false))!;
        // The resolved branch's root id picks which captured location to reopen.
        var rootIndex = RuntimeRootIndex(branch.Root, locations.Length);
        return new(session, components, branch, rootIndex, locations[rootIndex]);
    }

    private static int RuntimeRootIndex(RootBinding root, int count)
    {
        // The id must be a plain decimal from 1 to count that prints back unchanged. For example,
        // "2" with count 3 gives index 1, while "02" parses but fails the round trip, and "0"
        // fails the range check.
        if (!int.TryParse(root.Id, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var index)
            || index is < 1 || index > count
            || index.ToString(System.Globalization.CultureInfo.InvariantCulture) != root.Id)
            throw new NotSupportedException("The recorded folder has no verified runtime root.");
        return index - 1;
    }

    /// <summary>
    /// Reopens the captured root, checks it is the same source, and returns either that root or a
    /// child branch under it. The caller takes ownership of the returned backend.
    /// </summary>
    private static async Task<IAnalysisBackend> OpenRuntimeBranchAsync(
        DeviceIoScheduler io, string location, BranchSelection selection,
        CancellationToken cancellation, Action<string>? preparationDeviceChanged = null)
    {
        IAnalysisBackend? parent = null;
        IAnalysisBackend? branch = null;
        try
        {
            var device = PathUtil.GetDeviceKey(location);
            preparationDeviceChanged?.Invoke(device);
            parent = await AnalysisIo.Run(io, device,
                _ => PrepareRoot(location), cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // Any difference in assurance or identity fields between the reopened root and the
            // recorded selection is treated as a changed source.
            if (parent.Root.Assurance != IdentityAssurance.VerifiedNative
                || parent.Root.Scheme != selection.Root.Scheme
                || parent.Root.NameRules != selection.Root.NameRules
                || parent.Root.TraversalBoundary != selection.Root.TraversalBoundary
                || parent.Root.CanonicalLocator != selection.Root.CanonicalLocator
                || parent.Root.SourceIdentity != selection.Root.SourceIdentity)
                throw new AnalysisSourceChangedException();
            selection.RootComponent.RequireMatch(parent.RootEntry);
            // With no child path the root itself is the branch, and ownership moves from parent to
            // branch so only one is ever released.
            if (selection.Children.Length == 0)
            {
                branch = parent;
                parent = null;
            }
            else
            {
                // Copying parent to a local keeps the device-queue lambda bound to this backend,
                // even though parent is cleared below.
                var opened = parent;
                branch = await AnalysisIo.Run<IAnalysisBackend>(io, device, token => opened switch
                {
                    LanteZo.Platform.Windows.Analysis.WindowsAnalysisBackend windows
                        => windows.OpenBranch(selection.Children, token),
                    UnixAnalysisBackend unix
                        => unix.OpenBranch(selection.Children, token),
                    _ => throw new NotSupportedException(
                        "This source has no qualified branch refresh binding.")
                }, cancellation).ConfigureAwait(false);
                // The parent is cleared before its release so the catch cannot release it a second
                // time if this release throws.
                var discarded = parent;
                parent = null;
                await AnalysisIo.ReleaseAsync(io, discarded).ConfigureAwait(false);
            }
            cancellation.ThrowIfCancellationRequested();
            var result = branch;
            branch = null;
            return result;
        }
        catch (Exception failure)
        {
            // Only the backends still held locally are released here; any that were handed over
            // were already set to null.
            List<Task> cleanup = [];
            if (parent is not null) cleanup.Add(AnalysisIo.ReleaseAsync(io, parent));
            if (branch is not null) cleanup.Add(AnalysisIo.ReleaseAsync(io, branch));
            try { await Task.WhenAll(cleanup).ConfigureAwait(false); }
            catch (Exception cleanupFailure)
                when (AnalysisCloseUnconfirmedException.IsPresent(cleanupFailure))
            { throw new AnalysisCloseUnconfirmedException(new AggregateException(failure, cleanupFailure)); }
            throw;
        }
    }

    /// <summary>
    /// Returns a status text or null. With staleOnly it stays null until hints are ready and then
    /// reports only stale roots.
    /// </summary>
    internal string? ReadRuntimeChangeHints(bool staleOnly = false)
    {
        lock (_gate)
        {
            if (_close is not null || _session is not { Completion.IsCompletedSuccessfully: true,
                SourceCloseFailures: 0 } session || _runtimeLocations.Length == 0)
                return null;
            // Hint setup starts at most once, on the first successful call, using the locations
            // current at that moment.
            _changeHintSetup ??= StartRuntimeChangeHintsAsync(
                session, _runtimeLocations, _changeHintLifetime.Token);
            if (!_changeHintSetup.IsCompleted)
                return staleOnly ? null :
                    "Preparing direct change hints for the captured locations.";
            // A setup that faulted, for example on an unconfirmed close, leaves a fixed message
            // for every later call.
            if (_changeHintSetup.IsFaulted)
                return "Live change hints stopped because their source setup did not finish safely.";
            return staleOnly ? _changeHints.DescribeStale() : _changeHints.Describe();
        }
    }

    /// <summary>
    /// Reopens each captured root on its device and has the hint set watch it, or record why it
    /// cannot: a root that no longer matches its binding, or one whose check fails.
    /// </summary>
    private async Task StartRuntimeChangeHintsAsync(AnalysisSession session,
        IReadOnlyList<string> locations, CancellationToken cancellation)
    {
        // Yielding first returns control to ReadRuntimeChangeHints, which is still inside its
        // lock, before any root is reopened.
        await Task.Yield();
        foreach (var root in session.Roots)
        {
            // Cancellation and unconfirmed closes leave the loop, while other per-root errors only
            // mark that root as unverified and go on to the next.
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var location = locations[RuntimeRootIndex(root, locations.Count)];
                await AnalysisIo.Run(_services.Io, PathUtil.GetDeviceKey(location),
                    VerifyRoot(root, location), cancellation).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException
                && !AnalysisCloseUnconfirmedException.IsPresent(error))
            { _changeHints.Record(root.Label, AnalysisRootChangeHints.State.SourceUnverified); }
        }
    }

    /// <summary>
    /// Stops hint setup and releases the hint set and its token source.
    /// </summary>
    private async Task CloseRuntimeChangeHintsAsync()
    {
        // Cancelling first lets the setup loop stop before its next root, so awaiting it below
        // does not wait for every remaining root.
        _changeHintLifetime.Cancel();
        try { if (_changeHintSetup is { } setup) await setup.ConfigureAwait(false); }
        finally
        {
            try
            {
                // The hint set is disposed only after setup has settled, so no Record call runs
                // against a disposed set; when a setup ran, disposal goes to the thread pool.
                if (_changeHintSetup is null) _changeHints.Dispose();
                else await Task.Run(_changeHints.Dispose).ConfigureAwait(false);
            }
            finally { _changeHintLifetime.Dispose(); }
        }
    }

    /// <summary>
    /// Admits one comparison operation per instance and returns the busy token from _imports, to be
    /// disposed when the operation ends.
    /// </summary>
    private IDisposable BeginComparisonOperation(bool scratch)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_close is not null, this);
            // An instance with a session, or one that already started an import, refuses; this
            // code sets _importStarted and does not clear it.
            if (_session is not null || _importStarted)
                throw new InvalidOperationException(
                    "This preparation already owns an acquisition or inventory operation.");
            if (AnalysisAdmission.Refusal() is { } refused)
                throw new InvalidOperationException(refused);
            // Every comparison needs a prepared profile and host profile, with no memory fallback;
            // operations that take scratch also need indexed storage.
            if (MemoryPreparationNotice is not null || _profile == Guid.Empty
                || Profile is null || scratch && !_indexedStorage)
                throw new NotSupportedException(
                    "Secure private profile storage and scratch capacity are required for "
                        + "this comparison operation.");
            var busy = _imports.Enter();
            _importStarted = true;
            return busy;
        }
    }

    /// <summary>
    /// Opens the profile directory and returns it only if it matches the protection prepared for
    /// slot 0; otherwise the directory is disposed and the error thrown.
    /// </summary>
    private AnalysisPrivateDirectory OpenComparisonDirectory(CancellationToken cancellation)
    {
        CheckPreparation(0, cancellation);
        var directory = OpenShared(0);
        try
        {
            RequireSamePrivateRoot(directory,
                _protection[0] ?? throw new IOException(
                    "The prepared private profile is unavailable."));
            return directory;
        }
        catch { DisposePreparedOnWorker(directory); throw; }
    }

    private AnalysisPrivateDirectory TakeComparisonScratch(CancellationToken cancellation)
    {
        CheckPreparation(0, cancellation);
        CheckPreparation(1, cancellation);
        // The scratch directory is handed over once through an atomic swap; a second take finds
        // null and throws.
        return Share(1, Interlocked.Exchange(ref _scratch, null)
            ?? throw new IOException("Private scratch ownership has already transferred."));
    }

    internal async Task<AnalysisComparisonReceipt> SaveComparisonAsync(
        AnalysisCapturedIndexedComparisonBundle captured, string name,
        CancellationToken cancellation)
    {
        // The busy token is held until the save finishes, and the directory factory checks the
        // profile root on each call.
        using var busy = BeginComparisonOperation(false);
        return await captured.SaveNamedNewAsync(name,
            PathUtil.GetDeviceKey(_privatePaths[0]),
            () => OpenComparisonDirectory(cancellation), cancellation)
            .ConfigureAwait(false);
    }

    internal async Task<ImmutableArray<string>> ReadComparisonNamesAsync(CancellationToken cancellation)
    {
        using var busy = BeginComparisonOperation(false);
        return await AnalysisIo.Run(_services.Io,
            PathUtil.GetDeviceKey(_privatePaths[0]), token =>
            {
                using var source = new AnalysisPrivateInventoryStore(
                    OpenComparisonDirectory(token), false);
                return source.ComparisonNames(token);
            }, cancellation).ConfigureAwait(false);
    }

    internal async Task<AnalysisSavedIndexedComparison> LoadSavedComparisonAsync(
        string name, CancellationToken cancellation)
    {
        // The name is validated before the busy token is taken, so a bad name does not use up this
        // instance's single operation.
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        using var busy = BeginComparisonOperation(true);
        // Device keys in order scratch, then profile, for the reader's scratch and quota work.
        var devices = new AnalysisIoDevices(
            PathUtil.GetDeviceKey(_privatePaths[1]),
            PathUtil.GetDeviceKey(_privatePaths[0]));
        return await AnalysisComparisonFormat.ReadPrivateIndexedAsync(
            _services.Io, devices, PathUtil.GetDeviceKey(_privatePaths[0]), name,
            () => TakeComparisonScratch(cancellation), OpenProfileQuota,
            () => OpenComparisonDirectory(cancellation), cancellation).ConfigureAwait(false);
    }

    internal async Task<AnalysisSavedIndexedComparison> LoadExternalComparisonAsync(
        string path, CancellationToken cancellation)
    {
        // The chosen path is validated first, and its own device key is used for reading the
        // external file.
        AnalysisInventoryInput.ValidateChosenPath(path, true);
        using var busy = BeginComparisonOperation(true);
        var devices = new AnalysisIoDevices(
            PathUtil.GetDeviceKey(_privatePaths[1]), PathUtil.GetDeviceKey(_privatePaths[0]));
        return await AnalysisComparisonFormat.ReadExternalIndexedAsync(
            _services.Io, devices, PathUtil.GetDeviceKey(path),
            () => TakeComparisonScratch(cancellation), OpenProfileQuota,
            () => OperatingSystem.IsWindows()
                ? LanteZo.Platform.Windows.WindowsAnalysisPrivateDirectory.OpenChosenComparison(path)
                : UnixAnalysisPrivateDirectory.OpenChosenComparison(path),
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Export shares ExportCoreAsync with the other exports and passes the captured bundle's
    /// ExportNewAsync as the writer.
    /// </summary>
    internal Task<AnalysisExportReceipt> ExportComparisonAsync(
        AnalysisCapturedIndexedComparisonBundle captured, string folder, string name,
        CancellationToken cancellation) => ExportCoreAsync(folder, name,
        (factory, devices) => captured.ExportNewAsync(name, devices, factory, false, cancellation),
        cancellation);

    internal bool IndexedStorage => _indexedStorage;
    internal AnalysisHostProfileIdentity? Profile { get; private set; }
    /// <summary>
    /// Prefers the rescan correlation, then the host profile text, and falls back to this
    /// instance's ephemeral id, so the result is never null.
    /// </summary>
    internal string? ProfileIdentity =>
        _rescanProfileCorrelation ?? Profile?.ToString() ?? _ephemeralProfile;
    internal string? MemoryPreparationNotice { get; private set; }
}
