/*
 * Frames messages between parent and worker with a fixed 36-byte header and enforces per-frame and
 * cumulative budgets. The header holds four magic bytes, a little-endian version, the message kind
 * and a zero byte. It continues with the 16-byte task nonce, the sequence number, the payload
 * length and four zero bytes. Read and Write share one sequence counter and one budget: they
 * validate before any payload moves and commit counts only after the IO succeeds. Any failure
 * poisons the instance, so every later call fails.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

public sealed class ArchiveWorkerProtocol
{
    public const ushort Version = 1;
    public const ushort SecretVersion = 2;
    public const int HeaderBytes = 36;
    /// <summary>
    /// Sequence numbers stop before this count, so at most 8,000,000 frames pass per instance.
    /// </summary>
    public const uint MaximumFrames = 8_000_000;
    private readonly Guid _nonce;
    private readonly long _maximumPayloadBytes;
    private uint _next;
    private long _payloadBytes;
    private long _controlBytes;
    private bool _poisoned;
    private bool _secretSeen;
    public ArchiveWorkerProtocol(
        Guid nonce,
        long maximumPayloadBytes,
        ushort protocolVersion = Version)
    {
        if (nonce == Guid.Empty)
            throw new ArgumentException(
                "A task nonce is required.",
                nameof(nonce));
        _nonce = nonce;
        if (maximumPayloadBytes < 0 ||
            maximumPayloadBytes >
                ArchiveWritePolicy.MaximumCopyBytes +
                ArchiveWritePolicy.MaximumControlBytes)
            throw new ArgumentOutOfRangeException(
                nameof(maximumPayloadBytes));
        _maximumPayloadBytes = maximumPayloadBytes;
        if (protocolVersion is not (Version or SecretVersion))
            throw new ArgumentOutOfRangeException(
                nameof(protocolVersion));
        ProtocolVersion = protocolVersion;
    }

    public ushort ProtocolVersion { get; }

    public ArchiveWorkerFrame Read(Stream input)
    {
        EnsureHealthy();
        byte[]? payload = null;
        try
        {
            Span<byte> header = stackalloc byte[HeaderBytes];
            input.ReadExactly(header);
            if (!header[..4].SequenceEqual("FCAW"u8) ||
                BinaryPrimitives.ReadUInt16LittleEndian(header[4..]) !=
                    ProtocolVersion ||
                header[7] != 0 ||
                new Guid(header.Slice(8, 16)) != _nonce ||
                BinaryPrimitives.ReadUInt32LittleEndian(
                    header[24..]) != _next ||
                BinaryPrimitives.ReadUInt32LittleEndian(
                    header[32..]) != 0)
                throw Fault();
            // The kind byte is cast without checking here; Validate rejects values the enum does
            // not define.
            var kind = (ArchiveWorkerMessage)header[6];
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(
                header[28..]);
            Validate(kind, length);
            // Validate has already capped length at 1 MiB, so the cast cannot go negative.
            payload = new byte[(int)length];
            input.ReadExactly(payload);
            Commit(kind, length);
            return new ArchiveWorkerFrame(kind, payload);
        }
        catch
        {
            // A partly read payload is wiped before the error escapes.
            if (payload is not null)
                CryptographicOperations.ZeroMemory(payload);
            _poisoned = true;
            throw;
        }
    }

    public void Write(
        Stream output,
        ArchiveWorkerMessage kind,
        ReadOnlySpan<byte> payload)
    {
        EnsureHealthy();
        try
        {
            Validate(kind, (uint)payload.Length);
            Span<byte> header = stackalloc byte[HeaderBytes];
            // Clearing keeps byte 7 and the trailing four bytes zero, as Read demands.
            header.Clear();
            "FCAW"u8.CopyTo(header);
            BinaryPrimitives.WriteUInt16LittleEndian(
                header[4..],
                ProtocolVersion);
            header[6] = (byte)kind;
            _nonce.TryWriteBytes(header.Slice(8, 16));
            BinaryPrimitives.WriteUInt32LittleEndian(
                header[24..],
                _next);
            BinaryPrimitives.WriteUInt32LittleEndian(
                header[28..],
                (uint)payload.Length);
            output.Write(header);
            output.Write(payload);
            output.Flush();
            // Counts advance only after the flush, so a failed write leaves them unchanged but
            // poisons the instance.
            Commit(kind, (uint)payload.Length);
        }
        catch
        {
            _poisoned = true;
            throw;
        }
    }

    private void Validate(ArchiveWorkerMessage kind, uint length)
    {
        if (!Enum.IsDefined(kind) || _next == uint.MaxValue)
            throw Fault();
        if (kind == ArchiveWorkerMessage.Secret)
        {
            // A Secret frame needs protocol version 2, may appear only once, and must be 38 to
            // 2086 bytes long.
            if (ProtocolVersion != SecretVersion || _secretSeen ||
                length is < 38 or > 2086)
                throw Fault();
        }
        // Chunk and Destination frames may carry up to 1 MiB; every other kind up to 64 KiB.
        int maximum = kind is ArchiveWorkerMessage.Chunk or
            ArchiveWorkerMessage.Destination
                ? 1024 * 1024
                : 64 * 1024;
        if (length > maximum ||
            length > _maximumPayloadBytes - _payloadBytes)
            throw Fault();
        // Metadata, meaning every kind other than Chunk and RandomRead, shares a separate 128 MiB
        // cumulative cap.
        if (IsMetadata(kind) &&
            length > 128L * 1024 * 1024 - _controlBytes)
            throw Fault();
        if (_next >= MaximumFrames)
            throw Fault();
    }

    private void Commit(ArchiveWorkerMessage kind, uint length)
    {
        _payloadBytes += length;
        if (IsMetadata(kind))
            _controlBytes += length;
        if (kind == ArchiveWorkerMessage.Secret)
            _secretSeen = true;
        _next++;
    }

    /// <summary>
    /// Marks the instance failed, so every later Read or Write throws.
    /// </summary>
    internal void Poison() => _poisoned = true;

    private void EnsureHealthy()
    {
        if (_poisoned)
            throw Fault();
    }

    private static bool IsMetadata(ArchiveWorkerMessage kind) =>
        kind is not (
            ArchiveWorkerMessage.Chunk or
            ArchiveWorkerMessage.RandomRead);

    private static ArchiveWriteException Fault() =>
        new(
            ArchiveWriteReason.ProtocolViolation,
            "The archive worker sent an invalid or over-budget message.");
}
