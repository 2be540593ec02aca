/*
 * Writes and reads a journal of storage effects as newline-ended, CRC-checked JSON frames, with a
 * SHA-256 digest running over every frame. The writer appends a begin record when it is built.
 * After that it writes, under one lock, an intent and a result for each native call, optional
 * per-root summaries, a totals summary and an end record. Each frame is first replayed into a
 * forked collector and adopted only once the stream write and flush succeed. StorageJournalCall is
 * the receipt that ties an intent to its result and holds its one-shot admission state. The reader
 * replays frames into a fresh collector and checks the outcome against an expected job and prefix
 * digest.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal static partial class StorageTransformJournalReader
{
    /// <summary>
    /// Same as the full overload, without an observer callback.
    /// </summary>
    internal static StorageJournalReadResult Read(
        Stream input,
        Guid expectedJob = default,
        long? prefixLength = null,
        string? prefixDigest = null,
        CancellationToken ct = default) =>
        Read(input, expectedJob, prefixLength, prefixDigest, ct, null);

    /// <summary>
    /// Reads the framed records of a storage journal, at most its first <paramref name="prefixLength"/> bytes
    /// when given, and never more than the journal limit. A torn, oversized or unchecked frame damages the
    /// collector and ends the reading; <paramref name="observe"/> sees the collector after each record.
    /// </summary>
    internal static StorageJournalReadResult Read(
        Stream input,
        Guid expectedJob = default,
        long? prefixLength = null,
        string? prefixDigest = null,
        CancellationToken cancellation = default,
        Action<StorageTransformJournalCollector>? observe = null)
    {
        // The digest covers every frame consumed, including one that fails to decode, so it
        // matches the writer's Prefix digest over the same bytes.
        var state = new JournalReadState
        {
            digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
            collector = new StorageTransformJournalCollector(),
            expectedJob = expectedJob,
            prefixDigest = prefixDigest,
        };
        try
        {
            var frame = new MemoryStream();
            int next;
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                // Once exactly prefixLength bytes are consumed, reading stops before any later
                // frame.
                if (prefixLength is { } end && state.bytes >= end) break;
                frame.SetLength(0);
                // A frame ends at a newline byte or once it grows past 262144 bytes, so one
                // oversized line yields a 262145-byte frame that Decode rejects, faulting the
                // collector.
                while ((next = input.ReadByte()) >= 0)
                {
                    frame.WriteByte((byte)next);
                    if (next == 10 || frame.Length > 262144) break;
                }
                // Zero bytes read means the stream ended cleanly on a frame boundary.
                if (frame.Length == 0) break;
                var bytes = frame.ToArray();
                // Hitting the journal byte limit is reported through LimitReached rather than as
                // damage.
                if (state.bytes + bytes.Length > StorageJournalPolicy.JournalBytes)
                {
                    state.limit = true;
                    break;
                }
                if (prefixLength is { } limit && state.bytes + bytes.Length > limit)
                {
                    // A prefix must end on a frame boundary.
                    state.collector.Fault();
                    break;
                }
                try
                {
                    // Decode checks framing and checksum before parsing; a bad frame faults the
                    // collector instead of throwing.
                    using var document = StorageTransformJournalWriter.Decode(bytes);
                    state.collector.Read(document.RootElement);
                }
                catch (Exception ex) when (ex is InvalidDataException or JsonException)
                {
                    state.collector.Fault();
                }
                state.digest.AppendData(bytes);
                state.bytes += bytes.Length;
                observe?.Invoke(state.collector);
                // next < 0 means the stream ended without a newline. That last frame was still
                // decoded and, lacking its newline, faulted the collector.
                if (state.collector.Damaged || next < 0) break;
            }
            // A requested prefix that is not reached exactly, for example a stream shorter than
            // prefixLength, is damage.
            if (prefixLength is { } expected && state.bytes != expected) state.collector.Fault();
            return Finish(ref state);
        }
        finally
        {
            state.digest.Dispose();
        }
    }

    private static StorageJournalReadResult Finish(ref StorageTransformJournalReader.JournalReadState state)
    {
        // Convert.ToHexString yields uppercase hex, and the ordinal comparison below means a
        // prefix digest must be given in the same case.
        var digest = Convert.ToHexString(state.digest.GetCurrentHash());
        // The job falls back to the expected one when no header record was read.
        var job = state.collector.Header?.JobId ?? state.expectedJob;
        // With a nonempty expected job, a missing header also counts as a mismatch, since null
        // never equals a Guid.
        if ((state.expectedJob != Guid.Empty
            && state.collector.Header?.JobId != state.expectedJob) ||
            (state.prefixDigest is not null
            && !digest.Equals(state.prefixDigest, StringComparison.Ordinal)))
            state.collector.Fault();

        return new StorageJournalReadResult(
            state.collector,
            new StorageJournalPrefix(
                job,
                state.collector.Sequence,
                state.bytes,
                digest),
            state.bytes,
            state.limit);
    }

    /// <summary>
    /// Holds the reader's running state in one value, which Finish takes by ref so it reads the
    /// same digest and counters the loop built.
    /// </summary>
    private struct JournalReadState
    {
        public IncrementalHash digest;
        public StorageTransformJournalCollector collector;
        public Guid expectedJob;
        public string? prefixDigest;
        public long bytes;
        public bool limit;
    }
}

/// <summary>Append-only storage journal with fsynced effect-to-outcome order.</summary>
internal sealed class StorageTransformJournalWriter : IDisposable
{
    private readonly object _lock = new();
    private readonly Stream _stream;
    private readonly Action _flush;
    private readonly StorageJournalHeader _header;
    private readonly long _byteLimit;
    private readonly int _recordLimit;
    private long _bytes;
    private long _sequence;
    private long _call;
    /// <summary>
    /// Bytes and records still held back for root summaries, 65536 bytes and one record per root,
    /// so intents cannot use up their room.
    /// </summary>
    private long _remainingRootBytes;
    private int _remainingRootRecords;
    /// <summary>
    /// True from an intent's append until its result is written; it lets only one call be open at a
    /// time.
    /// </summary>
    private bool _callReserved;
    private volatile bool _faulted;
    private volatile bool _disposed;
    /// <summary>
    /// Volatile so readers see a collector swapped in by Append; it is only replaced under _lock.
    /// </summary>
    private volatile StorageTransformJournalCollector _collector = new();
    /// <summary>
    /// Written with Volatile.Write after each append so Prefix can be read without the lock.
    /// </summary>
    private StorageJournalPrefix _prefix;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    internal StorageTransformJournalCollector Collector => _collector;
    internal StorageJournalHeader Header => _header;
    internal bool IsFaulted => _faulted || _disposed;
    /// <summary>Stable record prefix; never contended by an unbounded response.</summary>
    internal StorageJournalPrefix Prefix =>
        Volatile.Read(ref _prefix);
    /// <summary>
    /// Reports true when the writer faulted, the collector cannot finish, or the summary shows
    /// review pending or a persistence fault.
    /// </summary>
    internal bool NeedsRecovery
    {
        get
        {
            lock (_lock)
            {
                var summary = _collector.Summary;
                return _faulted
                    || !_collector.CanFinish
                    || summary is { ReviewPending: true }
                    || summary is { PersistenceFault: true };
            }
        }
    }

    internal StorageTransformJournalWriter(
        Stream stream, Action flush, StorageJournalHeader header,
        long byteLimit = 67108864L,
        int recordLimit = 131072)
    {
        StorageTransformJournalCollector.ValidateHeader(header);
        _stream = stream;
        _flush = flush;
        _header = header;
        _byteLimit = byteLimit;
        _recordLimit = recordLimit;
        _remainingRootRecords = header.Roots.Length;
        _remainingRootBytes = header.Roots.Length * 65536L;
        var beginRecord = EncodeRecord("storage-begin", 1L, header.JobId, header);
        // The limits must fit the begin record, a 64 KiB slot per root and 1 MiB more, and at
        // least roots + 5 records. With 3 roots that is 196608 bytes plus 1 MiB plus the begin
        // record, and 8 records.
        if (byteLimit < beginRecord.Length + _remainingRootBytes
            + 1048576L
            || recordLimit < 4
                + _remainingRootRecords + 1)
            throw new IOException("The storage journal cannot reserve its fixed summary and closure capacity.");
        Append(beginRecord, "storage-begin");
    }

    /// <summary>Appends a call-local effect record before exactly one native attempt is admitted.</summary>
    internal StorageJournalCall FlushIntent(
        int sourceIndex, string path, StorageObservation before,
        StorageEfsRecoveryApproval? recovery = null)
    {
        lock (_lock)
        {
            RequireWritable();
            // Refuses a new intent while a call is reserved, the collector has a pending or
            // uncertain effect, or a summary is already written.
            if (_callReserved || _collector.Pending is not null
                || _collector.Summary is not null || _collector.EffectUncertain)
                throw new InvalidOperationException(
                    "One resolved storage call must settle before another intent.");
            // When the header requires EFS evidence, a matching recovery approval is mandatory;
            // otherwise no approval may be passed.
            if (_header.RequiresEfsRecoveryEvidence
                ? recovery is null || !recovery.Matches(
                    _header.EfsConsent,
                    recovery.InvokerSid)
                : recovery is not null)
                throw new ArgumentException(
                    "The encryption intent requires its own reviewed EFS recovery key evidence.",
                    nameof(recovery));
            var desired = StorageJournalPolicy.Desired(_header.Action);
            var intent = new StorageJournalIntent(checked(_call + 1), sourceIndex, path,
                before.Identity, before, desired)
            {
                EfsConsentId = _header.EfsConsent?.ConsentId,
                EfsReviewedKey = recovery?.Evidence
            };
            // Keeps 2 MiB and 8 records free beyond the root reservations for results, summary and
            // end. With default limits and 3 roots, intents stop once _bytes exceeds 64815104 or
            // _sequence exceeds 131061.
            if (_bytes > _byteLimit - _remainingRootBytes
                - 1048576L
                - 1048576L
                || _sequence > _recordLimit - _remainingRootRecords
                    - 4 - 4)
                throw new StorageJournalLimitException();
            var record = EncodeRecord("storage-intent", _sequence + 1, _header.JobId, intent);
            // Reserved before the append so that a failed write leaves the writer faulted with the
            // call still open.
            _callReserved = true;
            try
            {
                Append(record, "storage-intent");
                _call = intent.Call;
                return new StorageJournalCall(this, _header.JobId, intent);
            }
            catch
            {
                Fault(); throw;
            }
        }
    }

    internal void FlushResult(StorageJournalCall call, StorageMutationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A result that claims a native attempt is accepted only if the receipt was admitted
        // through TryAdmit.
        if (result.NativeCallAttempted && !call.IsAdmitted)
            throw new InvalidOperationException(
                "A native result requires this call's one-shot admission.");
        // A non-attempted result is recorded with the StateChanged reason; an attempted one
        // carries no reason.
        Complete(call, new StorageJournalOutcome(call.Intent.Call,
            result.NativeCallAttempted
                ? StorageCallDisposition.Attempted
                : StorageCallDisposition.NotAttempted,
            result.NativeCallAttempted ? null : StorageNoCallReason.StateChanged,
            result));
    }

    internal void FlushNotAttempted(StorageJournalCall call, StorageNoCallReason reason) =>
        Complete(call, new StorageJournalOutcome(call.Intent.Call,
            StorageCallDisposition.NotAttempted, reason, null));

    /// <summary>
    /// Shared by both outcome paths: the receipt must still be live, and the reservation is
    /// released only after the result frame is durable.
    /// </summary>
    private void Complete(StorageJournalCall call, StorageJournalOutcome result)
    {
        lock (_lock)
        {
            RequireWritable();
            RequireCall(call);
            byte[] record;
            try
            {
                record = EncodeRecord("storage-result", _sequence + 1,
                    _header.JobId, result);
            }
            catch { Fault(); throw; }
            try { Append(record, "storage-result"); } catch { Fault(); throw; }
            call.MarkSettled();
            _callReserved = false;
        }
    }

    internal void RootSummary(StorageJournalRootSummary summary)
    {
        lock (_lock)
        {
            RequireWritable();
            // Root summaries cannot interleave with an open call, and the count is capped at the
            // number of header roots.
            if (_callReserved || _remainingRootRecords <= 0)
                throw new InvalidOperationException(
                    "The storage root summary cannot be written now.");
            var record = EncodeRecord("storage-root", _sequence + 1, _header.JobId, summary);
            // Each root record must fit the 64 KiB slot that was reserved for it.
            if (record.Length > 65536)
                throw new IOException("The storage root summary exceeds its fixed slot.");
            Append(record, "storage-root");
            _remainingRootRecords--;
            _remainingRootBytes -= 65536L;
        }
    }

    /// <summary>Writes the exact totals, then the terminal record when the journal can finish.</summary>
    internal void Finish(StorageResultSnapshot result)
    {
        lock (_lock)
        {
            RequireWritable();
            // The totals must describe this journal's action, scope and review revision, and no
            // call may be open.
            if (_callReserved || result.Action != _header.Action
                || result.Scope != _header.Scope
                || result.ReviewRevision != _header.ReviewRevision)
                throw new IOException("Unresolved storage effects cannot receive a terminal record.");
            var summary = new StorageJournalSummary(StorageJournalCounts.From(result.Counts),
                result.Roots, result.Reasons, result.Discovery, result.Canceled,
                result.PersistenceFault, result.ReviewPending, result.ExecutionRefused)
            {
                Examples = result.Examples,
                OmittedExamples = result.OmittedExamples,
                AmbiguousDuplicates = result.AmbiguousDuplicates,
                ObservationCounts = result.ObservationCounts
            };
            Append(EncodeRecord("storage-summary", _sequence + 1,
                _header.JobId, summary), "storage-summary");
            // The summary is always kept, but the end record is written only when the collector
            // can finish and no persistence fault or pending review remains.
            if (!_collector.CanFinish || result.PersistenceFault || result.ReviewPending)
                return;
            Append(EncodeRecord("storage-end", _sequence + 1, _header.JobId,
                new StorageJournalTerminal(result.FinalState())), "storage-end");
        }
    }

    /// <summary>
    /// Marks the writer and its collector broken, so every later RequireWritable throws.
    /// </summary>
    internal void Fault()
    {
        lock (_lock)
        {
            _faulted = true;
            _collector.Fault();
        }
    }

    internal static byte[] Encode<T>(string type, long sequence, Guid job, T data,
        int version = 1)
    {
        // The payload is serialized to a JsonElement first, so the envelope carries it as raw
        // JSON.
        var envelope = new StorageTransformJournalCollector.StorageEnvelope(type, version,
            sequence, job, JsonSerializer.SerializeToElement(data,
            StorageTransformJournalCollector.Json));
        using var payload = new BoundedRecord();
        JsonSerializer.Serialize(payload, envelope,
            StorageTransformJournalCollector.Json);
        var bytes = payload.ToArray();
        // The frame is 8 lowercase hex CRC-32 digits, a space, the JSON and a newline. A 100-byte
        // JSON body gives a 110-byte frame with the JSON at bytes 9 to 108 and the newline at byte
        // 109.
        var checksum = Crc32.HashToUInt32(bytes).ToString("x8");
        var frame = new byte[bytes.Length + 10];
        Encoding.ASCII.GetBytes(checksum, frame.AsSpan(0, 8));
        frame[8] = 32;
        bytes.CopyTo(frame, 9);
        frame[^1] = 10;
        return frame;
    }

    internal static JsonDocument Decode(ReadOnlyMemory<byte> record)
    {
        var value = record.Span;
        // Frames shorter than 12 bytes (a payload under 2 bytes) or longer than 262144 bytes are
        // rejected. The CRC covers only the bytes between the space and the newline.
        if (value.Length is < 12 or > 262144
            || value[^1] != 10 || value[8] != 32
            || !uint.TryParse(Encoding.ASCII.GetString(value[..8]), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var expected) || Crc32.HashToUInt32(value[9..^1]) != expected)
            throw new InvalidDataException(
                "The storage record is torn, oversized or has an invalid checksum.");
        // Parsing is limited to nesting depth 32.
        return JsonDocument.Parse(record[9..^1], new JsonDocumentOptions
        {
            MaxDepth = 32
        });
    }

    private byte[] EncodeRecord<T>(string type, long sequence, Guid job, T data) =>
        Encode(type, sequence, job, data, StorageJournalPolicy.VersionFor(_header));

    private void RequireWritable()
    {
        // Writing also stops once the collector is damaged or has read an end record.
        if (_disposed || _faulted || _collector.Damaged || _collector.Ended)
            throw new IOException(
                "The storage writer is faulted or already closed; retain its evidence.");
    }

    private void RequireCall(StorageJournalCall call)
    {
        // The receipt must come from this writer and job and be unsettled, and its call must be
        // the collector's pending one.
        if (!ReferenceEquals(call.Writer, this) || call.JobId != _header.JobId
            || call.IsSettled || !_callReserved
            || _collector.Pending?.Call != call.Intent.Call)
            throw new InvalidOperationException(
                "This storage call receipt is stale or belongs to another writer.");
    }

    private void Append(byte[] bytes, string type)
    {
        // The comparison is written as _bytes > limit − length so the sum cannot overflow.
        if (_bytes > _byteLimit - bytes.Length || _sequence + 1 > _recordLimit)
            throw new StorageJournalLimitException();
        // Each frame is checked against a fork of the collector first, so an out-of-protocol
        // record is refused before anything reaches the stream.
        using var document = Decode(bytes);
        var candidate = _collector.Fork();
        candidate.Read(document.RootElement);
        if (candidate.Damaged)
        {
            Fault();
            throw new IOException("The storage record violates the collector protocol: " + type);
        }
        // An intent's fork is adopted before the write, so a failed write still leaves that intent
        // pending in the collector that Fault then damages.
        if (type == "storage-intent")
            _collector = candidate;
        try
        {
            _stream.Write(bytes);
            _flush();
            // Other record types change the collector, hash, counters and published prefix only
            // after the write and flush succeed.
            _collector = candidate;
            _hash.AppendData(bytes);
            _bytes += bytes.Length;
            _sequence++;
            Volatile.Write(ref _prefix, new StorageJournalPrefix(
                _header.JobId, _sequence, _bytes,
                Convert.ToHexString(_hash.GetCurrentHash())));
        }
        catch { Fault(); throw; }
    }

    /// <summary>
    /// Dispose is idempotent and disposes only the hash; the stream is not disposed here.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _hash.Dispose();
        }
    }

    /// <summary>
    /// Write-only buffer that rejects any write taking the JSON past 262134 bytes, so the framed
    /// record stays within Decode's 262144-byte bound.
    /// </summary>
    private sealed class BoundedRecord : Stream
    {
        private readonly MemoryStream _memory = new();
        internal byte[] ToArray() => _memory.ToArray();
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Written as a subtraction to avoid overflow. With 262100 bytes buffered, a 40-byte
            // write passes and a 41-byte write throws.
            if (Length > 262144 - 10 - buffer.Length)
                throw new IOException(
                    "The exact storage record exceeds 256 KiB; no path or identity was truncated.");
            _memory.Write(buffer);
        }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _memory.Length;
        public override long Position { get => _memory.Position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) _memory.Dispose();
            base.Dispose(disposing);
        }
    }
}

/// <summary>One call admission issued by the storage journal writer.</summary>
internal sealed class StorageJournalCall
{
    private StorageTransformJournalWriter _writer;
    private Guid _jobId;
    private StorageJournalIntent _intent;
    /// <summary>
    /// 0 means issued, 1 admitted, 2 settled and 3 denied. TryAdmit and TryDeny both succeed only
    /// from 0, so at most one of them ever wins.
    /// </summary>
    private int _state;
    public StorageJournalCall(StorageTransformJournalWriter writer, Guid jobId,
        StorageJournalIntent intent) => (_writer, _jobId, _intent) = (writer, jobId, intent);
    internal StorageTransformJournalWriter Writer => _writer;
    internal Guid JobId => _jobId;
    internal StorageJournalIntent Intent => _intent;
    internal bool IsSettled => Volatile.Read(ref _state) == 2;
    internal bool IsAdmitted => Volatile.Read(ref _state) == 1;
    internal bool TryAdmit() => Interlocked.CompareExchange(ref _state, 1, 0) == 0;
    internal bool TryDeny() => Interlocked.CompareExchange(ref _state, 3, 0) == 0;
    /// <summary>
    /// Settling overwrites any earlier state.
    /// </summary>
    internal void MarkSettled() { Interlocked.Exchange(ref _state, 2); }
}

/// <summary>
/// Raised when appending would break the byte or record limits or the reserved closing capacity.
/// </summary>
internal sealed class StorageJournalLimitException : IOException
{
    public StorageJournalLimitException()
        : base("The storage recovery-record limit was reached; select smaller scopes.") { }
}
