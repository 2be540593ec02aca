/*
 * Rebuilds an analysis acquisition from the roots and component preset captured at runtime, and
 * resolves a selected entry to a branch. RebuildAsync copies that context under the gate, gets a
 * fresh acquisition from RefreshAsync, prepares one backend per location on that location's device
 * I/O, and then starts the acquisition with them. If a step fails, the prepared backends and the
 * new acquisition are released before the error is rethrown. ResolveBranchAsync reads from a
 * leased recorded dataset when the session has one, and otherwise from a live snapshot.
 */
namespace LanteZo.App.Services;

using System.Collections.Immutable;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Analysis;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
    public async Task<AnalysisIndexedAcquisition> RebuildAsync(
        CancellationToken cancellation,
        Action<string>? preparationDeviceChanged,
        IProgress<AnalysisProgress> progress)
    {
        string[] locations;
        AnalysisComponentPreset components;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_close is not null, this);
            if (!HasRuntimeRescanContext)
                throw new InvalidOperationException("Wait for the runtime acquisition and actual source closure.");
            // The locations are copied into an array inside the lock, so later changes to the
            // runtime context cannot alter the loop below.
            locations = _runtimeLocations.ToArray();
            components = _runtimeComponents;
        }

        var rescan = await RefreshAsync(this, cancellation, preparationDeviceChanged).ConfigureAwait(false);
        var backends = new List<IAnalysisBackend>();
        try
        {
            foreach (var location in locations)
            {
                cancellation.ThrowIfCancellationRequested();
                var device = PathUtil.GetDeviceKey(location);
                // The callback gets each device key before that root is prepared, so the caller
                // learns which device is being read next.
                preparationDeviceChanged?.Invoke(device);
                backends.Add(await AnalysisIo.Run(
                    _services.Io,
                    device,
                    _ => PrepareRoot(location),
                    cancellation).ConfigureAwait(false));
                cancellation.ThrowIfCancellationRequested();
            }

            rescan.Start(backends.ToArray(), progress, components, default);
            backends.Clear();
            return rescan;
        }
        catch (Exception)
        {
            // Releases run at the same time through the same I/O service, and the rescan is
            // disposed alongside them. The bare throw keeps the original exception.
            var cleanup = backends
                .Select(source => AnalysisIo.ReleaseAsync(_services.Io, source))
                .ToList();
            cleanup.Add(rescan.DisposeAsync().AsTask());
            await Task.WhenAll(cleanup).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<BranchSelection?> ResolveBranchAsync(
        AnalysisSession session,
        SessionIdentity expected,
        ulong selected,
        CancellationToken cancellation,
        bool includeFile,
        bool selectFolder)
    {
        cancellation.ThrowIfCancellationRequested();
        // A zero value is rejected as no selection before any lease or snapshot is taken.
        if (selected == 0)
            throw new InvalidOperationException("Choose an observed entry in the analysis.");
        if (session.DatasetDescriptor is not null)
        {
            // The lease is disposed only after the awaited branch selection, which reads paths
            // through it, has finished.
            await using var lease = await session.AcquireDatasetAsync(cancellation).ConfigureAwait(false) ??
                throw new InvalidOperationException("The completed recorded analysis is unavailable.");
            var completed = lease.Descriptor;
            return await SelectBranch(expected, selected, includeFile, selectFolder, cancellation)(
                    completed.Identity,
                    completed.Phase,
                    completed.Roots,
                    lease.ReadPathAsync)
                .ConfigureAwait(false);
        }

        // The snapshot stays held until selection completes, so identity, phase, roots and paths
        // all come from the same snapshot.
        using var snapshot = session.AcquireSnapshot();
        return await SelectBranch(expected, selected, includeFile, selectFolder, cancellation)(
            snapshot.Snapshot.Identity,
            snapshot.Snapshot.Phase,
            snapshot.Snapshot.Roots,
            ReadCompletedPath(snapshot.Snapshot)).ConfigureAwait(false);
    }
}
