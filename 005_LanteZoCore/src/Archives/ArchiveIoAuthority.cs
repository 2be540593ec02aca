/*
 * Carries a worker's byte-level IO over a frame protocol. ArchiveProxyStream turns reads, writes
 * and resizes into ArchiveWorkerFrame requests, and ArchiveProxyConnection passes them one at a
 * time through a supplied exchange function. ArchiveIoAuthority answers them against a fixed set
 * of input grants and one writable stage. A read names a grant ID or StageId with an offset and
 * count, and the answer echoes the ID and offset in a 12-byte header before the data; writes and
 * resizes are answered with the stage's new length. Both ends check every field against lengths
 * and caps, and a failure poisons the side that saw it so later calls throw.
 */
using System.Buffers.Binary;
using System.Threading;

namespace LanteZo.Core.Archives;

public sealed record ArchiveInputGrant(int Id, long Length);

/// <summary>Userspace mediator for exact input grants and one fixed-identifier output stage.</summary>
public sealed class ArchiveIoAuthority : IDisposable
{
    /// <summary>
    /// Sentinel ID for the stage. Grant IDs must be nonnegative, so they never collide with it, and
    /// _currentId uses it to mean that no source is open.
    /// </summary>
    public const int StageId = -1;
    /// <summary>
    /// Keeps a Data answer within 65,536 bytes: 12 header bytes plus at most this many data bytes.
    /// </summary>
    public const int MaximumReadBytes = 64 * 1024 - 12;
    private const int MaximumInputGrants = 100_001;
    private const long MaximumSourceIo = 790_290_759_680L;
    private const long MaximumGrantLength = 80L * 1024 * 1024 * 1024;
    private const long MaximumTransientBytes = 144L * 1024 * 1024 * 1024;
    private const long SourceIoSlack = 16L * 1024 * 1024;
    private readonly IReadOnlyDictionary<int, ArchiveInputGrant> _grants;
    private readonly Func<int, Stream> _openSource;
    private readonly ArchiveStageProxy _stage;
    private readonly long _maximumSourceIo;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// _sourceIo counts the bytes charged against _maximumSourceIo, and _sourceOpens counts the
    /// source streams opened; both only grow.
    /// </summary>
    private long _sourceIo;
    private long _sourceOpens;
    private Stream? _current;
    /// <summary>
    /// Set by any failed request or by Dispose; once set, every Handle call throws.
    /// </summary>
    private bool _poisoned;
    private int _currentId = StageId;

    public ArchiveIoAuthority(
        IReadOnlyList<ArchiveInputGrant> grants,
        Func<int, Stream> openSource,
        ArchiveStageProxy stage,
        long maximumSourceIo,
        CancellationToken cancellation = default)
    {
        if (grants.Count > MaximumInputGrants || maximumSourceIo is < 0 or > MaximumSourceIo)
            throw new ArgumentOutOfRangeException(nameof(grants));
        Dictionary<int, ArchiveInputGrant> map = new(grants.Count);
        long total = 0;
        foreach (ArchiveInputGrant grant in grants)
        {
            if (grant.Id < 0 || grant.Length < 0 || grant.Length > MaximumGrantLength || !map.TryAdd(grant.Id, grant))
                throw new ArgumentException("Input grants must have distinct nonnegative IDs and bounded lengths.", nameof(grants));
            // Each length is passed with the running total and MaximumTransientBytes to
            // ArchiveWriteBudget.Reserve before it is added to the total.
            ArchiveWriteBudget.Reserve(total, grant.Length, MaximumTransientBytes);
            total += grant.Length;
        }
        // Ties the IO allowance to the grants: with 1 GiB granted in total, the allowance may be
        // at most 6 GiB plus 16 MiB, and with no grants at most 16 MiB.
        if (maximumSourceIo > 6L * total + SourceIoSlack)
            throw new ArgumentOutOfRangeException(nameof(maximumSourceIo), "The IO allowance must derive from the actual granted input lengths.");
        _grants = map;
        _openSource = openSource;
        _stage = stage;
        _maximumSourceIo = maximumSourceIo;
        _cancellation = cancellation;
    }

    /// <summary>
    /// Answers one worker request. A Read is checked against the grant or current stage length and,
    /// for grants, against the remaining IO allowance before any byte moves. Write and SetLength go
    /// to the stage and are acknowledged with its resulting length. A short read shrinks the answer
    /// instead of failing.
    /// </summary>
    public ArchiveWorkerFrame Handle(ArchiveWorkerFrame request)
    {
        if (_poisoned) throw Fault();
        try
        {
            System.Span<byte> payload = request.Payload;
            switch (request.Kind)
            {
                case ArchiveWorkerMessage.Read:
                    if (payload.Length != 16) throw Fault();
                    int id = BinaryPrimitives.ReadInt32LittleEndian(payload);
                    long offset = BinaryPrimitives.ReadInt64LittleEndian(payload[4..]);
                    int count = BinaryPrimitives.ReadInt32LittleEndian(payload[12..]);
                    if (count is < 0 or > MaximumReadBytes || offset < 0) throw Fault();
                    // An unknown grant ID is a protocol fault, not an empty read.
                    long length = id == StageId ? _stage.Length : _grants.TryGetValue(id, out ArchiveInputGrant? grant) ? grant.Length : throw Fault();
                    // Comparing count with length - offset avoids overflowing offset + count; for
                    // example, length 100 at offset 90 allows a count of at most 10.
                    if (offset > length || count > length - offset || (id != StageId && count > _maximumSourceIo - _sourceIo)) throw Fault();
                    byte[] data = new byte[12 + count];
                    BinaryPrimitives.WriteInt32LittleEndian(data, id);
                    BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(4), offset);
                    // A zero-count read answers with the header alone and touches neither the
                    // stage nor a source, so it costs no allowance and no open.
                    int transferred = count == 0 ? 0 : id == StageId ? _stage.ReadAt(offset, data.AsSpan(12)) : ReadSource(id, offset, count, data);
                    if (transferred != count) Array.Resize(ref data, 12 + transferred);
                    return new(ArchiveWorkerMessage.Data, data);
                case ArchiveWorkerMessage.Write:
                    // The 65,536 cap matches what ArchiveProxyStream sends: 8 offset bytes plus at
                    // most 65,528 data bytes.
                    if (payload.Length is < 8 or > 65536) throw Fault();
                    long writeOffset = BinaryPrimitives.ReadInt64LittleEndian(payload);
                    _stage.WriteAt(writeOffset, payload[8..]);
                    return Ack(_stage.Length);
                case ArchiveWorkerMessage.SetLength:
                    if (payload.Length != 8) throw Fault();
                    _stage.SetLength(BinaryPrimitives.ReadInt64LittleEndian(payload));
                    return Ack(_stage.Length);
                default:
                    throw Fault();
            }
        }
        catch
        {
            _poisoned = true;
            throw;
        }
    }

    /// <summary>
    /// Length acknowledgement made of eight little-endian bytes in a Data frame, which
    /// ArchiveProxyStream.ValidateAck compares with the length it expects.
    /// </summary>
    private static ArchiveWorkerFrame Ack(long length)
    {
        byte[] payload = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(payload, length);
        return new(ArchiveWorkerMessage.Data, payload);
    }

    private static ArchiveWriteException Fault() => new(
        ArchiveWriteReason.ProtocolViolation,
        "The archive worker requested IO outside its granted input or stage.");

    private static ArchiveWriteException Changed() => new(
        ArchiveWriteReason.SourceChanged,
        "A captured archive input changed while it was being read.");

    /// <summary>
    /// Reads grant id into data after its 12-byte header. The open stream is reused while the same
    /// grant is read in turn, and a new one is opened on a switch. The count is charged before
    /// reading. Opens are capped at four per grant plus four per MaximumReadBytes charged so far;
    /// for example, with 2 grants and 65,524 bytes charged, up to 12 opens are allowed.
    /// </summary>
    private int ReadSource(int id, long offset, int count, byte[] data)
    {
        _sourceIo += count;
        if (_currentId != id)
        {
            if (_sourceOpens >= 4L * _grants.Count + 4L * (_sourceIo / MaximumReadBytes)) throw Fault();
            _sourceOpens++;
            // The old stream is dropped and _currentId reset before opening, so a failed open
            // leaves no stale stream marked current.
            _current?.Dispose();
            _current = null;
            _currentId = StageId;
            Stream open = _openSource(id);
            try
            {
                // A stream that cannot read or seek, or whose length differs from the grant, is
                // reported as a changed source and disposed here.
                if (!open.CanRead || !open.CanSeek || open.Length != _grants[id].Length) throw Changed();
                _current = open;
                _currentId = id;
            }
            catch
            {
                open.Dispose();
                throw;
            }
        }
        _current!.Position = offset;
        int total = 0;
        // Loops until count bytes arrive or the stream returns 0; cancellation is checked only
        // between partial reads, so the first read always runs.
        for (int read = -1; total < count && read != 0; total += read)
        {
            if (total != 0) _cancellation.ThrowIfCancellationRequested();
            read = _current.Read(data.AsSpan(12 + total));
        }
        if (total == 0 && count != 0) throw Changed();              // Source identity changed underneath the capture.
        return total;
    }

    /// <summary>
    /// Poisons the authority as well as closing the open source, so a disposed instance refuses
    /// every further request.
    /// </summary>
    public void Dispose()
    {
        _poisoned = true;
        _current?.Dispose();
        _current = null;
    }
}

/// <summary>
/// Serializes exchanges under one lock so that request and answer pairs never interleave. An
/// exception from the exchange, or a Poison call from a stream that saw a bad answer, closes the
/// connection for every stream sharing it.
/// </summary>
public sealed class ArchiveProxyConnection(Func<ArchiveWorkerFrame, ArchiveWorkerFrame> exchange)
{
    private readonly Func<ArchiveWorkerFrame, ArchiveWorkerFrame> _exchange = exchange;
    private readonly object _gate = new();
    private bool _poisoned;

    internal ArchiveWorkerFrame Exchange(ArchiveWorkerFrame request)
    {
        lock (_gate)
        {
            if (_poisoned) throw new ArchiveWriteException(ArchiveWriteReason.ProtocolViolation, "The archive worker connection is closed.");
            try { return _exchange(request); }
            catch { _poisoned = true; throw; }
        }
    }

    internal void Poison()
    {
        lock (_gate) _poisoned = true;
    }
}

/// <summary>
/// Stream view of one grant or of the stage over a connection. A read-only stream has a fixed
/// length equal to its limit; only the stage stream may be writable and grow up to maximumLength.
/// Position and length change only after the authority's answer has passed its checks.
/// </summary>
public sealed class ArchiveProxyStream : Stream
{
    private const long MaximumGrantLength = 80L * 1024 * 1024 * 1024;
    private readonly ArchiveProxyConnection _connection;
    private readonly int _id;
    private readonly long _maximumLength;
    private readonly bool _writable;
    private long _length;
    private long _position;
    private bool _disposed;

    public ArchiveProxyStream(ArchiveProxyConnection connection, int id, long length, long maximumLength, bool writable = false)
    {
        if ((id < 0 && id != ArchiveIoAuthority.StageId) || (writable && id != ArchiveIoAuthority.StageId) || length < 0 || maximumLength < length || maximumLength > MaximumGrantLength || (!writable && maximumLength != length)) throw new ArgumentException("The stream grant is invalid.");
        _connection = connection;
        _id = id;
        _length = length;
        _maximumLength = maximumLength;
        _writable = writable;
    }

    public override bool CanRead => !_disposed;
    public override bool CanSeek => !_disposed;
    public override bool CanWrite => !_disposed && _writable;
    public override long Length { get { Check(); return _length; } }
    public override long Position { get { Check(); return _position; } set => Seek(value, SeekOrigin.Begin); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer)
    {
        Check();
        if (_position >= _length || buffer.Length == 0) return 0;
        // Asks for the least of the buffer size, MaximumReadBytes and the bytes left; for example,
        // length 100, position 90 and a 4,096-byte buffer request 10.
        int requested = (int)Math.Min(Math.Min(buffer.Length, ArchiveIoAuthority.MaximumReadBytes), _length - _position);
        byte[] request = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(request, _id);
        BinaryPrimitives.WriteInt64LittleEndian(request.AsSpan(4), _position);
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(12), requested);
        ArchiveWorkerFrame response = _connection.Exchange(new(ArchiveWorkerMessage.Read, request));
        // The answer must be Data, echo this ID and position, and carry between 1 and the
        // requested number of data bytes; an empty answer is refused because the position is below
        // the length here.
        if (response.Kind != ArchiveWorkerMessage.Data || response.Payload.Length < 12 || response.Payload.Length > 12 + requested ||
            BinaryPrimitives.ReadInt32LittleEndian(response.Payload) != _id || BinaryPrimitives.ReadInt64LittleEndian(response.Payload.AsSpan(4)) != _position || response.Payload.Length == 12) Refuse();
        int read = response.Payload.Length - 12;
        response.Payload.AsSpan(12).CopyTo(buffer);
        _position += read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count) =>
        Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Check();
        if (!_writable) throw new NotSupportedException();
        // The whole buffer is checked against the limit before any chunk is sent, so a write that
        // would pass maximumLength sends nothing.
        if (buffer.Length > _maximumLength - _position) Refuse();
        while (!buffer.IsEmpty)
        {
            const int MaximumWriteBytes = 64 * 1024 - 8;
            // Chunks of 65,528 bytes keep each request within the authority's 65,536-byte Write
            // payload cap.
            int count = Math.Min(buffer.Length, MaximumWriteBytes);
            byte[] request = new byte[8 + count];
            BinaryPrimitives.WriteInt64LittleEndian(request, _position);
            buffer[..count].CopyTo(request.AsSpan(8));
            // The stage must report the larger of the old length and the chunk's end. For example,
            // at length 10, writing 3 bytes at position 4 gives 10, and writing 5 bytes at
            // position 8 gives 13.
            long expectedLength = Math.Max(_length, checked(_position + count));
            ArchiveWorkerFrame response = _connection.Exchange(new(ArchiveWorkerMessage.Write, request));
            ValidateAck(response, expectedLength);
            _position = checked(_position + count);
            _length = expectedLength;
            buffer = buffer[count..];
        }
    }

    public override void SetLength(long value)
    {
        Check();
        if (!_writable) throw new NotSupportedException();
        if (value < 0 || value > _maximumLength) Refuse();
        byte[] request = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(request, value);
        // The stage must report exactly the requested length; afterwards the position is pulled
        // back if it lies past the new end.
        ValidateAck(_connection.Exchange(new(ArchiveWorkerMessage.SetLength, request)), value);
        _length = value;
        if (_position > value) _position = value;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Check();
        long basePosition = origin switch { SeekOrigin.Begin => 0, SeekOrigin.Current => _position, SeekOrigin.End => _length, _ => throw new ArgumentOutOfRangeException(nameof(origin)) };
        // Keeps the result within 0 to maximumLength; a position past the current length is
        // allowed, and Read returns 0 there.
        if (offset < -basePosition || offset > _maximumLength - basePosition) Refuse();
        _position = checked(basePosition + offset);
        return _position;
    }

    private void ValidateAck(ArchiveWorkerFrame response, long expectedLength)
    {
        if (response.Kind != ArchiveWorkerMessage.Data || response.Payload.Length != sizeof(long) ||
            BinaryPrimitives.ReadInt64LittleEndian(response.Payload) != expectedLength) Refuse();
    }

    private void Check()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
    /// <summary>
    /// Poisons the shared connection before throwing, so one bad answer stops every stream on it.
    /// </summary>
    private void Refuse()
    {
        _connection.Poison();
        throw new ArchiveWriteException(ArchiveWriteReason.ProtocolViolation, "The archive proxy received an invalid response or stream offset.");
    }
    /// <summary>
    /// Writes go out at once through Exchange, so there is nothing to flush.
    /// </summary>
    public override void Flush() => Check();
    /// <summary>
    /// Disposal only marks this stream; the connection stays open for other streams.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        base.Dispose(disposing);
    }
}
