/*
 * Answers navigation and paging questions over a comparison between a previous and a current
 * snapshot, and builds the comparison's identity links and rows. Lookups by path or by row share a
 * gate; the first lookup of each kind sorts a navigation index through the external sort and
 * caches it on the shared state for later calls. Row building and identity linking advance
 * counters in bounded batches on the device IO scheduler. A batch hands work back out whenever a
 * metadata comparison is needed, because that comparison may itself sort every member of both
 * entities. Metadata is encoded into fixed byte layouts so that equality is a byte comparison.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisIndexedComparison : IAsyncDisposable
{
    /// <summary>
    /// Resolves a path to its comparison row in two steps. The chosen side's graph maps the path to
    /// an entity, then the cached PathRows index maps a side byte plus that entity to a row number.
    /// Returns null when the path is unknown or no row holds that entity on that side.
    /// </summary>
    internal async Task<AnalysisIndexedComparisonRow?> FindRowForPathAsync(
        bool previous,
        ulong path,
        CancellationToken cancellation = default)
    {
        // Checking before admission and owner use means an already cancelled call takes no
        // admission and does no work.
        cancellation.ThrowIfCancellationRequested();
        using IDisposable admission = AnalysisExplorerAdmission.Acquire();
        return await OwnerUse(() => _owned.UseAsync(async state =>
        {
            // The gate serializes the lazy ??= builds, so two concurrent first lookups cannot both
            // sort and publish a navigation index.
            await _navigation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                ulong entity = await AnalysisIo.Run(
                    _io,
                    _devices,
                    token =>
                    {
                        // Only the side named by the caller is searched, so the same path on the
                        // other side is not matched here.
                        AnalysisComparisonEntities.State source = previous ? state.Previous : state.Current;
                        return source.Graph.FindPathRow(path, token) is { } pathRow
                            ? source.EntityForPathRow(pathRow, token)
                            : 0;
                    },
                    cancellation).ConfigureAwait(false);
                // Zero is the no-entity value from the lookup above. PathRows also never indexes a
                // zero entity, so returning early loses nothing.
                if (entity == 0)
                {
                    return null;
                }
                // The index is only sorted once a real entity has been found. After that it stays
                // on the state for every later path lookup.
                state.PathRows ??= await BuildNavigationIndexAsync(
                    state,
                    PathRows(state, cancellation),
                    _io,
                    _devices,
                    cancellation).ConfigureAwait(false);
                return await AnalysisIo.Run(
                    _io,
                    _devices,
                    token =>
                    {
                        // SideRowKey is built with the same side flag used when indexing, so
                        // previous entities are found only among previous-side keys.
                        AnalysisIndexRange range = state.PathRows.FindRange(SideRowKey(previous, entity), token);
                        if (range.Count == 0)
                        {
                            return null;
                        }
                        // Each side's entity is indexed at most once per row, so more than one
                        // match means the index no longer fits the rows.
                        if (range.Count != 1)
                        {
                            throw AnalysisIndexedGraph.Invalid();
                        }
                        // The indexed value is the comparison row number, which ReadRow decodes;
                        // its byte size is not needed here.
                        return state.ReadRow(state.PathRows.Read(range.First, token).Value, token, out _);
                    },
                    cancellation).ConfigureAwait(false);
            }
            finally
            {
                _navigation.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a 1-based comparison row number to its 0-based offset in the sorted order. It uses a
    /// lazily built Positions index that inverts state.Order, and returns null when the row is
    /// absent from the order.
    /// </summary>
    internal async Task<ulong?> FindOffsetAsync(ulong row, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using IDisposable admission = AnalysisExplorerAdmission.Acquire();
        return await OwnerUse(() => _owned.UseAsync(async state =>
        {
            // The range check runs before waiting on the gate, so invalid rows fail without
            // queuing behind an index build.
            if (row == 0 || row > Count)
            {
                throw new ArgumentOutOfRangeException(nameof(row));
            }
            await _navigation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // Sorting every entry of the order is paid once per state, on the first offset
                // lookup.
                state.Positions ??= await BuildNavigationIndexAsync(
                    state,
                    Positions(state.Order, cancellation),
                    _io,
                    _devices,
                    cancellation).ConfigureAwait(false);
                return await AnalysisIo.Run(
                    _io,
                    _devices,
                    token => Position(state.Positions, row, token),
                    cancellation).ConfigureAwait(false);
            }
            finally
            {
                _navigation.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the single Positions entry keyed by the row's id. The stored value is a 1-based offset
    /// into the order, which is converted to 0-based; for example, a stored 3 returns 2.
    /// </summary>
    private static ulong? Position(
        AnalysisSortedIndexReader positions,
        ulong row,
        CancellationToken token)
    {
        AnalysisIndexRange range = positions.FindRange(AnalysisGraphKeys.PathId(row), token);
        if (range.Count == 0)
        {
            return null;
        }
        if (range.Count != 1)
        {
            throw AnalysisIndexedGraph.Invalid();
        }
        ulong value = positions.Read(range.First, token)!.Value;
        // A stored zero, or an offset past the index's own count, cannot come from Positions and
        // is reported as an invalid index.
        return value == 0 || value > positions.Count ? throw AnalysisIndexedGraph.Invalid() : value - 1;
    }

    /// <summary>
    /// The key is one side byte followed by the entity's PathId bytes: 0 for previous and 1 for
    /// current. Sorting therefore groups every previous-side key ahead of every current-side key,
    /// and the same entity id on both sides yields two distinct keys.
    /// </summary>
    private static byte[] SideRowKey(bool previous, ulong entity)
    {
        byte side = previous ? (byte)0 : (byte)1;
        byte[] identity = AnalysisGraphKeys.PathId(entity);
        var key = new byte[1 + identity.Length];
        int cursor = 0;
        key[cursor++] = side;
        identity.AsSpan().CopyTo(key.AsSpan(cursor, identity.Length));
        cursor += identity.Length;
        return key;
    }

    /// <summary>
    /// Walks every comparison row and emits up to two entries per row, one for each nonzero side
    /// entity, each pointing back to the row number. A row present on only one side contributes one
    /// entry.
    /// </summary>
    private static IEnumerable<AnalysisSortInput> PathRows(State state, CancellationToken token)
    {
        for (ulong row = 1; row <= state.Rows.Count; row++)
        {
            token.ThrowIfCancellationRequested();
            // Rows are read lazily as the sort pulls entries, so the whole row set is never held
            // in memory here.
            RowData data = DecodeRow(state.Rows.Read(row, token));
            if (data.Previous != 0)
            {
                yield return new AnalysisSortInput(
                    new AnalysisSortEntry(SideRowKey(true, data.Previous), row),
                    64);
            }
            if (data.Current != 0)
            {
                yield return new AnalysisSortInput(
                    new AnalysisSortEntry(SideRowKey(false, data.Current), row),
                    64);
            }
        }
    }

    /// <summary>
    /// Inverts the sorted order: the entry at 1-based offset k holds a row number, and the emitted
    /// entry keys that row's id to k. Position later reads k back and subtracts one.
    /// </summary>
    private static IEnumerable<AnalysisSortInput> Positions(
        AnalysisSortedIndexReader order,
        CancellationToken token)
    {
        for (ulong offset = 1; offset <= order.Count; offset++)
        {
            token.ThrowIfCancellationRequested();
            yield return new AnalysisSortInput(
                new AnalysisSortEntry(
                    AnalysisGraphKeys.PathId(order.Read(offset, token)!.Value),
                    offset),
                64);
        }
    }

    /// <summary>
    /// Borrows a scratch workspace from the current graph and sorts the entries into a reader. The
    /// workspace is released whether or not the build succeeds.
    /// </summary>
    private static async Task<AnalysisSortedIndexReader> BuildNavigationIndexAsync(
        State state,
        IEnumerable<AnalysisSortInput> entries,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation)
    {
        AnalysisScratchWorkspace workspace = await AnalysisIo.Run(
            io,
            devices,
            _ => state.Current.Graph.BorrowWorkspace(),
            cancellation).ConfigureAwait(false);
        AnalysisSortedIndexReader? result = null;
        try
        {
            using IEnumerator<AnalysisSortInput> input = entries.GetEnumerator();
            // No duplicate callback is passed here, so BuildReaderAsync hands the sort its
            // default.
            result = await BuildReaderAsync(
                workspace,
                input,
                20_000_000,
                io,
                devices,
                cancellation).ConfigureAwait(false);
            return result;
        }
        finally
        {
            try
            {
                await AnalysisIo.ReleaseScratchAsync(io, devices, workspace).ConfigureAwait(false);
            }
            catch
            {
                // If releasing the workspace fails after a reader was built, the reader is
                // released too before rethrowing, so the caller never receives it and nothing
                // holds it.
                if (result != null)
                {
                    await AnalysisIo.ReleaseScratchAsync(io, devices, result).ConfigureAwait(false);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// For each current entity up to count, asks the state for an identity search and tests each
    /// previous candidate for equal metadata. A fallback link is added only when exactly one
    /// candidate matches.
    /// </summary>
    private static async Task BuildIdentityLinksAsync(
        State state,
        ulong count,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation)
    {
        // The lambda advances next itself, so progress carries over between batches and no entity
        // is searched twice.
        ulong next = 1;
        while (next <= count)
        {
            IdentitySearch? search = await AnalysisIo.Run(io, devices, token =>
            {
                int steps = 0;
                long work = 0;
                // A batch stops after 512 entities or once the reported work reaches 262144, which
                // keeps each scheduled unit bounded. It also returns as soon as a search is found,
                // so the async metadata comparison runs outside the batch.
                while (next <= count && steps++ < 512 &&
                    work < 262144)
                {
                    token.ThrowIfCancellationRequested();
                    IdentitySearch? found = state.FindIdentitySearch(next++, token, out long used);
                    work += used;
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }, cancellation).ConfigureAwait(false);
            // A null result means the batch ran out of budget or entities without finding a
            // search; the outer loop resumes from next.
            if (search == null)
            {
                continue;
            }

            ulong matched = 0;
            bool ambiguous = false;
            for (ulong at = 0; at < search.Candidates.Count; at++)
            {
                ulong offset = at;
                // Candidates are fetched one per scheduled call, because each may be followed by a
                // full metadata comparison.
                AnalysisComparisonAccountingEntity? before = await AnalysisIo.Run(
                    io,
                    devices,
                    token => state.IdentityCandidate(search, offset, token),
                    cancellation).ConfigureAwait(false);
                if (before == null || !await SameMetadataAsync(
                    state.Previous,
                    before.Id,
                    state.Current,
                    search.Current.Id,
                    io,
                    devices,
                    cancellation).ConfigureAwait(false))
                {
                    continue;
                }
                // A second matching candidate marks the search as ambiguous and stops scanning; no
                // link is added for it. Zero serves as the no-match value here.
                if (matched != 0)
                {
                    ambiguous = true;
                    break;
                }
                matched = before.Id;
            }
            if (matched != 0 && !ambiguous)
            {
                await AnalysisIo.Run(io, devices, token =>
                {
                    state.AddFallback(matched, search.Current.Id, token);
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds comparison rows by asking for a plan for every current entity first, then for every
    /// previous entity. One-sided plans are emitted inside the batch with metadata and samePaths
    /// false. Plans pairing both sides leave the batch so their metadata and member paths can be
    /// compared asynchronously before emitting.
    /// </summary>
    private static async Task BuildRowsAsync(
        State state,
        ulong previousCount,
        ulong currentCount,
        AnalysisMetric metric,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation)
    {
        ulong now = 1;
        ulong old = 1;
        while (now <= currentCount || old <= previousCount)
        {
            MatchPlan? plan = await AnalysisIo.Run(io, devices, token =>
            {
                int steps = 0;
                long work = 0;
                while ((now <= currentCount || old <= previousCount) &&
                    steps++ < 512 &&
                    work < 262144)
                {
                    token.ThrowIfCancellationRequested();
                    // The previous counter only advances once every current entity has been
                    // planned.
                    MatchPlan? match = now <= currentCount
                        ? state.CurrentPlan(now++, token, out long used)
                        : state.PreviousPlan(old++, token, out used);
                    work += used;
                    // A null plan yields no row for that entity.
                    if (match == null)
                    {
                        continue;
                    }
                    if (match.Previous != null && match.Current != null)
                    {
                        return match;
                    }
                    state.Emit(match, metric, false, false, token);
                }
                return null;
            }, cancellation).ConfigureAwait(false);
            if (plan == null)
            {
                continue;
            }

            bool metadata = await SameMetadataAsync(
                state.Previous,
                plan.Previous!.Id,
                state.Current,
                plan.Current!.Id,
                io,
                devices,
                cancellation).ConfigureAwait(false);
            // Paths can only be the same when both sides observed the same number of member paths.
            // Zero on both sides gives true without any member checks.
            bool samePaths = plan.Previous.ObservedPaths == plan.Current.ObservedPaths;
            ulong member = 0;
            // Members are compared pairwise by index in batches of 512, and member carries over
            // between batches. The first mismatch ends the loop with false.
            while (samePaths && member < plan.Current.ObservedPaths)
            {
                samePaths = await AnalysisIo.Run(io, devices, token =>
                {
                    int steps = 0;
                    while (member < plan.Current.ObservedPaths &&
                        steps++ < 512)
                    {
                        token.ThrowIfCancellationRequested();
                        if (!state.SameMember(
                            plan.Previous.Id,
                            plan.Current.Id,
                            member++,
                            token))
                        {
                            return false;
                        }
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            await AnalysisIo.Run(io, devices, token =>
            {
                state.Emit(plan, metric, metadata, samePaths, token);
                return true;
            }, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides whether two entities, one in each snapshot, carry equal metadata. When both sides
    /// report uniform object and path metadata, only the first member's encodings are compared.
    /// Otherwise every member's metadata is sorted on both sides and the two sorted sets are
    /// compared.
    /// </summary>
    private static async Task<bool> SameMetadataAsync(
        AnalysisComparisonEntities.State a,
        ulong previous,
        AnalysisComparisonEntities.State b,
        ulong current,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation)
    {
        if (await AnalysisIo.Run(io, devices, token =>
        {
            // Hardlink clusters are stored once. Their sorted first-member
            // object is evidence for every accounting member; there is no
            // requirement to pair member N with another cluster's member N.
            var sourceEvidence = a.ReadEvidence(previous, token, out _);
            var peerEvidence = b.ReadEvidence(current, token, out _);
            return sourceEvidence.UniformObjectMetadata &&
                peerEvidence.UniformObjectMetadata &&
                sourceEvidence.UniformPathMetadata &&
                peerEvidence.UniformPathMetadata;
        }, cancellation).ConfigureAwait(false))
        {
            var sourceMetadata = await AnalysisIo.Run(
                io,
                devices,
                token => UniformMetadata(a, previous, token),
                cancellation).ConfigureAwait(false);
            var peerMetadata = await AnalysisIo.Run(
                io,
                devices,
                token => UniformMetadata(b, current, token),
                cancellation).ConfigureAwait(false);
            // Path bytes must match exactly. A missing object matches only another missing object,
            // so a null on one side and bytes on the other count as different.
            return sourceMetadata.path.AsSpan().SequenceEqual(peerMetadata.path) &&
                (sourceMetadata.@object == null
                    ? peerMetadata.@object == null
                    : peerMetadata.@object != null &&
                        sourceMetadata.@object.AsSpan().SequenceEqual(peerMetadata.@object));
        }
        // MetadataWork holds the workspace and both readers, so the single release in finally
        // covers whatever was acquired before any failure.
        var work = new MetadataWork();
        try
        {
            work.Workspace = await AnalysisIo.Run(
                io,
                devices,
                _ => b.Graph.BorrowWorkspace(),
                cancellation).ConfigureAwait(false);
            using (IEnumerator<AnalysisSortInput> previousEntries = MetadataEntries(a, previous, cancellation).GetEnumerator())
            {
                // These builds pass a duplicate callback that returns true for every pair.
                // PathMetadata omits names, so two members with equal kind, flags and times
                // produce identical keys.
                work.Previous = await BuildReaderAsync(
                    work.Workspace,
                    previousEntries,
                    20_000_000,
                    io,
                    devices,
                    cancellation,
                    (_, _, _) => true).ConfigureAwait(false);
            }
            using (IEnumerator<AnalysisSortInput> currentEntries = MetadataEntries(b, current, cancellation).GetEnumerator())
            {
                work.Current = await BuildReaderAsync(
                    work.Workspace,
                    currentEntries,
                    20_000_000,
                    io,
                    devices,
                    cancellation,
                    (_, _, _) => true).ConfigureAwait(false);
            }
            // The exact comparison is stepped in batches of at most 512 steps or 262144 units of
            // work, so one large entity cannot monopolise a scheduled call.
            var exact = new ExactSetComparison(work.Previous, work.Current);
            while (!exact.Finished)
            {
                await AnalysisIo.Run(io, devices, token =>
                {
                    int steps = 0;
                    int work = 0;
                    while (!exact.Finished && steps++ < 512 &&
                        work < 262144)
                    {
                        token.ThrowIfCancellationRequested();
                        work += exact.Step(token);
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            // Equal is only read after the comparison reports Finished.
            return exact.Equal;
        }
        finally
        {
            await AnalysisIo.ReleaseScratchAsync(io, devices, work).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Encodes member 0's path metadata and the entity's first object. SameMetadataAsync uses this
    /// only after both sides report uniform metadata.
    /// </summary>
    private static (byte[] path, byte[]? @object) UniformMetadata(
        AnalysisComparisonEntities.State source,
        ulong entity,
        CancellationToken token)
    {
        AnalysisObject? @object = source.FirstObject(entity, token);
        return (
            PathMetadata(source.Graph.ReadPathRow(source.MemberPathRow(entity, 0, token), token)),
            @object == null ? null : ObjectMetadata(@object));
    }

    /// <summary>
    /// Yields two sort inputs for each observed member path: the path's metadata, and its object's
    /// metadata or a null entry when the path has no object id. Both are keyed to the member's path
    /// row.
    /// </summary>
    private static IEnumerable<AnalysisSortInput> MetadataEntries(
        AnalysisComparisonEntities.State source,
        ulong entity,
        CancellationToken token)
    {
        ulong count = source.ReadEvidence(entity, token, out _).ObservedPaths;
        for (ulong at = 0; at < count; at++)
        {
            token.ThrowIfCancellationRequested();
            ulong pathRow = source.MemberPathRow(entity, at, token);
            AnalysisNode node = source.Graph.ReadPathRow(pathRow, token);
            yield return new AnalysisSortInput(
                new AnalysisSortEntry(PathMetadata(node), pathRow),
                checked(1024 + (node.Name.Length * 2) + node.RawName.Length));
            AnalysisObject? @object = null;
            if (node.ObjectId != null)
            {
                // The object is resolved through graph index 1 by the text of its id, and exactly
                // one hit is required.
                AnalysisIndexRange range = source.Graph.Find(
                    1,
                    AnalysisGraphKeys.Text(node.ObjectId),
                    false,
                    token);
                if (range.Count != 1)
                {
                    throw AnalysisIndexedGraph.Invalid();
                }
                @object = source.Graph.ReadObject(
                    source.Graph.ReadIndex(1, range.First, token)!.Value,
                    token);
            }
            // The null entry keeps the count at two inputs per member, whether or not the member
            // has an object.
            yield return new AnalysisSortInput(
                @object == null
                    ? null
                    : new AnalysisSortEntry(ObjectMetadata(@object), pathRow),
                1024 + ((@object?.VersionEvidence?.Length ?? 0) * 2));
        }
    }

    /// <summary>
    /// Uses a 69-byte layout. Byte 0 is the path tag 1, byte 1 is the kind, and bytes 2 to 4 hold
    /// three tri-state flags (0 unknown, 1 false, 2 true). Six 9-byte fields start at 5, 14, 23,
    /// 32, 41 and 50, and bytes 59 to 68 stay zero. Names are not encoded, so only attributes are
    /// compared.
    /// </summary>
    private static byte[] PathMetadata(AnalysisNode n)
    {
        var value = new byte[69];
        value[0] = 1;
        value[1] = (byte)n.Kind;
        byte Flag(bool? value) => value is null ? (byte)0 : value.Value ? (byte)2 : (byte)1;
        value[2] = Flag(n.Sparse);
        value[3] = Flag(n.Compressed);
        value[4] = Flag(n.Cloud);
        Instant(value.AsSpan(5), n.Times?.ModifiedUtc);
        Number(value.AsSpan(5 + 9), n.Times?.ModifiedPrecisionTicks);
        Instant(value.AsSpan(5 + 18), n.Times?.CreatedUtc);
        Number(value.AsSpan(5 + 27), n.Times?.CreatedPrecisionTicks);
        Instant(value.AsSpan(5 + 36), n.Times?.ChangedUtc);
        Number(value.AsSpan(5 + 45), n.Times?.ChangedPrecisionTicks);
        return value;
    }

    /// <summary>
    /// Uses a 52-byte layout. Byte 0 is the object tag 0, which keeps object keys apart from path
    /// keys that start with 1. Then come the length state and a 16-byte length, the link count
    /// state and a 16-byte count, a 9-byte modified instant, and 8 bytes of precision ticks.
    /// </summary>
    private static byte[] ObjectMetadata(AnalysisObject o)
    {
        var value = new byte[1 + 1 + 16 + 1 + 16 + 9 + 8];
        value[0] = 0;
        value[1] = (byte)o.LogicalLength.State;
        // A null length and a known zero length write the same value bytes; only the state byte
        // before them can tell them apart.
        BinaryPrimitives.WriteUInt128LittleEndian(value.AsSpan(2), o.LogicalLength.Value ?? UInt128.Zero);
        value[1 + 1 + 16] = (byte)o.LinkCount.State;
        BinaryPrimitives.WriteUInt128LittleEndian(value.AsSpan(1 + 1 + 16 + 1), o.LinkCount.Value ?? UInt128.Zero);
        Instant(value.AsSpan(1 + 1 + 16 + 1 + 16), o.ModifiedUtc);
        BinaryPrimitives.WriteUInt64LittleEndian(value.AsSpan(1 + 1 + 16 + 1 + 16 + 9), o.ModifiedPrecisionTicks);
        return value;
    }

    /// <summary>
    /// Writes a presence byte followed by UtcTicks as little-endian Int64. Because UtcTicks is
    /// used, the same instant written with different offsets encodes identically.
    /// </summary>
    private static void Instant(Span<byte> bytes, DateTimeOffset? value)
    {
        bytes[0] = value is not null ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt64LittleEndian(
            bytes[1..],
            value?.UtcTicks ?? 0);
    }

    /// <summary>
    /// Writes a presence byte followed by the value; null becomes 0 followed by eight zero bytes.
    /// </summary>
    private static void Number(Span<byte> bytes, ulong? value)
    {
        bytes[0] = value is not null ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[1..], value ?? 0);
    }

    /// <summary>
    /// External-sorts the entries into a sparse index inside the workspace and then acquires a
    /// reader from it. The index is released in every case, and the caller owns only the reader.
    /// </summary>
    private static async Task<AnalysisSortedIndexReader> BuildReaderAsync(
        AnalysisScratchWorkspace workspace,
        IEnumerator<AnalysisSortInput> entries,
        int maximum,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation,
        Func<AnalysisSortEntry, AnalysisSortEntry, CancellationToken, bool>? duplicate = null)
    {
        AnalysisSortedIndex index = await AnalysisExternalSort.BuildSparseAsync(
            workspace,
            io,
            devices,
            entries,
            cancellation,
            16_777_216,
            maximum,
            duplicate).ConfigureAwait(false);
        AnalysisSortedIndexReader? reader = null;
        try
        {
            reader = await AnalysisIo.Run(io, devices, _ => index.Acquire(), cancellation).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                await AnalysisIo.ReleaseScratchAsync(io, devices, index).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // If releasing the index fails, an already acquired reader is released as well.
                // When that release also fails, both errors are thrown together.
                if (reader != null)
                {
                    try
                    {
                        await AnalysisIo.ReleaseScratchAsync(io, devices, reader).ConfigureAwait(false);
                    }
                    catch (Exception releaseError)
                    {
                        throw new AggregateException(error, releaseError);
                    }
                }
                throw;
            }
        }
        return reader;
    }

    /// <summary>
    /// Disposes every non-null owner even after earlier ones throw. The first error is kept alone
    /// and later ones are nested into AggregateExceptions. Rethrowing through ExceptionDispatchInfo
    /// keeps the original stack trace.
    /// </summary>
    private static void CloseAll(params IDisposable?[] owners)
    {
        Exception? first = null;
        foreach (IDisposable? owner in owners)
        {
            try
            {
                owner?.Dispose();
            }
            catch (Exception error)
            {
                first = first == null ? error : new AggregateException(first, error);
            }
        }
        if (first != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    /// <summary>
    /// Member pages are served by the chosen side's entity store under the same owner use.
    /// </summary>
    internal Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadMembersBeforeAsync(
        bool previous,
        ulong entity,
        ulong before,
        int maximum = 256,
        CancellationToken cancellation = default) => OwnerUse(() => _owned.UseAsync(_ =>
            (previous ? _previous : _current).ReadMembersBeforeAsync(entity, before, maximum, cancellation)));
    internal Task<AnalysisDatasetPage<AnalysisIndexedComparisonRow>> ReadBeforeAsync(
        ulong before,
        int maximum = 256,
        CancellationToken cancellation = default) =>
        OwnerUse(() => _owned.RunAsync((state, token) => RowsBefore(
            state,
            state.Order,
            before,
            maximum,
            token), cancellation));

    /// <summary>
    /// Reads rows backward from 1-based position before down toward 1, then reverses them into
    /// ascending order. For example, before 5 with maximum 3 reads positions 5, 4 and 3 and returns
    /// them as 3, 4, 5 starting at 2. A page also ends once the next row would push its total
    /// payload past 262144 bytes.
    /// </summary>
    private static AnalysisDatasetPage<AnalysisIndexedComparisonRow> RowsBefore(
        State source,
        AnalysisSortedIndexReader order,
        ulong before,
        int maximum,
        CancellationToken token)
    {
        // before may equal the order's count, and maximum must be between 1 and 512. Both
        // violations are reported against before.
        if (before > order.Count || maximum is < 1 or > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(before));
        }
        var rows = ImmutableArray.CreateBuilder<AnalysisIndexedComparisonRow>();
        long payload = 0;
        while ((ulong)rows.Count < before && rows.Count < maximum)
        {
            token.ThrowIfCancellationRequested();
            ulong sortedRow = order.Read(before - (ulong)rows.Count, token)!.Value;
            AnalysisIndexedComparisonRow row = source.ReadRow(sortedRow, token, out long bytes);
            // One self-describing scalar row is the minimum unit of progress.
            if (bytes > 262144)
            {
                throw new IOException(
                    "A comparison scalar row exceeds the bounded page payload.");
            }
            // A row that fits on its own but not in the remaining budget ends the page. Since the
            // first row always fits, any page with before above zero returns at least one row.
            if (bytes > 262144 - payload)
            {
                break;
            }
            rows.Add(row);
            payload += bytes;
        }
        return new AnalysisDatasetPage<AnalysisIndexedComparisonRow>(
            before - (ulong)rows.Count,
            order.Count,
            [.. rows.ToImmutable().Reverse()]);
    }

    /// <summary>
    /// Validates the view and requires its metric to match these rows, then retains a read lease
    /// for the query being built. On success the lease passes into the returned Query; on any
    /// failure it is disposed here.
    /// </summary>
    internal async Task<Query> QueryAsync(
        AnalysisComparisonView view,
        AnalysisRootDisplayIds? previousRootDisplayIds = null,
        AnalysisRootDisplayIds? currentRootDisplayIds = null,
        CancellationToken cancellation = default)
    {
        AnalysisComparisonView.Validate(view);
        if (view.Metric != Metric)
        {
            throw new ArgumentException(
                "Choose the metric of these comparison rows.",
                nameof(view));
        }
        cancellation.ThrowIfCancellationRequested();
        ReadLease lease = Retain();
        bool transferred = false;
        try
        {
            Query query = await lease.UseAsync(state => BuildQueryAsync(
                state,
                lease,
                view,
                previousRootDisplayIds,
                currentRootDisplayIds,
                cancellation)).ConfigureAwait(false);
            transferred = true;
            return query;
        }
        finally
        {
            if (!transferred)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
