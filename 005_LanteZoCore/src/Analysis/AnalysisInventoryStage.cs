/*
 * Serves a staged inventory from scratch storage: row counts, the header, single decoded records,
 * a path map, and a full conversion into an indexed-graph dataset. A record is found through a
 * 36-byte locator kept in a metadata revision. Its bytes are then gathered from a raw checkpoint
 * stored as 64 KiB blocks spaced BlockStride apart. Every data access goes through the
 * owned-dataset wrapper, and storage work runs through AnalysisIo.Run with the shared scheduler
 * and devices. Two static semaphores cap record reads and dataset builds at two at a time across
 * all instances.
 */
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisInventoryStage : IAsyncDisposable
{
    /// <summary>
    /// Logical size of one raw block. A record that crosses a block boundary is copied in several
    /// passes, one per block touched.
    /// </summary>
    internal const int BlockBytes = 64 * 1024;
    /// <summary>
    /// Shared by every stage in the process, so at most two record reads run at once. Dataset
    /// builds also take a slot for each record they read.
    /// </summary>
    private static readonly SemaphoreSlim Reads = new(2, 2);
    /// <summary>
    /// Distance between the starts of consecutive blocks in scratch space, taken from where a full
    /// block would end if placed at offset 0. Block n is therefore read at n * BlockStride.
    /// </summary>
    internal static readonly long BlockStride
        = AnalysisScratchArena.RecordEnd(new AnalysisScratchRecord(0,
            BlockBytes));
    private readonly AnalysisOwnedDatasetIo<Contents> _owned;
    private readonly Threading.DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _devices;
    private readonly ulong[] _counts;

    internal Guid InventoryId { get; }
    internal long SourceBytes { get; }
    internal string SourceSha256 { get; }
    internal AnalysisTaint Taint { get; }

    internal AnalysisInventoryStage(Contents data, Threading.DeviceIoScheduler io,
        AnalysisIoDevices devices)
    {
        InventoryId = data.Header.Historical.Id;
        SourceBytes = data.SourceBytes;
        Taint = data.Header.Taint;
        // A stage cannot be constructed for contents whose digest was never filled in.
        SourceSha256 = data.SourceSha256
            ?? throw new InvalidDataException("The completed source digest is absent.");
        // Snapshot of the four table counts taken once at construction, so Count does not touch
        // the metadata revision again.
        _counts = Enumerable.Range(0, 4).Select(data.Metadata.Count).ToArray();
        _io = io;
        _devices = devices;
        _owned = new AnalysisOwnedDatasetIo<Contents>(data, io, devices);
    }

    /// <summary>
    /// Kinds outside 1..4 throw through Table before the array is indexed.
    /// </summary>
    internal ulong Count(AnalysisInventoryFormat.RecordKind kind)
        => _counts[Table(kind)];

    internal Task<AnalysisInventoryStageHeader> ReadHeaderAsync(
        CancellationToken cancellation = default)
        => _owned.RunAsync((data, _) => data.Header, cancellation);

    internal Task<AnalysisInventoryFormat.DecodedRecord> ReadAsync(
        AnalysisInventoryFormat.RecordKind kind, ulong row,
        CancellationToken cancellation = default)
        => _owned.UseAsync(data => ReadRecordAsync(data, kind, row, cancellation));

    private async Task<AnalysisInventoryFormat.DecodedRecord> ReadRecordAsync(
        Contents data, AnalysisInventoryFormat.RecordKind kind, ulong row,
        CancellationToken cancellation)
    {
        int table = Table(kind);
        // The slot is taken before the locator lookup and given back in the finally, including on
        // failure or cancellation.
        await Reads.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RecordLocator locator = await AnalysisIo.Run(_io, _devices,
                token => data.Locator(table, row, token), cancellation)
                .ConfigureAwait(false);
            // Decode has already bounded Length to 1..1 MiB and kept it inside RawBytes.
            var bytes = new byte[locator.Length];
            int done = 0;
            while (done < bytes.Length)
            {
                // Copies the loop position so each queued I/O call sees its own start, not a value
                // of done changed later.
                int start = done;
                int copied = await AnalysisIo.Run(_io, _devices, token =>
                {
                    // Example: Offset 65,530 and Length 20. The first pass reads block 0 at offset
                    // 65,530 and takes min(20, 6) = 6 bytes. The second pass starts at absolute
                    // 65,536, reads block 1 from offset 0 and takes the remaining 14.
                    long absolute = locator.Offset + start;
                    long block = absolute / BlockBytes;
                    int blockOffset = (int)(absolute % BlockBytes);
                    // Only the last block can be shorter. With RawBytes 70,000, block 1 has a
                    // logical length of 70,000 − 65,536 = 4,464.
                    int logical = (int)Math.Min(BlockBytes,
                        data.RawBytes - block * BlockBytes);
                    byte[] chunk = data.Raw.Read(new AnalysisScratchRecord(block *
                        BlockStride, logical), token);
                    int take = Math.Min(bytes.Length - start, chunk.Length - blockOffset);
                    // If the chunk returned is no longer than blockOffset, nothing could be copied
                    // and the loop would never advance, so the record is rejected.
                    if (take <= 0)
                        throw Invalid();
                    chunk.AsSpan(blockOffset, take).CopyTo(bytes.AsSpan(start));
                    return take;
                }, cancellation).ConfigureAwait(false);
                done += copied;
            }
            // Decoding runs on the thread pool, still inside the read slot.
            return await Task.Run(() => AnalysisInventoryFormat.DecodeStagedRecord(
                kind, bytes, cancellation), cancellation).ConfigureAwait(false);
        }
        finally
        {
            Reads.Release();
        }
    }

    /// <summary>
    /// Enumerates path identities lazily from the metadata locators. The enumerator is disposed
    /// once the map is built, and the map belongs to the caller.
    /// </summary>
    internal Task<AnalysisInventoryPathMap> BuildPathMapAsync(
        CancellationToken cancellation = default)
        => _owned.UseAsync(async data =>
        {
            using IEnumerator<AnalysisInventoryPathIdentity> source = data.PathIdentities(
                cancellation).GetEnumerator();
            return await AnalysisInventoryPathMap.BuildAsync(data.Workspace, _io, _devices,
                source, cancellation, 16 * 1024 * 1024).ConfigureAwait(false);
        });

    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// Maps kinds 1..4 to table indexes 0..3. RecordLocator.Decode applies the reverse rule by
    /// checking that the stored kind equals table + 1.
    /// </summary>
    internal static int Table(AnalysisInventoryFormat.RecordKind kind)
        => (int)kind is < 1 or > 4
            ? throw new ArgumentOutOfRangeException(nameof(kind))
            : (int)kind - 1;

    internal static InvalidDataException Invalid()
        => new("Invalid private inventory staging record.");

    internal Task<AnalysisDataset> BuildDatasetAsync(CancellationToken cancellation = default)
        => _owned.UseAsync(data => BuildDatasetAsync(data, cancellation));

    /// <summary>
    /// Amount reserved through AnalysisInventoryFormat for each dataset build.
    /// </summary>
    private const long GraphMemory = 24L * 1024 * 1024;
    /// <summary>
    /// Allows at most two dataset builds at once across all stages.
    /// </summary>
    private static readonly SemaphoreSlim GraphBuilds = new(2, 2);

    /// <summary>
    /// Holds the graph objects while a build is in progress. Dispose frees the reader, then the
    /// revision, then the writer. Each field is swapped to null first, so a repeat call does
    /// nothing and one throwing dispose does not skip the others.
    /// </summary>
    private sealed class DatasetBuild : IAnalysisScratchOwned
    {
        internal AnalysisIndexedGraph? Writer;
        internal AnalysisIndexedGraphRevision? Revision;
        internal AnalysisIndexedGraphReader? Reader;

        public void Dispose()
        {
            try { Interlocked.Exchange(ref Reader, null)?.Dispose(); }
            finally
            {
                try { Interlocked.Exchange(ref Revision, null)?.Dispose(); }
                finally { Interlocked.Exchange(ref Writer, null)?.Dispose(); }
            }
        }
    }

    private async Task<AnalysisDataset> BuildDatasetAsync(Contents source,
        CancellationToken cancellation)
    {
        // Taken before the try, and released only in the outermost finally.
        await GraphBuilds.WaitAsync(cancellation).ConfigureAwait(false);
        // Passed by ref to Reserve and later to Release. If Reserve is never reached, the finally
        // hands back whatever value it still holds.
        long reserved = 0;
        var build = new DatasetBuild();
        AnalysisInventoryPathMap? paths = null;
        AnalysisDataset? dataset = null;
        try
        {
            try
            {
                AnalysisInventoryFormat.Reserve(GraphMemory, ref reserved);
                using (IEnumerator<AnalysisInventoryPathIdentity> identities =
                    source.PathIdentities(cancellation).GetEnumerator())
                {
                    // The path map is built first so that each path row can be given its parent's
                    // row while appending.
                    paths = await AnalysisInventoryPathMap.BuildAsync(source.Workspace, _io,
                        _devices, identities, cancellation,
                        16 * 1024 * 1024).ConfigureAwait(false);
                }

                AnalysisInventoryStageHeader header = source.Header;
                AnalysisInventoryFormat.Manifest historical = header.Historical;
                AnalysisIndexedGraphHeader graphHeader = new(historical.Identity,
                    historical.Roots, historical.Policy, historical.Phase,
                    historical.Coverage, historical.Freshness,
                    AnalysisOrigin.ImportedInventory, header.Taint)
                {
                    IssueTotals = header.IssueTotals,
                    BoundaryTotals = header.Coverage.BoundaryTotals,
                    ImportedCoverage = header.Coverage,
                };
                await AnalysisIo.Run(_io, _devices, token =>
                {
                    // The arena is disposed here only if the graph constructor throws. Otherwise
                    // it stays with the writer.
                    AnalysisScratchArena arena = source.Workspace.CreateArena();
                    try
                    {
                        build.Writer = new AnalysisIndexedGraph(arena, graphHeader);
                    }
                    catch
                    {
                        arena.Dispose();
                        throw;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);

                AnalysisInventoryFormat.RecordKind[] kinds =
                [
                    AnalysisInventoryFormat.RecordKind.Object,
                    AnalysisInventoryFormat.RecordKind.Path,
                    AnalysisInventoryFormat.RecordKind.Fact,
                    AnalysisInventoryFormat.RecordKind.Issue,
                ];
                foreach (AnalysisInventoryFormat.RecordKind kind in kinds)
                {
                    ulong count = source.Metadata.Count(Table(kind));
                    // Rows are 1-based, so a table with a count of zero appends nothing.
                    for (ulong row = 1; row <= count; row++)
                    {
                        AnalysisInventoryFormat.DecodedRecord record = await ReadRecordAsync(
                            source, kind, row, cancellation).ConfigureAwait(false);
                        // Stays 0 for every kind except paths.
                        ulong parentRow = 0;
                        if (kind == AnalysisInventoryFormat.RecordKind.Path)
                        {
                            AnalysisInventoryPathMapping mapped = await paths.ReadAsync(row,
                                cancellation).ConfigureAwait(false);
                            // The map and the decoded record must agree on both ids. Otherwise the
                            // staged data is treated as inconsistent.
                            if (mapped.Id != record.Path.Id || mapped.ParentId != record.Path.ParentId)
                                throw Invalid();
                            parentRow = mapped.ParentRow;
                        }
                        await AnalysisIo.Run(_io, _devices, token =>
                        {
                            switch (kind)
                            {
                                case AnalysisInventoryFormat.RecordKind.Object:
                                    build.Writer!.AppendObject(record.Object, token);
                                    break;
                                case AnalysisInventoryFormat.RecordKind.Path:
                                    build.Writer!.AppendPathWithParentRow(record.Path,
                                        parentRow, token);
                                    break;
                                case AnalysisInventoryFormat.RecordKind.Fact:
                                    build.Writer!.AppendFact(record.Fact, token);
                                    break;
                                case AnalysisInventoryFormat.RecordKind.Issue:
                                    build.Writer!.AppendIssue(record.Issue, token);
                                    break;
                                default:
                                    throw Invalid();
                            }
                            return true;
                        }, cancellation).ConfigureAwait(false);
                    }
                }

                // Sealing turns the written graph into a revision. A reader acquired from that
                // revision then feeds the summarizers.
                build.Revision = await build.Writer!.SealAsync(source.Workspace, _io, _devices,
                    graphHeader, cancellation).ConfigureAwait(false);
                build.Reader = await AnalysisIo.Run(_io, _devices,
                    _ => build.Revision!.Acquire(), cancellation).ConfigureAwait(false);
                // Runs one summarizer pass per AnalysisMetric value, in enum order.
                foreach (AnalysisMetric metric in Enum.GetValues<AnalysisMetric>())
                    await AnalysisDatasetSummarizer.RunAsync(build.Reader, metric, _io, _devices,
                        cancellation).ConfigureAwait(false);
                // Final cancellation check before ownership of the revision moves to the dataset.
                cancellation.ThrowIfCancellationRequested();
                dataset = new(build.Revision, _io, _devices);
                // Cleared so that disposing the build in the finally does not free the revision
                // the dataset now owns.
                build.Revision = null;
                return dataset;
            }
            catch (OverflowException exception)
            {
                throw new InvalidDataException("Imported inventory accounting exceeds its "
                    + "numeric limits.", exception);
            }
        }
        finally
        {
            try
            {
                try
                {
                    try
                    {
                        // The path map is disposed first. The scratch held by the build is
                        // released even if that disposal throws.
                        if (paths != null)
                            await paths.DisposeAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        await AnalysisIo.ReleaseScratchAsync(_io, _devices, build)
                            .ConfigureAwait(false);
                    }
                }
                catch
                {
                    // If cleanup fails after the dataset was created, the dataset is disposed and
                    // the error propagates, so the caller never receives it.
                    if (dataset != null)
                        await dataset.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
            finally
            {
                // The memory reservation and the build slot are returned last, whatever happened
                // before.
                AnalysisInventoryFormat.Release(reserved);
                GraphBuilds.Release();
            }
        }
    }

    /// <summary>
    /// Owns the scratch resources behind a staged inventory, plus its header, sizes and digest.
    /// RawBytes bounds every locator.
    /// </summary>
    internal sealed class Contents : IAnalysisScratchOwned
    {
        internal AnalysisScratchWorkspace Workspace = null!;
        internal AnalysisScratchCheckpoint Raw = null!;
        internal AnalysisScratchCompositeRevision Metadata = null!;
        internal AnalysisInventoryStageHeader Header = null!;
        internal long RawBytes;
        internal long SourceBytes;
        internal long Reservation;
        internal string? SourceSha256;

        internal RecordLocator Locator(int table, ulong row,
            CancellationToken cancellation)
            => RecordLocator.Decode(Metadata.Read(table, row, cancellation), table, RawBytes);

        internal IEnumerable<AnalysisInventoryPathIdentity> PathIdentities(
            CancellationToken cancellation)
        {
            // The path-table count is read once, when enumeration starts.
            for (ulong row = 1, count = Metadata.Count(1); row <= count; row++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Only the locator is read; the record bytes are not fetched.
                RecordLocator locator = Locator(1, row, cancellation);
                yield return new AnalysisInventoryPathIdentity(locator.Id,
                    locator.ParentId);
            }
        }

        /// <summary>
        /// Frees metadata, then raw, then workspace, each swapped to null first. The reservation is
        /// exchanged to 0 before release, so a second Dispose releases nothing.
        /// </summary>
        public void Dispose()
        {
            try { Interlocked.Exchange(ref Metadata, null!)?.Dispose(); }
            finally
            {
                try { Interlocked.Exchange(ref Raw, null!)?.Dispose(); }
                finally
                {
                    try { Interlocked.Exchange(ref Workspace, null!)?.Dispose(); }
                    finally
                    {
                        Header = null!;
                        AnalysisInventoryFormat.Release(Interlocked.Exchange(
                            ref Reservation, 0));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Position and length of one record in the raw bytes. Id and ParentId are carried only for the
    /// path table.
    /// </summary>
    internal readonly record struct RecordLocator(long Offset, int Length, ulong Id,
        ulong ParentId)
    {
        private const uint Magic = 0x31534946u;

        internal byte[] Encode(AnalysisInventoryFormat.RecordKind kind)
        {
            // Layout, little-endian: magic at 0, kind at 4, offset at 8, length at 16, id at 20,
            // parent id at 28, for 36 bytes in total.
            var bytes = new byte[36];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), (int)kind);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), Offset);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), Length);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(20), Id);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(28), ParentId);
            return bytes;
        }

        internal static RecordLocator Decode(byte[] bytes, int table, long rawBytes)
        {
            // Rejects the wrong size, the wrong magic, or a locator stored under a different
            // table.
            if (bytes.Length != 36 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic
                || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)) != table + 1)
                throw Invalid();
            RecordLocator locator = new(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8)),
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16)),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(20)),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(28)));
            // Writing the bound as a subtraction keeps the record end inside the raw data. With
            // rawBytes 100 and Length 10, offset 90 passes and 91 fails. Locators outside table 1
            // must carry zero ids.
            if (locator.Offset < 0 || locator.Length is < 1 or > 1024 * 1024
                || locator.Offset > rawBytes - locator.Length
                || table != 1 && (locator.Id != 0 || locator.ParentId != 0))
                throw Invalid();
            return locator;
        }
    }
}
