/*
 * Serves the TAR decoded from a Zstandard stream as a read-only, seekable stream of a set length.
 * A forward seek decodes into a scratch buffer and throws the bytes away. A backward seek reads
 * the current pass to its end, then rewinds the source to 0 and decodes again, and the replay
 * budget allows two passes, one of them used by the constructor. Every pass must reproduce the
 * expected frame header bytes and yield exactly length bytes before the end. Any mismatch or error
 * leaves the stream failed.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed class SeekableZstdTarSource : Stream
{
    private readonly Stream source;
    private readonly long length;
    private readonly ZstdFrameHeader header;
    private readonly CancellationToken ct;
    private readonly byte[] skip = new byte[65536];
    private StrictZstdReadStream? decoder;
    private long position;
    private int passes;
    private bool failed, disposed, ended;

    internal SeekableZstdTarSource(Stream source, long length, ZstdFrameHeader header,
        CancellationToken ct)
    {
        // A length below 1024 or above 80 GiB counts as a changed catalog.
        if (length is < 1024 or > 80L * 1024 * 1024 * 1024) throw Changed();
        this.source = source; this.length = length; this.header = header; this.ct = ct;
        Reset();
    }

    private void Live()
    {
        ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested();
        if (failed) throw Changed();
    }
    private void Reset()
    {
        // Because the constructor uses the first pass, only one backward seek can succeed.
        if (passes == 2) throw new ArchiveWriteException(ArchiveWriteReason.HardBudget,
            "The TAR.ZST replay exceeded its fixed pass budget.");
        decoder?.Dispose(); source.Position = 0;
        decoder = new StrictZstdReadStream(source, ct); passes++;
        // The decoded frame header must match the expected one byte for byte on every pass.
        if (!decoder.Header.Bytes.SequenceEqual(header.Bytes)) { decoder.Dispose(); throw Changed(); }
        position = 0; ended = false;
    }
    /// <summary>
    /// Reading to the end makes Read check that no bytes follow the expected length.
    /// </summary>
    internal void Complete() { while (Read(skip) != 0) { } }

    public override int Read(byte[] b, int o, int c) => Read(b.AsSpan(o, c));
    public override int Read(Span<byte> b)
    {
        Live(); if (b.IsEmpty) return 0;
        try {
            if (position == length) {
                // At length, the decoder must return end of stream; this is checked once and then
                // recorded in ended.
                if (!ended) { if (decoder!.ReadByte() != -1) throw Changed(); ended = true; }
                return 0;
            }
            // Reads never run past length, and a zero read before it counts as a truncated or
            // changed stream.
            var n = decoder!.Read(b[..(int)Math.Min(b.Length, length - position)]);
            if (n == 0) throw Changed(); position += n; return n;
        } catch { failed = true; throw; }
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        Live();
        // An overflow while computing the target becomes a catalog-change error, and any failure
        // marks the stream failed.
        try {
            long target = origin switch {
                SeekOrigin.Begin => offset, SeekOrigin.Current => checked(position + offset),
                SeekOrigin.End => checked(length + offset), _ => throw Changed() };
            if (target < 0 || target > length) throw Changed();
            // For example, at 3000 a seek to 1000 drains the stream, restarts decoding and then
            // skips 1000 bytes.
            if (target < position) { Complete(); Reset(); }
            while (position < target)
                if (Read(skip.AsSpan(0, (int)Math.Min(skip.Length, target - position))) == 0)
                    throw Changed();
            return position = target;
        }
        catch (OverflowException) { failed = true; throw Changed(); }
        catch { failed = true; throw; }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed) { disposed = true; decoder?.Dispose(); }
        base.Dispose(disposing);
    }
    /// <summary>
    /// These report false once the stream has failed or been disposed, in line with Live.
    /// </summary>
    public override bool CanRead => !disposed && !failed;
    public override bool CanSeek => !disposed && !failed;
    public override bool CanWrite => false;
    public override long Length { get { Live(); return length; } }
    public override long Position { get { Live(); return position; } set => Seek(value, SeekOrigin.Begin); }
    public override void Flush() => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();
    public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();

    private static ArchiveWriteException Changed()=>new(
        ArchiveWriteReason.CatalogChanged,
        "The decoded TAR length, Zstandard header or replay differs from its reviewed catalog.");
}
