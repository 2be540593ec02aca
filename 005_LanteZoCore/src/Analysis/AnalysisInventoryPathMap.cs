/*
 * Builds a disk-backed map from inventory path identities (an id plus a parent id) to their
 * 1-based row numbers, and answers lookups on it. BuildAsync streams the source into a scratch
 * vector of 16-byte rows and builds a sorted index from id keys to rows with the external sort. It
 * then checks every entry before handing the rows and a lookup reader to a new instance. All
 * scratch work runs through the device I/O scheduler in bounded slices. Instances resolve ids and
 * read rows through the owned dataset wrapper, and disposing an instance releases its scratch
 * storage.
 */
using System; using System.Buffers.Binary; using System.Collections.Generic; using System.Diagnostics;
using System.IO; using System.Threading; using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisInventoryPathMap : System.IAsyncDisposable {
    private readonly AnalysisOwnedDatasetIo<Contents> _owned;
    internal ulong Count { get; }
    private AnalysisInventoryPathMap(Contents contents,
        LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices device) {
        // Count is the number of rows committed at build time, and rows are numbered 1 through
        // Count.
        Count = contents.Rows!.Count;
        _owned = new AnalysisOwnedDatasetIo<Contents>(contents, io, device);
    }
    internal System.Threading.Tasks.Task<ulong?> ResolveAsync(ulong originalId,
        System.Threading.CancellationToken cancellation = default) {
        // Zero means "no parent", so it never names a stored path; the result is null when the id
        // is absent.
        if (originalId == 0) throw new ArgumentOutOfRangeException(nameof(originalId));
        return _owned.RunAsync((data, token) => data.Resolve(originalId, token), cancellation);
    }
    internal System.Threading.Tasks.Task<AnalysisInventoryPathMapping> ReadAsync(ulong row,
        System.Threading.CancellationToken cancellation = default)
        => _owned.RunAsync((data, token) => {
            // A root's parent row is 0, while a nonzero parent id that fails to resolve is treated
            // as corrupt data rather than reported as missing.
            var identity = Decode(data.Rows!.Read(row, token)); ulong parent = identity.ParentId == 0
                ? 0 : data.Resolve(identity.ParentId, token) ?? throw Invalid();
            return new AnalysisInventoryPathMapping(row, identity.Id, identity.ParentId, parent);
        }, cancellation);
    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    internal static async Task<AnalysisInventoryPathMap> BuildAsync(AnalysisScratchWorkspace workspace,
        LanteZo.Core.Threading.DeviceIoScheduler io, AnalysisIoDevices device,
        IEnumerator<AnalysisInventoryPathIdentity> source,
        CancellationToken cancellation = default, int runMemoryBytes = 16777216) {
        ArgumentNullException.ThrowIfNull(workspace); ArgumentNullException.ThrowIfNull(io); ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(source);
        if (runMemoryBytes is < 1024
            or > 16777216) throw new ArgumentOutOfRangeException(nameof(runMemoryBytes));
        // At most two builds across all maps hold scratch space at once, and later callers wait
        // here.
        await Builds.WaitAsync(cancellation).ConfigureAwait(false);
        var data = new Contents();
        // This is set only once the new map owns data, so the finally block releases scratch space
        // on every failure or cancellation path.
        bool transferred = false;
        try {
            await AnalysisIo.Run(io, device, _ => {
                data.Arena = workspace.CreateArena();
                data.Writer = new AnalysisScratchVector(data.Arena, 10000000,
                    2029758, false);
                return true;
            }, cancellation).ConfigureAwait(false);
            var finished = false;
            while (!finished) {
                await AnalysisIo.Run(io, device, token => {
                    // Each scheduled slice reads at most 512 items or about 20 ms of work, and
                    // finished is set inside the callback to end the outer loop.
                    int budget = 0; var slice = Stopwatch.StartNew();
                    while (budget++ < 512 && slice.ElapsedMilliseconds < 20) {
                        token.ThrowIfCancellationRequested();
                        if (!source.MoveNext()) { finished = true; break; }
                        AnalysisInventoryPathIdentity value = source.Current;
                        // Only id 0 and self-parenting are rejected here, because the other checks
                        // need every row indexed first.
                        if (value.Id == 0 || value.Id == value.ParentId) throw Invalid();
                        data.Writer!.Append(Encode(value), token);
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            // Rows become readable only after the flush, and the committed checkpoint fixes Count.
            data.Rows = await AnalysisIo.Run(io, device, token => {
                data.Writer!.Flush(token);
                return data.Writer.CaptureCommitted();
            }, cancellation).ConfigureAwait(false);
            // The index maps each row's big-endian id key to its row number.
            using (var entries = Entries(data.Rows, cancellation).GetEnumerator())
                data.Index = await AnalysisExternalSort.BuildAsync(workspace, io, device, entries,
                    cancellation, runMemoryBytes).ConfigureAwait(false);
            await AnalysisIo.Run(io, device, _ => {
                // Sequential walks the sorted index once for checking, while Lookup serves Resolve
                // both during the build and afterwards.
                data.Sequential = data.Index!.Acquire(); data.Lookup = data.Index.Acquire(); return true;
            }, cancellation).ConfigureAwait(false);
            // Requiring strictly ascending ids in the sorted walk rejects duplicate ids.
            ulong position = 1; ulong? previous = null;
            while (position <= data.Rows.Count) {
                await AnalysisIo.Run(io, device, token => {
                    int budget = 0; var slice = Stopwatch.StartNew();
                    while (position <= data.Rows.Count && budget++ < 512) {
                        token.ThrowIfCancellationRequested();
                        var entry = data.Sequential!.Read(position++, token);
                        if (entry.Key.Length != sizeof(ulong)) throw Invalid();
                        ulong id = BinaryPrimitives.ReadUInt64BigEndian(entry.Key);
                        if (previous is { } old && id <= old) throw Invalid(); previous = id;
                        var identity = Decode(data.Rows.Read(entry.Value, token)); if (identity.Id != id) throw Invalid();
                        // A parent must exist and sit in an earlier row than its child: if id 7
                        // with parent 3 is row 1 and id 3 is row 2, Resolve(3) gives 2, which is
                        // at least 1, so the build fails.
                        if (identity.ParentId != 0 && (data.Resolve(identity.ParentId, token) is not { } parent
                            || parent >= entry.Value)) throw Invalid();
                        // Time is checked after an entry is processed, so every slice advances by
                        // at least one entry.
                        if (slice.ElapsedMilliseconds >= 20) break;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            await AnalysisIo.Run(io, device, _ => {
                // Only Rows and Lookup stay with the map, and everything else is released before
                // ownership passes.
                data.Sequential!.Dispose(); data.Sequential = null; data.Index!.Dispose(); data.Index = null;
                data.Writer!.Dispose(); data.Writer = null; data.Arena!.Dispose(); data.Arena = null;
                return true;
            }, cancellation).ConfigureAwait(false);
            var map = new AnalysisInventoryPathMap(data, io, device); transferred = true; return map;
        } finally {
            try { if (!transferred) await AnalysisIo.ReleaseScratchAsync(io, device, data).ConfigureAwait(false); }
            finally { Builds.Release(); }
        }
    }

    /// <summary>
    /// A row holds the id and then the parent id, each as 8 little-endian bytes.
    /// </summary>
    private static byte[] Encode(AnalysisInventoryPathIdentity identity) {
        var bytes = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, identity.Id);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(sizeof(ulong)), identity.ParentId);
        return bytes; }
    private static AnalysisInventoryPathIdentity Decode(byte[] bytes) {
        if (bytes.Length != 16) throw Invalid();
        return new(BinaryPrimitives.ReadUInt64LittleEndian(bytes),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(sizeof(ulong)))); }
    /// <summary>
    /// Keys are big-endian so that their byte order matches the numeric order of ids, which the
    /// ascending check during the build depends on.
    /// </summary>
    private static byte[] Key(ulong id) { var bytes = new byte[sizeof(ulong)]; BinaryPrimitives.WriteUInt64BigEndian(bytes, id); return bytes; }
    /// <summary>
    /// This yields one sort entry per row in row order, read lazily while the external sort
    /// consumes it.
    /// </summary>
    private static IEnumerable<AnalysisSortEntry> Entries(AnalysisScratchVectorCheckpoint rows, CancellationToken cancellation) {
        for (ulong row = 1; row <= rows.Count; row++) { cancellation.ThrowIfCancellationRequested();
            yield return new(Key(Decode(rows.Read(row, cancellation)).Id), row); }
    }

    private static InvalidDataException Invalid() => new("Invalid inventory path identity or parent order.");
    private static readonly SemaphoreSlim Builds = new(2,
        2);
    private sealed class Contents : IAnalysisScratchOwned {
        internal AnalysisScratchArena? Arena; internal AnalysisScratchVector? Writer;
        internal AnalysisScratchVectorCheckpoint? Rows; internal AnalysisSortedIndex? Index;
        internal AnalysisSortedIndexReader? Sequential; internal AnalysisSortedIndexReader? Lookup;
        /// <summary>
        /// Returns the row holding id, or null if it is absent, and throws when more than one entry
        /// matches.
        /// </summary>
        internal ulong? Resolve(ulong id, CancellationToken cancellation) {
            var range = Lookup!.FindRange(Key(id), cancellation);
            if (range.Count == 0) return null;
            return range.Count == 1 ? Lookup.Read(range.First, cancellation).Value : throw Invalid();
        }
        /// <summary>
        /// Members may already be null after a build or a partial failure, hence the null checks.
        /// </summary>
        public void Dispose() { Sequential?.Dispose(); Lookup?.Dispose(); Index?.Dispose(); Rows?.Dispose(); Writer?.Dispose(); Arena?.Dispose(); }
    }
}
