using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisScratchArena
{
    private const int NonceBytes = 12, GcmTagBytes = 16;

    /// <summary>
    /// Encrypts one record and appends it at the committed end. The frame is a 16-byte header
    /// (format, length, offset), the AES-GCM ciphertext, and a 32-byte trailer holding the GCM tag
    /// followed by zeros. The header is authenticated with the record, and the nonce is the
    /// record's offset, which no other record of this arena's key can share.
    /// </summary>
    internal AnalysisScratchRecord Append(ReadOnlySpan<byte> data, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ownerClosed, this);
            if (_failed) throw new IOException("The private scratch arena failed earlier. Keep the partial result.");
            cancellation.ThrowIfCancellationRequested();
            if (data.Length > int.MaxValue - RecordOverheadBytes) throw new ArgumentOutOfRangeException(nameof(data));
            long offset = _end, size = HeaderBytes + (long)data.Length + TagBytes, end = checked(offset + size);
            if (end > _limit || !_budget.TryReserve(size)) throw new AnalysisScratchLimitException(AnalysisScratchLimit.Total);
            _reserved += size;
            var frame = new byte[size];
            WriteHeader(frame.AsSpan(0, HeaderBytes), data.Length, offset);
            Span<byte> nonce = stackalloc byte[NonceBytes];
            Nonce(nonce, offset);
            using (var gcm = new AesGcm(_key, GcmTagBytes))
                gcm.Encrypt(nonce, data, frame.AsSpan(HeaderBytes, data.Length), frame.AsSpan(HeaderBytes + data.Length, GcmTagBytes), frame.AsSpan(0, HeaderBytes));
            try { Write(frame, offset, cancellation); }
            catch { _failed = true; throw; }
            _end = end;
            return new AnalysisScratchRecord(offset, data.Length);
        }
    }

    /// <summary>
    /// Reads and authenticates one record that ends within <paramref name="end"/>. A frame whose
    /// header, trailer or tag does not match is invalid data, never silently returned.
    /// </summary>
    private byte[] ReadCore(long end, AnalysisScratchRecord record, CancellationToken cancellation)
    {
        if (record.Offset < 0 || record.Length < 0 || record.Length > int.MaxValue - RecordOverheadBytes || RecordEnd(record) > end)
            throw new InvalidDataException("The private scratch record lies outside its committed extent.");
        var frame = new byte[HeaderBytes + record.Length + TagBytes];
        ReadExactly(frame, record.Offset, cancellation);
        Span<byte> expected = stackalloc byte[HeaderBytes];
        WriteHeader(expected, record.Length, record.Offset);
        if (!frame.AsSpan(0, HeaderBytes).SequenceEqual(expected) ||
            frame.AsSpan(HeaderBytes + record.Length + GcmTagBytes, TagBytes - GcmTagBytes).IndexOfAnyExcept((byte)0) >= 0)
            throw new InvalidDataException("The private scratch record framing is invalid.");
        var plain = new byte[record.Length];
        Span<byte> nonce = stackalloc byte[NonceBytes];
        Nonce(nonce, record.Offset);
        try
        {
            using var gcm = new AesGcm(_key, GcmTagBytes);
            gcm.Decrypt(nonce, frame.AsSpan(HeaderBytes, record.Length), frame.AsSpan(HeaderBytes + record.Length, GcmTagBytes), plain, frame.AsSpan(0, HeaderBytes));
        }
        catch (AuthenticationTagMismatchException error)
        {
            throw new InvalidDataException("The private scratch record failed authentication.", error);
        }
        return plain;
    }

    private static void WriteHeader(Span<byte> header, int length, long offset)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(header, Format);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], length);
        BinaryPrimitives.WriteInt64LittleEndian(header[8..], offset);
    }

    private static void Nonce(Span<byte> nonce, long offset)
    {
        nonce.Clear();
        BinaryPrimitives.WriteInt64LittleEndian(nonce, offset);
    }
}
