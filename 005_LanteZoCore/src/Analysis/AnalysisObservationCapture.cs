/*
 * Records a filesystem scan as an append-only log. Append checks each entry against its parent
 * directory and writes a path record, plus optional file and directory-allocation facts, into
 * separate scratch segments. Issue stores a bounded sample of issue records and keeps per-state,
 * boundary and stale counters in memory. Publish flushes the segments and swaps in one immutable
 * state holding the data token and the counters, so readers see data and totals from the same
 * moment. RequestStop flips that state to stopped without the lock, and CompleteAsync seals the
 * capture and hands the published prefix to the coalescer.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Sequential scan log.  Path, file, directory and issue records are appended to
/// bounded scratch segments and published as consistent snapshots.
/// </summary>
internal sealed class AnalysisObservationCapture : IAnalysisScratchOwned, IDisposable
{
    /// <summary>
    /// Segment indexes into _raw, in the same order as the capacities passed in the constructor.
    /// </summary>
    internal const int Paths = 0, Files = 1, Directories = 2, Issues = 3;
    private readonly AnalysisIndexedGraphHeader _header;
    /// <summary>
    /// Maps a root id to its index in header.Roots, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, int> _roots = new(StringComparer.Ordinal);
    private readonly AnalysisScratchComposite _raw;
    private readonly Dictionary<MeasurementState, ulong> _issues = [];
    private readonly Dictionary<AnalysisBoundaryKind, ulong> _boundaries = [];
    /// <summary>
    /// Per root, the path number of its single top-level node; zero means that root has no node
    /// yet.
    /// </summary>
    private readonly ulong[] _rootNodes;
    /// <summary>
    /// _paths is the last path number handed out, so numbering starts at 1 and zero can mean "no
    /// parent". _samples counts only the issue records actually stored.
    /// </summary>
    private ulong _paths, _samples;
    private AnalysisEnumerationProgress? _enumeration;
    private ulong _staleEvents;
    /// <summary>
    /// One bit per root index that has reported a stale issue.
    /// </summary>
    private uint _staleRoots;
    private bool _unlocatedStale;
    private DateTimeOffset _observed;
    /// <summary>
    /// Replaced as a whole through CompareExchange and read with Volatile.Read, so lock-free
    /// readers never see a half-updated snapshot.
    /// </summary>
    private AnalysisCaptureState _publication;
    /// <summary>
    /// Header produced by the first CompleteAsync; later retries must produce an equal header.
    /// </summary>
    private AnalysisIndexedGraphHeader? _frozen;
    private bool _failed, _sealed, _disposed;
    private readonly object _gate = new();
    internal AnalysisObservationCapture(AnalysisScratchArena arena, AnalysisIndexedGraphHeader header)
    {
        ArgumentNullException.ThrowIfNull(arena); ArgumentNullException.ThrowIfNull(header); header.Validate();
        // Totals are rebuilt from this capture's own issues, so a header that already carries
        // counts is rejected.
        if (header.IssueTotals.Count is not 0 || header.BoundaryTotals.Count is not 0)
            throw new ArgumentException("A new observation capture requires empty issue counters.", nameof(header));
        // Imported inventories pass their taint through Imported; every other origin goes through
        // Join.
        _header = header with
        {
            Taint = header.Origin is AnalysisOrigin.ImportedInventory
                ? AnalysisPrivacy.Imported(header.Taint)
                : AnalysisPrivacy.Join(header.Taint)
        };
        // Dictionary.Add throws if two roots share an id.
        for (int i = 0; i < header.Roots.Length; i++) _roots.Add(header.Roots[i].Id, i);
        _rootNodes = new ulong[header.Roots.Length]; _observed = header.Identity.StartedUtc;
        // The issue segment's capacity of 10000 matches the sample cap in Issue.
        _raw = new AnalysisScratchComposite(arena,
                [10000000, 10000000, 10000000, 10000]);
        // The starting state is not stopped and holds empty counters.
        _publication = new AnalysisCaptureState(Metadata(), false);
    }
    internal ulong Count { get { lock (_gate) return _paths; } }
    /// <summary>
    /// A failure reported by the composite storage counts the same as a local one.
    /// </summary>
    internal bool Failed { get { lock (_gate) return _failed || _raw.Failed; } }
    /// <summary>
    /// Marks storage as failed.  Writers stop; readers keep the last published prefix.
    /// </summary>
    internal void StopAccepting() { lock (_gate) _failed = true; }
    /// <summary>
    /// Idempotent stop.  It is not a storage failure; what was already published is kept,
    /// and an optional issue code is counted as a failed issue.
    /// </summary>
    internal void RequestStop() => RequestStop(null);
    internal void RequestStop(string? issueCode)
    {
        // A null code means a plain stop. A non-null code must be 1 to 256 characters with no NUL.
        if (issueCode is { Length: > 256 } || issueCode is { Length: 0 } ||
            issueCode is not null && issueCode.Contains('\0'))
            throw new ArgumentException("Invalid stop issue.", nameof(issueCode));
        // Runs outside the lock, so it retries whenever another thread, such as Publish, swapped
        // the state first.
        while (true)
        {
            AnalysisCaptureState previous = Volatile.Read(ref _publication);
            // A second stop does nothing, so the issue count is not added twice.
            if (previous.Stopped) return;
            AnalysisCapturePublication published = previous.Published;
            // The failed issue is added only to the published snapshot. Publish never replaces a
            // stopped state, so this count is kept.
            if (issueCode is not null)
            {
                published = published with
                {
                    Issues = published.Issues.SetItem(MeasurementState.Failed,
                        checked(published.Issues.GetValueOrDefault(MeasurementState.Failed) + 1))
                };
                // A stop carries no node or root, so a stale stop can only be recorded as
                // unlocated.
                if (AnalysisCoverage.IsStaleIssue(issueCode, MeasurementState.Failed))
                    published = published with
                    {
                        Stale = published.Stale with
                        {
                            Events = checked(published.Stale.Events + 1), Unlocated = true
                        }
                    };
            }

            // The swap succeeds only if the state is still the one read above; otherwise the loop
            // starts again.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _publication,
                    new AnalysisCaptureState(published, true), previous), previous)) return;
        }
    }
    /// <summary>Records a monotonically growing API enumeration lower bound.</summary>
    internal void Enumeration(AnalysisEnumerationProgress value, CancellationToken cancellation)
    {
        lock (_gate)
        {
            GuardWriter(); cancellation.ThrowIfCancellationRequested(); value.Validate();
            // Requested may not exceed the number of captured paths, and no counter may go down.
            // For example, a previous Requested of 50 followed by 40 throws.
            if (value.Requested > _paths || _enumeration is { } previous &&
                (value.Requested < previous.Requested || value.Completed < previous.Completed ||
                 value.Failed < previous.Failed))
                throw new InvalidDataException("Enumeration coverage cannot advance beyond captured paths or move backward.");
            _enumeration = value;
        }
    }
    /// <summary>
    /// Returns the new path number. The parent must be an earlier path, or 0 for the root's
    /// top-level node.
    /// </summary>
    internal ulong Append(AnalysisEntry entry, ulong parent, string rootId, string basis, bool directoryAllocation = false, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_gate)
        {
            GuardWriter(); cancellation.ThrowIfCancellationRequested();
            ulong path = checked(_paths + 1);
            // Since path is _paths + 1, a parent equal to the new number or beyond it is rejected.
            if (!_roots.TryGetValue(rootId, out int rootIndex) || parent >= path) throw AnalysisIndexedGraph.Invalid();
            int depth = 0;
            // Each root may have only one top-level node.
            if (parent == 0) { if (_rootNodes[rootIndex] != 0) throw AnalysisIndexedGraph.Invalid(); }
            else
            {
                // Reads the parent's record from the current data, which may not be published yet.
                AnalysisIndexedPathRecord pr = AnalysisIndexedPathCodec.Decode(_raw.ReadCurrent(Paths, parent, cancellation), parent, _header.Roots);
                // The parent must be in the same root and be an observed directory that policy
                // includes.
                if (pr.RootIndex != rootIndex || pr.Node.Kind != AnalysisKind.Directory || !pr.Node.IncludedByPolicy || pr.Node.MetadataState != MeasurementState.Observed)
                    throw AnalysisIndexedGraph.Invalid();
                depth = checked(pr.Depth + 1);
            }
            // An entry without its own observation time gets the current time. Either way, it may
            // not be earlier than the session start.
            DateTimeOffset observed = entry.ObservedUtc ?? DateTimeOffset.UtcNow;
            if (observed < _header.Identity.StartedUtc) throw AnalysisIndexedGraph.Invalid();
            // Only files get an id. For example, path 42 becomes "p00000042".
            AnalysisObservationTimes times = entry.CaptureTimes(observed); string? fileId = entry.Kind == AnalysisKind.File ? Id('p', path) : null;
            byte[] key = AnalysisIndexedPathCodec.Encode(new AnalysisNode(path, rootId, parent, entry.Name, entry.Kind, fileId, entry.Sparse, entry.Compressed, entry.Cloud) { NameEncoding = entry.NameEncoding, RawName = entry.RawName, Times = times, ObservedIdentity = entry.Identity, MetadataState = entry.MetadataState, IncludedByPolicy = entry.IncludedByPolicy }, rootIndex, depth, _header.Roots);
            // The file record pairs the object with a reported-data fact "f42" and, if the entry
            // has extra allocation, a second fact "e42".
            byte[]? file = fileId is null ? null : AnalysisCapturedFileCodec.Encode(new AnalysisCapturedFile(path, new AnalysisObject(fileId, entry.Identity, entry.LogicalLength, entry.Links, entry.ModifiedUtc, string.IsNullOrEmpty(entry.Version) ? null : entry.Version, entry.ModifiedPrecisionTicks), new StorageFact("f" + path.ToString(CultureInfo.InvariantCulture), fileId, null, "reported-data", basis, entry.Allocation, basis, observed, entry.ExtraAllocation?.CoveredComponents ?? ImmutableArray<string>.Empty, true), entry.ExtraAllocation?.Fact("e" + path.ToString(CultureInfo.InvariantCulture), fileId, observed)));
            // A directory-self allocation fact is written only when the caller asks for it and the
            // directory is included.
            byte[]? directory = directoryAllocation && entry.Kind == AnalysisKind.Directory && entry.IncludedByPolicy
                ? AnalysisIndexedValueCodec.EncodeFact(new StorageFact("d" + path.ToString(CultureInfo.InvariantCulture), null, path, "directory-self", basis, entry.Allocation, basis, observed, ImmutableArray<string>.Empty, true)) : null;
            // Everything is encoded before the first write, so encoding errors leave storage
            // untouched. A failed write may leave the segments uneven, so the whole capture is
            // marked failed.
            try
            {
                _raw.Append(Paths, key, cancellation);
                if (file is not null) _raw.Append(Files, file, cancellation);
                if (directory is not null) _raw.Append(Directories, directory, cancellation);
            }
            catch { _failed = true; throw; }
            // Counters and the root slot move forward only after every write has succeeded.
            _paths = path; if (parent == 0) _rootNodes[rootIndex] = path;
            if (observed > _observed) _observed = observed;
            return path;
        }
    }
    internal void Issue(string code, ulong? node = null, MeasurementState state = MeasurementState.Failed, string? rootId = null, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            GuardWriter(); cancellation.ThrowIfCancellationRequested();
            // A node must be an existing path number (1 to _paths), and a root id must be known.
            if (node is { } n && (n is 0 || n > _paths) || rootId is not null && !_roots.ContainsKey(rootId)) throw AnalysisIndexedGraph.Invalid();
            byte[] value = AnalysisIndexedValueCodec.EncodeIssue(new AnalysisIssue(code, node, state) { RootId = rootId });
            int? rootIndex = null;
            // The root is looked up only for stale issues. When both a node and a root id are
            // given, the node's root must match.
            if (AnalysisCoverage.IsStaleIssue(code, state))
            {
                if (node is not null)
                {
                    AnalysisIndexedPathRecord pr = AnalysisIndexedPathCodec.Decode(_raw.ReadCurrent(Paths, node.Value, cancellation), node.Value, _header.Roots);
                    rootIndex = pr.RootIndex;
                    if (rootId is not null && _header.Roots[rootIndex.Value].Id != rootId) throw AnalysisIndexedGraph.Invalid();
                }
                else if (rootId is not null) rootIndex = _roots[rootId];
            }
            // Only the first 10000 issue records are stored, but the counters below keep counting
            // past that.
            try { if (_samples < 10000) { _raw.Append(Issues, value, cancellation); _samples++; } }
            catch { _failed = true; throw; }
            _issues[state] = checked(_issues.GetValueOrDefault(state) + 1);
            if (AnalysisCoverage.BoundaryKind(code) is { } kind) _boundaries[kind] = checked(_boundaries.GetValueOrDefault(kind) + 1);
            if (AnalysisCoverage.IsStaleIssue(code, state))
            {
                _staleEvents = checked(_staleEvents + 1);
                // A stale issue with neither a node nor a root sets the unlocated flag instead of
                // a root bit.
                if (rootIndex is { } r) _staleRoots |= 1u << r;
                else _unlocatedStale = true;
            }
        }
    }
    internal void Publish(CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            GuardWriter();
            // Storage is flushed before the snapshot is built, so the token refers to durable
            // data. If a stop happened in the meantime, the stopped state is kept.
            try
            { _raw.Publish(cancellation); AnalysisCapturePublication metadata = Metadata(); while (true) { AnalysisCaptureState previous = Volatile.Read(ref _publication); if (previous.Stopped || ReferenceEquals(Interlocked.CompareExchange(ref _publication, new AnalysisCaptureState(metadata, false), previous), previous)) return; } }
            catch { _failed = true; throw; }
        }
    }
    /// <summary>
    /// Stale roots are listed in header root order, taken from the bit mask.
    /// </summary>
    private AnalysisCapturePublication Metadata() => new(_raw.PublishedToken(), _observed,
            _issues.ToImmutableDictionary(), _boundaries.ToImmutableDictionary(), _enumeration,
            new AnalysisStaleEvidence(_staleEvents,
                _header.Roots.Where((_, i) => (_staleRoots & (1u << i)) is not 0).Select(root => root.Id).ToImmutableArray(),
                _unlocatedStale));
    internal async Task<AnalysisIndexedGraphRevision> CompleteAsync(AnalysisScratchWorkspace workspace, DeviceIoScheduler io, AnalysisIoDevices device, SessionIdentity identity, AnalysisPhase phase, NamespaceCoverage coverage, CancellationToken cancellation = default, AnalysisFreshness freshness = AnalysisFreshness.Observed)
    {
        (AnalysisIndexedGraphHeader header, AnalysisScratchCompositeRevision token) = await AnalysisIo.Run(io, device, token =>
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // The first call publishes any pending data (unless the capture failed or was
                // stopped) and then seals the capture. Retries reuse that sealed state.
                if (!_sealed)
                {
                    if (!Failed && !Volatile.Read(ref _publication).Stopped) Publish(token);
                    _sealed = true;
                }
                AnalysisCaptureState state = Volatile.Read(ref _publication);
                AnalysisCapturePublication pub = state.Published;
                SessionIdentity old = _header.Identity;
                // The final identity must keep the session's fixed fields. Its revision may not go
                // back, and its observed time may not be earlier than the latest published
                // observation.
                if (identity.SessionId != old.SessionId || identity.Epoch != old.Epoch ||
                    identity.StartedUtc != old.StartedUtc || identity.HostProfile != old.HostProfile ||
                    identity.TimeZoneId != old.TimeZoneId || identity.Revision < old.Revision ||
                    identity.ObservedUtc < pub.Observed) throw AnalysisIndexedGraph.Invalid();
                // A failed or stopped capture is always reported as Partial, whatever coverage the
                // caller passed in.
                AnalysisIndexedGraphHeader final = _header with
                {
                    Identity = identity, Phase = phase,
                    Coverage = Failed || state.Stopped ? NamespaceCoverage.Partial : coverage, Freshness = freshness,
                    IssueTotals = pub.Issues, BoundaryTotals = pub.Boundaries, Enumeration = pub.Enumeration,
                    StaleEvidence = pub.Stale
                };
                // A retry that would produce a different header for the same prefix is refused.
                if (_frozen is { } known && known != final) throw new InvalidOperationException("The captured prefix cannot be reinterpreted by a retry.");
                final.Validate(); _frozen = final;
                // Acquires the published data so the coalescer can read it after the lock is
                // released.
                return (final, _raw.Acquire(pub.Data));
            }
        }, cancellation).ConfigureAwait(false);
        // The graph is built outside the lock from the frozen header and the acquired data.
        return await AnalysisObservationCoalescer.BuildAsync(header, token, workspace, io, device, cancellation).ConfigureAwait(false);
    }
    /// <summary>
    /// Checks run in order: disposed, sealed, stopped, failed, so each one raises its own exception
    /// type.
    /// </summary>
    private void GuardWriter() { ObjectDisposedException.ThrowIf(_disposed, this); if (_sealed) throw new InvalidOperationException("The observation capture is frozen."); if (Volatile.Read(ref _publication).Stopped) throw new OperationCanceledException("The observation capture was stopped."); if (Failed) throw new IOException("Observation storage stopped. Keep the last complete published prefix."); }
    /// <summary>
    /// Disposing a second time does nothing.
    /// </summary>
    public void Dispose() { lock (_gate) { if (!_disposed) { _disposed = true; _raw.Dispose(); } } }
    /// <summary>
    /// Pads the number to at least eight digits; larger numbers simply get longer ids.
    /// </summary>
    internal static string Id(char prefix, ulong path) { char p = prefix; return new string(p, 1) + path.ToString("D8", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Holds one consistent view: the data token and the counters taken at the same Publish.
    /// </summary>
    private sealed record AnalysisCapturePublication(AnalysisScratchCompositePublication Data,
        DateTimeOffset Observed, ImmutableDictionary<MeasurementState, ulong> Issues,
        ImmutableDictionary<AnalysisBoundaryKind, ulong> Boundaries,
        AnalysisEnumerationProgress? Enumeration, AnalysisStaleEvidence Stale);
    /// <summary>
    /// Keeps the stopped flag in the same object as the data, so one CompareExchange changes both
    /// together.
    /// </summary>
    private sealed record AnalysisCaptureState(AnalysisCapturePublication Published, bool Stopped);
}
