using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>One scanner-owned fact awaiting append to the analysis store.</summary>
/// <param name="Entry">The complete observed metadata.</param>
/// <param name="Parent">The durable parent identifier; a root uses zero.</param>
/// <param name="RootId">The immutable root owning this value.</param>
/// <param name="Basis">The traversal generation proving membership in the root.</param>
/// <param name="DirectoryAllocation">Whether <paramref name="Entry"/>'s allocation is the directory's own
/// immediate allocation rather than an accumulated value.</param>
public sealed record AnalysisObservationItem(AnalysisEntry Entry, ulong Parent, string RootId, string Basis, bool DirectoryAllocation = false);

/// <summary>Accepts bounded captured batches before the archive is committed.</summary>
/// <remarks>
/// Pending batches are reserved against a shared, bounded producer budget so not-yet-appended
/// records cannot accumulate without limit.
/// </remarks>
public sealed class AnalysisObservationWriter : IAsyncDisposable
{
    private readonly AnalysisOwnedDatasetIo<Owner> _owned;
    private readonly LanteZo.Core.Threading.DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;
    private readonly AnalysisTaint _taint;
    // Read by RequestStop from other threads and cleared on disposal.
    private AnalysisObservationCapture? _stopTarget;

    internal AnalysisScratchBudget ScratchReservations { get; }

    /// <summary>
    /// The capture is published as the stop target at construction, so RequestStop reaches it
    /// before any turn has run. The scratch budget comes from the workspace this writer owns.
    /// </summary>
    private AnalysisObservationWriter(Owner owner, LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices device, AnalysisTaint taint)
    {
        _io = io;
        _device = device;
        _taint = taint;
        _owned = new AnalysisOwnedDatasetIo<Owner>(owner, io, device);
        _stopTarget = owner.Capture;
        ScratchReservations = owner.Workspace.ReservationBudget;
    }

    /// <summary>Requests cooperative termination of the scan this capture feeds.</summary>
    /// <remarks>
    /// Delegates to the capture this writer was created with. Does nothing once the writer has been disposed.
    /// </remarks>
    public void RequestStop()
    {
        Volatile.Read(in _stopTarget)?.RequestStop();
    }

    /// <summary>
    /// This behaves like the public overload but passes the issue code to the capture. It does
    /// nothing once disposal has cleared the stop target.
    /// </summary>
    internal void RequestStop(string issueCode)
    {
        Volatile.Read(in _stopTarget)?.RequestStop(issueCode);
    }

    /// <summary>
    /// Progress is recorded and published in the same owned turn. The bool result exists only
    /// because RunAsync requires a value.
    /// </summary>
    internal Task PublishEnumerationAsync(AnalysisEnumerationProgress progress, CancellationToken cancellation)
    {
        return _owned.RunAsync<bool>(
            (owner, token) =>
            {
                owner.Capture.Enumeration(progress, token);
                owner.Capture.Publish(token);
                return true;
            }, cancellation);
    }

    /// <summary>Creates a capture owning one durable private directory across the device's I/O turns.</summary>
    /// <param name="io">The scheduler the capture turns are submitted through.</param>
    /// <param name="device">The device of analysis I/O requests.</param>
    /// <param name="createDirectory">Creates the directory.</param>
    /// <param name="acquisition">Identity of the traversal.</param>
    /// <param name="roots">Immutable roots declared by bindings.</param>
    /// <param name="policy">The capability policy under which observations are recorded.</param>
    /// <param name="cancellation">Observed while creating scratch workspace and properties.</param>
    /// <param name="createProfileQuota">Optionally creates the profile quota handed to the scratch workspace; it is disposed once the workspace exists or setup fails.</param>
    public static Task<AnalysisObservationWriter> CreateAsync(LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices device, Func<AnalysisPrivateDirectory> createDirectory, SessionIdentity acquisition, ImmutableArray<RootBinding> roots, ScanPolicy policy, CancellationToken cancellation = default, Func<AnalysisProfileQuota>? createProfileQuota = null)
        => CreateAsync(io, device, createDirectory, acquisition, roots, policy, AnalysisTaint.OrdinarySensitive, cancellation, createProfileQuota);

    internal static async Task<AnalysisObservationWriter> CreateAsync(LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices device, Func<AnalysisPrivateDirectory> createDirectory, SessionIdentity acquisition, ImmutableArray<RootBinding> roots, ScanPolicy policy, AnalysisTaint sourceTaint, CancellationToken cancellation, Func<AnalysisProfileQuota>? createProfileQuota = null)
    {
        ArgumentNullException.ThrowIfNull(createDirectory);
        // The header is built and validated before any directory or quota exists, so an invalid
        // header leaves nothing to release.
        var header = new AnalysisIndexedGraphHeader(acquisition, roots, policy, AnalysisPhase.Scanning, NamespaceCoverage.Partial, AnalysisFreshness.Observed, AnalysisOrigin.LiveSession, AnalysisPrivacy.Join(sourceTaint));
        header.Validate();
        // Allocate the directory and scratch workspace on the device's scheduled thread in one turn;
        // on failure everything this callback created is released there.
        var owner = await AnalysisIo.Run(io, device, (_) =>
        {
            AnalysisProfileQuota? quota = null;
            AnalysisPrivateDirectory? directory = null;
            AnalysisScratchWorkspace workspace;
            try
            {
                quota = createProfileQuota?.Invoke();
                directory = createDirectory();
                workspace = new AnalysisScratchWorkspace(directory, 4L * 1024 * 1024 * 1024, AnalysisScratchBudget.Shared, quota, (AnalysisResourceQuarantine?)null);
                // The quota is disposed as soon as the workspace has been built, as the public
                // overload documents.
                quota?.Dispose();
            }
            catch
            {
                // The nested finally disposes the quota even when disposing the directory throws.
                try { directory?.Dispose(); } finally { quota?.Dispose(); }
                throw;
            }
            try
            {
                // If the arena or the Owner fails, the arena is disposed and then the workspace,
                // so nothing created in this turn outlives the failure.
                var arena = workspace.CreateArena();
                try { return new Owner(workspace, new(arena, header)); }
                catch { arena.Dispose(); throw; }
            }
            catch { workspace.Dispose(); throw; }
        }, cancellation).ConfigureAwait(false);
        // If the writer cannot be constructed, the scratch already owned by the Owner is released
        // on the device.
        try { return new AnalysisObservationWriter(owner, io, device, header.Taint); }
        catch { await AnalysisIo.ReleaseScratchAsync(io, device, owner).ConfigureAwait(false); throw; }
    }

    /// <summary>Appends observations in request order and reports their durable IDs.</summary>
    public async Task<ImmutableArray<ulong>> AppendBatchAsync(ImmutableArray<AnalysisObservationItem> observations, CancellationToken cancellation = default)
    {
        // The batch is validated and sized before the cancellation check and the reservation, so a
        // malformed batch always throws an argument exception.
        var bytes = PayloadBytes(observations);
        cancellation.ThrowIfCancellationRequested();
        // The reservation is held until the request has either committed or terminated.
        using var pending = AnalysisPendingPayload.Writes.Acquire(bytes);
        // Detach before the turn: the device may begin after this caller observes cancellation,
        // so it must retain its own value.
        var batch = Detach(observations);
        // The caller's batch is no longer referenced.
        observations = default;
        // All appends and a single publish run in one owned turn. IDs are returned in the same
        // order as the batch.
        return await _owned.RunAsync((Owner owner, CancellationToken token) =>
        {
            try
            {
                var ids = ImmutableArray.CreateBuilder<ulong>(batch.Length);
                foreach (var observation in batch)
                {
                    ids.Add(owner.Capture.Append(observation.Entry, observation.Parent, observation.RootId, observation.Basis, observation.DirectoryAllocation, token));
                }
                owner.Capture.Publish(token);

                return ids.ToImmutable();
            }
            catch
            {
                // The transaction has failed; a terminated capture must not accept further work.
                owner.Capture.StopAccepting();
                throw;
            }
        }, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// A batch holds 1 to 512 rows and at most 256 KiB. Each row costs at least 512 bytes, so 512
    /// rows of that minimum total exactly 262144 bytes, which is still accepted.
    /// </summary>
    internal static long PayloadBytes(ImmutableArray<AnalysisObservationItem> observations)
    {
        if (observations.IsDefault ||
            observations.Length is < 1 or > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(observations));
        }
        var total = 0L;
        foreach (var item in observations)
        {
            // Required strings are checked here so that RecordBytes can read their lengths.
            if (item is not { Entry: { Name: not null, NameEncoding: not null, Version: not null } entry, RootId: not null, Basis: not null })
            {
                throw new ArgumentException("A captured batch row is incomplete.", nameof(observations));
            }
            // The limit is tested after every row, so an oversized batch fails at the first row
            // that crosses it.
            total = checked(total + RecordBytes(entry, item.RootId, item.Basis));
            if (total > 256L * 1024)
            {
                throw new ArgumentException("The captured batch exceeds its byte limit. Submit a smaller batch.", nameof(observations));
            }
        }
        return total;
    }

    /// <summary>
    /// Strings count 2 bytes per char and RawName 1 per element, plus 512 bytes of fixed overhead.
    /// For example, name 5, raw 5, version 4, encoding 5, root 3 and basis 2 give 512+10+5+8+10+6+4
    /// = 555. RelativeName and Ancestry are not counted because Detach clears them.
    /// </summary>
    internal static long RecordBytes(AnalysisEntry entry, string root, string basis)
        => 512L +
            (entry.Name.Length * 2L) +
            entry.RawName.Length +
            ((entry.Identity?.Length ?? 0) * 2L) +
            ((entry.Version?.Length ?? 0) * 2L) +
            (entry.NameEncoding.Length * 2L) +
            ((entry.IssueCode?.Length ?? 0) * 2L) +
            (root.Length * 2L) + (basis.Length * 2L) + AnalysisPendingPayload.ExtraBytes(entry);

    private static ImmutableArray<AnalysisObservationItem> Detach(ImmutableArray<AnalysisObservationItem> observations)
    {
        var result = ImmutableArray.CreateBuilder<AnalysisObservationItem>(observations.Length);
        foreach (var item in observations)
        {
            // The with-expressions build new records, so the stored rows carry an empty
            // RelativeName and no Ancestry, whatever the caller's entry held.
            result.Add(item with { Entry = item.Entry with { RelativeName = [], Ancestry = null } });
        }
        return result.ToImmutable();
    }


    /// <summary>Records a failed or unknown bounded region in the immutable observation archive.</summary>
    public Task RecordIssueAsync(string code, ulong? node = null, MeasurementState state = MeasurementState.Failed, string? root = null, CancellationToken cancellation = default)
        => _owned.RunAsync<bool>(
            (Owner owner, CancellationToken token) =>
            {
                owner.Capture.Issue(code, node, state, root, token);
                owner.Capture.Publish(token);
                return true;
            }, cancellation);

    internal Task<AnalysisSourceFrontier> CreateSourceFrontierAsync(AnalysisEntry root, RootBinding binding, ulong path, CancellationToken cancellation)
        => _owned.RunAsync<AnalysisSourceFrontier>((owner, _) =>
            AnalysisSourceFrontier.Create(owner.Workspace, _io, _device, root, binding, path),
            cancellation);

    /// <summary>
    /// This method is not async, so a store without the privileged-derived taint throws
    /// synchronously and nothing is scheduled.
    /// </summary>
    internal Task<AnalysisNtfsDiscovery> CreateNtfsDiscoveryAsync(UInt128 rootId, CancellationToken cancellation)
    {
        if (!_taint.HasFlag(AnalysisTaint.PrivilegedDerived))
        {
            throw new InvalidOperationException("An NTFS discovery index requires a privileged-derived analysis store.");
        }
        return _owned.RunAsync<AnalysisNtfsDiscovery>((owner, _) =>
            new AnalysisNtfsDiscovery(owner.Workspace, _io, _device, rootId),
            cancellation);
    }

    /// <summary>Seals the archive and hands it to a dataset, then disposes this writer.</summary>
    public async Task<AnalysisDataset> CompleteAsync(SessionIdentity identity, AnalysisPhase phase, NamespaceCoverage coverage, CancellationToken cancellation = default, AnalysisFreshness freshness = AnalysisFreshness.Observed)
    {
        var capture = await _owned.UseAsync(async owner =>
        {
            var completed = await owner.Capture.CompleteAsync(owner.Workspace, _io, _device, identity, phase, coverage, cancellation, freshness).ConfigureAwait(false);
            // If the dataset cannot be built, the completed scratch is released on the device
            // rather than leaked.
            try { return new AnalysisDataset(completed, _io, _device); }
            catch { await AnalysisIo.ReleaseScratchAsync(_io, _device, completed).ConfigureAwait(false); throw; }
        }).ConfigureAwait(false);
        try
        {
            // The writer is disposed only after the dataset exists. If disposal fails, the dataset
            // is disposed too and the caller receives neither.
            await DisposeAsync().ConfigureAwait(false);
            return capture;
        }
        catch
        {
            await capture.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        // The stop target is cleared before the owned state is disposed, so later RequestStop
        // calls never reach a disposed capture.
        Interlocked.Exchange(ref _stopTarget, null);
        return _owned.DisposeAsync();
    }

    private sealed class Owner(AnalysisScratchWorkspace workspace, AnalysisObservationCapture capture) : IAnalysisScratchOwned
    {
        internal readonly AnalysisScratchWorkspace Workspace = workspace;
        internal readonly AnalysisObservationCapture Capture = capture;

        /// <summary>
        /// The capture is disposed before the workspace it uses, and the workspace is disposed even
        /// when that throws.
        /// </summary>
        public void Dispose()
        {
            try { Capture.Dispose(); }
            finally { Workspace.Dispose(); }
        }
    }
}
