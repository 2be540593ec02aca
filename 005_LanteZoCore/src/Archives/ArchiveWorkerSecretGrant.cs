/*
 * Holds an archive password in a private char array that can be handed to a callback once and then
 * zeroed, refuses all JSON serialization, and carries the password between processes as a binary
 * Secret frame. WriteGrant consumes the grant inside UseOnce and sends a 38-byte prefix followed
 * by the password as little-endian UTF-16 code units. ReadGrant checks the same layout, compares
 * the request digest in fixed time and decodes the tail into a new grant. Any failure in either
 * direction calls Poison on the protocol before rethrowing, and temporary buffers are zeroed in
 * finally blocks.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Archives;

/// <summary>Explicit, one-use, non-persistable authority to supply exactly one archive password.</summary>
[JsonConverter(typeof(ArchiveWorkerSecretGrantJsonConverter))]
public sealed class ArchiveWorkerSecretGrant : IDisposable
{
    /// <summary>Upper bound on copied password characters.</summary>
    public const int MaximumCharacters = 1024;
    /// <summary>
    /// Little-endian, no byte-order mark, and throwing on invalid data, so an unpaired surrogate
    /// raises an exception instead of being silently replaced; both the constructor and Decode rely
    /// on that to reject text that would not round-trip.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    private readonly object _gate = new();
    /// <summary>
    /// Null once the grant has been used or disposed; this null state is what makes UseOnce
    /// single-shot.
    /// </summary>
    private char[]? _password;

    /// <summary>Copies a password only if it is finite and round-trips exactly as UTF-16 code units.</summary>
    public ArchiveWorkerSecretGrant(ReadOnlySpan<char> password)
    {
        // For example, 1025 characters are rejected, which keeps an encoded frame within
        // MaximumPayloadBytes.
        if (password.Length > MaximumCharacters) throw Invalid();
        try { _ = Utf16.GetByteCount(password); } catch (EncoderFallbackException) { throw Invalid(); }
        _password = password.ToArray();
    }

    internal static ArchiveWorkerSecretGrant Decode(ReadOnlySpan<byte> bytes)
    {
        // Each code unit takes two bytes, so an odd length cannot be valid, and at most 2048 bytes
        // are accepted.
        if (bytes.Length > ArchiveWorkerSecretWire.MaximumPayloadBytes - ArchiveWorkerSecretWire.PrefixBytes
            || (bytes.Length & 1) != 0) throw ArchiveWorkerSecretWire.Fault();
        char[] text = new char[bytes.Length / 2];
        try
        {
            if (Utf16.GetChars(bytes, text) != text.Length) throw ArchiveWorkerSecretWire.Fault();
            ArchiveWorkerSecretGrant grant = new() { _password = text };
            // Swapping in an empty array stops the finally block from zeroing the buffer the grant
            // now owns; on failure paths text still refers to the buffer and it is wiped.
            text = [];
            return grant;
        }
        catch (DecoderFallbackException)
        {
            throw ArchiveWorkerSecretWire.Fault();
        }
        finally { CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(text.AsSpan())); }
    }

    /// <summary>
    /// Used only by Decode, which has already bounded and validated the characters.
    /// </summary>
    private ArchiveWorkerSecretGrant() { }

    /// <summary>Atomically invokes and retires the grant exactly once.</summary>
    public TResult UseOnce<TResult>(ArchiveWorkerPasswordAction<TResult> consumer)
    {
        ArgumentNullException.ThrowIfNull(consumer);
        lock (_gate)
        {
            // The lock makes concurrent UseOnce and Dispose calls see a single winner; any later
            // call throws ObjectDisposedException.
            char[] secret = _password ?? throw new ObjectDisposedException(nameof(ArchiveWorkerSecretGrant));
            // Cleared before the consumer runs, so a consumer that throws still retires the grant.
            _password = null;
            // The array is zeroed as soon as the consumer returns, so the consumer must not keep a
            // reference to it.
            try { return consumer(secret); }
            finally { CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(secret.AsSpan())); }
        }
    }

    /// <summary>Idempotently zeroises an unused grant.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            char[]? secret = _password;
            if (secret is null) return;
            _password = null;
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(secret.AsSpan()));
        }
    }

    /// <summary>Never exposes the protected value.</summary>
    public override string ToString() => "Archive worker secret grant";

    private static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.InvalidRequest,
        "The archive password cannot be represented exactly or exceeds the secret grant limit.");
}

/// <summary>
/// Both directions throw NotSupportedException, so System.Text.Json can neither write nor recreate
/// a grant.
/// </summary>
internal sealed class ArchiveWorkerSecretGrantJsonConverter : JsonConverter<ArchiveWorkerSecretGrant>
{
    public override ArchiveWorkerSecretGrant? Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) => throw Refused();

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        ArchiveWorkerSecretGrant value,
        System.Text.Json.JsonSerializerOptions options) => throw Refused();

    private static NotSupportedException Refused() => new(
        "Archive worker secrets cannot be serialized or persisted.");
}

/// <summary>Binary wire contract accepted only after a Secret protocol-2 nonce challenge.</summary>
public static class ArchiveWorkerSecretWire
{
    /// <summary>
    /// 2 bytes version, 1 role, 1 reserved zero, 32 request digest, 2 payload length: 38 in total.
    /// </summary>
    internal const int PrefixBytes = 38;
    /// <summary>
    /// 38 + 1024 * 2 = 2086 bytes.
    /// </summary>
    internal const int MaximumPayloadBytes = PrefixBytes + ArchiveWorkerSecretGrant.MaximumCharacters * 2;

    internal static void RequireProfileGrant(
        ArchiveWriteProfile profile,
        ArchiveWorkerSecretGrant? grant,
        ushort protocolVersion)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // An encrypted profile needs a grant, and a profile with mode None must not carry one.
        if (profile.Encryption.Mode != ArchiveEncryptionMode.None && grant is null || profile.Encryption.Mode == ArchiveEncryptionMode.None && grant is not null)
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest,
                "The password grant does not match the requested archive password mode.");
        if (grant is not null && protocolVersion != 2)
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "This password-bearing job requires the fixed protocol-2 worker endpoint.");
    }

    /// <summary>Authenticates and sends the nonce-bound grant, then retires the grant exactly once.</summary>
    public static void WriteGrant(
        ArchiveWorkerProtocol protocol,
        Stream output,
        ArchiveWorkerRole role,
        string requestSha256,
        ArchiveWorkerSecretGrant grant,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(protocol);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(grant);
        try
        {
            grant.UseOnce(password =>
            {
                ct.ThrowIfCancellationRequested();
                Validate(protocol, role, requestSha256);
                // A five-character password gives 38 + 10 = 48 bytes; byte 3 stays zero from
                // allocation.
                byte[] payload = new byte[PrefixBytes + password.Length * 2];
                try
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(payload, 1);
                    payload[2] = (byte)role;
                    Convert.FromHexString(requestSha256).CopyTo(payload, 4);
                    // The checked cast cannot overflow within the limit, since at most 2048 fits
                    // in 16 bits.
                    BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(36), checked((ushort)(password.Length * 2)));
                    for (int index = 0; index < password.Length; index++)
                        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(PrefixBytes + index * 2), password[index]);
                    protocol.Write(output, ArchiveWorkerMessage.Secret, payload);
                    // Cancellation after the frame is written still fails the call and so still
                    // reaches Poison.
                    ct.ThrowIfCancellationRequested();
                    return 0;
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            });
        }
        catch
        {
            // Runs for every exception, including validation faults, cancellation and a refused
            // grant, then rethrows the original.
            protocol.Poison();
            throw;
        }
    }

    /// <summary>Reads and authenticates one nonce-bound grant, then caller consumption retires it exactly once.</summary>
    public static ArchiveWorkerSecretGrant ReadGrant(
        ArchiveWorkerProtocol protocol,
        Stream input,
        ArchiveWorkerRole role,
        string requestSha256,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(protocol);
        ArgumentNullException.ThrowIfNull(input);
        byte[]? payload = null;
        ArchiveWorkerSecretGrant? grant = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            Validate(protocol, role, requestSha256);
            ArchiveWorkerFrame frame = protocol.Read(input);
            payload = frame.Payload;
            // Every structural mismatch (wrong kind, short frame, version other than 1, wrong
            // role, nonzero reserved byte, or a length field that disagrees with the actual tail)
            // gives the same Fault.
            if (frame.Kind != ArchiveWorkerMessage.Secret || payload.Length < PrefixBytes
                || BinaryPrimitives.ReadUInt16LittleEndian(payload) != 1
                || payload[2] != (byte)role || payload[3] != 0
                || BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(36)) != payload.Length - PrefixBytes)
                    throw Fault();
            // Fixed-time comparison ties the frame to this request's digest without revealing how
            // many leading bytes matched.
            if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(requestSha256), payload.AsSpan(4, 32)))
                    throw Fault();
            grant = ArchiveWorkerSecretGrant.Decode(payload.AsSpan(PrefixBytes));
            ct.ThrowIfCancellationRequested();
            ArchiveWorkerSecretGrant returned = grant;
            // Clearing the local keeps the finally block from disposing the grant being returned.
            grant = null;
            return returned;
        }
        catch
        {
            protocol.Poison();
            throw;
        }
        finally
        {
            // Only a grant decoded before a later cancellation is still held here, and it is
            // zeroed.
            grant?.Dispose();
            // Decode copied the characters out, so the received frame is wiped on every path.
            if (payload is not null) CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Wrong protocol version, undefined role or a digest rejected by ValidateDigest are all
    /// reported as the same protocol violation.
    /// </summary>
    private static void Validate(ArchiveWorkerProtocol protocol, ArchiveWorkerRole role, string digest)
    {
        if (protocol.ProtocolVersion != 2 || !Enum.IsDefined(role))
            throw Fault();
        try { ArchiveWritePolicy.ValidateDigest(digest); }
        catch (ArchiveWriteException) { throw Fault(); }
    }

    internal static ArchiveWriteException Fault() => new(
        ArchiveWriteReason.ProtocolViolation,
        "The archive worker secret contract is invalid.");
}
