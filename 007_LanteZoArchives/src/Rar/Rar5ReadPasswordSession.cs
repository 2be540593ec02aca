/*
 * Holds an encoded password for reading a RAR 5 archive and derives keys for each count power and
 * salt pair under a work budget. It caches up to 16 key sets and uses them to build AES-CBC
 * decryptors and to decrypt and CRC-check encrypted headers. Keys verifies the password check on
 * every call, so a wrong password surfaces through every method built on it. Dispose zeroes the
 * password and disposes every cached key set.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;

namespace LanteZo.Archives.Rar;

internal sealed class Rar5ReadPasswordSession : IDisposable
{
    private readonly byte[] _password;
    private readonly ArchiveCryptoWorkBudget _budget;
    private readonly CancellationToken _ct;
    /// <summary>
    /// The salt is keyed as a hex string so that lookups compare it by content rather than by array
    /// reference.
    /// </summary>
    private readonly Dictionary<(int Power, string Salt), Rar5DerivedKeys> _keys = [];
    /// <summary>
    /// Records insertion order for eviction. Once 16 sets are cached, the oldest derived set is
    /// disposed and dropped, however recently it was used.
    /// </summary>
    private readonly Queue<(int Power, string Salt)> _order = [];
    private bool _disposed;

    internal Rar5ReadPasswordSession(
        ReadOnlySpan<char> password,
        ArchiveCryptoWorkBudget budget,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _password = ArchivePasswordEncoding.Encode(password, sevenZip: false);
        _budget = budget;
        _ct = ct;
    }

    internal Rar5DerivedKeys Keys(Rar5CryptoParameters parameters)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _ct.ThrowIfCancellationRequested();
        var key = (parameters.CountPower, Convert.ToHexString(parameters.Salt));
        if (!_keys.TryGetValue(key, out var derived))
        {
            if (_keys.Count == 16)
            {
                var evicted = _order.Dequeue();
                _keys[evicted].Dispose();
                _keys.Remove(evicted);
            }
            try
            {
                derived = Rar5EncryptionPrimitives.Derive(
                    _password,
                    parameters.Salt,
                    parameters.CountPower,
                    _budget,
                    _ct);
            }
            catch (ArchiveWriteException ex)
            {
                // A budget refusal from the shared derivation code is reported as a data error,
                // with the original exception kept as the inner exception.
                throw new InvalidDataException(
                    "The RAR password derivation exceeds this job's supported work budget.",
                    ex);
            }
            _keys.Add(key, derived);
            _order.Enqueue(key);
        }
        // The check also runs on cache hits, so every record carrying a check value is verified
        // against the cached keys.
        if (parameters.Check.Length != 0)
        {
            var state = derived.Check(parameters.Check);
            if (state == Rar5PasswordCheck.CorruptCheckData)
                throw new InvalidDataException("The archive password check is damaged.");
            if (state == Rar5PasswordCheck.IncorrectPassword)
                throw new InvalidDataException("The supplied archive password is incorrect.");
        }
        return derived;
    }

    internal ICryptoTransform CreateDecryptor(
        Rar5CryptoParameters parameters,
        ReadOnlySpan<byte> iv)
    {
        if (iv.Length != 16)
            throw RarData.Corrupt("RAR encryption IV length");
        byte[] key = Keys(parameters).EncryptionKey.ToArray();
        byte[] material = iv.ToArray();
        try
        {
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            return aes.CreateDecryptor(key, material);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(material);
        }
    }

    internal byte[] ReadHeader(
        Stream input,
        long position,
        Rar5CryptoParameters parameters,
        out int sizeBytes,
        out int size,
        out long dataStart,
        CancellationToken ct,
        int maximumHeaderBytes = 2097152,
        Action<int>? reserveHeaderBytes = null)
    {
        ct.ThrowIfCancellationRequested();
        if (maximumHeaderBytes is < 2 or > 2097152)
            throw new ArgumentOutOfRangeException(nameof(maximumHeaderBytes));
        // At least 32 bytes must remain: a 16-byte IV followed by the first 16-byte cipher block.
        if (position < 0 || position > input.Length - 32)
            throw RarData.Corrupt("encrypted header past the end of the volume");
        var extentIv = new byte[16];
        var first = new byte[16];
        var decrypted = new byte[16];
        byte[]? extent = null;
        input.Position = position;
        input.ReadExactly(extentIv);
        input.ReadExactly(first);
        try
        {
            using var decryptor = CreateDecryptor(parameters, extentIv);
            if (decryptor.TransformBlock(first, 0, 16, decrypted, 0) != 16)
                throw RarData.Corrupt("encrypted header extent");
            size = 0;
            sizeBytes = 0;
            // The first decrypted block holds a 4-byte CRC followed by the header size as a
            // little-endian 7-bit varint. For example, bytes 0x85 0x01 give 5 + 128 = 133 and
            // leave sizeBytes at 1.
            while (sizeBytes < 3)
            {
                byte decodedByte = decrypted[4 + sizeBytes];
                size |= (decodedByte & 0x7F) << (7 * sizeBytes);
                if ((decodedByte & 0x80) == 0) break;
                ++sizeBytes;
            }
            // A sizeBytes of 3 means the third byte still had its continuation bit set, which this
            // reader rejects.
            if (sizeBytes == 3 || size is < 2 or > 2097152)
                throw RarData.Corrupt("encrypted RAR 5 header size");
            if (size > maximumHeaderBytes)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.MetadataBudgetUnsupported,
                    "The encrypted RAR header exceeds this assessment's metadata budget.");
            ++sizeBytes;
            // The exposed count covers the CRC, the size field and the body, and the extent rounds
            // it up to whole blocks. For example, size 133 with a 2-byte field gives 139 exposed
            // bytes and 144 extent bytes, so 128 more bytes are read.
            int exposed = checked(4 + sizeBytes + size);
            int extentBytes = checked((exposed + 15) & ~15);
            reserveHeaderBytes?.Invoke(exposed);
            dataStart = checked(position + 16L + extentBytes);
            if (dataStart > input.Length) throw RarData.Corrupt("encrypted header past the end of the volume");
            extent = new byte[extentBytes];
            decrypted.CopyTo(extent, 0);
            if (extentBytes > 16)
            {
                var remainder = new byte[extentBytes - 16];
                input.ReadExactly(remainder);
                ct.ThrowIfCancellationRequested();
                if (decryptor.TransformBlock(remainder, 0, remainder.Length, extent, 16) != remainder.Length)
                    throw RarData.Corrupt("encrypted header extent");
            }
            // With no padding, the final transform should yield nothing. Any bytes it does yield
            // count as corruption and are zeroed either way.
            byte[] remaining = decryptor.TransformFinalBlock([], 0, 0);
            try { if (remaining.Length != 0) throw RarData.Corrupt("encrypted header tail"); }
            finally { CryptographicOperations.ZeroMemory(remaining); }
            uint expected = BinaryPrimitives.ReadUInt32LittleEndian(extent);
            // The CRC covers the size field and the header body, but not the stored CRC itself or
            // the block padding.
            if (Crc32.HashToUInt32(extent.AsSpan(4, sizeBytes + size)) != expected)
                throw RarData.Corrupt("header checksum");
            ct.ThrowIfCancellationRequested();
            // Clearing extent hands the plaintext to the caller, so the finally block zeroes it
            // only when an exception leaves the method.
            byte[] protectedExtent = extent;
            extent = null;
            return protectedExtent;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decrypted);
            if (extent is not null) CryptographicOperations.ZeroMemory(extent);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_password);
        foreach (var derived in _keys.Values) derived.Dispose();
        _keys.Clear();
        _order.Clear();
    }
}
