/*
 * Stages an inventory input into scratch storage. The input is framed into LF-delimited lines, and
 * every line is hashed and decoded in order. The raw bytes of object, path, fact and issue records
 * go into an append-only log arena. A per-kind table receives a locator for each of these records:
 * log offset, length, path id and parent id. The manifest and coverage stay in memory as the
 * header. StagePrivateAsync and StageInputAsync wrap StageActualAsync, and cancel it when a device
 * in the set stops responding. StageActualAsync holds an Imports permit and a shared memory
 * reservation for its whole run. On success, the workspace and the captured log and tables move
 * into the returned stage, which keeps StageHeaderMemory of the reservation. StageBuild owns the
 * partly built resources until then.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public static partial class AnalysisInventoryFormat {
    /// <summary>
    /// The name is validated before any I/O. The private directory is opened only inside the
    /// scheduled job, through the callback passed to StageInputAsync.
    /// </summary>
    internal static Task<AnalysisInventoryStage> StagePrivateAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices scratchDevices,
        string inputDevice,
        string name,
        Func<AnalysisPrivateDirectory> openInput,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(openInput);
        AnalysisPrivateInventoryStore.ValidateName(name);
        return StageInputAsync(
            workspace,
            io,
            scratchDevices,
            inputDevice,
            token => AnalysisPrivateInventoryStore.BeginDatasetRead(
                openInput(),
                name,
                token),
            cancellation);
    }

    internal static async Task<AnalysisInventoryStage> StageInputAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices scratchDevices,
        string inputDevice,
        Func<CancellationToken, AnalysisInventoryInput> openInput,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(openInput);
        ArgumentNullException.ThrowIfNull(scratchDevices);
        // Scheduling and health checks use scratchDevices extended with inputDevice through
        // Include. The returned stage receives only scratchDevices.
        var devices = scratchDevices.Include(inputDevice);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation);
        // The `using` disposes the linked source after the finally below. Setting finished under
        // this lock keeps a late HealthChanged callback from cancelling it.
        object gate = new();
        var finished = false;
        void Stop(string key, DeviceHealth health)
        {
            // Only NotResponding on a device in the set cancels; every other health change is
            // ignored.
            if (health != DeviceHealth.NotResponding || !devices.Contains(key)) return;
            lock (gate)
            {
                if (!finished) stop.Cancel();
            }
        }
        io.HealthChanged += Stop;
        try
        {
            return await StageActualAsync(
                    workspace,
                    io,
                    scratchDevices,
                    devices,
                    openInput,
                    stop.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            io.HealthChanged -= Stop;
            lock (gate) finished = true;
        }
    }

    private static async Task<AnalysisInventoryStage> StageActualAsync(
        AnalysisScratchWorkspace workspace,
        DeviceIoScheduler io,
        AnalysisIoDevices scratchDevices,
        AnalysisIoDevices devices,
        Func<CancellationToken, AnalysisInventoryInput> openInput,
        CancellationToken cancellation)
    {
        const int chunkBytes = 256 * 1024;
        // Imports allows at most two stage or inspection runs at once; it is released in the
        // innermost finally.
        await Imports.WaitAsync(cancellation).ConfigureAwait(false);
        long reservation = 0;
        var build = new StageBuild();
        AnalysisInventoryStage? result = null;
        var data = new AnalysisInventoryStage.Contents();
        var transferred = false;
        using var sourceHash = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        try
        {
            // StageMemory comes from the shared 64 MiB import budget. Reserve throws
            // InvalidDataException when the remaining budget is smaller.
            Reserve(
                StageMemory,
                ref reservation);
            await AnalysisIo.Run(
                io,
                devices,
                token => {
                    // Each resource is stored in build as soon as it exists, so the finally
                    // releases whatever was set up before a failure.
                    build.Workspace = workspace.Borrow();
                    build.Input = openInput(token);
                    build.Input.Verify();
                    build.Frame = new(build.Input.Stream);
                    build.Decoder = new();
                    build.Raw = build.Workspace.CreateArena();
                    build.Log = new(build.Raw);
                    // Until the composite takes it, tableArena is held only by this local, so a
                    // failing constructor must close it here.
                    var tableArena = build.Workspace.CreateArena();
                    try {
                        // Four tables with these row capacities; AnalysisInventoryStage.Table
                        // picks which one a record kind uses.
                        build.Tables = new AnalysisScratchComposite(
                            tableArena,
                            [10_000_000, 10_000_000, 10_000_000, 10_000]);
                    } catch {
                        AnalysisIo.CloseOnWorker(tableArena);
                        throw;
                    }
                    return true;
                },
                cancellation).ConfigureAwait(false);
            Manifest? manifest = null;
            AnalysisCoverageRecord? coverage = null;
            var totals = ImmutableDictionary<MeasurementState, ulong>.Empty;
            var ended = false;
            while (!ended) {
                // One job does at most 512 framer steps, 256 KiB read, or 20 ms. It returns
                // Pending to give the device up between turns, and returns at once on Record or
                // End.
                var status = await AnalysisIo.Run(io, devices, token => {
                    var bytes = 0;
                    var turns = 0;
                    var elapsed = Stopwatch.StartNew();
                    while (turns++ < 512 && bytes < chunkBytes) {
                        var step = build.Frame!.Step(token);
                        bytes += step.BytesRead;
                        if (step.Status != FrameStatus.Pending)
                            return step.Status;
                        if (elapsed.ElapsedMilliseconds >= 20) break;
                    }
                    return FrameStatus.Pending;
                }, cancellation).ConfigureAwait(false);
                if (status == FrameStatus.Pending) continue;
                if (status == FrameStatus.End) {
                    ended = true;
                    break;
                }
                // The framer reuses its line buffer on the next Step. Hashing and decoding must
                // therefore finish, and are awaited, before the loop reads again.
                var record = await Task.Run(() => {
                    // This hash covers every line, trailer included, each with its LF. So
                    // SourceSha256 differs from the decoder's checksum, which stops before the
                    // trailer.
                    sourceHash.AppendData(build.Frame!.Line.Span);
                    sourceHash.AppendData(Lf);
                    return build.Decoder!.Read(
                        build.Frame.Line,
                        cancellation);
                }, cancellation).ConfigureAwait(false);
                if (record.Kind == RecordKind.Manifest) manifest = record.Manifest;
                else if (record.Kind == RecordKind.Coverage) {
                    coverage = record.Coverage;
                    totals = record.IssueTotals!;
                }
                else if (record.Kind != RecordKind.Trailer) {
                    var table = AnalysisInventoryStage.Table(record.Kind);
                    var inputLength = build.Frame!.Line.Length;
                    // The log length before appending is this record's byte offset in the raw log.
                    var rawOffset = build.Log!.Length;
                    // AppendTurn copies at most 256 KiB per job, so a 1 MiB line needs at least
                    // four jobs. Start is a per-iteration copy captured by the job.
                    for (var offset = 0; offset < inputLength;) {
                        var start = offset;
                        var copied = await AnalysisIo.Run(io, devices, token =>
                            build.Log.AppendTurn(
                                build.Frame.Line,
                                start,
                                token),
                            cancellation).ConfigureAwait(false);
                        offset += copied;
                    }
                    var locator = new AnalysisInventoryStage.RecordLocator(
                        rawOffset,
                        inputLength,
                        record.Path?.Id ?? 0,
                        record.Path?.ParentId ?? 0);
                    await AnalysisIo.Run(io, devices, token => {
                        build.Tables!.Append(
                            table,
                            locator.Encode(record.Kind),
                            token);
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
            }
            // Complete throws when no trailer was read.
            build.Decoder!.Complete();
            data.SourceBytes = build.Frame!.BytesRead;
            data.SourceSha256 = Convert.ToHexStringLower(
                sourceHash.GetHashAndReset());
            if (manifest is null || coverage is null) throw Invalid(
                "Incomplete inventory.");
            // A final job re-verifies the input and writes the last partial log block. It then
            // publishes the tables and captures the raw arena and the committed metadata.
            await AnalysisIo.Run(io, devices, token => {
                token.ThrowIfCancellationRequested();
                build.Input!.Verify();
                build.Log!.Finish(token);
                build.Tables!.Publish(token);
                data.Raw = build.Raw!.Capture();
                data.Metadata = build.Tables.AcquireCommitted();
                data.RawBytes = build.Log.Length;
                return true;
            }, cancellation).ConfigureAwait(false);
            // The input is released early and cleared from build, so the release in the finally
            // does not touch it again.
            var stagedInput = build.Input;
            build.Input = null;
            await AnalysisIo.ReleaseScratchAsync(
                io,
                devices,
                stagedInput).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // After this point, ownership moves: the workspace leaves build for data, and data
            // goes into the new stage.
            data.Header = new(manifest, coverage, totals);
            data.Workspace = build.Workspace;
            build.Workspace = null;
            result = new(data, io, scratchDevices);
            // Of the 16 MiB reserved, 8 MiB stays attached to the stage through data.Reservation.
            // The other 8 MiB is returned now, and the counter is zeroed so the finally releases
            // nothing more.
            data.Reservation = StageHeaderMemory;
            Release(
                reservation - StageHeaderMemory);
            reservation = 0;
            transferred = true;
            return result;
        } finally {
            try {
                await AnalysisIo.ReleaseScratchAsync(io, devices, build).ConfigureAwait(false);
            } catch {
                if (result is not null)
                    await result.DisposeAsync().ConfigureAwait(false);
                throw;
            } finally {
                try {
                    // Without a transfer, the captured log and tables in data are released here.
                    if (!transferred) {
                        await AnalysisIo.ReleaseScratchAsync(
                            io,
                            devices,
                            data).ConfigureAwait(false);
                    }
                } finally {
                    Release(reservation);
                    Imports.Release();
                }
            }
        }
    }

    /// <summary>
    /// Decodes one record line read back from staging. It checks only that the line's kind field
    /// matches the expected kind, and skips the decoder's ordering, counting and checksum state.
    /// Parse and schema errors become InvalidDataException.
    /// </summary>
    internal static DecodedRecord DecodeStagedRecord(
        RecordKind kind,
        byte[] line,
        CancellationToken cancellation)
    {
        AnalysisInventoryStage.Table(kind);
        try {
            cancellation.ThrowIfCancellationRequested();
            ValidateJson(line);
            using var json = JsonDocument.Parse(
                line,
                new JsonDocumentOptions { MaxDepth = 16 });
            var root = json.RootElement;
            // The first six RecordKind values index Kinds in the same order, so Path maps to
            // "path-node".
            if (String(root.GetProperty("kind"), 32) != Kinds[(int)kind])
                throw Invalid("The staged record has the wrong kind.");
            return kind switch {
                RecordKind.Object => new(kind, Object: ReadObject(root)),
                RecordKind.Path => new(kind, Path: ReadNode(root)),
                RecordKind.Fact => new(kind, Fact: ReadFact(root)),
                RecordKind.Issue => new(kind, Issue: ReadIssue(root)),
                _ => throw Invalid()
            };
        } catch (Exception exception) when (exception is System.Text.Json.JsonException
            or FormatException or InvalidOperationException
            or KeyNotFoundException or OverflowException or ArgumentException) {
            throw new InvalidDataException(
                "Invalid staged inventory encoding or schema.",
                exception);
        }
    }

    /// <summary>
    /// Buffers appended bytes in 64 KiB and writes only full blocks to the arena until Finish.
    /// Length counts all appended bytes, including those still buffered.
    /// </summary>
    private sealed class StageLog {
        private readonly AnalysisScratchArena _arena;
        private readonly byte[] _buffer;
        private int _used;
        private long _blocks;

        internal StageLog(AnalysisScratchArena arena) {
            _arena = arena;
            _buffer = new byte[64 * 1024];
        }

        internal long Length { get; private set; }

        internal int AppendTurn(ReadOnlyMemory<byte> source, int offset, CancellationToken cancellation) {
            const int turnLimit = 256 * 1024;
            var copied = 0;
            var elapsed = Stopwatch.StartNew();
            // The loop stops at the end of source, at 256 KiB copied, or after 20 ms, and returns
            // the count so the caller advances offset.
            while (offset + copied < source.Length && copied < turnLimit) {
                cancellation.ThrowIfCancellationRequested();
                // Example: with 60 KiB already buffered and a 100 KiB line, 4 KiB fills the buffer
                // and is flushed, and the next pass copies the remaining 96 KiB.
                var count = Math.Min(Math.Min(source.Length - offset - copied, _buffer.Length - _used), turnLimit - copied);
                source.Span.Slice(offset + copied, count).CopyTo(_buffer.AsSpan(_used));
                _used += count;
                copied += count;
                Length = checked(Length + count);
                if (_used == _buffer.Length) Flush(cancellation);
                if (elapsed.ElapsedMilliseconds >= 20) break;
            }
            return copied;
        }

        private void Flush(CancellationToken cancellation) {
            if (_used == 0) return;
            // Each block should land at blocks × BlockStride in the arena. Any other offset
            // throws.
            if (_arena.Append(_buffer.AsSpan(0, _used), cancellation).Offset != _blocks * AnalysisInventoryStage.BlockStride)
                throw AnalysisInventoryStage.Invalid();
            _blocks++;
            _used = 0;
        }

        /// <summary>
        /// Writes the final partial block; the stage calls it once, after the last record.
        /// </summary>
        internal void Finish(CancellationToken cancellation) => Flush(cancellation);
    }

    /// <summary>
    /// Disposes decoder, input, tables, raw arena, then workspace. Each one sits in a nested
    /// finally, so a throw does not skip the rest. Interlocked.Exchange clears each field so a
    /// second Dispose does nothing. Frame and Log are only dropped.
    /// </summary>
    private sealed class StageBuild : IAnalysisScratchOwned, IDisposable {
        internal AnalysisScratchWorkspace? Workspace;
        internal AnalysisInventoryInput? Input;
        internal RecordFramer? Frame;
        internal RecordDecoder? Decoder;
        internal AnalysisScratchArena? Raw;
        internal StageLog? Log;
        internal AnalysisScratchComposite? Tables;

        public void Dispose() {
            Frame = null;
            Log = null;
            try {
                Interlocked.Exchange(ref Decoder, null)?.Dispose();
            } finally {
                try {
                    Interlocked.Exchange(ref Input, null)?.Dispose();
                } finally {
                    try {
                        Interlocked.Exchange(ref Tables, null)?.Dispose();
                    } finally {
                        try {
                            Interlocked.Exchange(ref Raw, null)?.Dispose();
                        } finally {
                            Interlocked.Exchange(ref Workspace, null)?.Dispose();
                        }
                    }
                }
            }
        }
    }
}
