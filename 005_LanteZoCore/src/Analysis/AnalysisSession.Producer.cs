/*
 * Runs an analysis session's scan from admission to the published result. ProduceAsync orders the
 * steps: protect private-state roots, mark nested roots as covered, read volume capacities and
 * choose captured or in-memory storage. It then walks the NTFS volume or each root in turn through
 * WalkAsync. WalkAsync lists each folder a page at a time on the device's worker, records entries
 * through AppendAllAsync and turns entry states into issues through Observed. The phase, counters,
 * writer and root list are written under the _sync lock.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisSession
{
    /// <summary>
    /// The session's single worker. It takes one of the two process-wide scan turns, binds the
    /// private-state protections and the capture writer, walks every active root (or the approved
    /// NTFS volume), closes the sources and publishes the dataset. Whatever ends the walk, the
    /// sources are closed, the result is frozen and the turn is given back.
    /// </summary>
    private async Task ProduceAsync()
    {
        // Set only once WaitAsync returns, so a cancelled wait never leads to a release of a turn
        // it did not take.
        var admitted = false;
        try
        {
            await GlobalScans.WaitAsync(_cancel.Token).ConfigureAwait(false);
            admitted = true;
            // The result counts as observed only after the turn is held.
            lock (_sync) _freshness = AnalysisFreshness.Observed;
            Report();
            // Protection runs before coverage and walking, because both skip sources that
            // ProtectPrivateStateAsync marks unavailable.
            await ProtectPrivateStateAsync().ConfigureAwait(false);
            await ResolveRootCoverageAsync().ConfigureAwait(false);
            await ReadVolumeCapacitiesAsync().ConfigureAwait(false);
            // Storage that is not memory-only gets a capture writer. If CanUseMemory accepts the
            // creation error, the run falls back to memory; memory-only storage goes straight to
            // memory.
            if (_storage is not null && !_storage.MemoryOnly)
            {
                try
                {
                    var writer = await AnalysisObservationWriter.CreateAsync(_io, _storage.Devices, _storage.CreateDirectory,
                        _identity, _roots, _policy, SourceTaint, _cancel.Token, _storage.CreateProfileQuota).ConfigureAwait(false);
                    // Assigned under the lock because AppendAllAsync chooses between writer and
                    // in-memory store by whether this field is set.
                    lock (_sync) _writer = writer;
                }
                catch (Exception error) when (CanUseMemory(error))
                {
                    await SwitchToMemoryAsync().ConfigureAwait(false);
                }
            }
            else if (_storage is not null)
            {
                await SwitchToMemoryAsync().ConfigureAwait(false);
            }
            // An NTFS run walks only the first root through the volume reader. Otherwise roots are
            // walked in selection order, and a false from WalkAsync (observation limit) skips the
            // remaining roots.
            if (_ntfs is not null) await WalkNtfsAsync(_ntfs, _roots[0]).ConfigureAwait(false);
            else
                for (var i = 0; i < _sources.Length; i++)
                {
                    _cancel.Token.ThrowIfCancellationRequested();
                    if (!await WalkAsync(i).ConfigureAwait(false)) break;
                }
            // Runs only when the walk ends normally; after an error, the catch blocks record the
            // outcome instead.
            await PublishEnumerationAsync().ConfigureAwait(false);
            await FlushCaptureIssuesAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        {
            // Stop already froze the result.
        }
        catch (AnalysisScratchLimitException limit)
        {
            RecordScratchLimit(limit);
            // A stop that has already happened keeps its Stopped phase.
            lock (_sync) if (_phase != AnalysisPhase.Stopped) _phase = AnalysisPhase.Failed;
        }
        catch (Exception error)
        {
            // A source that changed under the walk gets its own code; any other error is
            // classified by AnalysisReadFailure.
            Issue(error is AnalysisSourceChangedException ? "source-changed-or-boundary" : AnalysisReadFailure.Code(error), null, MeasurementState.Failed);
            lock (_sync)
            {
                if (_phase != AnalysisPhase.Stopped) _phase = AnalysisPhase.Failed;
                _freshness = AnalysisFreshness.SourceUnavailable;
            }
        }
        finally
        {
            // Cleared first, so a device that stalls while the run closes down no longer stops the
            // run.
            lock (_sync) _activeDevice = null;
            await CloseSourcesAsync().ConfigureAwait(false);
            lock (_sync)
                if (_phase is AnalysisPhase.Scanning or AnalysisPhase.Refreshing or AnalysisPhase.Pausing or AnalysisPhase.Paused)
                    _phase = AnalysisPhase.Finished;
            var finished = false;
            // Read before FinishStorageAsync, because that call can move the phase to Finalizing.
            lock (_sync) finished = _phase == AnalysisPhase.Finished;
            await FinishStorageAsync().ConfigureAwait(false);
            // The turn goes back only after storage is finished.
            if (admitted) GlobalScans.Release();
            lock (_sync)
            {
                // Finalization passes through Finalizing; a run that walked to its end is Finished.
                if (finished && _phase == AnalysisPhase.Finalizing) _phase = AnalysisPhase.Finished;
                _workerFinished = true;
                // A live session keeps a final snapshot. A disposed one is released here, but only
                // when no snapshot lease still holds it.
                if (!_disposed) _final = Capture();
                else if (_snapshotLeases == 0) Release();
            }
            Report();
        }
    }

    /// <summary>
    /// Opens every private-state root and excludes it from the walk. A source that holds private
    /// state is read without its identity; a source whose relation to a root that must stay
    /// disjoint cannot be decided is not walked at all.
    /// </summary>
    private async Task ProtectPrivateStateAsync()
    {
        // Without storage there are no protected roots.
        if (_storage is null) return;
        var token = _cancel.Token;
        foreach (var root in _storage.ProtectedRoots)
        {
            token.ThrowIfCancellationRequested();
            // Each protected root is prepared on its own device's worker.
            var protection = await AnalysisIo.Run(_io, root.DeviceKey, _ => root.Prepare(), token).ConfigureAwait(false);
            lock (_sync)
            {
                _protected.Add(protection);
                if (protection.RootEntry.Identity is { } identity) _protectedIdentities.Add(identity);
            }
            foreach (var source in _sources)
            {
                AnalysisRootContainment containment;
                try
                {
                    // Asks whether the source reaches the protected root; both devices are named
                    // because the check touches both.
                    containment = await AnalysisIo.Run(_io, new AnalysisIoDevices(source.IoDeviceKey, protection.IoDeviceKey),
                        _ => source.ContainsRoot(protection), token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    // An I/O, access or unsupported error counts as an undecided relation.
                    containment = AnalysisRootContainment.Unavailable;
                }
                lock (_sync)
                {
                    // A source that reaches private state is still walked but marked protected; an
                    // undecided source beside a root that must stay disjoint is not walked at all.
                    if (containment is AnalysisRootContainment.Contained or AnalysisRootContainment.Covered) _protectedSources.Add(source);
                    else if (containment == AnalysisRootContainment.Unavailable && root.RequiresDisjointSource) _unavailableSources.Add(source);
                }
            }
        }
        // Each root passes first through ExcludePrivateRoot, then ReadableRoot, with its index.
        lock (_sync) _roots = [.. _roots.Select((root, i) => ReadableRoot(ExcludePrivateRoot(root, i), i))];
    }

    /// <summary>
    /// A root that another selected root already covers is not walked twice: it is recorded as
    /// Covered by the first root that holds it, with its path below that root.
    /// </summary>
    private async Task ResolveRootCoverageAsync()
    {
        // With fewer than two sources no root can cover another.
        if (_sources.Length < 2) return;
        var token = _cancel.Token;
        var roots = _roots.ToBuilder();
        for (var i = 0; i < _sources.Length; i++)
        {
            if (_unavailableSources.Contains(_sources[i])) continue;
            for (var j = 0; j < _sources.Length; j++)
            {
                // A root already marked Covered is never used as the outer root, so in a chain A ⊃
                // B ⊃ C both B and C end up covered by A, not C by B.
                if (i == j || roots[j].Disposition == AnalysisRootDisposition.Covered || _unavailableSources.Contains(_sources[j])) continue;
                var outer = _sources[j];
                var inner = _sources[i];
                AnalysisRootContainment containment;
                try
                {
                    containment = await AnalysisIo.Run(_io, new AnalysisIoDevices(outer.IoDeviceKey, inner.IoDeviceKey),
                        _ => outer.ContainsRoot(inner), token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    // A pair whose relation cannot be read leaves the inner root active.
                    continue;
                }
                if (containment is not (AnalysisRootContainment.Covered or AnalysisRootContainment.Contained)) continue;
                // Two selections of one folder: the first one stays active.
                var same = AnalysisRootPaths.TryRelative(outer.Root, inner.Root, StringComparison.Ordinal, out var relative) && relative.Length == 0;
                // With two selections of one folder only the later one is covered. For roots 0 and
                // 1 on the same path, i=0 finds j=1 and skips; i=1 finds j=0 and becomes Covered
                // by root 0 with an empty path.
                if (same && j > i) continue;
                roots[i] = roots[i] with
                {
                    Disposition = AnalysisRootDisposition.Covered,
                    CoveredByRootId = roots[j].Id,
                    CoveredRelativePath = same ? "" : relative
                };
                // The first covering root found wins; later ones are not checked.
                break;
            }
        }
        lock (_sync) _roots = roots.ToImmutable();
    }

    private async Task ReadVolumeCapacitiesAsync()
    {
        var token = _cancel.Token;
        // Keyed by volume identity, so two roots on one volume leave one entry, the one read last.
        var capacities = ImmutableDictionary.CreateBuilder<string, AnalysisVolumeCapacity>(StringComparer.Ordinal);
        foreach (var source in _sources.OfType<IAnalysisVolumeBackend>())
        {
            var backend = (IAnalysisBackend)source;
            // A source marked unavailable during protection is not touched.
            if (_unavailableSources.Contains(backend)) continue;
            try
            {
                var capacity = await AnalysisIo.Run(_io, backend.IoDeviceKey, cancel => source.ReadVolumeCapacity(cancel), token).ConfigureAwait(false);
                if (capacity is not null) capacities[capacity.VolumeIdentity] = capacity;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Capacity only decorates the result; a volume that cannot report it shows none.
            }
        }
        lock (_sync) _volumeCapacities = capacities.ToImmutable();
    }

    /// <summary>
    /// Walks one selected root depth-first. Each folder is listed in bounded pages on its device's
    /// worker; children are recorded before any of them is entered, so a parent's record always
    /// precedes its children. Returns false once the observation limit ends the whole walk.
    /// </summary>
    private async Task<bool> WalkAsync(int index)
    {
        var source = _sources[index];
        var root = _roots[index];
        // Returns true so a skipped root does not stop the roots after it.
        if (_unavailableSources.Contains(source) || root.Disposition == AnalysisRootDisposition.Covered) return true;
        var token = _cancel.Token;
        var device = source.IoDeviceKey;
        // While this root is walked, a device that stops responding stops the run.
        lock (_sync) _activeDevice = device;
        // Folder exclusions are built for this root's index.
        var paths = _folderExclusions.EncodePaths(_roots, index);
        // The detailed reader is used only when the policy asks for it and the source supports it;
        // otherwise the plain listing is used.
        var detailed = _policy.ComponentPreset == "detailed" ? source as IAnalysisDetailedBackend : null;
        var rootEntry = detailed is null ? source.RootEntry
            : await AnalysisIo.Run(_io, device, cancel => detailed.ReadDetailedRoot(cancel), token).ConfigureAwait(false);
        // A root that is itself protected state is recorded as excluded, and Descends then keeps
        // the walk out of it.
        if (IsProtected(rootEntry)) rootEntry = ExcludedPrivate(rootEntry);
        // The root is appended with parent 0; later records use the record of their folder as
        // parent.
        var rootRecord = await AppendObservationAsync(rootEntry, 0, root.Id, source.Basis).ConfigureAwait(false);
        // No record means the observation budget is exhausted, and the whole run stops walking.
        if (rootRecord is null)
        {
            Issue("memory-or-observation-limit", null, MeasurementState.Unsupported, root.Id);
            return false;
        }
        Observed(rootEntry, rootRecord.Value, root.Id);
        // A root that is a file, link, cloud folder or not fully read is recorded but not listed.
        if (!Descends(rootEntry)) return true;
        // Depth counts from 0 at the root and is carried with each folder for the depth limit.
        var pending = new Stack<(AnalysisEntry Directory, ulong Record, int Depth)>();
        pending.Push((rootEntry, rootRecord.Value, 0));
        var watch = Stopwatch.StartNew();
        while (pending.TryPop(out var folder))
        {
            token.ThrowIfCancellationRequested();
            await PauseBoundaryAsync().ConfigureAwait(false);
            // Each folder popped here ends by adding to _enumerationFailed or
            // _enumerationCompleted, unless the walk returns early or is cancelled.
            lock (_sync) _enumerationRequested++;
            var failed = false;
            IEnumerator<AnalysisEntry>? iterator = null;
            var branches = new List<(AnalysisEntry Directory, ulong Record, int Depth)>();
            try
            {
                iterator = await AnalysisIo.Run(_io, device, cancel =>
                    (detailed is null ? source.Children(folder.Directory, cancel)
                        : detailed.ReadDetailedChildren(folder.Directory, entry => entry.IncludedByPolicy && !IsProtected(entry), cancel)).GetEnumerator(),
                    token).ConfigureAwait(false);
                AnalysisEntry? carry = null;
                while (true)
                {
                    var current = iterator;
                    var pageCarry = carry;
                    // The carried entry from the previous page is handed back into the next
                    // ReadBatch call.
                    var batch = await AnalysisIo.Run(_io, device, _ => ReadBatch(source, folder.Directory, current, pageCarry), token).ConfigureAwait(false);
                    carry = batch.Carry;
                    // Protected entries become excluded records; all others pass through this
                    // root's folder exclusions.
                    var entries = batch.Entries.Select(entry => IsProtected(entry) ? ExcludedPrivate(entry) : AnalysisFolderExclusions.Apply(entry, paths)).ToList();
                    var records = await AppendAllAsync(entries, folder.Record, root.Id, source.Basis).ConfigureAwait(false);
                    for (var i = 0; i < records.Count; i++)
                    {
                        Observed(entries[i], records[i], root.Id);
                        if (!Descends(entries[i])) continue;
                        // A child at depth Depth or deeper is recorded but not entered, so the
                        // deepest folder listed is at depth Depth - 1.
                        if (folder.Depth + 1 >= AnalysisLimits.Depth) Issue("depth-limit", records[i], MeasurementState.Unsupported, root.Id);
                        else branches.Add((entries[i], records[i], folder.Depth + 1));
                    }
                    if (records.Count < entries.Count)
                    {
                        // The folder and each one recorded but not yet listed stay unread. The budget is
                        // full by now, so these issues take none.
                        foreach (var unread in branches.Prepend(folder).Concat(pending))
                            Issue("memory-or-observation-limit", unread.Record, MeasurementState.Unsupported, root.Id, atLimit: true);
                        // False stops ProduceAsync from walking the remaining roots.
                        return false;
                    }
                    // The page was limited in size; the folder is still read to its end.
                    if (batch.Limited) Issue("entry-size-limit", folder.Record, MeasurementState.Unsupported, root.Id);
                    if (batch.Error is not null)
                    {
                        failed = true;
                        // A page error marks the folder failed but does not stop its listing; a
                        // source change is recorded as Changed, any other error as Failed.
                        Issue(batch.Error, folder.Record, batch.Error == "source-changed-or-boundary" ? MeasurementState.Changed : MeasurementState.Failed, root.Id);
                    }
                    // Between pages the walk can pause.
                    if (batch.Finished) break;
                    await PauseBoundaryAsync().ConfigureAwait(false);
                }
            }
            catch (AnalysisSourceChangedException)
            {
                failed = true;
                Issue("source-changed-or-boundary", folder.Record, MeasurementState.Changed, root.Id);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException && !token.IsCancellationRequested)
            {
                failed = true;
                Issue(AnalysisReadFailure.Code(error), folder.Record, MeasurementState.Failed, root.Id);
            }
            finally
            {
                // The listing (and the descriptors it holds) is closed on the device's worker.
                if (iterator is not null)
                {
                    var closing = iterator;
                    // Closed with CancellationToken.None so the listing is still closed after the
                    // run is cancelled; a failed close is only counted.
                    try { await AnalysisIo.Run(_io, device, _ => { closing.Dispose(); return true; }, CancellationToken.None).ConfigureAwait(false); }
                    catch { lock (_sync) _sourceCloseFailures++; }
                }
            }
            lock (_sync)
            {
                // A folder with any page error counts as failed even if its listing reached the
                // end.
                if (failed) _enumerationFailed++;
                else _enumerationCompleted++;
            }
            // Children are pushed in reverse so the walk visits them in listing order.
            for (var i = branches.Count - 1; i >= 0; i--) pending.Push(branches[i]);
            // Issues are flushed after every folder, while the full result is published at most
            // every 250 ms to bound the cost.
            await FlushCaptureIssuesAsync().ConfigureAwait(false);
            if (watch.ElapsedMilliseconds >= 250)
            {
                await PublishEnumerationAsync().ConfigureAwait(false);
                Report();
                watch.Restart();
            }
        }
        return true;
    }

    /// <summary>Records a page; fewer records than entries means the observation limit was reached.</summary>
    private async Task<IReadOnlyList<ulong>> AppendAllAsync(List<AnalysisEntry> entries, ulong parent, string root, string basis)
    {
        // Captured storage is tried first. If CanUseMemory accepts its error, the session switches
        // to memory on the storage device's worker, and the same page is then appended to the
        // in-memory store below.
        if (_writer is not null)
        {
            try { return await AppendCapturedBatchAsync(entries, parent, root, basis).ConfigureAwait(false); }
            catch (Exception error) when (CanUseMemory(error))
            {
                await OnStorageDeviceAsync(async () =>
                {
                    await SwitchToMemoryAsync().ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);
            }
        }
        var records = new List<ulong>(entries.Count);
        foreach (var entry in entries)
        {
            // The detailed flag follows the same preset check as WalkAsync.
            var record = _store.Append(entry, parent, root, basis, _policy.ComponentPreset == "detailed");
            if (record is null)
            {
                // The stop is flagged as a limited preview, and the records appended so far are
                // returned, so the caller sees the shortfall.
                lock (_sync) _previewLimited = true;
                break;
            }
            records.Add(record.Value);
        }
        return records;
    }

    /// <summary>
    /// Counts the entry, then raises an issue for each condition it carries: its own issue code,
    /// extra data that changed while being read, a link that is not followed and a cloud folder
    /// that is not listed.
    /// </summary>
    private void Observed(AnalysisEntry entry, ulong record, string rootId)
    {
        CountObserved(entry);
        if (entry.IssueCode is not null) Issue(entry.IssueCode, record, entry.MetadataState, rootId);
        if (entry.ExtraAllocation?.Measurement.State == MeasurementState.Changed)
            Issue("extra-data-changed-during-observation", record, MeasurementState.Changed, rootId);
        if (entry.Kind == AnalysisKind.Link) Issue("navigation-link-not-followed", record, MeasurementState.Excluded, rootId);
        if (entry.Kind == AnalysisKind.Directory && entry.Cloud == true) Issue("cloud-directory-not-enumerated", record, MeasurementState.Excluded, rootId);
    }

    /// <summary>Only included, fully observed, non-cloud folders are entered.</summary>
    private static bool Descends(AnalysisEntry entry) =>
        entry.Kind == AnalysisKind.Directory && entry.IncludedByPolicy && entry.MetadataState == MeasurementState.Complete && entry.Cloud != true;

    /// <summary>Closes every source on its device's worker; each failed close is counted.</summary>
    private async Task CloseSourcesAsync()
    {
        // Every source is released even when an earlier one fails; failures only raise the
        // close-failure count.
        foreach (var source in _sources)
        {
            try { await AnalysisIo.ReleaseAsync(_io, source).ConfigureAwait(false); }
            catch { lock (_sync) _sourceCloseFailures++; }
        }
    }
}
