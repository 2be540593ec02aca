/*
 * Exposes the TAR decompressed from a gzip stream as a read-only, seekable stream of known length.
 * Moving forward means reading into a scratch buffer and discarding it. Moving backward means
 * finishing the current pass, then rewinding the source to 0 and decoding again, with only two
 * passes in total, the constructor's included. Each pass must repeat the expected operating-system
 * and extra-flags header bytes and then deliver exactly length bytes and end. Any mismatch or
 * error sets failed for good.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed class SeekableGzipTarSource : Stream
{
    private readonly Stream source;
    private readonly long length;
    private readonly byte operatingSystem, extraFlags;
    private readonly CancellationToken ct;
    private readonly byte[] skip = new byte[64 * 1024];
    private StrictGzipReadStream? decoder;
    private long position;
    private int passes;
    private bool failed, disposed, ended;

    internal SeekableGzipTarSource(Stream source, long length, byte operatingSystem,
        byte extraFlags, CancellationToken ct)
    {
        // A decompressed length under 1024 or over 80 GiB is rejected as a changed catalog.
        if (length is < 1024 or > 80L * 1024 * 1024 * 1024) throw Changed();
        this.source = source; this.length = length;
        this.operatingSystem = operatingSystem; this.extraFlags = extraFlags; this.ct = ct;
        Reset();
    }

    private void Live()
    {
        ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested();
        if (failed) throw Changed();
    }
    private void Reset()
    {
        // The constructor uses the first pass, which leaves room for one backward seek.
        if (passes == 2) throw new ArchiveWriteException(ArchiveWriteReason.HardBudget,
            "The TAR.GZ replay exceeded its fixed pass budget.");
        decoder?.Dispose(); source.Position = 0;
        decoder = new StrictGzipReadStream(source, ct); passes++;
        // Both header fields must equal the values passed to the constructor on every pass, not
        // only the first.
        if (decoder.OperatingSystem != operatingSystem || decoder.ExtraFlags != extraFlags) {
            decoder.Dispose(); throw Changed();
        }
        position = 0; ended = false;
    }
    /// <summary>
    /// Draining to the end also makes Read confirm that nothing follows the expected length.
    /// </summary>
    internal void Complete() { while (Read(skip) != 0) { } }

    public override int Read(byte[] b, int o, int c) => Read(b.AsSpan(o, c));
    public override int Read(Span<byte> buffer)
    {
        Live(); if (buffer.IsEmpty) return 0;
        try {
            if (position == length) {
                // Once position reaches length, one extra byte from the decoder is treated as a
                // change; the end is confirmed once and then remembered in ended.
                if (!ended) { if (decoder!.ReadByte() != -1) throw Changed(); ended = true; }
                return 0;
            }
            // The request is capped at the remaining length, so a zero return before the end means
            // the stream is short.
            var n = decoder!.Read(buffer[..(int)Math.Min(buffer.Length, length - position)]);
            if (n == 0) throw Changed(); position += n; return n;
        } catch { failed = true; throw; }
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        Live();
        // A checked sum that overflows is turned into a catalog-change error, and any failure here
        // makes the stream unusable.
        try {
            long target = origin switch {
                SeekOrigin.Begin => offset, SeekOrigin.Current => checked(position + offset),
                SeekOrigin.End => checked(length + offset), _ => throw Changed() };
            if (target < 0 || target > length) throw Changed();
            // A seek from 8000 back to 0 reads the rest of the stream, restarts the decoder and
            // then reads nothing more.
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
    /// These report false after a failure or disposal, matching the checks in Live.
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
        "The decompressed TAR length, wrapper or replay state differs from its reviewed catalog.");
}
