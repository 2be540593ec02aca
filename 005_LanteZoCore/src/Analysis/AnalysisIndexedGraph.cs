/*
 * Collects an analysis graph as append-only rows in four scratch tables, then freezes and
 * publishes them together. The header record carries the session identity, roots, policy and
 * privacy taint, and checks itself by wrapping those fields in an empty snapshot. The graph
 * appends paths, objects, facts and issues under one lock, checks each path's parent and tracks
 * the latest observation time. All appends must come before SealAsync, which checks that the new
 * header keeps the identity, roots, policy, origin and taint, publishes the tables and builds a
 * revision.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

internal sealed record AnalysisIndexedGraphHeader(
    SessionIdentity Identity,
    ImmutableArray<RootBinding> Roots,
    ScanPolicy Policy,
    AnalysisPhase Phase,
    NamespaceCoverage Coverage,
    AnalysisFreshness Freshness = AnalysisFreshness.Observed,
    AnalysisOrigin Origin = AnalysisOrigin.LiveSession,
    AnalysisTaint Taint = AnalysisTaint.OrdinarySensitive)
{
    internal AnalysisPersistence Persistence { get; init; }
    internal ImmutableDictionary<MeasurementState, ulong> IssueTotals { get; init; } = ImmutableDictionary<MeasurementState, ulong>.Empty;
    internal ImmutableDictionary<AnalysisBoundaryKind, ulong> BoundaryTotals { get; init; } = ImmutableDictionary<AnalysisBoundaryKind, ulong>.Empty;
    internal AnalysisEnumerationProgress? Enumeration { get; init; }
    internal AnalysisStaleEvidence? StaleEvidence { get; init; }
    internal AnalysisDatasetCoverage? CoverageDetails { get; init; }
    internal bool DensePathIds { get; init; } = true;
    internal bool UniqueObjectIdentities { get; init; }
    internal AnalysisCoverageRecord? ImportedCoverage { get; init; }

    internal void Validate()
    {
        // The snapshot has no nodes, objects, facts or issues, so only the header-level rules of
        // AnalysisValidation are applied here.
        AnalysisValidation.Validate(new AnalysisSnapshot(
            Identity,
            Roots,
            ImmutableArray<AnalysisNode>.Empty,
            ImmutableArray<AnalysisObject>.Empty,
            ImmutableArray<StorageFact>.Empty,
            ImmutableArray<AnalysisIssue>.Empty,
            Policy,
            Phase,
            Coverage,
            Freshness,
            Origin,
            Taint)
        { Persistence = Persistence, IssueTotals = IssueTotals, BoundaryTotals = BoundaryTotals }, default(CancellationToken));
        Enumeration?.Validate();
        // Imported coverage is accepted only when the origin is an imported inventory.
        if (ImportedCoverage is not null && Origin != AnalysisOrigin.ImportedInventory)
            throw AnalysisIndexedGraph.Invalid();
        AnalysisStaleEvidence? stale = StaleEvidence;
        // Stale evidence must name distinct root ids that all exist in Roots, and its Events
        // cannot exceed the sum of IssueTotals. For example, totals of 3 and 2 allow at most 5
        // events. The checked sum throws on overflow.
        if (stale is not null && (stale.RootIds.IsDefault || stale.RootIds.Length > Roots.Length ||
            stale.RootIds.Distinct(StringComparer.Ordinal).Count() != stale.RootIds.Length ||
            stale.RootIds.Any(id => !Roots.Any(root => root.Id == id)) ||
            stale.Events > IssueTotals.Values.Aggregate(0UL, (ulong sum, ulong value) => checked(sum + value))))
            throw AnalysisIndexedGraph.Invalid();
    }
}

internal sealed class AnalysisIndexedGraph : IAnalysisScratchOwned, IDisposable
{
    /// <summary>
    /// These indices select a table in the composite and a slot in _counts, in the same order as
    /// the capacities given to the constructor.
    /// </summary>
    internal const int Paths = 0;
    internal const int Objects = 1;
    internal const int Facts = 2;
    internal const int Issues = 3;
    private readonly AnalysisScratchComposite _tables;
    /// <summary>
    /// Maps each root id to its index in the header's Roots. Dictionary.Add throws if two roots
    /// share an id.
    /// </summary>
    private readonly Dictionary<string, int> _roots = new(StringComparer.Ordinal);
    private readonly AnalysisIndexedGraphHeader _header;
    /// <summary>
    /// For each root, this holds the id of its single parentless node, or 0 while none has been
    /// appended.
    /// </summary>
    private readonly ulong[] _rootNodes;
    private readonly ulong[] _counts = new ulong[4];
    /// <summary>
    /// Latest observation time accepted so far. It starts at the session start, and SealAsync
    /// refuses an identity whose ObservedUtc is earlier than it.
    /// </summary>
    private DateTimeOffset _observed;
    private AnalysisIndexedGraphHeader? _sealedHeader;
    /// <summary>
    /// Becomes false once any appended node id differs from its row number, and stays false. Its
    /// final value is written into the sealed header.
    /// </summary>
    private bool _densePathIds = true;
    private bool _sealed;
    private bool _disposed;
    private readonly object _gate = new();

    internal AnalysisIndexedGraph(AnalysisScratchArena arena, AnalysisIndexedGraphHeader header)
    {
        ArgumentNullException.ThrowIfNull(arena);
        ArgumentNullException.ThrowIfNull(header);
        header.Validate();
        // The stored taint is normalized here. SealAsync normalizes the caller's header the same
        // way and compares the result against this value.
        _header = header with
        {
            Taint = header.Origin == AnalysisOrigin.ImportedInventory
                ? AnalysisPrivacy.Imported(header.Taint)
                : AnalysisPrivacy.Join(header.Taint)
        };
        for (int i = 0; i < header.Roots.Length; i++) _roots.Add(header.Roots[i].Id, i);
        _rootNodes = new ulong[header.Roots.Length];
        _observed = header.Identity.StartedUtc;
        // One capacity per table, in index order: paths, objects, facts, then issues.
        _tables = new AnalysisScratchComposite(arena,
        [
            10_000_000, 10_000_000, 10_000_000, 10_000
        ]);
    }

    /// <summary>
    /// Dense form: the node id must equal the next row number, and its ParentId doubles as the
    /// parent's row. For example, after four paths the next node must have id 5.
    /// </summary>
    internal void AppendPath(AnalysisNode node, CancellationToken cancellation = default) =>
        AppendPathCore(node, node is null ? 0UL : node.ParentId, requireDense: true, cancellation);

    /// <summary>
    /// The caller gives the parent's row directly, so node ids need not match row numbers.
    /// </summary>
    internal void AppendPathWithParentRow(AnalysisNode node, ulong parentRow, CancellationToken cancellation = default) =>
        AppendPathCore(node, parentRow, requireDense: false, cancellation);

    private void AppendPathCore(AnalysisNode node, ulong parentRow, bool requireDense, CancellationToken cancellation)
    {
        lock (_gate)
        {
            GuardWriter();
            cancellation.ThrowIfCancellationRequested();
            // Rows are 1-based, so 0 can stand for "no parent".
            ulong row = _counts[Paths] + 1UL;
            if (node is null || node.Id == 0UL || (requireDense && node.Id != row) ||
                !_roots.TryGetValue(node.RootId, out int rootIndex))
                throw Invalid();
            int depth = 0;
            if (node.ParentId == 0UL)
            {
                // A parentless node must come with no parent row, and each root accepts only one
                // such node.
                if (parentRow != 0UL || _rootNodes[rootIndex] != 0UL) throw Invalid();
            }
            else
            {
                // The parent must be an accepted, policy-eligible Directory
                // with exact metadata.
                if (parentRow == 0UL || parentRow >= row) throw Invalid();
                // The check parentRow < row ensures the parent row was appended earlier. It is
                // read from the current, unpublished table state.
                AnalysisIndexedPathRecord parent = AnalysisIndexedPathCodec.Decode(
                    _tables.ReadCurrent(Paths, parentRow, cancellation), node.ParentId, _header.Roots);
                if (parent.RootIndex != rootIndex || parent.Node.Kind != AnalysisKind.Directory ||
                    !parent.Node.IncludedByPolicy || parent.Node.MetadataState != MeasurementState.Exact)
                    throw Invalid();
                // Depth counts steps from the root's top node: that node is 0, its child 1 and a
                // grandchild 2.
                depth = checked(parent.Depth + 1);
            }
            AnalysisObservationTimes? times = node.Times;
            // Observations dated before the session start are rejected.
            if (times is not null && times.ObservedUtc < _header.Identity.StartedUtc) throw Invalid();
            _tables.Append(Paths, AnalysisIndexedPathCodec.Encode(node, rootIndex, depth, _header.Roots), cancellation);
            _counts[Paths]++;
            _densePathIds &= node.Id == row;
            if (node.ParentId == 0UL) _rootNodes[rootIndex] = node.Id;
            times = node.Times;
            // Moves the latest observation time forward; it never moves back.
            if (times is not null && times.ObservedUtc > _observed) _observed = times.ObservedUtc;
        }
    }

    internal ulong AppendObject(AnalysisObject value, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            GuardWriter();
            // No checks are made here beyond encoding. The row number comes from the objects
            // table.
            ulong row = _tables.Append(Objects, AnalysisIndexedValueCodec.EncodeObject(value), cancellation);
            _counts[Objects]++;
            return row;
        }
    }

    internal ulong AppendFact(StorageFact value, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            GuardWriter();
            // Facts dated before the session start are rejected, and accepted facts also advance
            // the latest observation time.
            if (value is null || value.ObservedUtc < _header.Identity.StartedUtc) throw Invalid();
            ulong row = _tables.Append(Facts, AnalysisIndexedValueCodec.EncodeFact(value), cancellation);
            _counts[Facts]++;
            if (value.ObservedUtc > _observed) _observed = value.ObservedUtc;
            return row;
        }
    }

    internal ulong AppendIssue(AnalysisIssue value, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            GuardWriter();
            // An issue may have no root, but any root id it names must be known.
            if (value is null || value.RootId is not null && !_roots.ContainsKey(value.RootId)) throw Invalid();
            ulong row = _tables.Append(Issues, AnalysisIndexedValueCodec.EncodeIssue(value), cancellation);
            _counts[Issues]++;
            return row;
        }
    }

    /// <summary>
    /// Keeps the current header but replaces its identity, phase and coverage before sealing.
    /// </summary>
    internal async Task<AnalysisIndexedGraphRevision> SealAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        SessionIdentity identity,
        AnalysisPhase phase,
        NamespaceCoverage coverage,
        CancellationToken cancellation = default)
        => await SealAsync(workspace, io, device, _header with
        {
            Identity = identity,
            Phase = phase,
            Coverage = coverage
        }, cancellation).ConfigureAwait(false);

    internal async Task<AnalysisIndexedGraphRevision> SealAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        AnalysisIndexedGraphHeader header,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(header);
        header = header with
        {
            Taint = header.Origin == AnalysisOrigin.ImportedInventory
                ? AnalysisPrivacy.Imported(header.Taint)
                : AnalysisPrivacy.Join(header.Taint)
        };
        (AnalysisIndexedGraphHeader Header, AnalysisScratchCompositeRevision Source) = await AnalysisIo.Run(
            io,
            device,
            token =>
            {
                // The whole check-and-publish step runs under the gate, so no append can slip in
                // between freezing the input and publishing.
                lock (_gate)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    SessionIdentity old = _header.Identity;
                    SessionIdentity? current = header.Identity;
                    // Only Revision and ObservedUtc may change, and only forward. ObservedUtc must
                    // also not predate any appended observation.
                    if (current is null ||
                        current.SessionId != old.SessionId ||
                        current.Epoch != old.Epoch ||
                        current.StartedUtc != old.StartedUtc ||
                        current.HostProfile != old.HostProfile ||
                        current.TimeZoneId != old.TimeZoneId ||
                        current.Revision < old.Revision ||
                        current.ObservedUtc < _observed)
                        throw new InvalidOperationException("An indexed graph cannot change acquisition identity or predate its observations.");
                    // ImmutableArray equality compares the underlying array, so the roots must be
                    // the same instance that was used at construction.
                    if (header.Roots != _header.Roots || header.Policy != _header.Policy ||
                        header.Origin != _header.Origin || AnalysisPrivacy.Join(header.Taint) != _header.Taint)
                        throw new InvalidOperationException("An indexed graph cannot replace its roots, policy or privacy classification.");
                    // Path density comes from the rows actually appended, not from the caller's
                    // header.
                    AnalysisIndexedGraphHeader complete = header with { DensePathIds = _densePathIds };
                    complete.Validate();
                    // Sealing again is accepted only with an equal header, so a repeated call
                    // cannot reinterpret frozen rows.
                    if (_sealedHeader is not null && _sealedHeader != complete)
                        throw new InvalidOperationException("A frozen indexed graph cannot be reinterpreted with another header.");
                    _sealedHeader = complete;
                    // The input is frozen before the failure check. Even when publishing fails,
                    // later appends are refused.
                    _sealed = true;
                    if (_tables.Failed)
                        throw new IOException("The typed graph tables could not publish together. The prior raw publication remains owned.");
                    _tables.Publish(token);
                    // Returns the header together with a committed revision of all four tables.
                    // The indexed revision is built from these after the lock is released.
                    return (complete, _tables.AcquireCommitted());
                }
            },
            cancellation).ConfigureAwait(false);
        // Runs outside the IO callback and the gate, on the revision acquired above.
        return await AnalysisIndexedGraphRevision.BuildAsync(Header, Source, workspace, io, device, cancellation).ConfigureAwait(false);
    }

    private void GuardWriter()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_sealed) throw new InvalidOperationException("The indexed graph input is frozen.");
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns without disposing the tables again.
            if (_disposed) return;
            _disposed = true;
            _tables.Dispose();
        }
    }

    /// <summary>
    /// Callers throw the exception this returns whenever a row breaks a graph relationship or
    /// ordering rule.
    /// </summary>
    internal static InvalidDataException Invalid() => new("Invalid indexed analysis graph relationship.");
}
