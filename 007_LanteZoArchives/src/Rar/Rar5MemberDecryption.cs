/*
 * Wraps a packed RAR 5 member in an AES-CBC CryptoStream so callers read plaintext. When the
 * parameters ask for a MAC, it also turns stored CRC32 and hash values into key-dependent forms
 * using the session's checksum key. That key is copied out of the session and zeroed both on a
 * failed construction and on disposal. The closed callback tells the owner when the stream has
 * been disposed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Archives.Writing;

namespace LanteZo.Archives.Rar;

internal sealed class Rar5MemberDecryption : Stream
{
    private readonly CryptoStream _stream;
    private readonly byte[] _checksumKey;
    private readonly Action<Rar5MemberDecryption> _closed;
    private bool _disposed;

    internal Rar5MemberDecryption(
        Stream packed,
        long packedLength,
        Rar5CryptoParameters parameters,
        Rar5ReadPasswordSession password,
        Action<Rar5MemberDecryption> closed)
    {
        // CBC with no padding works only on whole 16-byte blocks. A length such as 40 is therefore
        // rejected before any key is derived.
        if (packedLength < 0 || (packedLength & 15) != 0)
            throw RarData.Corrupt("encrypted member block alignment");
        _checksumKey = parameters.UseMac
            ? password.Keys(parameters).ChecksumKey.ToArray()
            : [];
        ICryptoTransform? decryptor = null;
        try
        {
            decryptor = password.CreateDecryptor(parameters, parameters.Iv);
            _stream = new CryptoStream(packed, decryptor, CryptoStreamMode.Read);
            _closed = closed;
        }
        catch
        {
            // Dispose never runs for a half-built object, so the transform and the copied checksum
            // key are cleaned up here before rethrowing.
            decryptor?.Dispose();
            CryptographicOperations.ZeroMemory(_checksumKey);
            throw;
        }
    }

    internal uint ProtectCrc(uint crc)
    {
        // Without a MAC, the CRC passes through unchanged, even after disposal.
        if (_checksumKey.Length == 0) return crc;
        ObjectDisposedException.ThrowIf(_disposed, this);
        Span<byte> input = stackalloc byte[4];
        Span<byte> digest = stackalloc byte[32];
        BinaryPrimitives.WriteUInt32LittleEndian(input, crc);
        HMACSHA256.HashData(_checksumKey, input, digest);
        // Folds the 32-byte HMAC into its first four bytes by XORing byte i into byte i mod 4. The
        // result is a 32-bit value that can be compared with a stored CRC.
        for (int i = 4; i < digest.Length; i++) digest[i & 3] ^= digest[i];
        uint protectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(digest);
        CryptographicOperations.ZeroMemory(digest);
        return protectedCrc;
    }

    internal byte[] ProtectHash(ReadOnlySpan<byte> hash)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _checksumKey.Length == 0
            ? hash.ToArray()
            : HMACSHA256.HashData(_checksumKey, hash);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _stream.Read(buffer, offset, count);
    }

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _stream.Read(buffer);
    }

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            // The flag is set first so a repeated Dispose does nothing. The finally block still
            // zeroes the key and reports closure if disposing the inner stream throws.
            _disposed = true;
            try { _stream.Dispose(); }
            finally
            {
                CryptographicOperations.ZeroMemory(_checksumKey);
                _closed(this);
            }
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => !_disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }
}
