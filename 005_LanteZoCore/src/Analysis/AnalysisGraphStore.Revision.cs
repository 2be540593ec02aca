/*
 * Builds and serves an indexed analysis graph over four record tables in a composite revision
 * (paths, objects, facts and issues, numbered 0 to 3) plus nine sorted indexes, each mapping a
 * byte key to a row number. BuildAsync streams rows once per index kind into an external sort,
 * then opens a reader to validate the graph and replace the header before returning the revision.
 * Acquire hands out readers that each hold their own borrowed data handle, index readers,
 * workspace and a ticket from a shared counter capped at eight. The key builders put fixed-width
 * integers in big-endian order after tag bytes, so that byte order groups and sorts entries.
 * Handles are released in nested try/finally blocks so each disposal runs even when an earlier one
 * throws.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Immutable, internally reference-counted graph revision. Scratch handles have independent cursors; callers never share one open table or cache.
/// </summary>
internal sealed class AnalysisIndexedGraphRevision : IAnalysisScratchOwned
{
    /// <summary>
    /// Index kinds, used as positions in _indexes and in each reader's index array. Children (0)
    /// and ObjectIds (1) share their values with the path and object table numbers, and the reader
    /// passes them to _data.Read as table numbers.
    /// </summary>
    internal const int Children = 0, ObjectIds = 1, Aliases = 2, FactOwners = 3, FactIds = 4, IssueOwners = 5,
        ObjectIdentities = 6, PathIds = 7, TraversalChildren = 8, IndexCount = 9;
    /// <summary>
    /// _indexes holds exactly IndexCount entries, in the order BuildAsync produced them, so each
    /// position matches its kind constant.
    /// </summary>
    private readonly AnalysisScratchCompositeRevision _data; private readonly AnalysisSortedIndex[] _indexes;
    private readonly AnalysisScratchWorkspace _workspace;
    private readonly object _gate = new();
    /// <summary>
    /// Shared by every reader opened from this revision, which bounds how many readers may be open
    /// at once.
    /// </summary>
    private readonly AnalysisGraphConsumers _consumers = new();
    private bool _disposed;
    internal AnalysisIndexedGraphHeader Header { get; private set; }
    internal ulong Count(int table) { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); return _data.Count(table); } }
    internal AnalysisScratchBudget ScratchReservations => _workspace.ReservationBudget;
    private AnalysisIndexedGraphRevision(AnalysisIndexedGraphHeader header, AnalysisScratchCompositeRevision data,
        AnalysisSortedIndex[] indexes, AnalysisScratchWorkspace workspace)
    { Header = header; _data = data; _indexes = indexes; _workspace = workspace; }
    /// <summary>
    /// Takes ownership of data: if any step fails, the finally block disposes data with whatever
    /// indexes and workspace were made so far. Once the revision is returned, those handles belong
    /// to it instead.
    /// </summary>
    internal static async Task<AnalysisIndexedGraphRevision> BuildAsync(
        AnalysisIndexedGraphHeader header, AnalysisScratchCompositeRevision data,
        AnalysisScratchWorkspace workspace, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        // Collects every handle made during the build so that one Dispose call can release all of
        // them on failure.
        GraphBuildOwnership ownership = new(data);
        try
        {
            // Each index kind needs its own pass over its source table. The enumerator is disposed
            // after its sort, which ends the iterator if the sort stops early.
            for (int kind = 0; kind < IndexCount; kind++)
                using (IEnumerator<AnalysisSortInput> source = Entries(kind, header.Roots, data, cancellation).GetEnumerator())
                    ownership.Indexes.Add(await AnalysisExternalSort.BuildSparseAsync(
                        workspace, io, device, source, cancellation).ConfigureAwait(false));
            // The revision keeps a borrowed workspace handle of its own rather than the caller's.
            ownership.Workspace = workspace.Borrow();
            AnalysisIndexedGraphRevision result = new(header, data, [.. ownership.Indexes], ownership.Workspace);
            // Acquire takes the reader gate and reserves a consumer slot, so it runs as I/O work
            // on the given device.
            AnalysisIndexedGraphReader reader = await AnalysisIo.Run(io, device, _ => result.Acquire(), cancellation).ConfigureAwait(false);
            // Validation reads through the new indexes and returns the header that readers see
            // from then on. If it throws, Transferred stays false and the finally block below
            // releases everything.
            try { result.Header = await AnalysisIndexedGraphValidation.ValidateAsync(reader, io, device, cancellation).ConfigureAwait(false); }
            finally { await AnalysisIo.ReleaseScratchAsync(io, device, reader).ConfigureAwait(false); }
            // Set only after validation succeeds, so the ownership Dispose in the finally block
            // does nothing and the revision keeps its handles.
            ownership.Transferred = true;
            return result;
        }
        finally { await AnalysisIo.ReleaseScratchAsync(io, device, ownership).ConfigureAwait(false); }
    }
    /// <summary>
    /// Yields one sort input per row of the table that backs the index kind, using the row id
    /// (counted from 1) as the entry value and the payload length as the size hint.
    /// </summary>
    private static IEnumerable<AnalysisSortInput> Entries(int kind, ImmutableArray<RootBinding> roots,
        AnalysisScratchCompositeRevision data, CancellationToken cancellation)
    {
        // Maps a kind to its source table, for example FactIds to 2 (facts) and IssueOwners to the
        // final case, 3 (issues).
        int table = kind switch { Children or Aliases or PathIds or TraversalChildren => 0, ObjectIds or ObjectIdentities => 1,
            FactOwners or FactIds => 2, _ => 3 };
        for (ulong id = 1, count = data.Count(table); id <= count; id++)
        {
            cancellation.ThrowIfCancellationRequested();
            byte[] payload = data.Read(table, id, cancellation);
            if (table == 0)
            {
                AnalysisIndexedPathRecord path = AnalysisIndexedPathCodec.DecodeRow(payload, roots);
                // The path table feeds four kinds. Children keys by root, parent, encoding and raw
                // name. PathIds keys by node id. The final else serves Aliases, which keys by
                // object id and passes a null entry for paths with no object id.
                if (kind == Children)
                    yield return new AnalysisSortInput(new(AnalysisGraphKeys.Child(path), id), payload.Length);
                else if (kind == TraversalChildren)
                {
                    // A 17-byte key: the 9-byte root and parent prefix, then the row id. Every
                    // sibling gets a distinct key, and siblings sort by row order, not by name.
                    byte[] key = new byte[17];
                    AnalysisGraphKeys.ChildPrefix(path.RootIndex, path.Node.ParentId).CopyTo(key, 0);
                    // Big-endian, so row 2 sorts before row 10 as it does numerically.
                    BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(9), id);
                    yield return new AnalysisSortInput(new(key, id), payload.Length);
                }
                else if (kind == PathIds)
                    yield return new AnalysisSortInput(new(AnalysisGraphKeys.PathId(path.Node.Id), id), payload.Length);
                else yield return new AnalysisSortInput(path.Node.ObjectId is null ? null :
                    new(AnalysisGraphKeys.Text(path.Node.ObjectId), id), payload.Length);
            }
            else if (table == 1)
            {
                // The object table feeds ObjectIds (keyed by id text) and ObjectIdentities (keyed
                // by verified identity, or by id as a fallback).
                AnalysisObject obj = AnalysisIndexedValueCodec.DecodeObject(payload);
                yield return new AnalysisSortInput(new(kind == ObjectIds ? AnalysisGraphKeys.Text(obj.Id) :
                    AnalysisGraphKeys.ObjectIdentity(obj), id), payload.Length);
            }
            else if (table == 2)
            {
                // The fact table feeds FactIds (keyed by fact id) and FactOwners (keyed by owning
                // object or directory).
                StorageFact fact = AnalysisIndexedValueCodec.DecodeFact(payload);
                yield return new(new(kind == FactIds ? AnalysisGraphKeys.Text(fact.Id) :
                    AnalysisGraphKeys.FactOwner(fact.ObjectId, fact.DirectoryId), id), payload.Length);
            }
            else
            {
                // Issues are keyed by owner: a node, a root named by its position in roots, or
                // neither.
                AnalysisIssue issue = AnalysisIndexedValueCodec.DecodeIssue(payload);
                yield return new AnalysisSortInput(new(AnalysisGraphKeys.IssueOwner(issue.NodeId, issue.RootId, roots), id), payload.Length);
            }
        }
    }
    /// <summary>
    /// Each call gives a separate reader with its own cursors. It throws an IOException when eight
    /// readers are already open, and ObjectDisposedException once the revision is disposed.
    /// </summary>
    internal AnalysisIndexedGraphReader Acquire()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return AnalysisIndexedGraphReader.Open(Header, _consumers.Reserve(), () => _data.Borrow(),
                i => _indexes[i].Acquire(), _workspace.Borrow);
        }
    }
    /// <summary>
    /// Runs only once. Indexes go first, then data, then workspace, with each later step in a
    /// finally block so it still runs if an earlier one throws.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return; _disposed = true;
            try { foreach (AnalysisSortedIndex index in _indexes) index.Dispose(); }
            finally { try { _data.Dispose(); } finally { _workspace.Dispose(); } }
        }
    }
    /// <summary>
    /// Holds build-time handles. It releases them on Dispose only while Transferred is false.
    /// </summary>
    private sealed class GraphBuildOwnership(AnalysisScratchCompositeRevision data) : IAnalysisScratchOwned
    {
        internal readonly List<AnalysisSortedIndex> Indexes = [];
        internal bool Transferred;
        internal AnalysisScratchWorkspace? Workspace;
        public void Dispose()
        {
            if (Transferred) return;
            try { foreach (AnalysisSortedIndex index in Indexes) index.Dispose(); }
            finally { try { data.Dispose(); } finally { Workspace?.Dispose(); } }
        }
    }
}
/// <summary>Independent graph reader; the composite handle and every sorted-index reader are exclusive to this reservation.</summary>
internal sealed class AnalysisIndexedGraphReader : IAnalysisScratchOwned
{
    private readonly object _gate = new(); private readonly AnalysisScratchCompositeRevision _data;
    private readonly AnalysisSortedIndexReader[] _indexes; private readonly AnalysisGraphConsumers.Ticket _consumer;
    private readonly AnalysisScratchWorkspace _workspace;
    private bool _disposed;
    private CohortObject? _cohortObject;
    internal AnalysisIndexedGraphHeader Header { get; }
    internal AnalysisScratchBudget ScratchReservations => _workspace.ReservationBudget;
    private AnalysisIndexedGraphReader(AnalysisIndexedGraphHeader header, AnalysisGraphConsumers.Ticket consumer,
        AnalysisScratchCompositeRevision data, AnalysisSortedIndexReader[] indexes, AnalysisScratchWorkspace workspace)
    { Header = header; _consumer = consumer; _data = data; _indexes = indexes; _workspace = workspace; }
    /// <summary>
    /// Takes ownership of consumer: if getting data, any index reader or the workspace fails,
    /// everything already obtained and the ticket itself are disposed before the exception is
    /// rethrown.
    /// </summary>
    internal static AnalysisIndexedGraphReader Open(AnalysisIndexedGraphHeader header, AnalysisGraphConsumers.Ticket consumer,
        Func<AnalysisScratchCompositeRevision> dataSource, Func<int, AnalysisSortedIndexReader> indexSource,
        Func<AnalysisScratchWorkspace> workspaceSource)
    {
        AnalysisScratchCompositeRevision? data = null; AnalysisSortedIndexReader[] indexes = new AnalysisSortedIndexReader[AnalysisIndexedGraphRevision.IndexCount];
        AnalysisScratchWorkspace? workspace = null;
        try
        {
            data = dataSource();
            for (int i = 0; i < indexes.Length; i++) indexes[i] = indexSource(i);
            workspace = workspaceSource();
            return new(header, consumer, data, indexes, workspace);
        }
        catch
        {
            // Array slots not yet filled are null, so only index readers that were actually opened
            // are disposed.
            try { foreach (AnalysisSortedIndexReader? index in indexes) index?.Dispose(); }
            finally { try { data?.Dispose(); } finally { try { workspace?.Dispose(); } finally { consumer.Dispose(); } } }
            throw;
        }
    }
    /// <summary>
    /// Makes another independent reader from this one's handles. It needs a new consumer slot, so
    /// it counts toward the same limit of eight.
    /// </summary>
    internal AnalysisIndexedGraphReader Retain()
    {
        lock (_gate)
        {
            Guard();
            return Open(Header, _consumer.Retain(), () => _data.Borrow(), i => _indexes[i].Retain(), () => _workspace.Borrow());
        }
    }
    internal AnalysisScratchWorkspace BorrowWorkspace() { lock (_gate) { Guard(); return _workspace.Borrow(); } }

    internal ulong Count(int table) { lock (_gate) { Guard(); return _data.Count(table); } }
    internal AnalysisNode ReadPath(ulong id, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); AnalysisIndexedPathRecord record = ReadPathRecord(id, cancellation); return record.Node; } }
    /// <summary>
    /// Maps a path id to its row first, then decodes with that id. The nested lock in PathRow is
    /// allowed because C# lock re-enters on the same thread.
    /// </summary>
    internal AnalysisIndexedPathRecord ReadPathRecord(ulong id, CancellationToken cancellation)
    {
        lock (_gate) { Guard(); return AnalysisIndexedPathCodec.Decode(_data.Read(AnalysisIndexedGraphRevision.Children, PathRow(id, cancellation), cancellation), id, Header.Roots); }
    }
    internal AnalysisNode ReadPathRow(ulong row, CancellationToken cancellation = default) => ReadPathRowRecord(row, cancellation).Node;
    /// <summary>
    /// Takes a row number directly, skipping the id lookup that ReadPathRecord does.
    /// </summary>
    internal AnalysisIndexedPathRecord ReadPathRowRecord(ulong row, CancellationToken cancellation = default)
    {
        lock (_gate) { Guard(); return AnalysisIndexedPathCodec.DecodeRow(_data.Read(AnalysisIndexedGraphRevision.Children, row, cancellation), Header.Roots); }
    }

    /// <summary>
    /// Returns null for id 0 or an unknown id. It throws when the PathIds index holds more than one
    /// entry for the same id.
    /// </summary>
    internal ulong? FindPathRow(ulong id, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            Guard();
            if (id == 0) return null;
            // With dense ids, the id is the row number. With 5 rows, id 3 gives row 3 and id 6
            // gives null.
            if (Header.DensePathIds) return id <= Count(AnalysisIndexedGraphRevision.Children) ? id : (ulong?)null;
            AnalysisIndexRange range = Find(AnalysisIndexedGraphRevision.PathIds, AnalysisGraphKeys.PathId(id), false, cancellation);
            if (range.Count == 0) return null;
            // The entry's Value is the row number that Entries stored for that path.
            return range.Count == 1 ? ReadIndex(AnalysisIndexedGraphRevision.PathIds, range.First, cancellation).Value
                : throw AnalysisIndexedGraph.Invalid();
        }
    }
    internal ulong PathRow(ulong id, CancellationToken cancellation = default) =>
        FindPathRow(id, cancellation) ?? throw new ArgumentOutOfRangeException(nameof(id));
    /// <summary>
    /// Id 0 is the parent of root paths, so it is accepted without a lookup. Any other missing
    /// parent throws ArgumentOutOfRangeException.
    /// </summary>
    internal void RequireParent(ulong id, CancellationToken cancellation) { if (id != 0) PathRow(id, cancellation); }

    internal AnalysisObject ReadObject(ulong row, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); cancellation.ThrowIfCancellationRequested();
        // Returns the object ReadObjectCohort cached for the same row, saving a second read and
        // decode.
        return _cohortObject is { } cached && cached.Row == row ? cached.Object :
            AnalysisIndexedValueCodec.DecodeObject(_data.Read(AnalysisIndexedGraphRevision.ObjectIds, row, cancellation)); } }
    /// <summary>
    /// When identities are unique, the ObjectIds index serves as the cohort order and
    /// ReadObjectCohort builds the identity key as needed.
    /// </summary>
    internal ulong ObjectCohortCount => IndexCount(Header.UniqueObjectIdentities ?
        AnalysisIndexedGraphRevision.ObjectIds : AnalysisIndexedGraphRevision.ObjectIdentities);
    internal AnalysisSortEntry ReadObjectCohort(ulong position, CancellationToken cancellation)
    {
        lock (_gate)
        {
            Guard();
            // Non-unique identities are read straight from the ObjectIdentities index, so entries
            // with equal keys are next to each other.
            if (!Header.UniqueObjectIdentities) return ReadIndex(AnalysisIndexedGraphRevision.ObjectIdentities, position, cancellation);
            AnalysisSortEntry row = ReadIndex(AnalysisIndexedGraphRevision.ObjectIds, position, cancellation);
            AnalysisObject obj = ReadObject(row.Value, cancellation);
            // Keeps the decoded object so that a following ReadObject for this row does not decode
            // it again. Only the last cohort object is kept.
            _cohortObject = new(row.Value, obj);
            return new(AnalysisGraphKeys.ObjectIdentity(obj), row.Value);
        }
    }
    /// <summary>
    /// Tables 2 and 3 are the fact and issue tables that Entries indexed.
    /// </summary>
    internal StorageFact ReadFact(ulong row, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); return AnalysisIndexedValueCodec.DecodeFact(_data.Read(2, row, cancellation)); } }
    internal AnalysisIssue ReadIssue(ulong row, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); return AnalysisIndexedValueCodec.DecodeIssue(_data.Read(3, row, cancellation)); } }

    internal ulong IndexCount(int index) { lock (_gate) { Guard(); return Index(index).Count; } }
    internal AnalysisSortEntry ReadIndex(int index, ulong row, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); return Index(index).Read(row, cancellation); } }
    /// <summary>
    /// With prefix true, the range covers every key that starts with key. Otherwise it covers only
    /// exact matches.
    /// </summary>
    internal AnalysisIndexRange Find(int index, ReadOnlySpan<byte> key, bool prefix = false, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); return prefix ? Index(index).PrefixRange(key, cancellation) : Index(index).FindRange(key, cancellation); } }
    /// <summary>
    /// A 9-byte prefix search returns one parent's children in name-key order.
    /// </summary>
    internal AnalysisIndexRange Children(int rootOrdinal, ulong parent, CancellationToken cancellation = default) => Find(AnalysisIndexedGraphRevision.Children, AnalysisGraphKeys.ChildPrefix(rootOrdinal, parent), true, cancellation);
    /// <summary>
    /// Same parent filter as Children, but the range comes back in row order.
    /// </summary>
    internal AnalysisIndexRange TraversalChildren(int rootOrdinal, ulong parent, CancellationToken cancellation = default) => Find(AnalysisIndexedGraphRevision.TraversalChildren, AnalysisGraphKeys.ChildPrefix(rootOrdinal, parent), true, cancellation);
    internal AnalysisIndexRange Aliases(string objectId, CancellationToken cancellation = default) => Find(AnalysisIndexedGraphRevision.Aliases, AnalysisGraphKeys.Text(objectId), false, cancellation);
    /// <summary>
    /// Rejects kinds outside 0 to 8 before indexing the array.
    /// </summary>
    private AnalysisSortedIndexReader Index(int index) => index is >=0 and < AnalysisIndexedGraphRevision.IndexCount ? _indexes[index] : throw new ArgumentOutOfRangeException(nameof(index));
    private void Guard() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Runs only once. The consumer ticket is released last, freeing its reader slot after every
    /// other handle is disposed.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _cohortObject = null;
            try { foreach (AnalysisSortedIndexReader index in _indexes) index.Dispose(); }
            finally { try { _data.Dispose(); } finally { try { _workspace.Dispose(); }
                finally { _consumer.Dispose(); } } }
        }
    }
    private sealed record CohortObject(ulong Row, AnalysisObject Object);
}
/// <summary>
/// Counts open reader tickets for one revision and refuses a ninth.
/// </summary>
internal sealed class AnalysisGraphConsumers
{
    private readonly object _gate = new(); private int _readers;
    internal Ticket Reserve()
    {
        lock (_gate)
        {
            if (_readers >= 8) throw new IOException("The indexed graph reader limit was reached.");
            Ticket result = new(this); _readers++; return result;
        }
    }
    /// <summary>
    /// Each ticket holds one slot until it is disposed. Disposing it again does nothing, so the
    /// count drops only once.
    /// </summary>
    internal sealed class Ticket(AnalysisGraphConsumers owner) : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Reserve takes the same gate again, which works because lock re-enters on the same
        /// thread.
        /// </summary>
        internal Ticket Retain() { lock (owner._gate) { ObjectDisposedException.ThrowIf(_disposed, this); return owner.Reserve(); } }
        public void Dispose()
        {
            lock (owner._gate)
            {
                if (_disposed) return; _disposed = true; owner._readers--;
            }
        }
    }
}
/// <summary>
/// Builds the sort keys. Leading tag bytes keep the different owner or identity forms from
/// colliding and decide which form sorts first.
/// </summary>
internal static class AnalysisGraphKeys
{
    /// <summary>The parent id of a root path: roots hang below no recorded path.</summary>
    internal const ulong RootPath = 0;
    /// <summary>
    /// Throws on invalid input such as an unpaired surrogate. Each encoder below turns that
    /// exception into AnalysisIndexedGraph.Invalid.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Id 0 is reserved for the root parent, so it is rejected. Big-endian bytes make key order
    /// match numeric order.
    /// </summary>
    internal static byte[] PathId(ulong id) { if (id == 0) throw AnalysisIndexedGraph.Invalid(); byte[] value = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(value, id); return value; }
    internal static byte[] ObjectIdentity(AnalysisObject obj)
    {
        // A verified identity is used when there is one. Otherwise the object id stands in.
        string value = obj.VerifiedIdentity ?? obj.Id;
        // Needs 1 to 4096 characters with no NUL. The byte length is checked again after encoding,
        // since UTF-8 can take more bytes than characters.
        if (value?.Length is not > 0 or > 4096 || value.Contains('\0')) throw AnalysisIndexedGraph.Invalid();
        byte[] bytes; try { bytes = Utf8.GetBytes(value); } catch (EncoderFallbackException) { throw AnalysisIndexedGraph.Invalid(); }
        if (bytes.Length > 4096) throw AnalysisIndexedGraph.Invalid();
        // The tag is 0 for a verified identity and 1 for an id fallback. An unverified id "a"
        // becomes [1, 0x61], so it never equals a verified identity "a", which becomes [0, 0x61].
        byte[] result = new byte[bytes.Length + 1]; result[0] = obj.VerifiedIdentity is null ? (byte)1 : (byte)0;
        bytes.CopyTo(result, 1); return result;
    }
    /// <summary>
    /// Allows 1 to 512 characters, no NUL, and at most 512 UTF-8 bytes.
    /// </summary>
    internal static byte[] Text(string text)
    {
        if (text?.Length is not > 0 or > 512 || text.Contains('\0')) throw AnalysisIndexedGraph.Invalid();
        try { if (Utf8.GetByteCount(text) > 512) throw AnalysisIndexedGraph.Invalid(); return Utf8.GetBytes(text); }
        catch (EncoderFallbackException) { throw AnalysisIndexedGraph.Invalid(); }
    }
    /// <summary>
    /// Root 2 with parent 5 gives [2, 0, 0, 0, 0, 0, 0, 0, 5]. Root ordinals must fit in 0 to 31.
    /// </summary>
    internal static byte[] ChildPrefix(int root, ulong parent)
    {
        if (root is < 0 or >= 32) throw new ArgumentOutOfRangeException(nameof(root));
        byte[] value = new byte[9]; value[0] = (byte)root; BinaryPrimitives.WriteUInt64BigEndian(value.AsSpan(1), parent); return value;
    }
    /// <summary>
    /// The prefix is followed by an encoding code byte and then the raw name bytes. When RawName is
    /// empty, those bytes are built from Name.
    /// </summary>
    internal static byte[] Child(AnalysisIndexedPathRecord path)
    {
        AnalysisNode node = path.Node; byte[] raw = node.RawName.IsEmpty ?
            AnalysisRawNames.Encode(node.NameEncoding, node.Name) : node.RawName.ToArray();
        byte[] result = new byte[10 + raw.Length]; ChildPrefix(path.RootIndex, node.ParentId).CopyTo(result, 0);
        // Any name encoding outside these three makes the row invalid.
        result[9] = node.NameEncoding switch { "utf8" => 1, "utf16le" => 2, "unix-bytes" => 3, _ => throw AnalysisIndexedGraph.Invalid() };
        raw.CopyTo(result, 10); return result;
    }
    /// <summary>
    /// Object owners are encoded as [0, text bytes] and directory owners as [1, 8-byte id], so all
    /// object-owned facts sort before all directory-owned ones.
    /// </summary>
    internal static byte[] FactOwner(string? objectId, ulong? directory)
    {
        // Exactly one owner must be set. Both null or both set fails, and so does directory 0.
        if (objectId == null == (directory == null) || directory == 0) throw AnalysisIndexedGraph.Invalid();
        if (objectId != null) { byte[] body = Text(objectId), result = new byte[body.Length + 1]; body.CopyTo(result, 1); return result; }
        byte[] value = new byte[9]; value[0] = 1; BinaryPrimitives.WriteUInt64BigEndian(value.AsSpan(1), directory.Value); return value;
    }
    /// <summary>
    /// Node owners become [0, id], root owners [1, root position] and ownerless issues [2]. This
    /// orders them node, then root, then none. A node takes priority over a root when both are
    /// given.
    /// </summary>
    internal static byte[] IssueOwner(ulong? node, string? root, ImmutableArray<RootBinding> roots)
    {
        if (node != null) { if (node.Value == 0) throw AnalysisIndexedGraph.Invalid(); byte[] result = new byte[9]; result[0] = 0; BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(1), node.Value); return result; }
        if (root is null) return [2];
        for (int i = 0; i < roots.Length; i++) if (roots[i].Id == root) return [1, (byte)i];
        // A root id that matches no root binding is rejected.
        throw AnalysisIndexedGraph.Invalid();
    }
}
