/*
 * Checks origin evidence in one forward pass. Take bounds and hashes every byte, including the
 * header, and counts the bytes in read. ReadNext parses records that must arrive with ascending
 * indexes. Once scope.Sources records have been read, Finish checks the total length, that the
 * stream has ended and the SHA-256 digest, and only then sets IsComplete and VerifiedInfo. After
 * any failure, every later call throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>
/// Reads origin evidence written by ArchiveOriginEvidenceWriter for exactly the expected scope,
/// length and digest. After the last declared record ReadNext checks the end of the stream and the
/// digest; only then is the reader complete. The stream is not disposed here.
/// </summary>
public sealed class ArchiveOriginEvidenceReader : IDisposable
{
    private readonly Stream input;
    private readonly ArchiveOriginEvidenceInfo expected;
    private readonly ArchiveOriginEvidenceScope scope;
    private readonly CancellationToken ct;
    /// <summary>
    /// Covers every byte taken, header included, so the final digest is the digest of the whole
    /// stream.
    /// </summary>
    private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    /// <summary>
    /// Bytes consumed so far; Take never lets this go past expected.Length.
    /// </summary>
    private long read;
    private int index;
    private bool failed, disposed;

    public bool IsComplete { get; private set; }
    /// <summary>The length and digest actually read, set once the reader is complete.</summary>
    public ArchiveOriginEvidenceInfo? VerifiedInfo { get; private set; }

    public ArchiveOriginEvidenceReader(Stream ownedInput, ArchiveOriginEvidenceInfo expected,
        ArchiveOriginEvidenceScope scope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ownedInput);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(scope);
        input = ownedInput;
        this.expected = expected;
        this.scope = scope;
        ct = cancellationToken;
        try
        {
            // A seekable stream must start at position 0 with exactly the expected length; a
            // stream that cannot seek is held to that length by Take and Finish.
            if (!input.CanRead || input.CanSeek && (input.Position != 0 || input.Length != expected.Length))
                throw ArchiveOriginEvidenceWriter.Invalid();
            // The header is rebuilt from the scope, so evidence written for any other scope fails
            // the comparison.
            byte[] header = ArchiveOriginEvidenceWriter.Header(scope);
            var actual = new byte[header.Length];
            Take(actual);
            // The header must be the scope's own header byte for byte.
            if (!actual.AsSpan().SequenceEqual(header)) throw ArchiveOriginEvidenceWriter.Invalid();
        }
        catch { failed = true; hash.Dispose(); throw; }
    }

    /// <summary>Returns the next record, or null after the last one once the whole evidence is verified.</summary>
    public ArchiveOriginEvidenceRecord? ReadNext()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Once a read has failed the stream position is unknown, so every later call throws
        // instead of reading on.
        if (failed) throw ArchiveOriginEvidenceWriter.Invalid();
        if (IsComplete) return null;
        try
        {
            if (index == scope.Sources)
            {
                Finish();
                return null;
            }
            Span<byte> prefix = stackalloc byte[4];
            Take(prefix);
            int body = BinaryPrimitives.ReadInt32LittleEndian(prefix);
            // The lower bound leaves room for at least one identity byte, and the upper bound caps
            // the allocation below before any record bytes are read.
            if (body < ArchiveOriginEvidenceWriter.RecordFixedBytes + 1
                || body > ArchiveOriginEvidenceWriter.RecordFixedBytes + 4096 * 4 + ArchiveOriginEvidenceWriter.MaximumOriginBytes)
                throw ArchiveOriginEvidenceWriter.Invalid();
            var bytes = new byte[body];
            Take(bytes);
            var span = bytes.AsSpan();
            // Record layout: index at 0, kind at 4, identity length at 5, identity from 9, then
            // the length, the 32-byte SHA-256, format, state and failure bytes at 40–42, value
            // length at 43 and the value from 47.
            int identityLength = BinaryPrimitives.ReadInt32LittleEndian(span[5..]);
            // The stored index must equal the record's position, so records that are reordered or
            // skipped fail.
            if (BinaryPrimitives.ReadInt32LittleEndian(span) != index || identityLength <= 0
                || identityLength > body - ArchiveOriginEvidenceWriter.RecordFixedBytes)
                throw ArchiveOriginEvidenceWriter.Invalid();
            var kind = (ArchiveOriginSourceKind)span[4];
            string identity = ArchiveWritePolicy.Utf8.GetString(span.Slice(9, identityLength));
            // If fewer than 47 bytes follow the identity, the fixed reads below throw
            // ArgumentOutOfRangeException, which the catch turns into a NeedsReview error.
            var rest = span[(9 + identityLength)..];
            long length = BinaryPrimitives.ReadInt64LittleEndian(rest);
            string sha256 = Convert.ToHexString(rest.Slice(8, 32));
            var format = (ArchiveOriginFormat)rest[40];
            var state = (ArchiveOriginState)rest[41];
            var failure = (ArchiveOriginFailure)rest[42];
            int valueLength = BinaryPrimitives.ReadInt32LittleEndian(rest[43..]);
            // The value must fill the rest exactly: with 50 bytes after the identity, the value
            // length must be 3.
            if (valueLength < 0 || valueLength != rest.Length - 47) throw ArchiveOriginEvidenceWriter.Invalid();
            var value = rest[47..];
            // State and failure must agree: Present and Absent require no failure, Absent and
            // Unavailable require an empty value, and any other combination is refused.
            ArchiveOriginSnapshot origin = state switch
            {
                ArchiveOriginState.Present when failure == ArchiveOriginFailure.None
                    => ArchiveOriginSnapshot.Present(format, value),
                ArchiveOriginState.Absent when failure == ArchiveOriginFailure.None && valueLength == 0
                    => ArchiveOriginSnapshot.Absent(format),
                ArchiveOriginState.Unavailable when failure != ArchiveOriginFailure.None && valueLength == 0
                    => ArchiveOriginSnapshot.Unavailable(format, failure),
                _ => throw ArchiveOriginEvidenceWriter.Invalid(),
            };
            var record = new ArchiveOriginEvidenceRecord(kind, new ArchiveObjectVersion(identity, length, sha256), origin);
            index++;
            return record;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failed = true;
            // An ArchiveWriteException passes through as it is; any other error, including a
            // FormatException from bad hex in Finish, is wrapped as NeedsReview.
            if (exception is ArchiveWriteException) throw;
            throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                "The archive origin evidence is incomplete, changed or unsupported; keep the transaction for review.", exception);
        }
    }

    private void Finish()
    {
        // Nothing may follow the last record, and the digest must be the expected one.
        if (read != expected.Length || input.ReadByte() != -1) throw ArchiveOriginEvidenceWriter.Invalid();
        byte[] digest = hash.GetHashAndReset();
        // The expected hex is decoded here, so a malformed expected digest fails through the
        // ReadNext catch.
        if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(expected.Sha256)))
            throw ArchiveOriginEvidenceWriter.Invalid();
        // Cancellation is checked before the reader is marked complete, so a cancelled reader
        // never reports IsComplete.
        ct.ThrowIfCancellationRequested();
        VerifiedInfo = new ArchiveOriginEvidenceInfo(read, Convert.ToHexString(digest));
        IsComplete = true;
    }

    private void Take(Span<byte> bytes)
    {
        ct.ThrowIfCancellationRequested();
        // The bound is checked before reading, so the reader never consumes more bytes than the
        // expected length allows.
        if (bytes.Length > expected.Length - read) throw ArchiveOriginEvidenceWriter.Invalid();
        try { input.ReadExactly(bytes); }
        catch (EndOfStreamException) { throw ArchiveOriginEvidenceWriter.Invalid(); }
        hash.AppendData(bytes);
        read += bytes.Length;
    }

    public void Dispose()
    {
        // Dispose can be called more than once; it releases only the hash and never the input
        // stream.
        if (disposed) return;
        disposed = true;
        hash.Dispose();
    }
}
