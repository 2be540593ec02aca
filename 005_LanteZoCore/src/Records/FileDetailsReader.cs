using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Inspect;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Records;

/// <summary>
/// Holds <b>one</b> owned request for the item's details. Give it the newest target; whatever read was superseded
/// is cancelled and never reaches the status bar or details panel. Cancellation does not guarantee an operating
/// system read can be interrupted — the read returns or fails on its own, and its result is simply discarded if it
/// arrives after supersession.
/// <para>
/// A <b>tiered request</b> returns the snapshot and, for <see cref="FileDetailsTier.Full"/>, the complete read-only
/// report from the same read; it runs on the device queue through <see cref="FileObservationRequests"/>.
/// </para>
/// <para>
/// A <b>record request</b> (<see cref="ReadRecordAsync"/>) reads the item's file-system record between two
/// snapshots of the item, one record read at a time across all readers.
/// </para>
/// </summary>
public sealed class FileDetailsReader : IDisposable
{
    /// <summary>
    /// Record reads go to a queue named after the device plus this suffix, so they queue apart from
    /// the device's own details reads.
    /// </summary>
    public const string RecordQueueSuffix = " · file-system record";

    // The metadata record and the walks behind the detailed report are one bounded, serialised volume family.
    // A selection storm may cancel details and file operations, but it may not accumulate several walkers simultaneously.
    private static readonly SemaphoreSlim RecordSlot = new(1, 1);

    /// <summary>
    /// Guards _active, _pending, _pumping and _closed. There is at most one running and one waiting
    /// request per reader.
    /// </summary>
    private readonly object _gate = new();
    private IFileRecords _records;
    private DeviceIoScheduler _io;
    private string _device;
    private string _path;
    private Request? _active;
    private Request? _pending;
    private bool _pumping;
    private bool _closed;

    public FileDetailsReader(IFileRecords records, DeviceIoScheduler io, string device, string path)
    {
        _records = records;
        _io = io;
        _device = device;
        _path = path;
    }

    /// <summary>Reads the summary and, for <see cref="FileDetailsTier.Full"/>, the read-only details, in one
    /// scheduler-owned request on the device queue. A newer call supersedes this one, cancelling it if it
    /// has already started. Cancellation (or a closed reader) yields a cancelled task; a genuine failure — an
    /// unreadable or unsupported target — faults it, so callers can show an error instead of silently not
    /// updating.</summary>
    public Task<FileDetailsObservation> ReadAsync(FileDetailsTier tier, CancellationToken ct)
    {
        // This rejects integers cast to the enum that name no tier.
        if (!Enum.IsDefined(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
        // Null means the reader is closed, which is reported as cancellation rather than failure.
        return Enqueue(tier, record: false, ct)?.Result!.Task
            ?? Task.FromCanceled<FileDetailsObservation>(new(true));
    }

    /// <summary>Reads the item's file-system record on demand: the technical report plus identity before and
    /// after. Owns its request exactly like a details load — a selection change (or a fresher record request)
    /// cancels it. <paramref name="waiting"/> is invoked when the read must first wait for another record read.</summary>
    public Task<FileRecordObservation> ReadRecordAsync(CancellationToken ct, Action? waiting = null) =>
        Enqueue(FileDetailsTier.Summary, record: true, ct, waiting)?.RecordResult!.Task
            ?? Task.FromCanceled<FileRecordObservation>(new(true));

    private Request? Enqueue(FileDetailsTier tier, bool record, CancellationToken ct, Action? waiting = null)
    {
        Request request;
        bool start;
        lock (_gate)
        {
            if (_closed) return null;
            // The running request is only cancelled, because its read may still be in progress and
            // the pump disposes it. A pending request never started, so it is disposed here. Only
            // the newest call survives.
            _active?.Retire();
            var pending = _pending;
            if (pending is not null) { pending.Retire(); pending.Dispose(); }
            request = _pending = new(tier, record, ct, waiting);
            // Only one pump runs per reader, so reads for one reader never overlap. A pump that is
            // already running picks up the new pending request.
            start = !_pumping;
            _pumping = true;
        }
        // Not awaited. The pump reports each request's outcome through its own completion source.
        if (start) _ = PumpAsync();
        return request;
    }

    public void Cancel()
    {
        // The active request is only retired here; the pump disposes it once its read has returned.
        lock (_gate)
        {
            // The pump is left running. It finds _pending empty on its next pass and stops.
            _active?.Retire();
            var pending = _pending;
            if (pending is not null) { pending.Retire(); pending.Dispose(); _pending = null; }
        }
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            Request request;
            lock (_gate)
            {
                // _pumping is cleared under the same lock that Enqueue reads it. So a request
                // added after this point always starts a fresh pump.
                if (_closed || _pending is null) { _pumping = false; return; }
                request = _active = _pending;
                _pending = null;
            }

            try
            {
                // Scheduler shutdown also cancels the read, not only supersession or the caller's
                // token.
                using var linked =
                    CancellationTokenSource.CreateLinkedTokenSource(request.Cancel.Token, _io.StoppingToken);
                var token = linked.Token;

                if (request.RecordResult is { } record)
                {
                    // One record read at a time, around the record and the bracketing snapshots. The wait is
                    // offered to the requester before it happens, so a contended detail view can say why nothing arrived.
                    if (!RecordSlot.Wait(0))
                    {
                        request.Waiting?.Invoke();
                        // If cancellation comes while waiting, this throws before the slot is
                        // held. The release below is reached only after acquiring it.
                        await RecordSlot.WaitAsync(token).ConfigureAwait(false);
                    }
                    try
                    {
                        var recorded = await FileObservationRequests.RunOwned(_io, _device,
                            IoPriority.Interactive, ReadRecord, token,
                            _device + RecordQueueSuffix).ConfigureAwait(false);
                        // A record that arrives after supersession is discarded as a cancellation,
                        // not delivered.
                        token.ThrowIfCancellationRequested();
                        record.TrySetResult(recorded);
                    }
                    finally { RecordSlot.Release(); }
                    /// <summary>
                    /// The finally below still runs on continue, so the request is disposed before
                    /// the next one is taken.
                    /// </summary>
                    continue;
                }

                var observation = await FileObservationRequests.RunOwned(_io, _device, IoPriority.Interactive,
                    token =>
                    {
                        token.ThrowIfCancellationRequested();
                        if (request.Tier == FileDetailsTier.Full)
                        {
                            // The full report carries its own summary, so summary and report
                            // describe the same read.
                            var report = _records.ReadFull(_path, FileDetailsPolicy.MetadataOnly, token);
                            token.ThrowIfCancellationRequested();
                            return new FileDetailsObservation(report.Summary, report);
                        }
                        var summary = _records.ReadSummary(_path, token);
                        token.ThrowIfCancellationRequested();
                        return new FileDetailsObservation(summary, null);
                    }, token).ConfigureAwait(false);
                // The await can complete after supersession, so the token is checked again before
                // a result is published.
                token.ThrowIfCancellationRequested();
                request.Result!.TrySetResult(observation);
            }
            catch (OperationCanceledException) { request.Canceled(); }
            catch (Exception ex) { request.Failed(ex); }
            finally
            {
                // Even an uncancelled-but-superseded read must be waited out before another is
                // issued: cancellation can abandon a running IOCTL but the read still completes later.
                lock (_gate)
                    if (ReferenceEquals(_active, request))
                        _active = null;
                // Disposed only here, after the read has returned. Retire and Cancel leave the
                // running request undisposed.
                request.Dispose();
            }
        }
    }

    /// <summary>One complete on-demand record read: the snapshot, the record report, and the snapshot again for
    /// the identity proof. Always under <see cref="RecordSlot">the record slot</see>.
    /// <para>On macOS the read runs through <see cref="MacMaterializationPolicy"/>; a refused read surfaces as an
    /// <see cref="IOException"/> with the policy's reason. Elsewhere the read is direct.</para></summary>
    private FileRecordObservation ReadRecord(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The snapshots on either side of the record supply the two identities that OutputRefusal
        // compares.
        var before = _records.ReadSummary(_path, token);
        token.ThrowIfCancellationRequested();
        // On macOS a refusal by the policy becomes an IOException. The pump turns it into a
        // faulted task, not a cancelled one.
        var record = OperatingSystem.IsMacOS()
            ? MacMaterializationPolicy.Run(token, () => _records.Read(_path, token),
                (_, reason) => throw new IOException("The file-system record was not read: " + reason))
            : _records.Read(_path, token);
        token.ThrowIfCancellationRequested();
        var after = _records.ReadSummary(_path, token);
        token.ThrowIfCancellationRequested();
        return new(before, record, after);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _closed = true;
            // Monitor locks are reentrant, so Cancel can take _gate again here. Setting _closed
            // first makes every later Enqueue return null.
            Cancel();
        }
    }

    private sealed class Request : IDisposable
    {
        private readonly CancellationTokenRegistration _cancelResult;

        public Request(FileDetailsTier tier, bool record, CancellationToken token, Action? waiting = null)
        {
            Tier = tier; Waiting = waiting;
            // Continuations run asynchronously, so awaiting callers never run inline on the pump
            // or inside the cancellation callback.
            if (record) RecordResult = new(TaskCreationOptions.RunContinuationsAsynchronously);
            else Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Cancelling the request completes its task as cancelled at once. The caller does not
            // wait for an operating system read that may not be interruptible.
            _cancelResult = Cancel.Token.Register(static state =>
            {
                var request = (Request)state!;
                // OperationCanceledException is the exact type awaited continuations observe. Use the
                // linked token rather than a divergent CancellationToken instance.
                request.Result?.TrySetCanceled(request.Cancel.Token);
                request.RecordResult?.TrySetCanceled(request.Cancel.Token);
            }, this);
        }

        public FileDetailsTier Tier { get; }
        public Action? Waiting { get; }
        public CancellationTokenSource Cancel { get; }
        public TaskCompletionSource<FileDetailsObservation>? Result { get; }
        public TaskCompletionSource<FileRecordObservation>? RecordResult { get; }

        public void Canceled()
        {
            // Usually a no-op, because the registration has already cancelled the task. This
            // covers cancellation that came only from scheduler shutdown.
            Result?.TrySetCanceled(new(true));
            RecordResult?.TrySetCanceled(new(true));
        }

        public void Failed(Exception ex)
        {
            Result?.TrySetException(ex);
            RecordResult?.TrySetException(ex);
        }

        /// <summary>Ends this request without cancelling the volume job already handed to an operating-system call.
        /// The cancellation registration remains until the pump disposes the request after that call returns.</summary>
        public void Retire() => Cancel.Cancel();

        public void Dispose()
        {
            // The registration is removed before its source is disposed, so the callback cannot
            // observe a disposed source.
            _cancelResult.Dispose();
            Cancel.Dispose();
        }
    }
}
