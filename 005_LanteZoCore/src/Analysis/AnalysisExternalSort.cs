/*
 * Sorts a stream of byte-key and number records that may not fit in memory, and writes one ordered
 * list to scratch storage. BuildSparseAsync reads the input in bounded batches on the device I/O
 * scheduler. It sorts each memory-sized batch on the thread pool and writes it as a sorted run
 * into a spool arena. It then merges all runs through a priority queue into an output vector,
 * optionally dropping records that a caller callback judges to duplicate the previously written
 * one. Encode and Decode define the stored record layout, Cursor walks one run, and Cleanup owns
 * every scratch resource until the result is handed back.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Analysis;

internal static class AnalysisExternalSort
{
    /// <summary>
    /// Upper bound on key length in bytes, enforced on input, in Encode and in Decode.
    /// </summary>
    internal const int MaximumKeyBytes = 131_136;
    /// <summary>
    /// A sort that would need more sorted runs than this fails rather than merging in stages.
    /// </summary>
    internal const int MaximumRuns = 256;
    /// <summary>
    /// Default and maximum per-run memory budget, 16 MiB, measured with the per-entry estimate used
    /// when batching.
    /// </summary>
    internal const int RunMemoryBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Static, so at most two sorts run at once across all callers; further callers wait in
    /// BuildSparseAsync.
    /// </summary>
    private static readonly SemaphoreSlim Sorts = new(2, 2);
    /// <summary>
    /// Orders by key bytes lexicographically, so a key that is a prefix of another sorts first, and
    /// breaks ties by Value. The run sort and the merge queue both use it, so runs and output
    /// agree.
    /// </summary>
    internal static readonly IComparer<AnalysisSortEntry> Order = Comparer<AnalysisSortEntry>.Create((a, b) =>
    {
        int comparison = a.Key.AsSpan().SequenceCompareTo(b.Key);
        return comparison != 0 ? comparison : a.Value.CompareTo(b.Value);
    });

    /// <summary>
    /// Adapts a plain entry stream to BuildSparseAsync with no skipped rows and no duplicate
    /// filter, reporting each entry's size as its encoded size.
    /// </summary>
    internal static async Task<AnalysisSortedIndex> BuildAsync(
        AnalysisScratchWorkspace workspace,
        LanteZo.Core.Threading.DeviceIoScheduler io,
        AnalysisIoDevices device,
        IEnumerator<AnalysisSortEntry> source,
        CancellationToken cancellation = default,
        int runMemoryBytes = RunMemoryBytes)
    {
        ArgumentNullException.ThrowIfNull(source);
        IEnumerable<AnalysisSortInput> Wrap()
        {
            while (source.MoveNext())
            {
                AnalysisSortEntry entry = source.Current;
                // A 5-byte key is reported as 17 bytes, matching the Encode layout; a null key is
                // reported as 12 and is later rejected by validation.
                yield return new(entry, (entry.Key?.Length ?? 0) + 12);
            }
        }
        using IEnumerator<AnalysisSortInput> steps = Wrap().GetEnumerator();
        return await BuildSparseAsync(
            workspace, io, device, steps, cancellation, runMemoryBytes).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an index over every non-null input entry in Order; inputs with a null Entry count
    /// only toward the input-row limit and batching. The returned index's arena passes to the
    /// caller, while every other scratch resource is released before returning.
    /// </summary>
    internal static async Task<AnalysisSortedIndex> BuildSparseAsync(
        AnalysisScratchWorkspace workspace,
        LanteZo.Core.Threading.DeviceIoScheduler io,
        AnalysisIoDevices device,
        IEnumerator<AnalysisSortInput> source,
        CancellationToken cancellation = default,
        int runMemoryBytes = RunMemoryBytes,
        int maximumRecords = 10_000_000,
        Func<AnalysisSortEntry, AnalysisSortEntry, CancellationToken, bool>? duplicate = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(source);
        // The budget must lie between 1 KiB and the RunMemoryBytes default.
        if (runMemoryBytes < 1024 || runMemoryBytes > RunMemoryBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(runMemoryBytes));
        }
        if (maximumRecords is < 1 or > 50_000_010)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRecords));
        }
        // Acquired before the try so that a cancelled wait never releases a slot it did not take.
        await Sorts.WaitAsync(cancellation).ConfigureAwait(false);
        Cleanup cleanup = new();
        List<AnalysisScratchVector> runs = cleanup.Runs;
        List<AnalysisSortEntry> entries = [];
        AnalysisSortEntry? carry = null;
        long bytes = 0;
        long total = 0;
        long inputs = 0;
        bool finished = false;
        AnalysisSortedIndex? result = null;
        try
        {
            // Disk allocation, reads, and cleanup happen on the shared I/O thread. Only the
            // in-memory comparator is deliberately offloaded from that thread.
            cleanup.Spool = await AnalysisIo.Run(io, device, _ => workspace.CreateArena(), cancellation).ConfigureAwait(false);
            // Continues while input remains or while an entry carried over from a full run still
            // has to be placed.
            while (!finished || carry.HasValue)
            {
                bool full = await AnalysisIo.Run(io, device, token =>
                {
                    int added = 0;
                    long chunkBytes = 0;
                    // Each scheduler call handles at most 512 items or about 256 KiB, so one sort
                    // does not hold the shared I/O thread for long.
                    while (added < 512 && chunkBytes < 262_144)
                    {
                        token.ThrowIfCancellationRequested();
                        AnalysisSortEntry entry;
                        if (carry is { } current)
                        {
                            entry = current;
                            carry = null;
                        }
                        else if (source.MoveNext())
                        {
                            // Every row read, null ones included, counts against maximumRecords
                            // here; total, below, counts only real records.
                            long consumed = inputs + 1;
                            inputs = consumed;
                            if (consumed > maximumRecords)
                            {
                                throw new IOException("The analysis index input-row limit was reached.");
                            }
                            AnalysisSortInput observed = source.Current;
                            if (observed.Bytes is < 1 or > 260_076)
                            {
                                throw Invalid();
                            }
                            chunkBytes += observed.Bytes;
                            // A null entry is a skipped row: it advances the batch counters but
                            // produces no record.
                            if (observed.Entry is not { } validated)
                            {
                                added++;
                                continue;
                            }
                            if (validated.Key is not { Length: > 0 and <= MaximumKeyBytes } ||
                                validated.Value == 0)
                            {
                                throw Invalid();
                            }
                            consumed = total + 1L;
                            total = consumed;
                            if (consumed > maximumRecords)
                            {
                                throw new IOException("The analysis index record limit was reached.");
                            }
                            // The key is copied into a new array, so later changes to the caller's
                            // array cannot disturb the sort.
                            entry = new(validated.Key.ToArray(), validated.Value);
                        }
                        else
                        {
                            finished = true;
                            return false;
                        }
                        // Memory estimate is key length plus 128 bytes. With a 1,024-byte budget
                        // and 400-byte keys, the first entry costs 528; the second also needs 528
                        // but only 496 remain, so it is carried and the run holds one entry.
                        long entryBytes = 128L + entry.Key.Length;
                        // The non-empty check lets a single entry larger than the budget still
                        // form its own run instead of being carried forever.
                        if (entries.Count > 0 && entryBytes > runMemoryBytes - bytes)
                        {
                            carry = entry;
                            return true;
                        }
                        entries.Add(entry);
                        bytes += entryBytes;
                        chunkBytes += entryBytes;
                        added++;
                    }
                    // True ends the batch with a run to write; false means only that the chunk
                    // limit was hit, and reading continues.
                    return bytes >= runMemoryBytes;
                }, cancellation).ConfigureAwait(false);
                // Writes a run only when it is full or input is done, and never an empty one.
                if (!full && !finished || entries.Count == 0)
                {
                    continue;
                }
                if (runs.Count >= MaximumRuns)
                {
                    throw new IOException("The bounded analysis sort-run limit was reached. Keep the partial result or narrow its scope.");
                }
                // The comparison sort runs on the thread pool, off the I/O thread.
                await Task.Run(() => entries.Sort(Order), cancellation).ConfigureAwait(false);
                AnalysisScratchVector run = new(cleanup.Spool, 10_000_000, 2_029_758, false);
                runs.Add(run);
                // position is captured by the lambda, so each scheduler call resumes where the
                // previous one stopped.
                int position = 0;
                while (position < entries.Count)
                {
                    await AnalysisIo.Run(io, device, token =>
                    {
                        int added = 0;
                        long chunkBytes = 0;
                        while (position < entries.Count && added < 512 && chunkBytes < 262_144)
                        {
                            token.ThrowIfCancellationRequested();
                            AnalysisSortEntry entry = entries[position++];
                            run.Append(Encode(entry), token);
                            chunkBytes += entry.Key.Length + 12;
                            added++;
                        }
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
                // Flushing completes the run before its publication is captured for reading.
                await AnalysisIo.Run(io, device, token => { run.Flush(token); return true; }, cancellation).ConfigureAwait(false);
                entries.Clear();
                bytes = 0;
            }
            // The spool lease is taken once all runs are written, and every run reader opens
            // against it.
            cleanup.SpoolLease = await AnalysisIo.Run(io, device, _ => cleanup.Spool.Capture(), cancellation)
                .ConfigureAwait(false);
            // Cursors are prioritized by their current entry, so Dequeue yields the smallest head
            // among all runs.
            var queue = new PriorityQueue<Cursor, AnalysisSortEntry>(Order);
            // Runs are opened sixteen per scheduler call; each cursor is primed with its first
            // record, and empty runs are never queued.
            for (int first = 0; first < runs.Count; first += 16)
            {
                int start = first;
                await AnalysisIo.Run(io, device, token =>
                {
                    for (int offset = 0; offset < 16 && start + offset < runs.Count; offset++)
                    {
                        token.ThrowIfCancellationRequested();
                        AnalysisScratchVectorCheckpoint checkpoint =
                            runs[start + offset].CapturePublication().Open(cleanup.SpoolLease!);
                        cleanup.Readers.Add(checkpoint);
                        Cursor cursor = new(checkpoint);
                        if (cursor.MoveNext(token))
                        {
                            queue.Enqueue(cursor, cursor.Current);
                        }
                        // The writer is disposed once its reader checkpoint exists; the checkpoint
                        // stays in Readers for Cleanup.
                        runs[start + offset].Dispose();
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            // Clearing keeps Cleanup from disposing the already disposed writers again.
            runs.Clear();
            cleanup.Output = await AnalysisIo.Run(io, device, _ => workspace.CreateArena(), cancellation)
                .ConfigureAwait(false);
            cleanup.OutputRows = new(cleanup.Output, maximumRecords, 2_029_758, false);
            AnalysisSortEntry? lastOutput = null;
            ulong written = 0, omitted = 0;
            while (queue.Count > 0)
            {
                await AnalysisIo.Run(io, device, token =>
                {
                    int produced = 0;
                    int producedBytes = 0;
                    while (queue.Count > 0 && produced < 512 && producedBytes < 262_144)
                    {
                        token.ThrowIfCancellationRequested();
                        Cursor cursor = queue.Dequeue();
                        AnalysisSortEntry entry = cursor.Current;
                        // The comparison is with the last written entry, not the last one seen, so
                        // every record in a group of equal keys is judged against the first record
                        // kept. The callback is asked only when the keys match exactly.
                        if (duplicate is not null && lastOutput is { } previous &&
                            previous.Key.AsSpan().SequenceEqual(entry.Key) &&
                            duplicate(previous, entry, token))
                        {
                            omitted++;
                        }
                        else
                        {
                            cleanup.OutputRows!.Append(Encode(entry), token);
                            lastOutput = entry;
                            written++;
                        }
                        produced++;
                        // checked turns an overflow of the chunk byte counter into an exception.
                        producedBytes = checked(producedBytes + entry.Key.Length + 12);
                        // The advanced cursor re-enters the queue with its new head; an exhausted
                        // run drops out.
                        if (cursor.MoveNext(token))
                        {
                            queue.Enqueue(cursor, cursor.Current);
                        }
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            AnalysisSortedIndex value = await AnalysisIo.Run(io, device, token =>
            {
                cleanup.OutputRows!.Flush(token);
                AnalysisScratchVectorPublication rows = cleanup.OutputRows!.CapturePublication();
                // Requires the output row count to equal the appends made, and kept plus dropped
                // records to equal the accepted input count.
                if (rows.Count != written || written + omitted != (ulong)total)
                {
                    throw new InvalidDataException("The analysis sort did not account for every input record.");
                }
                return new AnalysisSortedIndex(cleanup.Output!, rows, cleanup.Output!.CommittedEnd);
            }, cancellation).ConfigureAwait(false);
            result = value;
            // Clearing Output hands the arena to the returned index, so Cleanup does not dispose
            // it.
            cleanup.Output = null;
            return value;
        }
        finally
        {
            try
            {
                try
                {
                    // Runs on both success and failure; if releasing scratch fails after a result
                    // exists, the result is released too and the failure propagates.
                    await AnalysisIo.ReleaseScratchAsync(io, device, cleanup).ConfigureAwait(false);
                }
                catch
                {
                    if (result is not null)
                    {
                        await AnalysisIo.ReleaseScratchAsync(io, device, result).ConfigureAwait(false);
                    }
                    throw;
                }
            }
            finally
            {
                // The slot is returned even when releasing scratch throws.
                Sorts.Release();
            }
        }
    }

    /// <summary>
    /// The layout is a little-endian Int32 key length, then the key bytes, then a little-endian
    /// UInt64 value; a 3-byte key gives 15 bytes, with the value at offset 7.
    /// </summary>
    internal static byte[] Encode(AnalysisSortEntry entry)
    {
        if (entry.Key is not { Length: > 0 and <= MaximumKeyBytes } || entry.Value == 0)
        {
            throw Invalid();
        }
        byte[] value = new byte[checked(entry.Key.Length + 12)];
        BinaryPrimitives.WriteInt32LittleEndian(value, entry.Key.Length);
        entry.Key.CopyTo(value, 4);
        BinaryPrimitives.WriteUInt64LittleEndian(value.AsSpan(4 + entry.Key.Length), entry.Value);
        return value;
    }

    internal static AnalysisSortEntry Decode(ReadOnlySpan<byte> bytes)
    {
        // The shortest valid record is 13 bytes: one key byte plus 12 bytes of framing.
        if (bytes.Length < 13)
        {
            throw Invalid();
        }
        int length = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        // The stored length must match the span exactly, so trailing or missing bytes are
        // rejected.
        if (length is < 1 or > MaximumKeyBytes || length != bytes.Length - 12)
        {
            throw Invalid();
        }
        ulong value = BinaryPrimitives.ReadUInt64LittleEndian(bytes[(4 + length)..]);
        // Zero values are rejected here as in Encode and on input, so zero never appears in an
        // accepted record.
        if (value == 0)
        {
            throw Invalid();
        }
        return new(bytes.Slice(4, length).ToArray(), value);
    }

    private static InvalidDataException Invalid() => new("Invalid binary analysis index entry.");

    /// <summary>
    /// Holds every scratch resource the sort creates, so one release call frees whatever exists at
    /// the point of failure or completion.
    /// </summary>
    private sealed class Cleanup : IAnalysisScratchOwned
    {
        internal readonly List<AnalysisScratchVector> Runs = [];
        internal readonly List<AnalysisScratchVectorCheckpoint> Readers = [];
        internal AnalysisScratchCheckpoint? SpoolLease;
        internal AnalysisScratchArena? Spool;
        internal AnalysisScratchArena? Output;
        internal AnalysisScratchVector? OutputRows;
        /// <summary>
        /// Readers, run writers and output rows go first, then the spool lease, the spool arena and
        /// the output arena. Each nested finally makes the later disposals run even if an earlier
        /// one throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (AnalysisScratchVectorCheckpoint checkpoint in Readers)
                {
                    checkpoint.Dispose();
                }
                foreach (AnalysisScratchVector run in Runs)
                {
                    run.Dispose();
                }
                OutputRows?.Dispose();
            }
            finally
            {
                try
                {
                    SpoolLease?.Dispose();
                }
                finally
                {
                    try
                    {
                        Spool?.Dispose();
                    }
                    finally
                    {
                        Output?.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks one sorted run by row number, decoding each record as it is read.
    /// </summary>
    private sealed class Cursor(AnalysisScratchVectorCheckpoint rows)
    {
        /// <summary>
        /// Row numbers start at 1 and run through Count inclusive.
        /// </summary>
        private ulong _next = 1;
        internal AnalysisSortEntry Current { get; private set; }

        internal bool MoveNext(CancellationToken cancellation)
        {
            if (_next > rows.Count)
            {
                return false;
            }
            Current = Decode(rows.Read(_next++, cancellation));
            return true;
        }
    }
}
