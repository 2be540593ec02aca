/*
 * Keeps an append-only list of path nodes as encoded rows in a scratch vector, where node ids run
 * 1, 2, 3 in order and each child's parent must already be stored as a Supported, included
 * directory of the same root. Append also keeps two observation-time watermarks, one for accepted
 * rows and one for committed rows, so that CaptureCommitted can require a published revision's
 * ObservedUtc to cover all committed data. CaptureCommitted hands out AnalysisIndexedPathRevision
 * objects that own a checkpoint and read single nodes or the chain of nodes from a root down to a
 * node. Every operation that touches the rows or the dispose flag runs under the owning instance's
 * lock.
 */
using System.Collections.Immutable;
using System.Text;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisIndexedPaths : IDisposable
{
    /// <summary>
    /// Rows are addressed by node id, so Append requires each new id to equal AcceptedCount plus
    /// one.
    /// </summary>
    private readonly AnalysisScratchVector _records;
    private readonly object _gate = new();
    private readonly SessionIdentity _acquisition;
    /// <summary>
    /// Maps each root id to its position in _roots; filled in the constructor, where a duplicate
    /// root id throws.
    /// </summary>
    private readonly Dictionary<string, int> _rootIndexes = new(StringComparer.Ordinal);
    private readonly ImmutableArray<RootBinding> _roots;
    /// <summary>
    /// Id of each root's top node, 0 meaning none stored yet, so each root has at most one top
    /// node.
    /// </summary>
    private readonly ulong[] _rootNodes;
    private readonly AnalysisOrigin _origin;
    private readonly AnalysisTaint _taint;
    /// <summary>
    /// Latest ObservedUtc among appended nodes; _committedObserved holds the value it had at the
    /// last commit point.
    /// </summary>
    private DateTimeOffset _acceptedObserved;
    private DateTimeOffset _committedObserved;
    /// <summary>
    /// Last published revision and the committed count at that time, used to refuse republishing
    /// the same revision number over different data.
    /// </summary>
    private SessionIdentity? _lastPublished;
    private ulong _lastPublishedCount;
    private bool _disposed;

    internal AnalysisIndexedPaths(
        AnalysisScratchArena arena,
        SessionIdentity acquisition,
        ImmutableArray<RootBinding> roots,
        AnalysisOrigin origin = AnalysisOrigin.LiveSession,
        AnalysisTaint taint = AnalysisTaint.OrdinarySensitive)
    {
        ArgumentNullException.ThrowIfNull(arena);
        ArgumentNullException.ThrowIfNull(acquisition);
        if (acquisition.SessionId == Guid.Empty || acquisition.Epoch < 0 || acquisition.Revision < 0 ||
            acquisition.ObservedUtc < acquisition.StartedUtc || acquisition.HostProfile is not { Length: > 0 and <= 4096 } ||
            acquisition.TimeZoneId is not { Length: > 0 and <= 256 } || roots.IsDefault || roots.Length is < 1 or > 32)
            throw Invalid();
        // The taint must be non-empty and carry no bits outside OrdinarySensitive.
        if (!Enum.IsDefined(origin) || taint == AnalysisTaint.None || (taint & ~AnalysisTaint.OrdinarySensitive) != 0) throw Invalid();
        for (int i = 0; i < roots.Length; i++)
        {
            var root = roots[i];
            if (root is null || string.IsNullOrEmpty(root.Id) || root.Id.Length > 256 || root.Id.Contains('\0') ||
                root.CanonicalLocator is not { Length: > 0 and <= 262144 } || root.CanonicalLocator.Contains('\0') ||
                !Enum.IsDefined(root.Kind) || !Enum.IsDefined(root.NameRules) || !Enum.IsDefined(root.Disposition) ||
                !_rootIndexes.TryAdd(root.Id, i)) throw Invalid();
        }
        _records = new(arena, 10000000, 2029758, true);
        _acquisition = acquisition; _roots = roots; _rootNodes = new ulong[roots.Length];
        _origin = origin;
        _taint = origin == AnalysisOrigin.ImportedInventory
            ? AnalysisPrivacy.Imported(taint)
            : AnalysisPrivacy.Join(taint);
        // Both watermarks start at the session start, so the first revision needs an ObservedUtc
        // no earlier than StartedUtc.
        _acceptedObserved = acquisition.StartedUtc; _committedObserved = acquisition.StartedUtc;
    }

    internal ulong AcceptedCount => _records.AcceptedCount;
    internal ulong CommittedCount => _records.CommittedCount;
    internal bool Failed => _records.Failed;

    internal void Append(AnalysisNode node, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this); cancellation.ThrowIfCancellationRequested();
            // Ids must arrive densely: after 3 accepted rows only id 4 is accepted.
            if (node is null || node.Id != _records.AcceptedCount + 1 || !_rootIndexes.TryGetValue(node.RootId, out int rootIndex))
                throw Invalid();
            int depth = 0;
            if (node.ParentId == 0)
            {
                if (_rootNodes[rootIndex] != 0) throw Invalid();
            }
            else
            {
                // A parent id lower than the node's own means the parent was appended earlier, so
                // parent links cannot form a cycle.
                if (node.ParentId >= node.Id) throw Invalid();
                var parent = ReadCurrent(node.ParentId, cancellation);
                if (parent.RootIndex != rootIndex || parent.Node.Kind != AnalysisKind.Directory ||
                    !parent.Node.IncludedByPolicy || parent.Node.MetadataState != MeasurementState.Supported)
                    throw Invalid();
                // Depth is one more than the parent's; Encode then rejects anything above 256.
                depth = checked(parent.Depth + 1);
            }
            if (node.Times is { } nodeTime && nodeTime.ObservedUtc < _acquisition.StartedUtc)
                throw Invalid();
            byte[] record = AnalysisIndexedPathCodec.Encode(node, rootIndex, depth, _roots);
            // When this append triggers a commit, the committed watermark takes the accepted
            // watermark as it stood before this node's own time is added below.
            ulong committedBefore = _records.CommittedCount;
            _records.Append(record, cancellation);
            if (_records.CommittedCount != committedBefore)
                _committedObserved = _acceptedObserved;
            if (node.Times is { } acceptedNodeTime && acceptedNodeTime.ObservedUtc > _acceptedObserved)
                _acceptedObserved = acceptedNodeTime.ObservedUtc;
            // Recorded only after encoding and appending succeed, so a failed append leaves the
            // root free for a later top node.
            if (node.ParentId == 0) _rootNodes[rootIndex] = node.Id;
        }
    }

    private AnalysisIndexedPathRecord ReadCurrent(ulong id, CancellationToken cancellation) =>
        AnalysisIndexedPathCodec.Decode(_records.ReadCurrent(id, cancellation), id, _roots);

    internal void Flush(CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this); _records.Flush(cancellation);
            // After a full flush every accepted row is committed, so the two watermarks become
            // equal.
            _committedObserved = _acceptedObserved;
        }
    }

    internal AnalysisIndexedPathRevision CaptureCommitted(SessionIdentity revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A revision must keep the session's identity fields, must not go back in Revision or
            // ObservedUtc, and must cover the committed watermark. The same revision number can be
            // published again only if it is equal and nothing new was committed: after revision 5
            // with 100 rows, 20 more committed rows make revision 5 fail while revision 6 passes.
            if (revision.SessionId != _acquisition.SessionId ||
                revision.Epoch != _acquisition.Epoch ||
                revision.StartedUtc != _acquisition.StartedUtc ||
                revision.HostProfile != _acquisition.HostProfile ||
                revision.TimeZoneId != _acquisition.TimeZoneId ||
                revision.Revision < _acquisition.Revision ||
                revision.ObservedUtc < _committedObserved ||
                _lastPublished is not null && (revision.Revision < _lastPublished.Revision ||
                    revision.ObservedUtc < _lastPublished.ObservedUtc ||
                    revision.Revision == _lastPublished.Revision &&
                        (revision != _lastPublished || _records.CommittedCount != _lastPublishedCount)))
                throw new InvalidOperationException(
                    "A published path revision cannot change acquisition identity or reinterpret an existing revision.");

            // The checkpoint passes to the new revision; if that constructor throws, it is
            // disposed here and the published state stays as it was.
            AnalysisScratchVectorCheckpoint committed = _records.CaptureCommitted();
            try
            {
                var result = new AnalysisIndexedPathRevision(committed, revision, _roots, _origin, _taint);
                _lastPublished = revision;
                _lastPublishedCount = committed.Count;
                return result;
            }
            catch
            {
                committed.Dispose();
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true; _records.Dispose();
        }
    }

    private static InvalidDataException Invalid() => new("Invalid indexed analysis path structure.");
}

/// <summary>
/// Read-only view of the rows committed when it was captured, bound to one published identity and
/// its roots; reads take its own lock and fail once it is disposed.
/// </summary>
internal sealed class AnalysisIndexedPathRevision : IDisposable
{
    private readonly object _gate = new();
    private readonly AnalysisScratchVectorCheckpoint _records;
    private bool _disposed;

    internal SessionIdentity Identity { get; }
    internal ImmutableArray<RootBinding> Roots { get; }
    internal AnalysisOrigin Origin { get; }
    internal AnalysisTaint Taint { get; }
    internal ulong Count => _records.Count;

    internal AnalysisIndexedPathRevision(AnalysisScratchVectorCheckpoint records, SessionIdentity identity,
        ImmutableArray<RootBinding> roots, AnalysisOrigin origin, AnalysisTaint taint)
    { _records = records; Identity = identity; Roots = roots; Origin = origin; Taint = taint; }

    internal AnalysisNode Read(ulong id, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            Guard();
            return ReadRecord(id, cancellation).Node;
        }
    }

    private AnalysisIndexedPathRecord ReadRecord(ulong id, CancellationToken cancellation)
    {
        // A row whose observation time falls outside this revision's StartedUtc to ObservedUtc
        // interval is refused.
        var record = AnalysisIndexedPathCodec.Decode(_records.Read(id, cancellation), id, Roots);
        if (record.Node.Times is { } observed && (observed.ObservedUtc < Identity.StartedUtc ||
            observed.ObservedUtc > Identity.ObservedUtc))
            throw new InvalidDataException("The path observation is outside this published observation interval.");
        return record;
    }

    internal ImmutableArray<AnalysisNode> ReadLineage(ulong id, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            Guard();
            var result = ImmutableArray.CreateBuilder<AnalysisNode>();
            var current = ReadRecord(id, cancellation);
            int root = current.RootIndex, expectedDepth = current.Depth;
            var binding = Roots[root];
            // The path length starts from the root locator's byte size: two bytes per character
            // under Windows rules, UTF-8 bytes otherwise.
            long bytes = binding.NameRules == AnalysisNameRules.Windows
                ? checked((long)binding.CanonicalLocator.Length * 2)
                : Encoding.UTF8.GetByteCount(binding.CanonicalLocator);
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                // Each step up must stay in the same root with a depth exactly one less, and the
                // node count bounds the walk.
                if (current.RootIndex != root || current.Depth != expectedDepth || result.Count > 256)
                    throw InvalidLineage();
                var node = current.Node; result.Add(node);
                if (node.ParentId == 0) break;
                int rawBytes = node.RawName.IsEmpty
                    ? AnalysisRawNames.Encode(node.NameEncoding, node.Name).Length
                    : node.RawName.Length;
                // Adds each non-root name plus one separator (2 bytes under Windows rules, 1
                // otherwise); the top node's own name is not counted because the locator stands
                // for it. Example: a 10-character Windows locator gives 20, and a child whose raw
                // name is 8 bytes brings it to 30.
                bytes = checked(bytes + rawBytes + (binding.NameRules == AnalysisNameRules.Windows ? 2 : 1));
                if (bytes > 262144L) throw InvalidLineage();
                current = ReadRecord(node.ParentId, cancellation); expectedDepth--;
                if (current.Node.Kind != AnalysisKind.Directory || !current.Node.IncludedByPolicy ||
                    current.Node.MetadataState != MeasurementState.Supported)
                    throw InvalidLineage();
            }
            // The walk stops at a top node, which must be where the recorded depth reaches zero.
            if (expectedDepth != 0 || bytes > 262144L) throw InvalidLineage();
            // Nodes were collected leaf first, so reversing puts the root first.
            result.Reverse(); return result.ToImmutable();
        }
    }

    private static InvalidDataException InvalidLineage() => new("The observed path exceeds its captured structural or locator bounds.");
    private void Guard() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Disposing releases the checkpoint this revision owns; later reads throw
            // ObjectDisposedException.
            _disposed = true; _records.Dispose();
        }
    }
}
