using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>
/// Writes the origin evidence of one transaction: a 36-byte header (magic, version, operation,
/// nonce, source count, profile image length, reserved zero) and the profile image, then one
/// length-prefixed record per source, in order. Each record carries its index, kind, object
/// version and the exact origin observation. The stream is not disposed here.
/// </summary>
public sealed class ArchiveOriginEvidenceWriter : IDisposable
{
    internal static ReadOnlySpan<byte> Magic => "FCAO"u8;
    internal const ushort Version = 1;
    internal const int HeaderBytes = 36;
    /// <summary>Index, kind, identity length, length, SHA-256, format, state, failure and value length.</summary>
    internal const int RecordFixedBytes = 56;
    internal const int MaximumOriginBytes = 65_536;
    private const long MaximumEvidenceBytes = 128L * 1024 * 1024;

    private readonly Stream output;
    private readonly CancellationToken ct;
    private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long written;
    private int appended;
    private bool failed, completed, disposed;

    public ArchiveOriginEvidenceScope Scope { get; }

    public ArchiveOriginEvidenceWriter(Stream ownedOutput, ArchiveOriginEvidenceScope scope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ownedOutput);
        ArgumentNullException.ThrowIfNull(scope);
        if (!ownedOutput.CanWrite) throw Invalid();
        output = ownedOutput;
        Scope = scope;
        ct = cancellationToken;
        try { Put(Header(scope)); }
        catch { failed = true; hash.Dispose(); throw; }
    }

    /// <summary>Appends the next source's record; more records than the scope declares are refused.</summary>
    public void Append(ArchiveOriginEvidenceRecord record)
    {
        Live();
        try
        {
            ArgumentNullException.ThrowIfNull(record);
            if (appended == Scope.Sources) throw Invalid();
            Put(Encode(record, appended));
            appended++;
        }
        catch { failed = true; throw; }
    }

    /// <summary>Finishes the evidence once every declared record was written and returns its exact length and digest.</summary>
    public ArchiveOriginEvidenceInfo Complete()
    {
        Live();
        try
        {
            if (appended != Scope.Sources) throw Invalid();
            output.Flush();
            completed = true;
            return new ArchiveOriginEvidenceInfo(written, Convert.ToHexString(hash.GetHashAndReset()));
        }
        catch { failed = true; throw; }
    }

    /// <summary>The exact length the evidence for these records takes; the records must fit the scope.</summary>
    internal static long EncodedLength(ArchiveOriginEvidenceScope scope, IReadOnlyList<ArchiveOriginEvidenceRecord> records,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(records);
        if (records.Count != scope.Sources) throw Invalid();
        long total = Header(scope).Length;
        for (var index = 0; index < records.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            total = checked(total + Encode(records[index] ?? throw Invalid(), index).Length);
            if (total > MaximumEvidenceBytes) throw ArchiveWriteBudget.Limit();
        }
        return total;
    }

    internal static ArchiveWriteException Invalid() => new(ArchiveWriteReason.NeedsReview,
        "The archive origin evidence is incomplete, changed or unsupported; keep the transaction for review.");

    internal static byte[] Header(ArchiveOriginEvidenceScope scope)
    {
        Span<byte> image = stackalloc byte[ArchiveWriteProfileEncoding.MaximumBytes];
        int imageLength = ArchiveWriteProfileEncoding.Write(scope.Profile, image);
        var header = new byte[HeaderBytes + imageLength];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), (ushort)scope.Operation);
        scope.Nonce.TryWriteBytes(header.AsSpan(8, 16));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), scope.Sources);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), imageLength);
        // Bytes 32 to 35 are reserved and stay zero.
        image[..imageLength].CopyTo(header.AsSpan(HeaderBytes));
        return header;
    }

    private static byte[] Encode(ArchiveOriginEvidenceRecord record, int index)
    {
        byte[] identity = ArchiveWritePolicy.Utf8.GetBytes(record.Source.Identity);
        var origin = record.Origin;
        byte[] value = origin.Bytes;
        if (value.Length > MaximumOriginBytes) throw ArchiveWriteBudget.Limit();
        int body = checked(RecordFixedBytes + identity.Length + value.Length);
        var bytes = new byte[4 + body];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, body);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], index);
        span[8] = (byte)record.Kind;
        BinaryPrimitives.WriteInt32LittleEndian(span[9..], identity.Length);
        identity.CopyTo(span[13..]);
        var rest = span[(13 + identity.Length)..];
        BinaryPrimitives.WriteInt64LittleEndian(rest, record.Source.Length);
        Convert.FromHexString(record.Source.Sha256).CopyTo(rest[8..]);
        rest[40] = (byte)origin.Format;
        rest[41] = (byte)origin.State;
        rest[42] = (byte)origin.Failure;
        BinaryPrimitives.WriteInt32LittleEndian(rest[43..], value.Length);
        value.CopyTo(rest[47..]);
        return bytes;
    }

    private void Put(ReadOnlySpan<byte> bytes)
    {
        ct.ThrowIfCancellationRequested();
        if (bytes.Length > MaximumEvidenceBytes - written) throw ArchiveWriteBudget.Limit();
        output.Write(bytes);
        hash.AppendData(bytes);
        written += bytes.Length;
    }

    private void Live()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (failed || completed) throw Invalid();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        hash.Dispose();
    }
}
