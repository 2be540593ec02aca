/*
 * Builds content-read plans for duplicate review and reads one primary target. Each works from the
 * session's indexed dataset when it has a dataset descriptor, and from its snapshot otherwise, and
 * first requires a live duplicate revision. Session state is read under _gate, and the duplicate
 * plan holds an _imports entry for its whole run so unconfirmed source closes can be recorded.
 * RefreshAsync prepares a new acquisition from an earlier one and rejects it if any witness,
 * ancestor guard or profile differs. It then links the earlier session as the new one's rescan
 * predecessor.
 */
using System.Collections.Immutable;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
    public async Task<AnalysisDuplicateReadPlan> PrepareDuplicateReadPlanAsync(
        AnalysisSelection marks, CancellationToken cancellation)
    {
        AnalysisSession session;
        IDisposable imports;
        // The CanReviewContentReads check, the session capture and the import entry happen
        // together under _gate so they describe the same state. The awaited work after this runs
        // outside the lock.
        lock (_gate)
        {
            if (!CanReviewContentReads)
                throw new NotSupportedException("Content review requires a current, finished live NTFS analysis.");
            session = _session!;
            imports = _imports.Enter();
        }
        using (imports)
        {
            try
            {
                // With a dataset descriptor, duplicates are estimated through a dataset lease. A
                // null lease throws instead of falling back to the snapshot path below.
                if (session.DatasetDescriptor is not null)
                {
                    await using var lease = await session.AcquireDatasetAsync(cancellation).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("The finished indexed revision is unavailable.");
                    var descriptor = lease.Descriptor;
                    RequireLiveDuplicateRevision(descriptor.Origin, descriptor.Phase, descriptor.Taint);
                    var estimate = await lease.EstimateDuplicatesAsync(marks, cancellation).ConfigureAwait(false);
                    return await BuildReadPlanAsync(session, estimate, descriptor.Roots,
                        lease.ReadPathAsync, lease.ReadObjectAsync, cancellation).ConfigureAwait(false);
                }
                using var snapshotLease = session.AcquireSnapshot();
                var snapshot = snapshotLease.Snapshot;
                RequireLiveDuplicateRevision(snapshot.Origin, snapshot.Phase, snapshot.Taint);
                var preview = await AnalysisDuplicateEstimates.FromSnapshotAsync(snapshotLease, marks, cancellation)
                    .ConfigureAwait(false);
                // Plan building runs on the thread pool, and the using declaration keeps the
                // snapshot lease held until that awaited task finishes.
                return await Task.Run(() => BuildDuplicateReadPlanAsync(
                    session, preview, snapshot, cancellation), cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (AnalysisCloseUnconfirmedException.IsPresent(exception))
            {
                // Only exceptions carrying an unconfirmed close reach here; they are recorded on
                // the import tracker and rethrown unchanged.
                _imports.RecordUnconfirmedClose(exception);
                throw;
            }
        }
    }

    /// <summary>
    /// The dataset or snapshot must still have the identity the caller captured; otherwise
    /// AnalysisSourceChangedException is thrown before any content is read.
    /// </summary>
    private async Task<AnalysisPrimaryReadItem> PreparePrimaryReadTargetAsync(
        AnalysisSession session, SessionIdentity identity, ulong path, CancellationToken cancellation)
    {
        if (session.DatasetDescriptor is not null)
        {
            await using var lease = await session.AcquireDatasetAsync(cancellation).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The finished indexed revision is unavailable.");
            var descriptor = lease.Descriptor;
            if (descriptor.Identity != identity) throw new AnalysisSourceChangedException();
            RequireLiveDuplicateRevision(descriptor.Origin, descriptor.Phase, descriptor.Taint);
            return await ReadPrimaryContentAsync(
                lease.ReadPathAsync, path, descriptor.Roots, lease.ReadObjectAsync, cancellation)
                .ConfigureAwait(false);
        }
        using var snapshotLease = session.AcquireSnapshot();
        var snapshot = snapshotLease.Snapshot;
        if (snapshot.Identity != identity) throw new AnalysisSourceChangedException();
        RequireLiveDuplicateRevision(snapshot.Origin, snapshot.Phase, snapshot.Taint);
        // ReadSnapshotPrimaryContent is called here, and the delegate it returns is what Task.Run
        // executes.
        return await Task.Run(ReadSnapshotPrimaryContent(snapshot, path, cancellation), cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The earlier acquisition must be undisposed and live, and its session must have completed
    /// successfully with zero source close failures.
    /// </summary>
    public static async Task<AnalysisIndexedAcquisition> RefreshAsync(
        AnalysisIndexedAcquisition previous, CancellationToken cancellation,
        Action<string>? preparationDeviceChanged = null)
    {
        ArgumentNullException.ThrowIfNull(previous);
        cancellation.ThrowIfCancellationRequested();
        AnalysisSession predecessor;
        RootBinding[] witnesses;
        bool[] ancestors;
        string profile;
        bool profileAvailable;
        lock (previous._gate)
        {
            ObjectDisposedException.ThrowIf(previous._close is not null, previous);
            predecessor = previous._session
                ?? throw new InvalidOperationException("Only a live runtime acquisition can be refreshed.");
            if (!predecessor.Completion.IsCompletedSuccessfully ||
                predecessor.SourceCloseFailures != 0)
                throw new InvalidOperationException(
                    "Wait for actual source closure before refreshing.");
            // Copies are taken under the lock so the comparison after the await works on values
            // fixed at this point.
            witnesses = [.. previous._privateWitnesses];
            ancestors = [.. previous._ancestorGuard];
            profile = previous.ProfileIdentity;
            // profileAvailable is true when the earlier acquisition had no Profile.
            profileAvailable = previous.Profile is null;
        }

        // The final argument is true when _privatePaths entries 1 and 3 differ under
        // PathUtil.SafetyComparer.
        var preparedValue = await PrepareAsync(previous._services, cancellation,
            previous._indexedStorage, preparationDeviceChanged,
            !PathUtil.SafetyComparer.Equals(previous._privatePaths[1], previous._privatePaths[3])).ConfigureAwait(false);
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Preparation awaited outside the lock, so disposal of the earlier acquisition is
            // checked again here.
            lock (previous._gate)
                ObjectDisposedException.ThrowIf(previous._close is not null, previous);
            for (int i = 0; i < witnesses.Length; i++)
            {
                var retained = witnesses[i]; var current = preparedValue._privateWitnesses[i];
                // Only at index 3 may both witnesses be null; any other null retained identity or
                // null current witness throws.
                if (i == 3 && retained is null && current is null) continue;
                // Each field, including the observed object identity and the ancestor guard, must
                // match exactly or the refresh is refused.
                if (retained?.ObservedObjectIdentity is not { } identity ||
                    current is null || ancestors[i] != preparedValue._ancestorGuard[i] ||
                    current.Scheme != retained.Scheme ||
                    current.CanonicalLocator != retained.CanonicalLocator ||
                    current.SourceIdentity != retained.SourceIdentity ||
                    current.ObservedObjectIdentity != identity ||
                    current.Kind != retained.Kind || current.NameRules != retained.NameRules)
                    throw new InvalidOperationException(
                        "A private analysis boundary changed. Start a new analysis.");
            }
            // Example: if neither acquisition has a Profile, the earlier ProfileIdentity is stored
            // as _rescanProfileCorrelation; if only the new one has a Profile, the else branch
            // requires equal ProfileIdentity values.
            if (profileAvailable && preparedValue.Profile is null)
                preparedValue._rescanProfileCorrelation = profile;
            else if (preparedValue.ProfileIdentity != profile)
            {
                throw new InvalidOperationException(
                    "The private profile changed. Start a new analysis.");
            }
            preparedValue._rescanPredecessor = predecessor;
            return preparedValue;
        }
        catch
        {
            // Any failure after preparation, including cancellation, disposes the new acquisition
            // before rethrowing, so the caller never receives a partly checked one.
            await preparedValue.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
