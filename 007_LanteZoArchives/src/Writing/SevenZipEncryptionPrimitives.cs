/*
 * Derives 32-byte AES keys from a UTF-16 password with an iterated SHA-256 scheme, and manages one
 * archive's encryption session. A session draws random salts and derives a data key. When names
 * are hidden it also derives a separate header key. It must be claimed by one archive before
 * CreateCipher hands out AES-CBC write streams, each with a fresh random IV packed into the coder
 * attribute bytes. Keys, password copies and hashing buffers are zeroed once no longer needed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Owns a key array taken without copying and zeroes it on Dispose; reading Key afterwards throws.
/// </summary>
internal sealed class SevenZipDerivedKey : IDisposable
{
    private byte[]? _key;
    private bool _disposed;

    public SevenZipDerivedKey(byte[] key) => _key = key;

    internal ReadOnlySpan<byte> Key
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key!;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        CryptographicOperations.ZeroMemory(_key);
        _disposed = true;
    }
}

internal static class SevenZipEncryptionPrimitives
{
    /// <summary>
    /// Requires a password of at most 1024 bytes with even length, a salt of at most 16 bytes, and
    /// countPower 0..24 or 0x3f. Work is reserved on the budget before hashing. Example: power 19
    /// gives 524288 rounds, and a 16-byte salt with a 20-byte password makes a 44-byte suffix, so
    /// 524288 × 44 + 128 = 23068800 is reserved.
    /// </summary>
    internal static SevenZipDerivedKey Derive(ReadOnlySpan<byte> utf16Password,
        ReadOnlySpan<byte> salt, int countPower, ArchiveCryptoWorkBudget budget,
        System.Threading.CancellationToken ct)
    {
        if (utf16Password.Length > 1024 || (utf16Password.Length & 1) != 0 ||
            salt.Length > 16 || countPower is < 0 or > 24 && countPower != 0x3f)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidSource,
                "The 7z password derivation parameters are invalid.");
        ct.ThrowIfCancellationRequested();

        // 7-Zip's SHA-256 KDF: SHA256(salt || UTF16LE(password) || u64 counter)
        // concatenated over `1 << cycles`. Cycles 0x3f copies the salt and as much
        // of the password as fits into the zero-padded 32-byte key without hashing.
        var key = new byte[32];
        if (countPower == 0x3f)
        {
            budget.Reserve(0, salt.Length + utf16Password.Length);
            salt.CopyTo(key);
            // Example: a 16-byte salt leaves 16 key bytes, so a 40-byte password contributes only
            // its first 16 bytes.
            utf16Password[..Math.Min(utf16Password.Length, key.Length - salt.Length)]
                .CopyTo(key.AsSpan(salt.Length));
            return new(key);
        }
        long iterations = 1L << countPower;
        int suffixLength = salt.Length + utf16Password.Length + 8;
        budget.Reserve(iterations, checked(iterations * suffixLength + 128));
        var suffix = new byte[suffixLength];
        salt.CopyTo(suffix);
        utf16Password.CopyTo(suffix.AsSpan(salt.Length));
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // All rounds feed one running hash, and only the counter in the last eight bytes
            // changes between rounds. Cancellation is polled every 256 rounds.
            for (long counter = 0; counter < iterations; counter++)
            {
                if ((counter & 0xFF) == 0) ct.ThrowIfCancellationRequested();
                BinaryPrimitives.WriteUInt64LittleEndian(suffix.AsSpan(suffix.Length - 8), (ulong)counter);
                hash.AppendData(suffix);
            }
            if (!hash.TryGetHashAndReset(key, out int written) || written != 32)
                throw new CryptographicException("Archive KDF primitive failed.");
            ct.ThrowIfCancellationRequested();
            return new(key);
        }
        catch
        {
            // A failed derivation leaves no partial key bytes behind.
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
        finally
        {
            // The suffix holds a copy of the password and is wiped on success and on failure.
            CryptographicOperations.ZeroMemory(suffix);
        }
    }
}

/// <summary>One SDK-compatible 7z AES session. A nonempty password always gets
/// a fresh data derivation; header encryption also gets a fresh header
/// derivation.
/// </summary>
internal sealed class SevenZipEncryptionSession : IDisposable
{
    /// <summary>
    /// Also the lowest work factor new sessions accept, so 19..24 is the allowed range.
    /// </summary>
    internal const int DefaultCountPower = 19;
    private readonly byte[] _dataSalt;
    private readonly byte[] _headerSalt;
    private readonly SevenZipDerivedKey _dataKey;
    private readonly SevenZipDerivedKey? _headerKey;
    /// <summary>
    /// Set once by ClaimArchive; CreateCipher refuses to run until then.
    /// </summary>
    private bool _claimed;
    private bool _disposed;

    internal bool HideNames { get; }
    internal int CountPower { get; }
    internal int HeaderCountPower { get; }
    internal int HeaderSaltLength => _headerSalt.Length;

    /// <summary>
    /// A header work factor or salt length other than the defaults is allowed only when names are
    /// hidden. The data salt is always 16 random bytes, and the header salt is empty without
    /// hideNames.
    /// </summary>
    internal SevenZipEncryptionSession(ReadOnlySpan<char> password, bool hideNames,
        ArchiveCryptoWorkBudget budget, System.Threading.CancellationToken ct,
        int countPower = DefaultCountPower, int? headerCountPower = null,
        int headerSaltLength = 16)
    {
        if (password.IsEmpty || countPower is < DefaultCountPower or > 24 ||
            headerCountPower is < DefaultCountPower or > 24 ||
            headerSaltLength is < 0 or > 16 ||
            (!hideNames && (headerCountPower.HasValue || headerSaltLength != 16)))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidSource,
                "New 7z encryption needs a nonempty password and a supported work factor.");
        ct.ThrowIfCancellationRequested();

        byte[] utf16 = ArchivePasswordEncoding.Encode(password, true);
        SevenZipDerivedKey? dataKey = null, headerKey = null;
        try
        {
            _dataSalt = RandomNumberGenerator.GetBytes(16);
            _headerSalt = hideNames ? RandomNumberGenerator.GetBytes(headerSaltLength) : [];
            dataKey = SevenZipEncryptionPrimitives.Derive(utf16, _dataSalt, countPower, budget, ct);
            if (hideNames)
                headerKey = SevenZipEncryptionPrimitives.Derive(utf16, _headerSalt,
                    headerCountPower ?? countPower, budget, ct);
            _dataKey = dataKey;
            _headerKey = headerKey;
            HideNames = hideNames;
            CountPower = countPower;
            HeaderCountPower = headerCountPower ?? countPower;
        }
        catch
        {
            // Releases whichever keys were derived before the failure.
            dataKey?.Dispose();
            headerKey?.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf16);
        }
    }

    /// <summary>
    /// Binds the session to one output; a second claim throws.
    /// </summary>
    internal void ClaimArchive()
    {
        Live();
        if (_claimed)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidSource,
                "An archive encryption session cannot be reused for another output.");
        _claimed = true;
    }

    /// <summary>
    /// Header ciphers require hideNames. The attribute layout is: the 0x40 and salt-present 0x80
    /// bits OR'd with the work factor, then salt length minus one in the high nibble OR 0x0f, then
    /// the salt, then 16 random IV bytes that are also passed to the stream. Example: a 16-byte
    /// salt and power 19 give D3 FF followed by 32 bytes, 34 in all.
    /// </summary>
    internal (ArchiveAesCbcWriteStream Stream, byte[] Attributes) CreateCipher(
        Stream output, bool header, long maximumPlaintext, System.Threading.CancellationToken ct)
    {
        Live();
        if (!_claimed || (header && !HideNames))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidSource,
                "The 7z cipher does not belong to this output/header mode.");
        ct.ThrowIfCancellationRequested();
        byte[] salt = header ? _headerSalt : _dataSalt;
        var attributes = new byte[2 + salt.Length + 16];
        attributes[0] = (byte)(0x40 | (salt.Length == 0 ? 0 : 0x80) |
            (header ? HeaderCountPower : CountPower));
        attributes[1] = (byte)((salt.Length == 0 ? 0 : (salt.Length - 1) << 4) | 0x0f);
        salt.CopyTo(attributes, 2);
        RandomNumberGenerator.Fill(attributes.AsSpan(2 + salt.Length, 16));
        return (new(output, (header ? _headerKey! : _dataKey).Key,
            attributes.AsSpan(2 + salt.Length), maximumPlaintext, ct), attributes);
    }

    /// <summary>
    /// Disposing twice does nothing extra. Dispose zeroes both keys, after which ClaimArchive and
    /// CreateCipher throw.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _dataKey.Dispose();
        _headerKey?.Dispose();
    }

    private void Live() => ObjectDisposedException.ThrowIf(_disposed, this);
}
