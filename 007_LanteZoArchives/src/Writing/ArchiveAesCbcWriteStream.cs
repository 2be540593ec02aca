/*
 * Encrypts plaintext in AES-CBC blocks as it arrives, holding back at most 15 bytes that do not
 * yet fill a block. Write checks the plaintext limit, then completes any held block. It encrypts
 * the remaining whole blocks in chunks that fit _buffer and keeps the tail in _pending. Finish
 * zero-pads and encrypts that tail. Finish must be called before Dispose, because Dispose only
 * clears and releases and never writes the held bytes.
 */
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Encrypts what is written to it with AES-256-CBC into the output. Finish pads the last block
/// with zeros, as RAR5 and 7z both store it, and writes it; the output itself stays open. At most
/// maximumPlaintext bytes are accepted. Dispose clears the key schedule and the pending block.
/// </summary>
internal sealed class ArchiveAesCbcWriteStream : Stream
{
    private readonly Stream _output;
    private readonly Aes _aes;
    private readonly ICryptoTransform _encryptor;
    private readonly long _maximumPlaintext;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Holds the 0 to 15 bytes of a partial block; _pendingCount says how many of them are valid.
    /// </summary>
    private readonly byte[] _pending = new byte[16];
    /// <summary>
    /// Takes each TransformBlock output. Chunks are capped at its length, so the ciphertext always
    /// fits.
    /// </summary>
    private byte[] _buffer = new byte[64 * 1024];
    private int _pendingCount;
    private bool _finished, _disposed;

    internal ArchiveAesCbcWriteStream(Stream output, ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv,
        long maximumPlaintext, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (key.Length != 32 || iv.Length != 16 || maximumPlaintext < 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "The archive cipher needs a 256-bit key, a 128-bit IV and a nonnegative limit.");
        _output = output;
        _maximumPlaintext = maximumPlaintext;
        _ct = ct;
        _aes = Aes.Create();
        _aes.Mode = CipherMode.CBC;
        // No padding mode: the transform only ever receives whole blocks, and Finish pads with
        // zeros itself.
        _aes.Padding = PaddingMode.None;
        // The key and IV are copied into arrays because CreateEncryptor takes arrays, and the
        // copies are zeroed right after it returns.
        byte[] keyCopy = key.ToArray(), ivCopy = iv.ToArray();
        try { _encryptor = _aes.CreateEncryptor(keyCopy, ivCopy); }
        finally { CryptographicOperations.ZeroMemory(keyCopy); CryptographicOperations.ZeroMemory(ivCopy); }
    }

    /// <summary>Bytes accepted so far, before padding.</summary>
    internal long PlaintextBytes { get; private set; }

    /// <summary>Bytes written to the output so far, padding included once finished.</summary>
    internal long CiphertextBytes { get; private set; }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    /// <summary>
    /// Turns false after Finish, since the stream then refuses further writes.
    /// </summary>
    public override bool CanWrite => !_disposed && !_finished;
    public override long Length => throw new NotSupportedException();
    /// <summary>
    /// Reports plaintext accepted, not ciphertext written.
    /// </summary>
    public override long Position { get => PlaintextBytes; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) throw new InvalidOperationException("The archive cipher is already finished.");
        _ct.ThrowIfCancellationRequested();
        // Compared by subtraction, so a write that would pass the limit is refused whole, before
        // any byte is taken or counted.
        if (data.Length > _maximumPlaintext - PlaintextBytes)
            throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded,
                "The encrypted archive stream exceeds its reviewed length.");
        PlaintextBytes += data.Length;
        // Fill the pending block first, then encrypt whole blocks straight from the input.
        if (_pendingCount > 0)
        {
            int take = Math.Min(16 - _pendingCount, data.Length);
            data[..take].CopyTo(_pending.AsSpan(_pendingCount));
            _pendingCount += take;
            data = data[take..];
            if (_pendingCount < 16) return;
            Encrypt(_pending);
            _pendingCount = 0;
        }
        // Rounds down to a multiple of 16. Example: with 10 bytes pending, a 40-byte write takes 6
        // to finish that block, encrypts 32 more, and keeps the last 2 in _pending.
        int whole = data.Length & ~15;
        while (whole > 0)
        {
            // Chunks of at most _buffer.Length bytes, a multiple of 16, keep each ciphertext
            // within _buffer.
            int take = Math.Min(whole, _buffer.Length);
            Encrypt(data[..take]);
            data = data[take..];
            whole -= take;
        }
        data.CopyTo(_pending);
        _pendingCount = data.Length;
    }

    /// <summary>Pads and writes the last block. Calling it again does nothing.</summary>
    internal void Finish()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) return;
        if (_pendingCount > 0)
        {
            // Example: 5 pending bytes are followed by 11 zeros, so CiphertextBytes grows by 16
            // and stays a multiple of 16.
            _pending.AsSpan(_pendingCount).Clear();
            Encrypt(_pending);
            _pendingCount = 0;
        }
        // The output is flushed but never closed; its owner decides when.
        _output.Flush();
        _finished = true;
    }

    private void Encrypt(ReadOnlySpan<byte> blocks)
    {
        // TransformBlock takes arrays, so the span is copied and the copy cleared afterwards. The
        // encryptor carries the CBC chaining value between calls, so blocks must reach it in
        // order.
        byte[] plain = blocks.ToArray();
        try
        {
            int written = _encryptor.TransformBlock(plain, 0, plain.Length, _buffer, 0);
            _output.Write(_buffer, 0, written);
            CiphertextBytes += written;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _output.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            _encryptor.Dispose();
            _aes.Dispose();
            CryptographicOperations.ZeroMemory(_pending);
            CryptographicOperations.ZeroMemory(_buffer);
            // After clearing, an empty array stands in, so any later use of the old buffer cannot
            // reach cleared ciphertext.
            _buffer = [];
        }
        base.Dispose(disposing);
    }
}
