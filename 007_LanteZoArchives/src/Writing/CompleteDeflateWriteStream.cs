/*
 * Wraps a Deflate encoder around an output stream and creates it only on the first non-empty
 * write, so disposal always ends a complete Deflate stream: the encoder's own final block when
 * data was written, otherwise a hand-written empty one. Once the encoder throws, the stream is
 * marked failed, refuses further writes and skips finishing. The lower stream is never closed
 * here.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace LanteZo.Archives.Writing;

// Deflate output stream; disposal finishes the stream.
internal sealed class CompleteDeflateWriteStream(Stream output, CompressionLevel level, CancellationToken ct) : Stream
{
    readonly Stream lower = output;
    readonly CompressionLevel level = level;
    readonly CancellationToken ct = ct;
    /// <summary>
    /// Null until the first non-empty write.
    /// </summary>
    DeflateStream? codec;
    bool disposed;
    bool failed;

    public override void Write(ReadOnlySpan<byte> bytes)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        if (failed) throw new IOException("The Deflate encoder has failed.");
        if (bytes.IsEmpty) return;
        // leaveOpen keeps the caller's stream open when the encoder is disposed.
        try { (codec ??= new(lower, level, leaveOpen: true)).Write(bytes); }
        catch { failed = true; throw; }
    }

    public override void Write(byte[] bytes, int offset, int count) => Write(bytes.AsSpan(offset, count));

    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        // Before any data, a flush goes straight to the lower stream.
        if (codec is not null) codec.Flush();
        else lower.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            // A failed encoder is left undisposed, so no final block follows partial output.
            if (codec is not null && !failed) codec.Dispose();
            // With nothing written, emit a single empty final block.
            else if (!failed) { ct.ThrowIfCancellationRequested(); lower.Write([0x03, 0x00]); }
        }
        base.Dispose(disposing);
    }

    public override bool CanWrite => !disposed && !failed;
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();
}
