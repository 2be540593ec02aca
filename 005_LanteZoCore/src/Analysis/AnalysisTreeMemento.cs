/*
 * Collects NTFS directory observations in pages, commits them to a scratch row store, and answers
 * per-folder child listings from a sorted (parent id, raw name) index. Rows arrive through
 * AppendAsync while the state is Receiving. SealAsync checks the record count, commits the rows,
 * builds an object-id index that it releases at once and a name index kept as Children, then moves
 * to Ready. Count, single-record and child-page reads all require Ready. A failure during append
 * or seal leaves the state Failed, and no code moves out of Failed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Records holds, position for position with Observations, the 1-based row numbers each observation
/// was read from; AmbiguousNames counts page entries skipped for sharing a raw name with a sibling.
/// </summary>
internal sealed record AnalysisNtfsChildren(
    ImmutableArray<AnalysisNtfsObservation> Observations,
    ImmutableArray<ulong> Records,
    ulong? NextOffset,
    int AmbiguousNames);

/// <summary>
/// Discovery rows with sorted object-id and (parent-id, raw-name)
/// indexes; reads require a sealed index.
/// </summary>
internal sealed class AnalysisNtfsDiscovery : IAsyncDisposable
{
    /// <summary>
    /// A row is the 16-byte object id, the 16-byte parent id, 4 attribute bytes at offset 32, then
    /// the raw name from offset 36.
    /// </summary>
    const int IdBytes = 16, HeaderBytes = 36;
    /// <summary>
    /// Upper bound both for one AppendAsync batch and for one ReadChildrenAsync page.
    /// </summary>
    internal const int PageRecords = 256;
    readonly AnalysisOwnedDatasetIo<Contents> _owned;
    readonly DeviceIoScheduler _io;
    readonly AnalysisIoDevices _device;
    /// <summary>
    /// The root id is refused as an object id, so no appended row can describe the root itself.
    /// </summary>
    readonly UInt128 _rootId;

    internal AnalysisNtfsDiscovery(
        AnalysisScratchWorkspace workspace, DeviceIoScheduler io,
        AnalysisIoDevices device, UInt128 rootId)
    {
        if (rootId == 0) throw new ArgumentOutOfRangeException(nameof(rootId));
        var owned = workspace.Borrow();
        AnalysisScratchArena? arena = null;
        try
        {
            arena = owned.CreateArena();
            _owned = new AnalysisOwnedDatasetIo<Contents>(new Contents(owned, arena), io, device);
        }
        catch
        {
            // Until the dataset wrapper exists nothing else owns the arena or the borrowed
            // workspace, so both are released here before rethrowing; after that Contents.Dispose
            // releases them.
            try { arena?.Dispose(); }
            finally { owned.Dispose(); }
            throw;
        }
        _io = io; _device = device; _rootId = rootId;
    }

    internal Task AppendAsync(ImmutableArray<AnalysisNtfsObservation> observations, CancellationToken cancellation) =>
        _owned.RunAsync((data, token) =>
        {
            if (data.State != DiscoveryState.Receiving)
                throw new InvalidOperationException("The NTFS discovery input is closed.");
            try
            {
                // A batch must hold 1 to 256 entries; default and empty arrays both fail.
                if (observations.IsDefaultOrEmpty || observations.Length > PageRecords)
                    throw Invalid();
                foreach (var entry in observations)
                {
                // Entries earlier in the same batch may already be appended when a later one
                // fails; the catch then marks the whole discovery Failed.
                if (entry.ObjectId == 0 || entry.ParentId == 0 || entry.ObjectId == _rootId ||
                    entry.ObjectId == entry.ParentId ||
                    !AnalysisNtfsObservation.ValidName(entry.RawName.AsSpan()))
                    throw Invalid();
                    data.Writer.Append(Encode(entry), token);
                }
                return true;
            }
            catch
            {
                // Failed is never left, so every later append, seal or read is refused.
                data.State = DiscoveryState.Failed;
                throw;
            }
        }, cancellation);

    internal Task SealAsync(ulong expectedRecords, CancellationToken cancellation) =>
        _owned.UseAsync(async data =>
        {
            var rows = await AnalysisIo.Run(_io, _device, token =>
            {
                if (data.State != DiscoveryState.Receiving)
                    throw new InvalidOperationException("The NTFS discovery input is closed.");
                // Marked Failed before any check, so a count mismatch, a flush error or a failure
                // in either index build leaves the discovery unusable; only the last step sets
                // Ready.
                data.State = DiscoveryState.Failed;
                // expectedRecords must equal all entries appended across every batch, for example
                // 768 after three full batches.
                if (data.Writer.AcceptedCount != expectedRecords) throw Invalid();
                data.Writer.Flush(token);
                return data.Rows = data.Writer.CaptureCommitted();
            }, cancellation).ConfigureAwait(false);
            // The object-id index is released as soon as it is built; the build runs for its
            // throwing callback, which turns whatever the sort reports to it into an inconsistency
            // error.
            using (var ids = Keys(rows, true, cancellation).GetEnumerator())
            {
                var byId = await AnalysisExternalSort.BuildSparseAsync(
                    data.Workspace, _io, _device, ids, cancellation,
                    16 * 1024 * 1024, 10_000_000,
                    static (_, __, ___) => throw Invalid()).ConfigureAwait(false);
                await AnalysisIo.ReleaseScratchAsync(_io, _device, byId).ConfigureAwait(false);
            }
            // Keys sort by parent id and then raw name, so one folder's children form a contiguous
            // run and identical names under that parent sit next to each other.
            using (var names = Keys(rows, false, cancellation).GetEnumerator())
            {
                var byName = await AnalysisExternalSort.BuildSparseAsync(
                    data.Workspace, _io, _device, names, cancellation,
                    16 * 1024 * 1024, 10_000_000, null).ConfigureAwait(false);
                // The reader is acquired before the sort output is released, and the release in
                // finally runs even if acquisition fails.
                try
                {
                    await AnalysisIo.Run(_io, _device, _ =>
                    {
                        data.Children = byName.Acquire(); return true;
                    }, cancellation).ConfigureAwait(false);
                }
                finally
                {
                    await AnalysisIo.ReleaseScratchAsync(_io, _device, byName).ConfigureAwait(false);
                }
                return await AnalysisIo.Run(_io, _device, _ =>
                {
                    data.State = DiscoveryState.Ready; return true;
                }, cancellation).ConfigureAwait(false);
            }
        });

    internal Task<ulong> CountAsync(CancellationToken cancellation) =>
        _owned.RunAsync(static (data, _) =>
        {
            if (data.State != DiscoveryState.Ready) throw NotReady();
            return data.Rows.Count;
        }, cancellation);

    internal Task<AnalysisNtfsObservation> ReadObservationAsync(ulong record, CancellationToken cancellation) =>
        _owned.RunAsync((data, token) =>
        {
            if (data.State != DiscoveryState.Ready) throw NotReady();
            return Decode(data.Rows.Read(record, token));
        }, cancellation);

    /// <summary>
    /// One page of a folder's discovery records, in raw-name order, from <paramref name="offset"/>.
    /// Records whose raw name repeats under the same parent are ambiguous: they are counted, not
    /// returned. NextOffset is null once the folder's records are exhausted.
    /// </summary>
    internal Task<AnalysisNtfsChildren> ReadChildrenAsync(UInt128 parent, ulong offset, CancellationToken cancellation, int count = PageRecords) =>
        _owned.RunAsync((data, token) =>
        {
            if (data.State != DiscoveryState.Ready) throw NotReady();
            if (count is < 1 or > PageRecords) throw new ArgumentOutOfRangeException(nameof(count));
            // The prefix is the parent id in the same big-endian form that begins every name key,
            // so PrefixRange covers exactly that folder's entries.
            var prefix = new byte[IdBytes];
            BinaryPrimitives.WriteUInt128BigEndian(prefix, parent);
            var children = data.Children!;
            var range = children.PrefixRange(prefix, token);
            // An offset equal to the folder's count is allowed and yields an empty page with a
            // null NextOffset.
            if (offset > range.Count) throw Invalid();
            // Example: with 600 children, offset 512 and count 256, take is min(256, 88) = 88 and
            // next becomes 600, so NextOffset is null.
            var take = (int)Math.Min((ulong)count, range.Count - offset);
            var observations = ImmutableArray.CreateBuilder<AnalysisNtfsObservation>(take);
            var records = ImmutableArray.CreateBuilder<ulong>(take);
            var ambiguous = 0;
            for (var i = 0; i < take; i++)
            {
                token.ThrowIfCancellationRequested();
                var position = offset + (ulong)i;
                var entry = children.Read(range.First + position, token);
                bool Same(ulong other) => children.Read(range.First + other, token).Key.AsSpan().SequenceEqual(entry.Key);
                // Neighbours are compared across page edges as well, because equal keys are
                // adjacent; every copy of a repeated name is skipped, not only the later ones.
                if ((position > 0 && Same(position - 1)) || (position + 1 < range.Count && Same(position + 1)))
                {
                    // Skipped entries still advance the offset, so a page can hold fewer
                    // observations than take and callers must page by NextOffset.
                    ambiguous++;
                    continue;
                }
                var observation = Decode(data.Rows!.Read(entry.Value, token));
                // The row reached through the index must name the requested parent, otherwise
                // index and rows disagree.
                if (observation.ParentId != parent) throw Invalid();
                observations.Add(observation);
                records.Add(entry.Value);
            }
            var next = offset + (ulong)take;
            return new AnalysisNtfsChildren(observations.ToImmutable(), records.ToImmutable(), next < range.Count ? next : null, ambiguous);
        }, cancellation);

    static IEnumerable<AnalysisSortInput> Keys(
        AnalysisScratchVectorCheckpoint rows, bool byObjectId, CancellationToken cancellation)
    {
        // Row numbers are 1-based and run through Count inclusive; each sort entry carries its row
        // number as the value ReadChildrenAsync later reads back.
        for (ulong record = 1; record <= rows.Count; record++)
        {
            var row = rows.Read(record, cancellation);
            byte[] sort;
            if (byObjectId) sort = row.AsSpan(0, IdBytes).ToArray();
            else
            {
                // The name key drops the object id and attributes: a 10-byte name gives a 46-byte
                // row and a 26-byte key.
                sort = new byte[IdBytes + row.Length - HeaderBytes];
                row.AsSpan(IdBytes, IdBytes).CopyTo(sort);
                row.AsSpan(HeaderBytes).CopyTo(sort.AsSpan(IdBytes));
            }
            yield return new AnalysisSortInput(new AnalysisSortEntry(sort, record), row.Length);
        }
    }

    static byte[] Encode(AnalysisNtfsObservation entry)
    {
        var row = new byte[HeaderBytes + entry.RawName.Length];
        // Big-endian ids make byte order match numeric order; attributes are little-endian and
        // never take part in a key.
        BinaryPrimitives.WriteUInt128BigEndian(row, entry.ObjectId);
        BinaryPrimitives.WriteUInt128BigEndian(row.AsSpan(IdBytes), entry.ParentId);
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(32), entry.Attributes);
        entry.RawName.AsSpan().CopyTo(row.AsSpan(HeaderBytes));
        return row;
    }

    /// <summary>
    /// The range operator copies the name bytes into a new array, so wrapping that array without a
    /// further copy leaves no alias into the row.
    /// </summary>
    static AnalysisNtfsObservation Decode(byte[] row) => new(
        BinaryPrimitives.ReadUInt128BigEndian(row),
        BinaryPrimitives.ReadUInt128BigEndian(row.AsSpan(IdBytes)),
        BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(32)),
        ImmutableCollectionsMarshal.AsImmutableArray(row[HeaderBytes..]));

    static InvalidDataException Invalid() => new("The NTFS discovery records were inconsistent.");

    static InvalidOperationException NotReady() =>
        new("The NTFS discovery index is unavailable.");

    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    enum DiscoveryState { Receiving, Failed, Ready }
    sealed class Contents : IAnalysisScratchOwned
    {
        AnalysisScratchArena? Arena;

        internal Contents(AnalysisScratchWorkspace workspace, AnalysisScratchArena arena)
        {
            Arena = arena;
            Workspace = workspace;
            Writer = new AnalysisScratchVector(arena, 10_000_000, 2_029_758, false);
        }

        internal readonly AnalysisScratchWorkspace Workspace;
        internal readonly AnalysisScratchVector Writer;
        internal AnalysisScratchVectorCheckpoint? Rows;
        internal AnalysisSortedIndexReader? Children;
        internal DiscoveryState State;

        /// <summary>
        /// Disposes the index reader, committed rows, writer, arena and then the borrowed
        /// workspace; the nested finally blocks make each step run even when an earlier one throws.
        /// </summary>
        public void Dispose()
        {
            try { Children?.Dispose(); }
            finally
            {
                try { Rows?.Dispose(); }
                finally
                {
                    try { Writer.Dispose(); }
                    finally
                    {
                        try { Arena!.Dispose(); }
                        finally { Workspace.Dispose(); }
                    }
                }
            }
        }
    }
}
