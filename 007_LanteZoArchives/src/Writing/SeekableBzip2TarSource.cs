/*
 * Presents the TAR decoded from a bzip2 stream as a read-only, seekable stream of a fixed length.
 * Forward seeks read and discard into a scratch buffer. A backward seek first drains the current
 * pass to its end, then restarts decoding from source position 0, and only two decoding passes are
 * allowed, counting the constructor's. Each pass must show the expected block size and yield
 * exactly length bytes followed by end of stream. Any mismatch or error sets failed, after which
 * every call throws.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed class SeekableBzip2TarSource : Stream
{
    private readonly Stream source;
    private readonly long length;
    private readonly byte blockSize;
    private readonly CancellationToken ct;
    private readonly byte[] skip = new byte[65536];
    private StrictBzip2ReadStream? decoder;
    private long position;
    private int passes;
    private bool failed, disposed, ended;

    internal SeekableBzip2TarSource(Stream source, long length, byte blockSize,
        CancellationToken ct)
    {
        // A length under 1024 or over 80 GiB is treated as a changed catalog.
        if (length is < 1024 or > 80L * 1024 * 1024 * 1024) throw Changed();
        this.source = source; this.length = length; this.blockSize = blockSize; this.ct = ct;
        Reset();
    }

    private void Live()
    {
        ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested();
        if (failed) throw Changed();
    }
    private void Reset()
    {
        // passes counts every decoder created, so after the constructor only one backward seek can
        // succeed.
        if (passes == 2) throw new ArchiveWriteException(ArchiveWriteReason.HardBudget,
            "The TAR.BZ2 replay exceeded its fixed pass budget.");
        decoder?.Dispose(); source.Position = 0;
        decoder = new StrictBzip2ReadStream(source, ct); passes++;
        if (decoder.BlockSize != blockSize) { decoder.Dispose(); throw Changed(); }
        position = 0; ended = false;
    }
    /// <summary>
    /// Reading to the end also runs the trailing-byte check in Read, so a full pass is verified
    /// before any restart.
    /// </summary>
    internal void Complete() { while (Read(skip) != 0) { } }

    public override int Read(byte[] b, int o, int c) => Read(b.AsSpan(o, c));
    public override int Read(Span<byte> b)
    {
        Live(); if (b.IsEmpty) return 0;
        try {
            if (position == length) {
                // At the expected length the decoder must report end once; any extra decoded byte
                // means the content differs.
                if (!ended) { if (decoder!.ReadByte() != -1) throw Changed(); ended = true; }
                return 0;
            }
            // The read is clamped so position never passes length, and a zero read before length
            // means the data is too short.
            var n = decoder!.Read(b[..(int)Math.Min(b.Length, length - position)]);
            if (n == 0) throw Changed(); position += n; return n;
        } catch { failed = true; throw; }
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        Live();
        // Overflow in the checked sums is reported as a changed catalog; every failure sets
        // failed.
        try {
            long target = origin switch {
                SeekOrigin.Begin => offset, SeekOrigin.Current => checked(position + offset),
                SeekOrigin.End => checked(length + offset), _ => throw Changed() };
            if (target < 0 || target > length) throw Changed();
            // For example, at 5000 a seek to 100 drains to the end, restarts and then skips 100
            // bytes.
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
    /// These turn false once the stream has failed or been disposed, matching the checks in Live.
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
        "The decoded TAR length, BZip2 block size or replay differs from its reviewed catalog.");
}
