/*
 * Holds password-derived RAR5 key material and issues ciphers and checksum protection for one
 * output archive. Rar5EncryptionSession encodes the password, draws random salts, and derives a
 * Rar5DerivedKeys set for file data and, when names are hidden, a second set for headers. The
 * encoded password is zeroed whether derivation succeeds or fails. ClaimArchive must run once
 * before CreateCipher, and each cipher gets a fresh random IV. After disposal every accessor
 * throws, and the key arrays are zeroed.
 */
using System.Buffers.Binary;
using LanteZo.Core.Archives;
using System.Security.Cryptography;

namespace LanteZo.Archives.Writing;

/// <summary>Password-derived key material for one newly encrypted RAR5 group; the key bytes are zeroed on disposal.</summary>
internal sealed class Rar5DerivedKeys(byte[] aes, byte[] checksum, byte[] check) : IDisposable {
    /// <summary>
    /// The arrays are held as passed, not copied; Dispose zeroes them in place.
    /// </summary>
    private readonly byte[] _aes = aes, _checksum = checksum, _check = check;
    private bool _disposed;
    internal ReadOnlySpan<byte> EncryptionKey { get { Live(); return _aes; } }
    internal ReadOnlySpan<byte> ChecksumKey { get { Live(); return _checksum; } }
    internal ReadOnlySpan<byte> PasswordCheck { get { Live(); return _check; } }
    /// <summary>
    /// Expects 8 check bytes followed by the first 4 bytes of their SHA-256. A bad checksum means
    /// corrupt data; a good checksum with different bytes means a wrong password.
    /// </summary>
    internal Rar5PasswordCheck Check(ReadOnlySpan<byte> received) {
        Live();
        if (received.Length != 12) return Rar5PasswordCheck.CorruptCheckData;
        Span<byte> digest = stackalloc byte[32]; SHA256.HashData(received[..8], digest);
        if (!CryptographicOperations.FixedTimeEquals(digest[..4], received[8..])) return Rar5PasswordCheck.CorruptCheckData;
        // Compares all 12 bytes in constant time; FixedTimeEquals also yields false when lengths
        // differ.
        if (!CryptographicOperations.FixedTimeEquals(_check, received)) return Rar5PasswordCheck.IncorrectPassword;
        return Rar5PasswordCheck.Match;
    }
    /// <summary>Applies the CRC protection transform using only already-derived session state.</summary>
    internal uint ProtectCrc32(uint crc32) {
        Live();
        Span<byte> value = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(value, crc32);
        // HMAC-SHA256 of the little-endian CRC, keyed with the checksum key.
        Span<byte> digest = stackalloc byte[32]; HMACSHA256.HashData(_checksum, value, digest);
        // Folds the 32-byte digest into 4 bytes by XORing byte i into byte i & 3.
        for (int i = 4; i < digest.Length; i++) digest[i & 3] ^= digest[i];
        uint result = BinaryPrimitives.ReadUInt32LittleEndian(digest); CryptographicOperations.ZeroMemory(digest);
        return result;
    }
    public void Dispose() {
        // A second call does nothing.
        if (_disposed) return; CryptographicOperations.ZeroMemory(_aes); CryptographicOperations.ZeroMemory(_checksum); CryptographicOperations.ZeroMemory(_check); _disposed = true;
    }
    private void Live() => ObjectDisposedException.ThrowIf(_disposed, this);
}
internal static partial class Rar5EncryptionPrimitives {
    /// <summary>
    /// Fails unless the HMAC writes a full 32-byte digest.
    /// </summary>
    private static void ComputeInto(HMACSHA256 hmac, ReadOnlySpan<byte> input, Span<byte> output) { if (!hmac.TryComputeHash(input, output, out int written) || written != 32) throw new CryptographicException("Archive KDF primitive failed."); }
}

/// <summary>A completed KDF session used by one RAR5 output. Header ciphers are only issued when names are hidden.</summary>
internal sealed class Rar5EncryptionSession : IDisposable {
    internal const int DefaultCountPower = 19;
    private readonly byte[] _dataSalt, _headerSalt;
    private readonly Rar5DerivedKeys _dataKeys, _headerKeys;
    /// <summary>
    /// _claimed ties the session to one output.
    /// </summary>
    private bool _claimed, _disposed;
    internal bool HideNames { get; }
    internal int CountPower { get; }
    internal ReadOnlySpan<byte> DataSalt { get { Live(); return _dataSalt; } }
    internal ReadOnlySpan<byte> HeaderSalt { get { Live(); return _headerSalt; } }
    internal ReadOnlySpan<byte> DataCheck { get { Live(); return _dataKeys.PasswordCheck; } }
    /// <summary>
    /// Empty when names are not hidden, since no header keys exist then.
    /// </summary>
    internal ReadOnlySpan<byte> HeaderCheck { get { Live(); return _headerKeys is null ? ReadOnlySpan<byte>.Empty : _headerKeys.PasswordCheck; } }
    internal Rar5EncryptionSession(ReadOnlySpan<char> password, bool hideNames, ArchiveCryptoWorkBudget budget, CancellationToken ct, int countPower = DefaultCountPower) {
        // An empty password or a work factor outside 19 to 24 is rejected before any work.
        if (password.IsEmpty || countPower is < DefaultCountPower or > 24) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "New RAR5 encryption needs a nonempty password and a supported work factor.");
        ct.ThrowIfCancellationRequested();
        byte[] secret = ArchivePasswordEncoding.Encode(password, false);
        Rar5DerivedKeys? data = null, header = null;
        // On any failure, keys already derived are disposed before rethrowing, and the encoded
        // password is always zeroed.
        try {
            _dataSalt = RandomNumberGenerator.GetBytes(16);
            _headerSalt = hideNames ? RandomNumberGenerator.GetBytes(16) : [];
            data = Rar5EncryptionPrimitives.Derive(secret, _dataSalt, countPower, budget, ct);
            if (hideNames) header = Rar5EncryptionPrimitives.Derive(secret, _headerSalt, countPower, budget, ct);
            // _headerKeys stays null when names are not hidden; HeaderCheck and Dispose allow for
            // that.
            _dataKeys = data; _headerKeys = header!; HideNames = hideNames; CountPower = countPower;
        } catch { data?.Dispose(); header?.Dispose(); throw; } finally { CryptographicOperations.ZeroMemory(secret); }
    }
    internal void ClaimArchive() {
        // A second claim fails, so one session serves one output.
        Live(); if (_claimed) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "An archive encryption session cannot be reused for another output."); _claimed = true;
    }
    internal (ArchiveAesCbcWriteStream Stream, byte[] Iv) CreateCipher(Stream output, bool header, long maximumPlaintext, CancellationToken ct) {
        Live();
        // Needs a prior claim; header ciphers exist only when names are hidden.
        if (!_claimed || header && !HideNames) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The RAR5 cipher does not belong to this output/header mode.");
        ct.ThrowIfCancellationRequested();
        // Each cipher gets its own random 16-byte IV, returned to the caller with the stream.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        var cipher = new ArchiveAesCbcWriteStream(output, (header ? _headerKeys : _dataKeys).EncryptionKey, iv, maximumPlaintext, ct);
        return (cipher, iv);
    }
    internal uint ProtectCrc32(uint crc) { Live(); return _dataKeys.ProtectCrc32(crc); }
    /// <summary>
    /// Both CRC and hash protection use the data key set, also when names are hidden.
    /// </summary>
    internal byte[] ProtectHash(ReadOnlySpan<byte> hash) { Live(); return HMACSHA256.HashData(_dataKeys.ChecksumKey, hash); }
    public void Dispose() { if (_disposed) return; _disposed = true; _dataKeys.Dispose(); _headerKeys?.Dispose(); }
    private void Live() => ObjectDisposedException.ThrowIf(_disposed, this);
}
