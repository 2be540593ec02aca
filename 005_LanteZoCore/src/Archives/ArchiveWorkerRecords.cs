/*
 * Carries control records of up to 1 MiB over the worker protocol by splitting them into Control
 * frames and reassembling them. Each frame payload starts with a nine-byte prefix: the record
 * kind, then the total length and the fragment's offset as little-endian 32-bit integers. An
 * instance either writes or reads, as chosen at construction, and caps all records it handles at
 * 128 MiB in total. Any failure makes it refuse further use.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Archives;

public sealed class ArchiveWorkerRecords
{
    private const int PrefixBytes = 9;
    private readonly ArchiveWorkerProtocol _protocol;
    private readonly Stream _pipe;
    private readonly bool _writing;
    private bool _failed;
    private long _bytes;
    public ArchiveWorkerRecords(
        ArchiveWorkerProtocol protocol,
        Stream pipe,
        bool control = false)
    {
        _protocol = protocol;
        _pipe = pipe;
        // True makes this a writing instance; false makes it a reading one.
        _writing = control;
    }

    public void Write(ArchiveControlRecord kind, ReadOnlySpan<byte> record)
    {
        try
        {
            if (!_writing || _failed || !Enum.IsDefined(kind) ||
                record.Length is <= 0 or > 1024 * 1024)
                throw Fault();
            Reserve(record.Length);
            int offset = 0;
            // 65,527 plus the prefix is 65,536, the protocol's limit for Control frames. A
            // 150,000-byte record goes out as 65,527, 65,527 and 18,946 bytes at offsets 0, 65,527
            // and 131,054.
            var frame = new byte[Math.Min(record.Length, 65_527) +
                PrefixBytes];
            while (offset < record.Length)
            {
                int fragment = Math.Min(
                    record.Length - offset,
                    frame.Length - PrefixBytes);
                frame[0] = (byte)kind;
                BinaryPrimitives.WriteInt32LittleEndian(
                    frame.AsSpan(1),
                    record.Length);
                BinaryPrimitives.WriteInt32LittleEndian(
                    frame.AsSpan(5),
                    offset);
                record.Slice(offset, fragment).CopyTo(frame.AsSpan(9));
                _protocol.Write(
                    _pipe,
                    ArchiveWorkerMessage.Control,
                    frame.AsSpan(0, PrefixBytes + fragment));
                offset += fragment;
            }
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    public byte[] Read(
        ArchiveControlRecord expected,
        ArchiveWorkerFrame? first = null)
    {
        try
        {
            if (_writing || _failed || !Enum.IsDefined(expected))
                throw Fault();
            // A frame the caller has already read can start the record; later fragments are read
            // from the pipe.
            var frame = first ?? _protocol.Read(_pipe);
            int total = Header(frame, expected, 0, null);
            Reserve(total);
            var result = new byte[total];
            int offset = 0;
            while (true)
            {
                int fragment = frame.Payload.Length - PrefixBytes;
                frame.Payload.AsSpan(PrefixBytes).CopyTo(
                    result.AsSpan(offset));
                offset += fragment;
                // Header ensures each fragment is nonempty and ends at or before total, so this
                // equality ends the loop.
                if (offset == total) return result;
                frame = _protocol.Read(_pipe);
                Header(frame, expected, offset, total);
            }
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    private static int Header(
        ArchiveWorkerFrame frame,
        ArchiveControlRecord expected,
        int offset,
        int? total)
    {
        var payload = frame.Payload.AsSpan();
        if (frame.Kind != ArchiveWorkerMessage.Control ||
            payload.Length is <= 9 or > 64 * 1024 ||
            payload[0] != (byte)expected)
            throw Fault();
        int total0 = BinaryPrimitives.ReadInt32LittleEndian(
            payload[1..]);
        // Each fragment must repeat the first fragment's total and start exactly where the
        // previous one ended, so gaps, overlaps and reordering all fail.
        if (total0 is <= 0 or > 1024 * 1024 ||
            (total.HasValue && total.Value != total0) ||
            BinaryPrimitives.ReadInt32LittleEndian(payload[5..]) != offset ||
            offset > total0 ||
            payload.Length - 9 > total0 - offset)
            throw Fault();
        return total0;
    }

    private void Reserve(int length)
    {
        if (length > 128L * 1024 * 1024 - _bytes)
            throw Fault();
        _bytes += length;
    }

    private static ArchiveWriteException Fault() =>
        new(
            ArchiveWriteReason.ProtocolViolation,
            "The archive worker's bounded record is invalid.");
}
