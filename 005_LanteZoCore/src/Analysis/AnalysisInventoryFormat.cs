/*
 * Reads and writes analysis inventories. An inventory is a sequence of UTF-8 JSON objects, each
 * ended by LF, in kind order: manifest, objects, path nodes, storage facts, issues, coverage, then
 * a trailer. The trailer holds per-kind counts and a SHA-256 over all earlier lines. Write
 * serialises a whole snapshot in one call. DatasetWriter produces the same records one at a time
 * from an indexed reader, and they are drained in pieces. On the read side, RecordFramer splits a
 * stream into bounded lines, and RecordDecoder enforces order, limits, counts and checksum while
 * parsing each record with strict field readers. The export, prepare and save methods run these
 * inside DeviceIoScheduler jobs. They cancel when a device stops responding, and share the
 * DatasetSaves and Imports semaphores and one import-memory counter.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public static partial class AnalysisInventoryFormat {
    /// <summary>
    /// Written into every manifest's producer field. The reader only requires a non-empty value of
    /// at most 256 bytes.
    /// </summary>
    private const string Producer = "LanteZo/disk-space-1";
    /// <summary>
    /// ImportMemory caps the total that Reserve hands out across all callers. StageMemory is taken
    /// per stage or inspection run, and StageHeaderMemory is what a finished stage keeps.
    /// </summary>
    private const long ImportMemory = 64L * 1024 * 1024, StageMemory = 16L * 1024 * 1024, StageHeaderMemory = 8L * 1024 * 1024;
    /// <summary>
    /// Used as a mask. A taint with any bit outside it is rejected both in
    /// ValidateReviewedSelection and in ReadManifest.
    /// </summary>
    private const AnalysisTaint AllAnalysisTaints = (AnalysisTaint)7;
    /// <summary>
    /// At most two exports, dataset writes or replacement preparations run at once.
    /// </summary>
    private static readonly SemaphoreSlim DatasetSaves = new(2, 2);
    /// <summary>
    /// No byte order mark, and it throws on invalid input. So encoding catches lone surrogates in
    /// strings, and decoding catches malformed UTF-8 bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly byte[] Lf = [10];
    /// <summary>
    /// The index is the record kind, in the order the decoder requires. These names are also the
    /// keys of the trailer's counts object.
    /// </summary>
    private static readonly string[] Kinds = ["manifest", "object", "path-node", "storage-fact", "issue", "coverage"];
    /// <summary>
    /// Bytes currently reserved across all imports. It changes only through Reserve and Release.
    /// </summary>
    private static long s_importReserved;
    private static readonly SemaphoreSlim Imports = new(2, 2);

    public static Task<AnalysisExportReceipt> ExportSnapshotNewAsync(
        AnalysisSnapshot snapshot,
        Guid inventoryId,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        string name,
        Func<AnalysisExportDestination> createDestination,
        CancellationToken cancellation = default) {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Guid.Empty is refused here, and WriteManifest would write it unchanged.
        if (inventoryId == Guid.Empty) throw new ArgumentException("A generated inventory identity is required.", nameof(inventoryId));
        // The name must pass the private-store rules here and the export-destination rules in
        // ExportNewAsync.
        AnalysisPrivateInventoryStore.ValidateName(name);
        return ExportNewAsync(
            io,
            devices,
            name,
            createDestination,
            (sink, token) => WriteSnapshotPipeAsync(snapshot, inventoryId, sink, io, devices, token),
            cancellation);
    }

    internal static Task<AnalysisExportReceipt> ExportDatasetNewAsync(
        AnalysisIndexedGraphReader reader,
        Guid inventoryId,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        string name,
        Func<AnalysisExportDestination> createDestination,
        CancellationToken cancellation) =>
        ExportNewAsync(
            io,
            devices,
            name,
            createDestination,
            (sink, token) => WriteDatasetPreparedAsync(reader, inventoryId, sink, io, devices, token),
            cancellation);

    /// <summary>
    /// Creates an external destination and runs the write callback into it. It then flushes durably
    /// and publishes the file under name, and returns the name with the byte count.
    /// </summary>
    internal static async Task<AnalysisExportReceipt> ExportNewAsync(
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        string name,
        Func<AnalysisExportDestination> createDestination,
        Func<IAnalysisInventoryWriteSink, CancellationToken, Task> write,
        CancellationToken cancellation) {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(createDestination);
        AnalysisExportDestination.ValidateName(name);
        // A refusal from admission control stops the export before a permit or any device is
        // taken.
        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null) throw new InvalidOperationException(refusal);
        // The DatasetSaves permit is taken before the linked source and health handler exist, and
        // is released last in the outer finally.
        await DatasetSaves.WaitAsync(cancellation).ConfigureAwait(false);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        object gate = new();
        var finished = false;
        ExternalSink? sink = null;
        var published = false;
        void Stop(string key, DeviceHealth health) {
            if (health == DeviceHealth.NotResponding && devices.Contains(key)) lock (gate) { if (!finished) stop.Cancel(); }
        }
        io.HealthChanged += Stop;
        try {
            try {
                try {
                    // The destination is created inside a scheduled job. ExternalSink closes it
                    // there if verification or stream setup fails.
                    sink = await AnalysisIo.Run(io, devices, token => {
                        token.ThrowIfCancellationRequested();
                        return new ExternalSink(createDestination(), token);
                    }, stop.Token).ConfigureAwait(false);
                    // The callback gets the linked token, so a device that stops responding
                    // cancels the write.
                    await write(sink, stop.Token).ConfigureAwait(false);
                    var receipt = await AnalysisIo.Run(io, devices, token => {
                        token.ThrowIfCancellationRequested();
                        // Prepare flushes the stream and makes it durable before the name is
                        // published.
                        sink.Prepare();
                        token.ThrowIfCancellationRequested();
                        try {
                            sink.Destination.PublishNew(name);
                            published = true;
                        } catch (AnalysisExportUncertainException) {
                            // Set when publish returns, or when it throws the uncertain exception,
                            // since in both cases the file may exist under name.
                            published = true;
                            throw;
                        }
                        return new AnalysisExportReceipt(name, sink.Bytes);
                    }, stop.Token).ConfigureAwait(false);
                    return receipt;
                } finally {
                    // The sink is released whether or not publishing succeeded; releasing it
                    // disposes the destination.
                    if (sink is not null) await AnalysisIo.ReleaseScratchAsync(
                        io,
                        devices,
                        sink).ConfigureAwait(false);
                }
            } catch (Exception exception) when (published && exception is not AnalysisExportUncertainException) {
                throw new AnalysisExportUncertainException(name, exception);
            }
        } finally {
            io.HealthChanged -= Stop;
            lock (gate) finished = true;
            DatasetSaves.Release();
        }
    }

    internal static async Task<AnalysisIndexedInventory> LoadPrivateIndexedAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices scratchDevices,
        string inputDevice,
        string name,
        Func<AnalysisPrivateDirectory> openInput,
        AnalysisSavedEntry? reviewedEntry = null,
        CancellationToken cancellation = default) {
        // The reviewed entry is checked before any staging I/O starts.
        ValidateReviewedSelection(name, reviewedEntry);
        return await LoadStagedIndexedAsync(
            () => StagePrivateAsync(
                workspace,
                io,
                scratchDevices,
                inputDevice,
                name,
                openInput,
                cancellation),
            reviewedEntry,
            cancellation).ConfigureAwait(false);
    }

    internal static Task<AnalysisIndexedInventory> LoadExternalIndexedAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices scratchDevices,
        string inputDevice,
        System.Func<AnalysisInventoryInput> openInput,
        CancellationToken cancellation) =>
        LoadStagedIndexedAsync(
            () => StageInputAsync(
                workspace,
                io,
                scratchDevices,
                inputDevice,
                _ => openInput(),
                cancellation),
            null,
            cancellation);

    /// <summary>
    /// Stages the input, checks the stage against the reviewed catalog entry if one is given, and
    /// builds the indexed dataset. The stage is disposed on every exit. If that disposal throws
    /// after the result exists, the result is disposed too, so nothing leaks to the caller.
    /// </summary>
    private static async Task<AnalysisIndexedInventory> LoadStagedIndexedAsync(
        System.Func<Task<AnalysisInventoryStage>> read,
        AnalysisSavedEntry? reviewedEntry,
        CancellationToken cancellation) {
        AnalysisInventoryStage? stage = null;
        AnalysisIndexedInventory? result = null;
        try {
            stage = await read().ConfigureAwait(false);
            var inspection = await stage.ReadHeaderAsync(cancellation).ConfigureAwait(false);
            // All four must match: id, size in bytes, coverage, and the taint after
            // AnalysisPrivacy.Join on both sides. One mismatch rejects the file.
            if (reviewedEntry is { } reviewed && (
                reviewed.InventoryId != stage.InventoryId ||
                reviewed.Bytes != stage.SourceBytes ||
                reviewed.Coverage != inspection.Historical.Coverage ||
                AnalysisPrivacy.Join(reviewed.Taint) != AnalysisPrivacy.Join(inspection.Historical.Taint)))
                throw new InvalidDataException("The saved inventory does not match the reviewed catalog identity, size, coverage or privacy classification.");
            var identity = stage.InventoryId;
            var bytes = stage.SourceBytes;
            var sha = stage.SourceSha256;
            var dataset = await stage.BuildDatasetAsync(cancellation).ConfigureAwait(false);
            result = new(identity, bytes, sha, dataset);
            return result;
        } finally {
            try {
                if (stage is not null) await stage.DisposeAsync().ConfigureAwait(false);
            } catch {
                if (result is not null) await result.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
    }

    internal static void ValidateReviewedSelection(
        string name,
        AnalysisSavedEntry? reviewedEntry) {
        AnalysisPrivateInventoryStore.ValidateName(name);
        if (reviewedEntry is { } reviewed) {
            AnalysisSavedCatalog.ValidateView(reviewed.View);
            // Example: Bytes of 0, or above 8 GiB, is refused, and exactly 8 GiB passes. Taint
            // must be non-zero with no bits outside AllAnalysisTaints.
            if (reviewed.Name != name || reviewed.InventoryId == Guid.Empty ||
                reviewed.Bytes is < 1 or > 8L * 1024 * 1024 * 1024 ||
                !Enum.IsDefined(reviewed.Coverage) || reviewed.Taint == AnalysisTaint.None ||
                (reviewed.Taint & ~AllAnalysisTaints) != AnalysisTaint.None)
                throw new InvalidDataException(
                    "The reviewed catalog selection is invalid or does not match the filename.");
        }
    }

    /// <summary>
    /// Streams a dataset inventory into a caller's writable stream and returns the byte count. Each
    /// job builds a chunk of up to 256 KiB in memory, and the chunk is written asynchronously
    /// outside the scheduler.
    /// </summary>
    internal static async Task<long> WriteDatasetStreamAsync(
        AnalysisIndexedGraphReader reader,
        Guid inventoryId,
        System.IO.Stream destination,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation) {
        if (inventoryId == Guid.Empty || !destination.CanWrite) throw new ArgumentException("A generated inventory identity and writable stream are required.");
        const int chunkLimit = 256 * 1024;
        await DatasetSaves.WaitAsync(cancellation).ConfigureAwait(false);
        long reservation = 0, total = 0;
        try {
            // A fixed 4 MiB is reserved for the whole write, whatever the dataset's size.
            Reserve(4L * 1024 * 1024, ref reservation);
            using var writer = new DatasetWriter(reader, inventoryId);
            while (!writer.Done) {
                var chunk = await AnalysisIo.Run(io, devices, token => {
                    using var bytes = new MemoryStream(chunkLimit);
                    var turns = 0;
                    var elapsed = Stopwatch.StartNew();
                    // Turns count only Prepare calls. A record larger than the remaining budget
                    // continues in the next job, because Drain resumes from its saved offset.
                    while (!writer.Done && bytes.Length < chunkLimit && turns < 512) {
                        token.ThrowIfCancellationRequested();
                        if (writer.HasPending) writer.Drain(bytes, chunkLimit - (int)bytes.Length, token);
                        else {
                            writer.Prepare(token);
                            ++turns;
                        }
                        if (elapsed.ElapsedMilliseconds >= 20) break;
                    }
                    // ToArray copies the chunk out, so the memory stream can be disposed before
                    // the asynchronous write.
                    return bytes.ToArray();
                }, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                await destination.WriteAsync(chunk, cancellation).ConfigureAwait(false);
                // checked turns a long overflow of the running total into an OverflowException.
                total = checked(total + chunk.Length);
            }
            return total;
        } finally {
            Release(reservation);
            DatasetSaves.Release();
        }
    }

    internal static async Task<AnalysisInventoryReceipt> WriteDatasetAsync(
        AnalysisIndexedGraphReader reader,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        Func<AnalysisPrivateDirectory> createDirectory,
        string name,
        Guid inventoryId,
        Action published,
        CancellationToken cancellation) {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        object gate = new();
        var finished = false;
        void Stop(string key, DeviceHealth health) {
            if (health != DeviceHealth.NotResponding || !devices.Contains(key)) return;
            lock (gate)
                if (!finished)
                    stop.Cancel();
        }
        io.HealthChanged += Stop;
        try {
            return await WriteDatasetActualAsync(
                reader,
                io,
                devices,
                createDirectory,
                name,
                inventoryId,
                published,
                stop.Token).ConfigureAwait(false);
        }
        finally {
            io.HealthChanged -= Stop;
            lock (gate) finished = true;
        }
    }

    /// <summary>
    /// Holds a DatasetSaves permit and opens a private dataset write inside a job. It then
    /// alternates Prepare and Drain straight into the output stream, up to 256 KiB, 512 prepares or
    /// 20 ms per job, with FlushBatch after each job. Commit produces the receipt.
    /// </summary>
    private static async Task<AnalysisInventoryReceipt> WriteDatasetActualAsync(
        AnalysisIndexedGraphReader reader,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        Func<AnalysisPrivateDirectory> createDirectory,
        string name,
        Guid inventoryId,
        Action published,
        CancellationToken cancellation) {
        await DatasetSaves.WaitAsync(cancellation).ConfigureAwait(false);
        AnalysisPrivateInventoryStore.DatasetWrite? output = null;
        try {
            using var writer = new DatasetWriter(reader, inventoryId);
            output = await AnalysisIo.Run(io, devices, token => {
                token.ThrowIfCancellationRequested();
                return AnalysisPrivateInventoryStore.BeginDatasetWrite(createDirectory(), name, token);
            }, cancellation).ConfigureAwait(false);
            const int chunkLimit = 256 * 1024;
            while (!writer.Done) {
                await AnalysisIo.Run(io, devices, token => {
                    var pending = 0;
                    var batchTurns = 0;
                    var elapsed = Stopwatch.StartNew();
                    while (!writer.Done && pending < chunkLimit && batchTurns < 512) {
                        token.ThrowIfCancellationRequested();
                        if (writer.HasPending)
                            pending += writer.Drain(
                                output.Stream,
                                chunkLimit - pending,
                                token);
                        else {
                            writer.Prepare(token);
                            ++batchTurns;
                        }
                        if (elapsed.ElapsedMilliseconds >= 20) break;
                    }
                    output.FlushBatch();
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            var receipt = await AnalysisIo.Run(
                io,
                devices,
                _ => output.Commit(inventoryId),
                cancellation).ConfigureAwait(false);
            // The callback runs only after Commit returns. If it throws, the caller gets the
            // exception instead of the receipt.
            published();
            return receipt;
        } finally {
            try {
                // The output is released whether the write committed or failed, and then the
                // permit is returned.
                if (output is not null) await AnalysisIo.ReleaseScratchAsync(
                    io,
                    devices,
                    output).ConfigureAwait(false);
            } finally { DatasetSaves.Release(); }
        }
    }

    /// <summary>
    /// Subtracts without a lower bound, so each caller must release exactly what it reserved.
    /// </summary>
    internal static void Release(long bytes) => Interlocked.Add(ref s_importReserved, -bytes);
    /// <summary>
    /// Compare-and-swap loop: it reads the total, refuses if the request exceeds what is left, and
    /// retries if another thread changed the total meanwhile. Example: with 56 MiB held, a 16 MiB
    /// request sees 8 MiB left and throws. Reservation accumulates so one Release returns it all.
    /// </summary>
    internal static void Reserve(long bytes, ref long reservation) {
        long initial;
        do {
            initial = Volatile.Read(in s_importReserved);
            if (bytes > ImportMemory - initial) throw Invalid("Inventory exceeds the shared import-memory budget.");
        } while (Interlocked.CompareExchange(ref s_importReserved, initial + bytes, initial) != initial);
        reservation += bytes;
    }

    /// <summary>
    /// Checks the snapshot and every text field before writing anything, then writes each record
    /// synchronously. Roots, objects and facts get new ids 1, 2, … by position. Path node ids are
    /// written as they are.
    /// </summary>
    public static void Write(
        Stream destination,
        AnalysisSnapshot snapshot,
        Guid inventoryId,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite || inventoryId == Guid.Empty)
            throw new ArgumentException(
                "A writable private stream and inventory ID are required.");
        AnalysisValidation.Validate(snapshot, cancellation);
        CheckText(snapshot.Identity.HostProfile, snapshot.Identity.TimeZoneId);
        foreach (var root in snapshot.Roots)
            CheckText(root.Id, root.Scheme, root.SourceIdentity,
                root.TraversalBoundary, root.ConnectionIdentityReference,
                root.CoveredByRootId, root.ObservedObjectIdentity);
        foreach (var analysisObject in snapshot.Objects)
            CheckText(analysisObject.Id, analysisObject.VerifiedIdentity,
                analysisObject.VersionEvidence);
        foreach (var node in snapshot.Nodes)
            CheckText(node.RootId, node.ObjectId, node.ObservedIdentity,
                node.NameEncoding);
        foreach (var fact in snapshot.Facts) {
            CheckText(fact.Id, fact.ObjectId, fact.ComponentId,
                fact.BasisId, fact.Method);
            CheckText([.. fact.Includes]);
        }
        foreach (var issue in snapshot.Issues)
            CheckText(issue.Code, issue.RootId);
        CheckText(snapshot.Policy.AnalysisMode,
            snapshot.Policy.ComponentPreset, snapshot.Policy.MountPolicy,
            snapshot.Policy.PackagePolicy, snapshot.Policy.CloudPolicy);
        CheckText([.. snapshot.Policy.BasisIds]);
        CheckText([.. snapshot.Policy.Exclusions]);
        CheckText([.. snapshot.Policy.Limits.Keys]);
        // ToDictionary throws ArgumentException on a duplicate root or object id, before the first
        // record is written.
        var roots = snapshot.Roots.Select((r, i) => (Key: r.Id, Id: Decimal((ulong)i + 1)))
            .ToDictionary(p => p.Key, p => p.Id, StringComparer.Ordinal);
        var objects = snapshot.Objects.Select((o, i) =>
            (Key: o.Id, Id: Decimal((ulong)i + 1))).ToDictionary(
            p => p.Key, p => p.Id, StringComparer.Ordinal);
        var counts = new ulong[Kinds.Length]; long bytes = 0; ulong records = 0; ulong factId = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The kind numbers passed to Record follow the order that RecordDecoder requires, from
        // manifest at 0 to coverage at 5.
        Record(0, w => WriteManifest(w, snapshot, inventoryId, id => roots[id]));
        foreach (var o in snapshot.Objects) Record(1, w => WriteObject(w, o, objects[o.Id]));
        foreach (var n in snapshot.Nodes) Record(2, w => WritePath(w, n, id => roots[id], id => objects[id]));
        foreach (var f in snapshot.Facts) Record(3, w => WriteFact(w, f, ++factId, id => objects[id]));
        foreach (var i in snapshot.Issues) Record(4, w => WriteIssue(w, i, id => roots[id]));
        // Without CoverageDetails, a coverage record is built from the snapshot with zero counts.
        var coverage = snapshot.CoverageDetails ?? AnalysisCoverage.Create(snapshot, 0, 0, 0);
        // Issue totals come from the snapshot when it has any. Otherwise they are counted by state
        // from the issues: three issues in states A, A, B give A:2, B:1.
        Record(5, w => WriteCoverage(w, coverage, snapshot.IssueTotals.Count > 0
            ? snapshot.IssueTotals : snapshot.Issues.GroupBy(i => i.State).ToImmutableDictionary(
                g => g.Key, g => (ulong)g.Count()), id => roots[id]));
        // The digest covers the lines of kinds 0 to 5, each with its LF. The trailer is emitted
        // unhashed.
        var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        Emit(w => {
            w.WriteString("kind", "trailer");
            w.WriteStartObject("counts");
            for (var i = 0; i < Kinds.Length; i++) Number(w, Kinds[i], counts[i]);
            w.WriteEndObject();
            w.WriteString("sha256", digest);
        }, false);
        return;

        void Record(int kind, Action<Utf8JsonWriter> write) {
            counts[kind]++;
            Emit(w => { w.WriteString("kind", Kinds[kind]); write(w); }, true);
        }

        // Builds each record in a RecordBuffer capped at 1 MiB, and runs the same ValidateJson the
        // reader uses. It checks the 50 million record and 8 GiB limits that RecordDecoder.Read
        // enforces before writing the line and LF.
        void Emit(Action<Utf8JsonWriter> write, bool hashed) {
            cancellation.ThrowIfCancellationRequested();
            using var buffer = new RecordBuffer();
            using (var json = new Utf8JsonWriter(buffer)) {
                json.WriteStartObject(); write(json); json.WriteEndObject();
            }
            var data = buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length));
            ValidateJson(data);
            // The LF counts toward the total. With 100 bytes left, a 100-byte record needs 101 and
            // is refused.
            if (++records > 50_000_000 || data.Length + 1L >
                8L * 1024 * 1024 * 1024 - bytes) throw Invalid("Inventory size limit reached.");
            destination.Write(data); destination.Write(Lf);
            bytes += data.Length + 1L;
            if (hashed) { hash.AppendData(data); hash.AppendData(Lf); }
        }
    }

    /// <summary>
    /// Numbers are written as invariant decimal JSON strings, which Id reads back from strings of
    /// at most 20 bytes.
    /// </summary>
    private static string Decimal(ulong value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Null values are skipped. A string that strict UTF-8 cannot encode, such as one with a lone
    /// surrogate, is rejected.
    /// </summary>
    private static void CheckText(params string?[] values) {
        try {
            foreach (var value in values) if (value is not null) StrictUtf8.GetByteCount(value);
        } catch (EncoderFallbackException exception) {
            throw new InvalidDataException(
                "Non-Unicode text must use a tagged raw-name field.",
                exception);
        }
    }
    private static void Number(Utf8JsonWriter w, string key, ulong value) => w.WriteString(key, Decimal(value));
    private static void NullableNumber(Utf8JsonWriter w, ulong? value) {
        if (value is not null) w.WriteStringValue(Decimal(value.Value));
        else w.WriteNullValue();
    }

    private static void NullableBoolean(Utf8JsonWriter w, string key, bool? value) {
        if (value is not null) w.WriteBoolean(key, value.Value); else w.WriteNull(key);
    }
    private static void Date(Utf8JsonWriter w, string key, DateTimeOffset? value) {
        w.WritePropertyName(key); DateValue(w, value);
    }
    /// <summary>
    /// A null value writes JSON null. Otherwise the value is written as round-trip UTC text, which
    /// Date on the read side requires with a zero offset.
    /// </summary>
    private static void DateValue(Utf8JsonWriter w, DateTimeOffset? value) =>
        w.WriteStringValue(value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
    /// <summary>
    /// Writes UTF-16 code units as little-endian bytes in base64, inside a ["utf16le", …] pair, so
    /// text with unpaired surrogates survives. Example: "A" becomes bytes 41 00, encoded as "QQA=".
    /// </summary>
    private static void TaggedText(Utf8JsonWriter w, string value) {
        var bytes = new byte[checked(value.Length * 2)];
        for (var index = 0; index < value.Length; index++)
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(index * 2), value[index]);
        w.WriteStartArray(); w.WriteStringValue("utf16le"); w.WriteBase64StringValue(bytes); w.WriteEndArray();
    }
    /// <summary>
    /// A two-element array: the state name, then the value as text, or null when the value is null.
    /// </summary>
    private static void Measurement(Utf8JsonWriter w, string key, AnalysisMeasurement measurement) {
        w.WriteStartArray(key); w.WriteStringValue(measurement.State.ToString());
        w.WriteStringValue(measurement.Value?.ToString(CultureInfo.InvariantCulture));
        w.WriteEndArray();
    }
    private static void StateCounts(Utf8JsonWriter w, string key, ImmutableDictionary<MeasurementState, ulong> values) {
        w.WriteStartArray(key);
        // Ordering by key makes the output the same for equal dictionaries.
        foreach (var pair in values.OrderBy(p => p.Key)) {
            w.WriteStartArray(); w.WriteStringValue(pair.Key.ToString()); w.WriteStringValue(Decimal(pair.Value)); w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    private static InvalidDataException Invalid(string message = "Invalid analysis inventory.") => new(message);

    /// <summary>
    /// Frames and decodes only the first complete record. An empty stream gives null. A first
    /// record of another kind makes the decoder's order check throw.
    /// </summary>
    internal static Manifest? ReadManifestOnly(Stream source, int recordLimit, CancellationToken cancellation) {
        var framer = new RecordFramer(source, recordLimit: recordLimit);
        using var decoder = new RecordDecoder();
        FrameStep step;
        do {
            step = framer.Step(cancellation);
            if (step.Status == FrameStatus.End) return null;
        } while (step.Status != FrameStatus.Record);
        var record = decoder.Read(framer.Line, cancellation);
        return record.Kind == RecordKind.Manifest ? record.Manifest : null;
    }

    internal static Task<ContainerInspection> InspectContainerAsync(
        AnalysisPrivateInventoryStore.DatasetRead input,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        CancellationToken cancellation) =>
        InspectContainerAsync(input.Stream, input.Verify, io, device, cancellation);

    /// <summary>
    /// Reads a whole saved container to check it, without keeping records. Every line goes through
    /// a fresh decoder, trailer included. The method counts all lines and hashes them with their
    /// LFs, and returns manifest fields together with bytes read, the hash and the record count.
    /// </summary>
    internal static async Task<ContainerInspection> InspectContainerAsync(
        Stream source,
        Action verify,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        CancellationToken cancellation)
    {
        await Imports.WaitAsync(cancellation).ConfigureAwait(false);
        long reservation = 0;
        try {
            // Inspection holds one Imports permit and StageMemory, like staging, until the
            // finally.
            Reserve(StageMemory, ref reservation);
            var frame = new RecordFramer(
                source,
                recordLimit: 1024 * 1024);
            using var decoder = new RecordDecoder();
            using var digest = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256);
            Manifest? manifest = null;
            ulong records = 0;
            var complete = false;
            while (!complete) {
                var batch = await AnalysisIo.Run(io, device, token => {
                    // verify runs at the start and end of each job, around every batch of reads.
                    verify();
                    const int chunkBytes = 256 * 1024;
                    const int maximumTurns = 512;
                    var turns = 0;
                    int pendingBytes = 0, consumedBytes = 0;
                    var lines = new List<byte[]>();
                    var completed = false;
                    var stopwatch = Stopwatch.StartNew();
                    // A job ends after 512 steps, 256 KiB consumed, 256 KiB of framed lines, 20
                    // ms, or end of input.
                    while (turns++ < maximumTurns && consumedBytes < chunkBytes &&
                        pendingBytes < chunkBytes) {
                        var step = frame.Step(token);
                        consumedBytes += step.BytesRead;
                        if (step.Status == FrameStatus.End) {
                            completed = true;
                            break;
                        }
                        if (step.Status == FrameStatus.Record) {
                            // The framer overwrites Line on its next Step, so each line is copied
                            // before the batch leaves the job.
                            lines.Add(frame.Line.ToArray());
                            pendingBytes += frame.Line.Length + 1;
                        }
                        if (stopwatch.ElapsedMilliseconds >= 20) break;
                    }
                    verify();
                    return (Records: lines, Completed: completed);
                }, cancellation).ConfigureAwait(false);
                // Decoding and hashing run on the thread pool after the device job returns, in
                // framing order.
                await Task.Run(() => {
                    foreach (var line in batch.Records) {
                        cancellation.ThrowIfCancellationRequested();
                        var record = decoder.Read(line, cancellation);
                        ++records;
                        digest.AppendData(line);
                        digest.AppendData(Lf);
                        if (record.Kind == RecordKind.Manifest)
                            manifest = record.Manifest;
                    }
                }, cancellation).ConfigureAwait(false);
                complete = batch.Completed;
            }
            // Complete throws if the trailer was never read, so a truncated container fails here.
            decoder.Complete();
            cancellation.ThrowIfCancellationRequested();
            if (manifest is null)
                throw Invalid("The saved inventory has no supported manifest.");
            return new(manifest.Id, frame.BytesRead,
                manifest.Identity.StartedUtc, manifest.Identity.ObservedUtc,
                manifest.Coverage, manifest.Taint,
                Convert.ToHexStringLower(digest.GetHashAndReset()), records);
        } finally {
            Release(reservation);
            Imports.Release();
        }
    }

    /// <summary>
    /// The two New variants pass maximumBytes, so the payload is a bounded write under a saved
    /// name. The Replacement variants pass none and need a generated replacement payload name.
    /// </summary>
    internal static Task<AnalysisPrivateInventoryStore.DatasetWrite>
        PrepareSnapshotNewAsync(
            AnalysisSnapshot snapshot,
            DeviceIoScheduler io,
            AnalysisIoDevices devices,
            Func<AnalysisPrivateDirectory> createDirectory,
            string name,
            Guid id,
            long maximumBytes,
            CancellationToken cancellation) =>
        PrepareReplacementAsync(
            io,
            devices,
            createDirectory,
            name,
            (output, token) =>
                WriteSnapshotPipeAsync(
                    snapshot,
                    id,
                    output,
                    io,
                    devices,
                    token),
            cancellation,
            maximumBytes);

    internal static Task<AnalysisPrivateInventoryStore.DatasetWrite>
        PrepareDatasetNewAsync(
            AnalysisIndexedGraphReader reader,
            DeviceIoScheduler io,
            AnalysisIoDevices devices,
            Func<AnalysisPrivateDirectory> createDirectory,
            string name,
            Guid id,
            long maximumBytes,
            CancellationToken cancellation) =>
        PrepareReplacementAsync(
            io,
            devices,
            createDirectory,
            name,
            (output, token) =>
                WriteDatasetPreparedAsync(
                    reader,
                    id,
                    output,
                    io,
                    devices,
                    token),
            cancellation,
            maximumBytes);

    internal static Task<AnalysisPrivateInventoryStore.DatasetWrite>
        PrepareSnapshotReplacementAsync(
            AnalysisSnapshot snapshot,
            DeviceIoScheduler io,
            AnalysisIoDevices devices,
            Func<AnalysisPrivateDirectory> createDirectory,
            string name,
            Guid id,
            CancellationToken cancellation) =>
        PrepareReplacementAsync(
            io,
            devices,
            createDirectory,
            name,
            (output, token) =>
                WriteSnapshotPipeAsync(
                    snapshot,
                    id,
                    output,
                    io,
                    devices,
                    token),
            cancellation);

    internal static Task<AnalysisPrivateInventoryStore.DatasetWrite>
        PrepareDatasetReplacementAsync(
            AnalysisIndexedGraphReader reader,
            DeviceIoScheduler io,
            AnalysisIoDevices devices,
            Func<AnalysisPrivateDirectory> createDirectory,
            string name,
            Guid id,
            CancellationToken cancellation) =>
        PrepareReplacementAsync(
            io,
            devices,
            createDirectory,
            name,
            (output, token) =>
                WriteDatasetPreparedAsync(
                    reader,
                    id,
                    output,
                    io,
                    devices,
                    token),
            cancellation);

    /// <summary>
    /// Writes a dataset into a sink it does not own. It batches Prepare and Drain per job as
    /// WriteDatasetActualAsync does, and calls FlushBatch at the end of each job.
    /// </summary>
    private static async Task WriteDatasetPreparedAsync(
        AnalysisIndexedGraphReader reader,
        Guid id,
        IAnalysisInventoryWriteSink output,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation)
    {
        using var writer = new DatasetWriter(reader, id);
        while (!writer.Done)
        {
            await AnalysisIo.Run(
                io,
                devices,
                actual => {
                    const int chunkLimit = 256 * 1024;
                    var pending = 0;
                    var batchTurns = 0;
                    var elapsed = Stopwatch.StartNew();
                    while (!writer.Done && pending < chunkLimit && batchTurns < 512) {
                        actual.ThrowIfCancellationRequested();
                        if (writer.HasPending)
                            pending += writer.Drain(
                                output.Stream,
                                chunkLimit - pending,
                                actual);
                        else {
                            writer.Prepare(actual);
                            ++batchTurns;
                        }
                        if (elapsed.ElapsedMilliseconds >= 20) break;
                    }
                    output.FlushBatch();
                    return true;
                },
                cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes a new or replacement payload and prepares it, then hands the still-open write to the
    /// caller. The local reference is cleared on success, so the finally releases the output only
    /// after a failure.
    /// </summary>
    private static async Task<AnalysisPrivateInventoryStore.DatasetWrite>
        PrepareReplacementAsync(
            DeviceIoScheduler io,
            AnalysisIoDevices devices,
            Func<AnalysisPrivateDirectory> createDirectory,
            string name,
            Func<AnalysisPrivateInventoryStore.DatasetWrite, CancellationToken, Task>
                write,
            CancellationToken cancellation,
            long? maximumBytes = null)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(createDirectory);
        ArgumentNullException.ThrowIfNull(write);
        // A bounded new inventory takes its saved name; a replacement takes a generated payload name.
        if (maximumBytes is not null) AnalysisPrivateInventoryStore.ValidateName(name);
        else if (!AnalysisPrivateNames.IsReplacementPayload(name))
            throw new ArgumentException("A generated private replacement payload name is required.", nameof(name));
        await DatasetSaves.WaitAsync(cancellation).ConfigureAwait(false);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation);
        object gate = new();
        var finished = false;
        void Stop(string key, DeviceHealth health)
        {
            if (health != DeviceHealth.NotResponding || !devices.Contains(key)) return;
            lock (gate)
                if (!finished) stop.Cancel();
        }

        io.HealthChanged += Stop;
        AnalysisPrivateInventoryStore.DatasetWrite? output = null;
        try
        {
            output = await AnalysisIo.Run(
                io,
                devices,
                token => {
                    token.ThrowIfCancellationRequested();
                    // A limit opens a bounded write for a new saved name. Without one, a
                    // replacement write under the generated name is opened.
                    return maximumBytes is { } limit
                        ? AnalysisPrivateInventoryStore.BeginBoundedDatasetWrite(
                            createDirectory(),
                            name,
                            limit,
                            token)
                        : AnalysisPrivateInventoryStore.BeginReplacementWrite(
                            createDirectory(),
                            name,
                            token);
                },
                stop.Token).ConfigureAwait(false);
            await write(output, stop.Token).ConfigureAwait(false);
            await AnalysisIo.Run(
                io,
                devices,
                token => {
                    token.ThrowIfCancellationRequested();
                    // Prepare runs in its own job after the payload is fully written, and is
                    // checked for cancellation first.
                    output.Prepare();
                    return true;
                },
                stop.Token).ConfigureAwait(false);
            var prepared = output;
            output = null;
            return prepared;
        }
        finally
        {
            io.HealthChanged -= Stop;
            lock (gate) finished = true;
            try {
                if (output is not null) await AnalysisIo.ReleaseScratchAsync(
                    io,
                    devices,
                    output).ConfigureAwait(false);
            } finally { DatasetSaves.Release(); }
        }
    }

    /// <summary>
    /// Runs the synchronous Write as the pipe's producer, so the bytes reach the sink through
    /// scheduler jobs in chunks of up to 64 KiB.
    /// </summary>
    private static Task WriteSnapshotPipeAsync(
        AnalysisSnapshot snapshot,
        Guid id,
        IAnalysisInventoryWriteSink output,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        CancellationToken cancellation) =>
        WritePreparedPipeAsync(
            output,
            io,
            devices,
            (stream, stop) => {
                Write(stream, snapshot, id, stop);
                return Task.CompletedTask;
            },
            cancellation);

    /// <summary>
    /// Loads a whole inventory into an in-memory snapshot, and checks references, order, counts and
    /// checksum on the way. The memory reservation moves into the returned AnalysisInventory; on
    /// failure it is released.
    /// </summary>
    public static AnalysisInventory Read(Stream source, CancellationToken cancellation = default) {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("A readable inventory stream is required.", nameof(source));
        // A seekable source must have no more than 8 GiB left after its position. A length below
        // the position is also rejected.
        if (source.CanSeek && (source.Length < source.Position ||
            source.Length - source.Position > 8L * 1024 * 1024 * 1024))
            throw Invalid("Inventory exceeds 8 GiB.");
        long nativeReservation = 0;
        try {
            Reserve(4L * 1024 * 1024, ref nativeReservation);
            var frame = new RecordFramer(source);
            // Each record reserves 2048 bytes plus eight per byte, so a 10,000-byte line reserves
            // 82,048 bytes. Reading fails once the shared 64 MiB budget is used up.
            var decoder = new RecordDecoder(size => {
                Reserve(checked(2048L + size * 8L), ref nativeReservation);
            });
            try {
                Manifest? manifest = null; AnalysisCoverageRecord? coverage = null;
                var objects = new List<AnalysisObject>(); var nodes = new List<AnalysisNode>();
                var facts = new List<StorageFact>(); var issues = new List<AnalysisIssue>();
                var objectIds = new HashSet<string>(StringComparer.Ordinal); var nodeIds = new HashSet<ulong>();
                var factIds = new HashSet<string>(StringComparer.Ordinal);
                var totals = ImmutableDictionary<MeasurementState, ulong>.Empty;
                while (frame.Next(cancellation) is { } line) {
                    var record = decoder.Read(line, cancellation);
                    if (record.Kind == RecordKind.Trailer) continue;
                    if (record.Kind == RecordKind.Manifest) manifest = record.Manifest;
                    else if (record.Kind == RecordKind.Object) {
                        var value = record.Object!;
                        // Object ids must be unique across the file.
                        if (!objectIds.Add(value.Id)) throw Invalid();
                        objects.Add(value);
                    } else if (record.Kind == RecordKind.Path) {
                        var value = record.Path!;
                        // A path's parent must be zero or a node read earlier, and its id must be
                        // new. An object it names must already be read; objects precede paths in
                        // kind order.
                        if (value.ParentId != 0 && !nodeIds.Contains(value.ParentId) ||
                            !nodeIds.Add(value.Id) || value.ObjectId is not null && !objectIds.Contains(value.ObjectId))
                            throw Invalid("Invalid path-node reference or order.");
                        nodes.Add(value);
                    } else if (record.Kind == RecordKind.Fact) {
                        var value = record.Fact!;
                        if (!factIds.Add(value.Id)) throw Invalid();
                        facts.Add(value);
                    } else if (record.Kind == RecordKind.Issue) issues.Add(record.Issue!);
                    else if (record.Kind == RecordKind.Coverage) {
                        coverage = record.Coverage; totals = record.IssueTotals!;
                    }
                }
                decoder.Complete();
                if (manifest is null || coverage is null) throw Invalid("Incomplete inventory.");
                // Aliases map each object to the nodes that name it. Codes map each node to its
                // issue codes, without duplicates.
                var aliases = nodes.Where(n => n.ObjectId is not null)
                    .ToLookup(n => n.ObjectId!, StringComparer.Ordinal);
                var codes = issues.Where(i => i.NodeId.HasValue).ToLookup(i => i.NodeId!.Value);
                var snapshot = new AnalysisSnapshot(manifest.Identity, manifest.Roots,
                    [.. nodes.Select(n => n with {
                        IssueCodes = [.. codes[n.Id].Select(i => i.Code).Distinct(StringComparer.Ordinal)] })],
                    [.. objects.Select(o => o with { ObservedAliases = [.. aliases[o.Id].Select(n => n.Id)] })],
                    [.. facts], [.. issues], manifest.Policy, manifest.Phase, manifest.Coverage, manifest.Freshness,
                    AnalysisOrigin.ImportedInventory, AnalysisPrivacy.Imported(manifest.Taint)) {
                    CoverageDetails = coverage, IssueTotals = totals, BoundaryTotals = coverage.BoundaryTotals,
                    Persistence = AnalysisPersistence.Temporary
                };
                AnalysisValidation.Validate(snapshot, cancellation);
                // Projection runs for every metric before the inventory is returned, so a failure
                // there fails the read.
                foreach (var metric in Enum.GetValues<AnalysisMetric>()) AnalysisAggregate.Project(snapshot, metric, cancellation: cancellation);
                var inventory = new AnalysisInventory(manifest.Id, snapshot, nativeReservation);
                // Zeroing moves ownership, so the finally below releases nothing after success.
                nativeReservation = 0;
                return inventory;
            } finally { decoder?.Dispose(); }
        } catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException or
            InvalidOperationException or KeyNotFoundException or OverflowException or ArgumentException) {
            throw new InvalidDataException("Invalid analysis inventory encoding or schema.", exception);
        } finally { Release(nativeReservation); }
    }

    internal sealed record ContainerInspection(Guid Id, long Bytes, DateTimeOffset Started,
        DateTimeOffset Observed, NamespaceCoverage Coverage, AnalysisTaint Taint, string Sha256,
        ulong Records);

    internal sealed record Manifest(Guid Id, SessionIdentity Identity, ImmutableArray<RootBinding> Roots, ScanPolicy Policy,
        AnalysisPhase Phase, NamespaceCoverage Coverage, AnalysisFreshness Freshness, AnalysisTaint Taint);

    internal enum FrameStatus { Pending, Record, End }

    /// <summary>
    /// Manifest to Coverage line up with the indexes of Kinds. Trailer has no entry there.
    /// </summary>
    internal enum RecordKind { Manifest, Object, Path, Fact, Issue, Coverage, Trailer }

    /// <summary>
    /// Wraps an export destination as a write sink. FlushBatch flushes and re-verifies. Prepare
    /// also flushes durably. Disposing the sink disposes the destination.
    /// </summary>
    private sealed class ExternalSink : IAnalysisInventoryWriteSink, IAnalysisScratchOwned, IDisposable {
        private readonly ExportWriteStream _stream;
        internal AnalysisExportDestination Destination { get; }
        internal long Bytes => _stream.Written;
        public Stream Stream => _stream;
        internal ExternalSink(AnalysisExportDestination destination, CancellationToken cancellation) {
            // A null destination is refused before anything else is touched.
            Destination = destination ?? throw new InvalidOperationException("Native output ownership is required.");
            try {
                destination.Verify();
                _stream = new ExportWriteStream(destination, cancellation);
            } catch {
                // If verification or stream setup fails, the destination is closed on a worker
                // before rethrowing, since no sink will own it.
                AnalysisIo.CloseOnWorker(destination);
                throw;
            }
        }
        public void FlushBatch() {
            _stream.Flush();
            Destination.Verify();
        }
        internal void Prepare() {
            FlushBatch();
            Destination.FlushDurable();
            Destination.Verify();
        }
        public void Dispose() => Destination.Dispose();
    }

    /// <summary>
    /// A write-only stream that counts bytes and writes in 64 KiB pieces. Before each piece it
    /// checks cancellation, destination validity and free space, and it verifies again after each
    /// piece.
    /// </summary>
    private sealed class ExportWriteStream : Stream {
        private readonly AnalysisExportDestination _destination;
        private readonly CancellationToken _cancellation;
        internal long Written;
        public ExportWriteStream(AnalysisExportDestination destination, CancellationToken cancellation) {
            _destination = destination;
            _cancellation = cancellation;
        }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Flush() {
            _cancellation.ThrowIfCancellationRequested();
            _destination.Verify();
            _destination.Stream.Flush();
        }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) {
            // The 8 GiB cap is checked for the whole buffer before any piece is written.
            if (buffer.Length > 8L * 1024 * 1024 * 1024 - Written)
                throw new IOException("The complete output exceeds the 8 GiB limit.");
            while (!buffer.IsEmpty) {
                _cancellation.ThrowIfCancellationRequested();
                _destination.Verify();
                var count = Math.Min(buffer.Length, 64 * 1024);
                var (capacity, available) = _destination.Space();
                // A zero capacity or more available than capacity counts as a bad report.
                // Otherwise available space must cover the reserve plus this piece: reserve R and
                // 65,536 bytes need at least R + 65,536 free.
                if (capacity == UInt128.Zero || available > capacity ||
                    available < AnalysisPrivateInventoryStore.RequiredReserve(capacity) + (uint)count)
                    throw new IOException("Not enough output space remains above the analysis reserve.");
                _destination.Stream.Write(buffer[..count]);
                Written += count;
                buffer = buffer[count..];
                _destination.Verify();
            }
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Produces inventory records one per Prepare, drained in pieces by Drain. _stage runs 0
    /// manifest, 1 to 4 objects, paths, facts and issues, 5 coverage, 6 trailer, 7 done. _row is
    /// the 1-based row within the current table. Prepare throws while a record is pending.
    /// </summary>
    private sealed class DatasetWriter : IDisposable {
        private readonly AnalysisIndexedGraphReader _reader;
        private readonly Guid _inventoryId;
        private readonly Dictionary<string, string> _roots;
        private readonly ulong[] _counts = new ulong[Kinds.Length];
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private RecordBuffer? _pending;
        private int _offset;
        private int _stage;
        private ulong _records;
        private long _bytes;
        private ulong _row = 1;

        internal bool HasPending => _pending is not null;
        /// <summary>
        /// Done needs the trailer to be produced and fully drained.
        /// </summary>
        internal bool Done => _stage == 7 && !HasPending;

        internal DatasetWriter(AnalysisIndexedGraphReader reader, Guid inventoryId) {
            _reader = reader;
            _inventoryId = inventoryId;
            // Roots are numbered 1, 2, … in header order, the same scheme Write uses.
            _roots = reader.Header.Roots.Select((r, i) => (Key: r.Id, Id: Decimal((ulong)i + 1)))
                .ToDictionary(p => p.Key, p => p.Id, StringComparer.Ordinal);
        }

        private string ObjectId(string id, CancellationToken cancellation) {
            // The object must match exactly one entry in index 1. The value stored there is
            // written as the id.
            var range = _reader.Find(1, AnalysisGraphKeys.Text(id), false, cancellation);
            if (range.Count != 1) throw Invalid("The captured object reference is ambiguous.");
            return Decimal(_reader.ReadIndex(1, range.First, cancellation).Value);
        }

        internal void Prepare(CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            if (HasPending) throw new InvalidOperationException("Drain the current inventory record before reading another.");
            var header = _reader.Header;
            // Moves past exhausted tables. Stages 1 to 4 read reader tables 1, 0, 2 and 3.
            // Example: with no objects, row 1 exceeds Count(1) = 0 and the stage becomes 2. If all
            // four tables are empty, the stage reaches 5.
            while (_stage is >= 1 and <= 4 && _row > _reader.Count(_stage switch { 1 => 1, 2 => 0, 3 => 2, _ => 3 })) {
                _stage++;
                _row = 1;
            }
            switch (_stage) {
                case 0: {
                    // A snapshot with empty collections, used only to supply manifest fields to
                    // WriteManifest.
                    var snapshot = new AnalysisSnapshot(header.Identity, header.Roots,
                        ImmutableArray<AnalysisNode>.Empty, ImmutableArray<AnalysisObject>.Empty,
                        ImmutableArray<StorageFact>.Empty, ImmutableArray<AnalysisIssue>.Empty,
                        header.Policy, header.Phase, header.Coverage, header.Freshness, header.Origin, header.Taint);
                    CheckText(header.Identity.HostProfile, header.Identity.TimeZoneId);
                    CheckText(header.Policy.AnalysisMode, header.Policy.ComponentPreset, header.Policy.MountPolicy,
                        header.Policy.PackagePolicy, header.Policy.CloudPolicy);
                    CheckText([.. header.Policy.BasisIds]);
                    CheckText([.. header.Policy.Exclusions]);
                    CheckText([.. header.Policy.Limits.Keys]);
                    foreach (var root in header.Roots)
                        CheckText(root.Id, root.Scheme, root.SourceIdentity, root.TraversalBoundary,
                            root.ConnectionIdentityReference, root.CoveredByRootId, root.ObservedObjectIdentity);
                    Record(0, w => WriteManifest(w, snapshot, _inventoryId, id => _roots[id]));
                    _stage = 1;
                    return;
                }
                case 1: {
                    var obj = _reader.ReadObject(_row, cancellation);
                    CheckText(obj.Id, obj.VerifiedIdentity, obj.VersionEvidence);
                    // The object's written id is its row number, taken before _row advances.
                    var objectId = Decimal(_row++);
                    Record(1, w => WriteObject(w, obj, objectId));
                    return;
                }
                case 2: {
                    var path = _reader.ReadPathRow(_row++, cancellation);
                    CheckText(path.RootId, path.ObjectId, path.ObservedIdentity, path.NameEncoding);
                    // The object reference is resolved by index lookup when the record is built,
                    // not from the row number.
                    Record(2, w => WritePath(w, path, id => _roots[id], id => ObjectId(id, cancellation)));
                    return;
                }
                case 3: {
                    var fact = _reader.ReadFact(_row, cancellation);
                    CheckText(fact.Id, fact.ObjectId, fact.ComponentId, fact.BasisId, fact.Method);
                    CheckText([.. fact.Includes]);
                    // Fact ids are their row numbers, as Write numbers facts by position.
                    var factId = _row++;
                    Record(3, w => WriteFact(w, fact, factId, id => ObjectId(id, cancellation)));
                    return;
                }
                case 4: {
                    var issue = _reader.ReadIssue(_row++, cancellation);
                    CheckText(issue.Code, issue.RootId);
                    Record(4, w => WriteIssue(w, issue, id => _roots[id]));
                    return;
                }
                case 5: {
                    // Coverage needs full CoverageDetails. Its qualification is rebuilt from the
                    // detail fields, so the written record always has that block.
                    var details = header.CoverageDetails ?? throw Invalid("Full indexed coverage is unavailable.");
                    var coverage = details.Observations with {
                        Qualification = new AnalysisCoverageQualification(details.EnumerationKnown,
                            details.EligibleDirectories, details.StaleScopesComplete, details.HasUnlocatedStaleScopes)
                    };
                    Record(5, w => WriteCoverage(w, coverage, header.IssueTotals, id => _roots[id]));
                    _stage = 6;
                    return;
                }
                case 6: {
                    // The digest covers every record emitted before it; the trailer line itself is
                    // not hashed.
                    var digest = Convert.ToHexStringLower(_hash.GetHashAndReset());
                    Emit(w => {
                        w.WriteString("kind", "trailer");
                        w.WriteStartObject("counts");
                        for (var i = 0; i < Kinds.Length; i++) Number(w, Kinds[i], _counts[i]);
                        w.WriteEndObject();
                        w.WriteString("sha256", digest);
                    }, false);
                    _stage = 7;
                    return;
                }
                default:
                    throw new InvalidOperationException("The inventory writer is complete.");
            }
        }

        private void Record(int kind, Action<Utf8JsonWriter> write) {
            _counts[kind]++;
            Emit(w => { w.WriteString("kind", Kinds[kind]); write(w); }, true);
        }

        /// <summary>
        /// Builds, validates and limit-checks one record, hashes it if asked, and makes it pending
        /// from offset zero. On failure the buffer is disposed and _pending is left unset.
        /// </summary>
        private void Emit(Action<Utf8JsonWriter> write, bool hashed) {
            var buffer = new RecordBuffer();
            try {
                using (var json = new Utf8JsonWriter(buffer)) {
                    json.WriteStartObject(); write(json); json.WriteEndObject();
                }
                var data = buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length));
                ValidateJson(data);
                if (++_records > 50_000_000 || data.Length + 1L > 8L * 1024 * 1024 * 1024 - _bytes)
                    throw Invalid("Inventory size limit reached.");
                _bytes += data.Length + 1L;
                if (hashed) { _hash.AppendData(data); _hash.AppendData(Lf); }
                _pending = buffer;
                _offset = 0;
            } catch {
                buffer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each call writes up to min(64 KiB, maximum) of the body. The call after the body is done
        /// writes the LF, frees the buffer and returns 1. Example: a 150,000-byte record drains as
        /// 65,536, 65,536, 18,928, then 1.
        /// </summary>
        internal int Drain(Stream destination, int maximum, CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            var pending = _pending ?? throw new InvalidOperationException();
            var length = checked((int)pending.Length);
            if (_offset < length) {
                var count = Math.Min(Math.Min(64 * 1024, maximum), length - _offset);
                destination.Write(pending.GetBuffer().AsSpan(_offset, count));
                _offset += count;
                return count;
            }
            destination.Write(Lf);
            pending.Dispose();
            _pending = null;
            return 1;
        }

        public void Dispose() {
            _pending?.Dispose();
            _pending = null;
            _hash.Dispose();
        }
    }

    private sealed class RecordBuffer : MemoryStream {
        public override void Write(byte[] buffer, int offset, int count) {
            // The check covers the buffer's current length, so the total record, not each write,
            // is capped at 1 MiB.
            if (count > 1024L * 1024 - Length) throw Invalid("Inventory record exceeds 1 MiB.");
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer) {
            if (buffer.Length > 1024L * 1024 - Length) throw Invalid("Inventory record exceeds 1 MiB.");
            base.Write(buffer);
        }
    }

    /// <summary>
    /// Splits a stream into LF-terminated records of at most recordLimit bytes. The line is
    /// collected in its own buffer and stays valid only until the next Step. Any exception marks
    /// the framer failed for good.
    /// </summary>
    internal sealed class RecordFramer {
        private readonly Stream _source;
        private readonly byte[] _line;
        private readonly byte[] _input = new byte[64 * 1024];
        private readonly long _limit;
        private int _position;
        private int _available;
        private int _length;
        private long _bytes;
        private bool _ready;
        private bool _ended;
        private bool _failed;

        internal long BytesRead => _bytes;

        internal RecordFramer(Stream source, long byteLimit = 8L * 1024 * 1024 * 1024, int recordLimit = 1024 * 1024) {
            ArgumentNullException.ThrowIfNull(source);
            if (!source.CanRead) throw new ArgumentException("A readable inventory stream is required.", nameof(source));
            if (byteLimit is < 1 or > 8L * 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(byteLimit));
            if (recordLimit is < 1 or > 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(recordLimit));
            _source = source;
            _limit = byteLimit;
            _line = new byte[recordLimit];
        }

        internal ReadOnlyMemory<byte> Line => _ready
            ? _line.AsMemory(0, _length)
            : throw new InvalidOperationException("No framed record is ready.");

        internal FrameStep Step(CancellationToken cancellation = default) {
            if (_failed) throw new InvalidOperationException("The inventory framer failed and cannot resume.");
            try {
                cancellation.ThrowIfCancellationRequested();
                if (_ended) return new(FrameStatus.End, 0);
                // A returned record is dropped at the start of the next Step.
                if (_ready) {
                    _length = 0;
                    _ready = false;
                }
                var read = 0;
                if (_position == _available) {
                    // At most one byte past the limit is requested. Example: with limit 100 and 95
                    // read, the request is 6 bytes, and reading all 6 gives 101, which throws.
                    var request = (int)Math.Min((long)_input.Length, _limit - _bytes + 1);
                    read = _source.Read(_input.AsSpan(0, request));
                    cancellation.ThrowIfCancellationRequested();
                    if (read < 0 || read > request) throw Invalid("Invalid inventory source read count.");
                    _bytes += read;
                    if (_bytes > _limit) throw Invalid("Inventory exceeds its byte limit.");
                    _available = read;
                    _position = 0;
                    if (read == 0) {
                        // End of input in the middle of a line is invalid; the last record must
                        // end with LF.
                        if (_length != 0) throw Invalid("Inventory record lacks its LF delimiter.");
                        _ended = true;
                        return new(FrameStatus.End, 0);
                    }
                }
                var span = _input.AsSpan(_position, _available - _position);
                var newline = span.IndexOf((byte)10);
                var count = newline < 0 ? span.Length : newline;
                if (count > _line.Length - _length) throw Invalid("Inventory record exceeds its record limit.");
                span[..count].CopyTo(_line.AsSpan(_length));
                _length += count;
                // The position skips the LF, which is not copied into the line.
                _position += count + (newline >= 0 ? 1 : 0);
                // BytesRead is what this step read from the source, zero when it used buffered
                // input.
                if (newline < 0) return new(FrameStatus.Pending, read);
                _ready = true;
                return new(FrameStatus.Record, read);
            } catch {
                _failed = true;
                _ready = false;
                throw;
            }
        }

        internal ReadOnlyMemory<byte>? Next(CancellationToken cancellation) {
            FrameStep step;
            do {
                step = Step(cancellation);
                if (step.Status == FrameStatus.Record) return Line;
            } while (step.Status != FrameStatus.End);
            return null;
        }
    }

    /// <summary>
    /// Checks record order, per-kind limits, total size, and the trailer's counts and checksum
    /// against what it read. Any exception marks it failed, and later calls are refused.
    /// </summary>
    internal sealed class RecordDecoder : IDisposable {
        private readonly Action<int>? _admitPayload;
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private readonly ulong[] _counts = new ulong[Kinds.Length];
        private ulong _records;
        private long _bytes;
        private int _stage;
        private bool _manifest;
        private bool _coverage;
        private bool _trailer;
        private bool _failed;
        private bool _disposed;

        internal bool IsComplete { get; private set; }

        /// <summary>
        /// The callback receives each non-trailer line's length before parsing; Read uses it to
        /// reserve memory.
        /// </summary>
        internal RecordDecoder(Action<int>? admitPayload = null) => _admitPayload = admitPayload;

        private void Guard() {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_failed || IsComplete)
                throw new InvalidOperationException("The inventory decoder is no longer accepting records.");
        }

        internal DecodedRecord Read(ReadOnlyMemory<byte> line, CancellationToken cancellation = default) {
            Guard();
            try {
                cancellation.ThrowIfCancellationRequested();
                if (_trailer) throw Invalid("Data follows the inventory trailer.");
                // These limits cover every line, trailer included: 1 MiB per line, 50 million
                // lines, and 8 GiB counting each LF.
                if (line.Length > 1024 * 1024 || ++_records > 50_000_000 ||
                    line.Length + 1L > 8L * 1024 * 1024 * 1024 - _bytes)
                    throw Invalid("Inventory size limit reached.");
                _bytes += line.Length + 1L;
                ValidateJson(line.Span);
                using var json = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 16 });
                var root = json.RootElement;
                var kind = String(root.GetProperty("kind"), 32);
                if (kind == "trailer") {
                    // The trailer must have exactly these fields, and its counts object exactly
                    // the six kind names.
                    Fields(root, "kind", "counts", "sha256");
                    if (!_manifest || !_coverage) throw Invalid("Incomplete inventory.");
                    var counts = root.GetProperty("counts");
                    Fields(counts, Kinds);
                    for (var index = 0; index < Kinds.Length; index++)
                        if (Id(counts.GetProperty(Kinds[index])) != _counts[index])
                            throw Invalid("Inventory record counts do not match.");
                    // The checksum covers every earlier line plus LF, matching the digest that
                    // Write and DatasetWriter emit.
                    if (String(root.GetProperty("sha256"), 64) != Convert.ToHexStringLower(_hash.GetHashAndReset()))
                        throw Invalid("Inventory checksum does not match.");
                    _trailer = true;
                    return new(RecordKind.Trailer);
                }
                var kindIndex = System.Array.IndexOf(Kinds, kind);
                // Kind indexes may not decrease. The manifest comes first and only once, and
                // coverage only once. Example: an object after a path (1 after 2) is rejected,
                // while consecutive facts are fine.
                if (kindIndex < 0 || kindIndex < _stage || !_manifest && kindIndex != 0 ||
                    kindIndex == 0 && _manifest || kindIndex == 5 && _coverage)
                    throw Invalid("Unknown or out-of-order inventory record.");
                _stage = kindIndex;
                // Objects and paths are limited to 10 million each, issues to 10,000, and the
                // other kinds to 50 million.
                var limit = kindIndex switch { 1 or 2 => 10_000_000UL, 4 => 10_000UL, _ => 50_000_000UL };
                if (++_counts[kindIndex] > limit) throw Invalid("Inventory kind limit reached.");
                _admitPayload?.Invoke(line.Length);
                _hash.AppendData(line.Span);
                _hash.AppendData(Lf);
                switch ((RecordKind)kindIndex) {
                    case RecordKind.Manifest: {
                        var manifest = ReadManifest(root);
                        _manifest = true;
                        return new(RecordKind.Manifest, Manifest: manifest);
                    }
                    case RecordKind.Object:
                        return new(RecordKind.Object, Object: ReadObject(root));
                    case RecordKind.Path:
                        return new(RecordKind.Path, Path: ReadNode(root));
                    case RecordKind.Fact:
                        return new(RecordKind.Fact, Fact: ReadFact(root));
                    case RecordKind.Issue:
                        return new(RecordKind.Issue, Issue: ReadIssue(root));
                    case RecordKind.Coverage: {
                        var (coverage, totals) = ReadCoverage(root);
                        _coverage = true;
                        return new(RecordKind.Coverage, Coverage: coverage, IssueTotals: totals);
                    }
                    default:
                        throw Invalid();
                }
            } catch (Exception exception) {
                _failed = true;
                if (exception is System.Text.Json.JsonException or FormatException or InvalidOperationException
                    or KeyNotFoundException or OverflowException or ArgumentException)
                    throw new InvalidDataException("Invalid analysis inventory encoding or schema.", exception);
                throw;
            }
        }

        internal void Complete() {
            // Returns at once once complete and not disposed. Otherwise it requires the trailer
            // and marks the decoder failed without one.
            if (IsComplete && !_disposed) return;
            Guard();
            if (!_trailer) {
                _failed = true;
                throw Invalid("Inventory ended without its mandatory trailer.");
            }
            IsComplete = true;
        }

        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _hash.Dispose();
        }
    }

    /// <summary>
    /// Turns synchronous writes into channel items: it blocks on WriteAsync for each copied chunk
    /// of up to 64 KiB, so the caller's buffer can be reused afterwards.
    /// </summary>
    private sealed class PreparedPipeStream : Stream {
        private ChannelWriter<byte[]> _writer;
        private readonly CancellationToken _cancellation;
        internal PreparedPipeStream(ChannelWriter<byte[]> writer, CancellationToken cancellation) {
            _writer = writer;
            _cancellation = cancellation;
        }
        public override bool CanWrite => true;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Flush only checks cancellation, because written bytes are already in the channel.
        /// </summary>
        public override void Flush() => _cancellation.ThrowIfCancellationRequested();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> bytes) {
            while (!bytes.IsEmpty) {
                _cancellation.ThrowIfCancellationRequested();
                var count = Math.Min(64 * 1024, bytes.Length);
                _writer.WriteAsync(bytes[..count].ToArray(),
                    _cancellation).AsTask().GetAwaiter().GetResult();
                bytes = bytes[count..];
            }
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    internal readonly record struct FrameStep(FrameStatus Status, int BytesRead);

    /// <summary>
    /// Only the field for Kind is set, plus IssueTotals for Coverage. The trailer carries none.
    /// </summary>
    internal readonly record struct DecodedRecord(RecordKind Kind, Manifest? Manifest = null, AnalysisObject? Object = null,
        AnalysisNode? Path = null, StorageFact? Fact = null, AnalysisIssue? Issue = null, AnalysisCoverageRecord? Coverage = null,
        ImmutableDictionary<MeasurementState, ulong>? IssueTotals = null);

    /// <summary>
    /// Requires exactly these fields, schema "1" and a non-empty producer. Roots must number 1 to
    /// 32, each a 15-element positional array. The policy fingerprint must match the recomputed
    /// one, and the taint must be non-zero with no bits outside the mask.
    /// </summary>
    private static Manifest ReadManifest(JsonElement r) {
        Fields(r, "kind", "schema", "inventory", "producer", "session", "epoch", "revision", "hostProfile",
            "started", "observed", "timeZone", "roots", "policy", "policyFingerprint", "historicalPhase",
            "coverage", "freshness", "historicalTaint");
        if (String(r.GetProperty("schema"), 8) != "1" || String(r.GetProperty("producer"), 256).Length == 0)
            throw Invalid("Unsupported inventory schema.");
        SessionIdentity identity = new(Uuid(r.GetProperty("session")), checked((long)Id(r.GetProperty("epoch"))),
            checked((long)Id(r.GetProperty("revision"))), String(r.GetProperty("hostProfile"), 4096), Date(r.GetProperty("started")),
            Date(r.GetProperty("observed"))) { TimeZoneId = String(r.GetProperty("timeZone"), 256) };
        var builder = ImmutableArray.CreateBuilder<RootBinding>();
        var roots = r.GetProperty("roots"); Array(roots, 1, 32);
        foreach (var element in roots.EnumerateArray()) { Array(element, 15, 15); builder.Add(new(
            Key(element[0]), String(element[1], 16), TaggedText(element[2]), TaggedText(element[3]),
            Optional(element[4], 4096), EnumValue<IdentityAssurance>(element[5]), TaggedText(element[6])) {
            Kind = EnumValue<AnalysisKind>(element[7]), NameRules = EnumValue<AnalysisNameRules>(element[8]),
            TraversalBoundary = String(element[9], 32), ConnectionIdentityReference = Optional(element[10], 4096),
            Disposition = EnumValue<AnalysisRootDisposition>(element[11]), CoveredByRootId = OptionalKey(element[12]),
            CoveredRelativePath = element[13].ValueKind is JsonValueKind.Null ? null :
                TaggedText(element[13]), ObservedObjectIdentity = Optional(element[14], 4096) }); }
        var policy = ReadPolicy(r.GetProperty("policy"));
        if (String(r.GetProperty("policyFingerprint"), 64) != policy.Fingerprint)
            throw Invalid("Inventory policy fingerprint does not match.");
        var historicalTaint = (AnalysisTaint)checked((int)Id(r.GetProperty("historicalTaint")));
        if (historicalTaint == AnalysisTaint.None || (historicalTaint & ~AllAnalysisTaints) != AnalysisTaint.None)
            throw Invalid("Invalid historical privacy classification.");
        return new(Uuid(r.GetProperty("inventory")), identity, builder.ToImmutable(), policy,
            EnumValue<AnalysisPhase>(r.GetProperty("historicalPhase")), EnumValue<NamespaceCoverage>(
            r.GetProperty("coverage")), EnumValue<AnalysisFreshness>(r.GetProperty("freshness")),
            historicalTaint);
    }

    private static ScanPolicy ReadPolicy(JsonElement p) {
        Fields(p, "schemaVersion", "analysisMode", "componentPreset", "basisIds", "exclusions", "mountPolicy", "packagePolicy",
            "cloudPolicy", "limits", "classificationVersion", "allocationVersion", "attributionVersion");
        var limits = ImmutableSortedDictionary.CreateBuilder<string, ulong>(StringComparer.Ordinal);
        var limitElement = p.GetProperty("limits");
        if (limitElement.ValueKind != JsonValueKind.Object) throw Invalid();
        // Limit names are sorted by ordinal comparison. Duplicate names never get here because
        // ValidateJson rejects them.
        foreach (var l in limitElement.EnumerateObject()) limits.Add(l.Name, Id(l.Value));
        return new() { SchemaVersion = checked((int)Id(p.GetProperty("schemaVersion"))),
            AnalysisMode = String(p.GetProperty("analysisMode"), 32), ComponentPreset = String(p.GetProperty("componentPreset"), 32),
            BasisIds = Strings(p.GetProperty("basisIds"), 256, 256), Exclusions = Strings(p.GetProperty("exclusions"), 4096, 8192),
            MountPolicy = String(p.GetProperty("mountPolicy"), 32), PackagePolicy = String(p.GetProperty("packagePolicy"), 32),
            CloudPolicy = String(p.GetProperty("cloudPolicy"), 32), Limits = limits.ToImmutable(),
            ClassificationVersion = checked((int)Id(p.GetProperty("classificationVersion"))),
            AllocationVersion = checked((int)Id(p.GetProperty("allocationVersion"))),
            AttributionVersion = checked((int)Id(p.GetProperty("attributionVersion"))) };
    }

    private static AnalysisObject ReadObject(JsonElement r) {
        Fields(r, "kind", "id", "identity", "length", "links", "modified", "version", "precision");
        return new(Key(r.GetProperty("id")), Optional(r.GetProperty("identity"), 4096), Measurement(r.GetProperty("length")), Measurement(r.GetProperty("links")),
            OptionalDate(r.GetProperty("modified")), Optional(r.GetProperty("version"), 4096), Id(r.GetProperty("precision")));
    }

    private static AnalysisNode ReadNode(JsonElement r) {
        Fields(r, "kind", "id", "root", "parent", "encoding", "raw", "entryKind", "object", "sparse", "compressed", "cloud", "metadata", "included", "identity", "times");
        // The raw name may be up to 65,536 bytes. The display name is decoded from it using the
        // recorded encoding.
        var encoding = String(r.GetProperty("encoding"), 16); var raw = Base64(r.GetProperty("raw"), 65536);
        AnalysisObservationTimes? times = null; var t = r.GetProperty("times");
        if (t.ValueKind != JsonValueKind.Null) {
            // Times are null or exactly seven positions, in the order WritePath writes them.
            Array(t, 7, 7);
            times = new(Date(t[0]), OptionalDate(t[1]), Id(t[2]),
                OptionalDate(t[3]), OptionalId(t[4]), OptionalDate(t[5]),
                OptionalId(t[6]));
        }
        return new(Id(r.GetProperty("id")), Key(r.GetProperty("root")), Id(r.GetProperty("parent")),
            AnalysisRawNames.Decode(encoding, raw), EnumValue<AnalysisKind>(r.GetProperty("entryKind")),
            OptionalKey(r.GetProperty("object")), OptionalBoolean(r.GetProperty("sparse")), OptionalBoolean(r.GetProperty("compressed")), OptionalBoolean(r.GetProperty("cloud"))) {
            NameEncoding = encoding, RawName = [.. raw], Times = times,
            ObservedIdentity = Optional(r.GetProperty("identity"), 4096), MetadataState = EnumValue<MeasurementState>(r.GetProperty("metadata")),
            IncludedByPolicy = Boolean(r.GetProperty("included"))
        };
    }

    private static StorageFact ReadFact(JsonElement r) {
        Fields(r, "kind", "id", "object", "directory", "component", "basis", "measurement", "method", "observed", "includes", "mayShare");
        return new(Key(r.GetProperty("id")), OptionalKey(r.GetProperty("object")), OptionalId(r.GetProperty("directory")), String(r.GetProperty("component"), 256),
            String(r.GetProperty("basis"), 256), Measurement(r.GetProperty("measurement")), String(r.GetProperty("method"), 256), Date(r.GetProperty("observed")),
            Strings(r.GetProperty("includes"), 256, 256), Boolean(r.GetProperty("mayShare")));
    }

    private static AnalysisIssue ReadIssue(JsonElement r) {
        Fields(r, "kind", "code", "node", "root", "state");
        return new(String(r.GetProperty("code"), 512), OptionalId(r.GetProperty("node")), EnumValue<MeasurementState>(r.GetProperty("state"))) {
            RootId = OptionalKey(r.GetProperty("root"))
        };
    }

    private static (AnalysisCoverageRecord, ImmutableDictionary<MeasurementState, ulong>) ReadCoverage(JsonElement r) {
        const string CoverageFields = "kind requested completed failed denominatorFinal boundaries boundaryTotals excludedIssues failedIssues pendingIssues measurements issueTotals identityVerified identityUnverified staleNodes staleRoots";
        var names = CoverageFields.Split(' ');
        AnalysisCoverageQualification? qualification = null;
        // Whether a qualification exists changes the required field set, so files with and without
        // one both pass Fields.
        if (r.TryGetProperty("qualification", out var qualified)) {
            Fields(r, [.. names, "qualification"]);
            Array(qualified, 4, 4);
            qualification = new(
                Boolean(qualified[0]),
                Id(qualified[1]),
                Boolean(qualified[2]),
                Boolean(qualified[3]));
        } else Fields(r, names);
        var boundaryArray = r.GetProperty("boundaryTotals");
        // There are at most five boundary pairs, up to 10 million stale node ids, and up to 32
        // stale root keys.
        Array(boundaryArray, 0, 5);
        var boundaries = ImmutableDictionary.CreateBuilder<AnalysisBoundaryKind, ulong>();
        foreach (var element in boundaryArray.EnumerateArray()) {
            Array(element, 2, 2);
            boundaries.Add(EnumValue<AnalysisBoundaryKind>(element[0]), Id(element[1]));
        }
        var staleArray = r.GetProperty("staleNodes");
        Array(staleArray, 0, 10_000_000);
        return (new(Id(r.GetProperty("requested")), Id(r.GetProperty("completed")), Id(r.GetProperty("failed")), Boolean(r.GetProperty("denominatorFinal")),
            Id(r.GetProperty("boundaries")), Id(r.GetProperty("excludedIssues")), Id(r.GetProperty("failedIssues")), Id(r.GetProperty("pendingIssues")),
            StateCounts(r.GetProperty("measurements")), Id(r.GetProperty("identityVerified")),
            Id(r.GetProperty("identityUnverified")),
            [.. staleArray.EnumerateArray().Select(Id)]) {
            BoundaryTotals = boundaries.ToImmutable(), StaleRootIds = Strings(r.GetProperty("staleRoots"),
                32, 20),
            Qualification = qualification }, StateCounts(r.GetProperty("issueTotals")));
    }

    /// <summary>
    /// Requires a line of 1 byte to 1 MiB of valid UTF-8, nesting depth at most 16, at most 16,384
    /// tokens and 128 property names per line. No object may repeat a name, and every string value
    /// must be strictly encodable. The last token must end an object, so a top-level array fails.
    /// </summary>
    private static void ValidateJson(ReadOnlySpan<byte> line) {
        if (line.Length is 0 or > 1024 * 1024) throw Invalid("Invalid inventory line length.");
        StrictUtf8.GetCharCount(line);
        var reader = new System.Text.Json.Utf8JsonReader(line, new JsonReaderOptions { MaxDepth = 16 });
        var fields = new Stack<HashSet<string>>();
        var fieldCount = 0;
        var tokens = 0;
        while (reader.Read()) {
            if (++tokens > 16384)
                throw Invalid("Inventory record token limit reached.");
            if (reader.TokenType == JsonTokenType.StartObject) fields.Push(new(StringComparer.Ordinal));
            else if (reader.TokenType == JsonTokenType.EndObject) fields.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName) {
                var name = reader.GetString();
                if (++fieldCount > 128
                    || !fields.Peek().Add(name!)) throw Invalid(
                    "Duplicate or excessive inventory properties.");
            } else if (reader.TokenType == JsonTokenType.String) StrictUtf8.GetByteCount(reader.GetString()!);
        }
        if (reader.TokenType != JsonTokenType.EndObject) throw Invalid();
    }

    private static void Fields(JsonElement r, params string[] names) {
        // Exact field set: the counts must match and every present name must be listed, which with
        // unique names means each listed field appears once.
        if (r.ValueKind != JsonValueKind.Object || r.EnumerateObject().Count() != names.Length ||
            r.EnumerateObject().Any(p => !names.Contains(p.Name, StringComparer.Ordinal))) throw Invalid("Unknown or missing inventory property.");
    }
    private static void Array(JsonElement r, int min, int max) {
        if (r.ValueKind != JsonValueKind.Array || r.GetArrayLength() < min || r.GetArrayLength() > max) throw Invalid();
    }
    private static string String(JsonElement r, int max) {
        var value = r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        // A null JSON value or a non-string fails. So does a value over max UTF-8 bytes, or one
        // containing NUL.
        if (value is null || StrictUtf8.GetByteCount(value) > max || value.Contains('\0')) throw Invalid();
        return value;
    }
    private static string? Optional(JsonElement r, int max) => r.ValueKind == JsonValueKind.Null
        ? null : String(r, max);
    /// <summary>
    /// Ids are decimal strings of at most 20 bytes, parsed by AnalysisValidation.Id.
    /// </summary>
    private static ulong Id(JsonElement r) => AnalysisValidation.Id(String(r, 20));
    private static ulong? OptionalId(JsonElement r) => r.ValueKind == JsonValueKind.Null ? null : Id(r);
    /// <summary>
    /// A key is a non-zero id kept as its original text.
    /// </summary>
    private static string Key(JsonElement r) { var value = String(r, 20); return AnalysisValidation.Id(value) == 0 ? throw Invalid() : value; }
    private static string? OptionalKey(JsonElement r) => r.ValueKind == JsonValueKind.Null ? null : Key(r);
    private static T EnumValue<T>(JsonElement r) where T : struct, Enum {
        var value = String(r, 64);
        // The round-trip test rejects other casing and numeric text such as "1", because ToString
        // returns the member name rather than "1".
        return Enum.TryParse(value, ignoreCase: false, out T parsed) && Enum.IsDefined(parsed) && parsed.ToString() == value
            ? parsed : throw Invalid();
    }
    private static bool Boolean(JsonElement r) => r.ValueKind is JsonValueKind.True or JsonValueKind.False ? r.GetBoolean() : throw Invalid();
    private static bool? OptionalBoolean(JsonElement r) => r.ValueKind == JsonValueKind.Null ? null : Boolean(r);
    /// <summary>
    /// Only the hyphenated "D" format is accepted, and Guid.Empty is refused.
    /// </summary>
    private static Guid Uuid(JsonElement r) => Guid.TryParseExact(String(r, 36), "D", out var value) && value != Guid.Empty ? value : throw Invalid();
    private static DateTimeOffset Date(JsonElement r) => DateTimeOffset.TryParseExact(String(r, 33), "O",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) && value.Offset == TimeSpan.Zero ? value : throw Invalid();
    private static DateTimeOffset? OptionalDate(JsonElement r) => r.ValueKind == JsonValueKind.Null ? null : Date(r);
    private static AnalysisMeasurement Measurement(JsonElement r) {
        Array(r, 2, 2); var state = EnumValue<MeasurementState>(r[0]);
        // The Known state needs a numeric text value of at most 39 bytes. Every other state needs
        // null.
        return state == MeasurementState.Known ? AnalysisMeasurement.Known(AnalysisValidation.Unsigned(String(r[1], 39)))
            : r[1].ValueKind == JsonValueKind.Null ? AnalysisMeasurement.Missing(state) : throw Invalid();
    }
    private static ImmutableArray<string> Strings(JsonElement r, int max, int bytes) {
        Array(r, 0, max);
        return [.. r.EnumerateArray().Select(e => String(e, bytes))];
    }
    private static ImmutableDictionary<MeasurementState, ulong> StateCounts(JsonElement r) {
        Array(r, 0, 6); var values = ImmutableDictionary.CreateBuilder<MeasurementState, ulong>();
        foreach (var pair in r.EnumerateArray()) { Array(pair, 2, 2); values.Add(EnumValue<MeasurementState>(pair[0]), Id(pair[1])); }
        return values.ToImmutable();
    }
    private static byte[] Base64(JsonElement r, int max) {
        // The text bound follows from max: 65,536 bytes allow (65,536 + 2) / 3 × 4 = 87,384
        // characters. Re-encoding must give the same text, so padding or line breaks that a
        // decoder would accept are refused.
        var text = String(r, checked((max + 2) / 3 * 4)); var bytes = Convert.FromBase64String(text);
        return bytes.Length <= max && Convert.ToBase64String(bytes) == text ? bytes : throw Invalid("Noncanonical base64 name.");
    }
    private static string TaggedText(JsonElement r) {
        Array(r, 2, 2);
        if (String(r[0], 16) != "utf16le") throw Invalid();
        var bytes = Base64(r[1], 512 * 1024);
        // An odd byte count cannot hold whole UTF-16 code units. 512 KiB gives up to 262,144
        // characters.
        if ((bytes.Length & 1) != 0) throw Invalid();
        var chars = new char[bytes.Length / 2];
        for (var index = 0; index < chars.Length; index++)
            chars[index] = (char)BinaryPrimitives.ReadUInt16LittleEndian(
                bytes.AsSpan(index * 2));
        return new(chars);
    }

    private static void WriteManifest(Utf8JsonWriter w, AnalysisSnapshot snapshot, Guid inventoryId,
        Func<string, string> rootId) {
        // The inventory id goes in "D" format, which Uuid requires on reading.
        w.WriteString("schema", "1"); w.WriteString("inventory", inventoryId.ToString("D")); w.WriteString("producer", Producer);
        w.WriteString("session", snapshot.Identity.SessionId.ToString("D")); Number(w, "epoch", (ulong)snapshot.Identity.Epoch);
        Number(w, "revision", (ulong)snapshot.Identity.Revision); w.WriteString("hostProfile", snapshot.Identity.HostProfile);
        Date(w, "started", snapshot.Identity.StartedUtc); Date(w, "observed", snapshot.Identity.ObservedUtc);
        w.WriteString("timeZone", snapshot.Identity.TimeZoneId);
        w.WriteStartArray("roots");
        foreach (var root in snapshot.Roots) {
            // Root ids are written through the rootId mapping, so the file holds the compact
            // numbers rather than the snapshot's ids.
            w.WriteStartArray(); w.WriteStringValue(rootId(root.Id)); w.WriteStringValue(root.Scheme);
            TaggedText(w, root.DisplayLocator); TaggedText(w, root.CanonicalLocator); w.WriteStringValue(root.SourceIdentity);
            w.WriteStringValue(root.Assurance.ToString()); TaggedText(w, root.Label);
            w.WriteStringValue(root.Kind.ToString()); w.WriteStringValue(root.NameRules.ToString());
            w.WriteStringValue(root.TraversalBoundary); w.WriteStringValue(root.ConnectionIdentityReference);
            w.WriteStringValue(root.Disposition.ToString()); w.WriteStringValue(root.CoveredByRootId is null ? null : rootId(root.CoveredByRootId));
            if (root.CoveredRelativePath is null) w.WriteNullValue(); else TaggedText(
                w, root.CoveredRelativePath);
            w.WriteStringValue(root.ObservedObjectIdentity); w.WriteEndArray();
        }
        // The policy is written as raw canonical bytes without validation. ReadManifest recomputes
        // its fingerprint and compares it with the next field.
        w.WriteEndArray(); w.WritePropertyName("policy"); w.WriteRawValue(snapshot.Policy.CanonicalBytes(), false);
        w.WriteString("policyFingerprint", snapshot.Policy.Fingerprint);
        w.WriteString("historicalPhase", snapshot.Phase.ToString()); w.WriteString("coverage", snapshot.Coverage.ToString());
        w.WriteString("freshness", snapshot.Freshness.ToString()); Number(w, "historicalTaint", (ulong)snapshot.Taint);
    }

    private static void WriteObject(Utf8JsonWriter w, AnalysisObject o, string objectId) {
        w.WriteString("id", objectId); w.WriteString("identity", o.VerifiedIdentity); Measurement(w, "length", o.LogicalLength);
        Measurement(w, "links", o.LinkCount); Date(w, "modified", o.ModifiedUtc); w.WriteString("version", o.VersionEvidence); Number(w, "precision", o.ModifiedPrecisionTicks);
    }

    private static void WritePath(Utf8JsonWriter w, AnalysisNode n, Func<string, string> rootId, Func<string, string> objectId) {
        Number(w, "id", n.Id); w.WriteString("root", rootId(n.RootId)); Number(w, "parent", n.ParentId);
        // Stored raw bytes are used when present; an empty raw name is re-encoded from the display
        // name with the recorded encoding.
        w.WriteString("encoding", n.NameEncoding); w.WriteBase64String("raw", n.RawName.IsEmpty
            ? AnalysisRawNames.Encode(n.NameEncoding, n.Name) : n.RawName.AsSpan()); w.WriteString("entryKind",
            n.Kind.ToString()); w.WriteString("object", n.ObjectId is null ? null : objectId(n.ObjectId));
        NullableBoolean(w, "sparse", n.Sparse); NullableBoolean(w, "compressed", n.Compressed);
        NullableBoolean(w, "cloud", n.Cloud); w.WriteString("metadata", n.MetadataState.ToString());
        w.WriteBoolean("included", n.IncludedByPolicy); w.WriteString("identity", n.ObservedIdentity);
        w.WritePropertyName("times");
        if (n.Times is not { } times) w.WriteNullValue();
        else {
            w.WriteStartArray(); DateValue(w, times.ObservedUtc);
            // Null dates and precisions become JSON null in their positions, which ReadNode
            // accepts through OptionalDate and OptionalId.
            DateValue(w, times.ModifiedUtc); w.WriteStringValue(
                Decimal(times.ModifiedPrecisionTicks)); DateValue(
                w, times.CreatedUtc); NullableNumber(
                w, times.CreatedPrecisionTicks); DateValue(
                w, times.ChangedUtc); NullableNumber(
                w, times.ChangedPrecisionTicks); w.WriteEndArray();
        }
    }

    private static void WriteFact(Utf8JsonWriter w, StorageFact f, ulong factId, Func<string, string> objectId) {
        // An object reference passes through the caller's mapping: a dictionary lookup in Write,
        // an index search in DatasetWriter.
        Number(w, "id", factId); w.WriteString("object", f.ObjectId is null ? null : objectId(f.ObjectId));
        // A missing directory is written as an explicit null, because Fields requires the property
        // to be present.
        if (f.DirectoryId is { } directory) Number(w, "directory", directory); else w.WriteNull("directory");
        w.WriteString("component", f.ComponentId); w.WriteString("basis", f.BasisId); Measurement(w, "measurement", f.Measurement);
        w.WriteString("method", f.Method); Date(w, "observed", f.ObservedUtc); w.WriteStartArray("includes");
        foreach (var id in f.Includes) w.WriteStringValue(id); w.WriteEndArray(); w.WriteBoolean("mayShare", f.MayShareExtents);
    }

    private static void WriteIssue(Utf8JsonWriter w, AnalysisIssue issue, Func<string, string> rootId) {
        w.WriteString("code", issue.Code);
        if (issue.NodeId is { } node) Number(w, "node", node); else w.WriteNull("node");
        w.WriteString("root", issue.RootId is null ? null : rootId(issue.RootId));
        w.WriteString("state", issue.State.ToString());
    }

    private static void WriteCoverage(
        Utf8JsonWriter w,
        AnalysisCoverageRecord coverage,
        ImmutableDictionary<MeasurementState, ulong> issueTotals,
        Func<string, string> rootId)
    {
        Number(w, "requested", coverage.EnumerationRequested);
        Number(w, "completed", coverage.EnumerationCompleted);
        Number(w, "failed", coverage.EnumerationFailed);
        w.WriteBoolean("denominatorFinal", coverage.DenominatorFinal);
        Number(w, "boundaries", coverage.Boundaries);
        w.WriteStartArray("boundaryTotals");
        foreach (var pair in coverage.BoundaryTotals.OrderBy(p => p.Key)) {
            w.WriteStartArray();
            w.WriteStringValue(pair.Key.ToString());
            w.WriteStringValue(Decimal(pair.Value));
            w.WriteEndArray();
        }
        w.WriteEndArray();
        Number(w, "excludedIssues", coverage.ExcludedIssues);
        Number(w, "failedIssues", coverage.FailedIssues);
        Number(w, "pendingIssues", coverage.PendingIssues);
        StateCounts(w, "measurements", coverage.MeasurementStates);
        StateCounts(w, "issueTotals", issueTotals);
        Number(w, "identityVerified", coverage.IdentityVerifiedPaths);
        Number(w, "identityUnverified", coverage.IdentityUnverifiedPaths);
        w.WriteStartArray("staleNodes");
        foreach (var node in coverage.StaleScopeNodes)
            w.WriteStringValue(Decimal(node));
        w.WriteEndArray();
        // Stale roots are mapped to compact ids. They are sorted by ordinal order only when a
        // qualification is present.
        IEnumerable<string> staleRootIds = coverage.StaleRootIds.Select(rootId);
        if (coverage.Qualification is not null)
            staleRootIds = staleRootIds.Order(StringComparer.Ordinal);
        w.WriteStartArray("staleRoots");
        foreach (var id in staleRootIds) w.WriteStringValue(id);
        w.WriteEndArray();
        // Written last and only when present; its presence decides which field set ReadCoverage
        // expects.
        if (coverage.Qualification is { } qualification) {
            w.WriteStartArray("qualification");
            w.WriteBooleanValue(qualification.EnumerationKnown);
            w.WriteStringValue(Decimal(qualification.EligibleDirectories));
            w.WriteBooleanValue(qualification.StaleScopesComplete);
            w.WriteBooleanValue(qualification.HasUnlocatedStaleScopes);
            w.WriteEndArray();
        }
    }
}
