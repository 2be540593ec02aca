/*
 * Defines the retained-file contract: identity, observation, review against an expected
 * observation, and a read view bound to it. It also defines a binding that pairs a file with its
 * reviewed observation. The read stream has a fixed reviewed length and reads through a positional
 * delegate. Under one lock, every member except the unsupported writes checks disposal and asks
 * the owner whether reading is still allowed.
 */
namespace LanteZo.Core.Archives;

/// <summary>
/// A retained source and its immutable expected-state revalidator. The revalidator
/// must inspect the openly renewable admitted witnesses after publication; after it
/// returns, these files are reopened under fixed destructive exclusions.
/// </summary>
internal interface IArchiveRetainedFile
{
    string ObjectIdentity { get; }
    ArchiveFileObservation Observe(CancellationToken ct);
    void Review(ArchiveFileObservation expected, CancellationToken ct);
    System.IO.Stream OpenReadView(ArchiveFileObservation expected, CancellationToken ct);
    /// <summary>Checks the committed metadata next to a handle-retained content view.</summary>
    public void ReviewMetadata(ArchiveFileObservation expected, CancellationToken ct) => Review(expected, ct);
}

internal sealed record ArchiveRetainedBinding(IArchiveRetainedFile File, ArchiveFileObservation Reviewed);

internal sealed class ArchiveRetainedReadStream(long length, ArchiveRetainedReadAt readAt, Func<bool> ownerIsReadable) : Stream
{
    /// <summary>
    /// The lock serializes position updates, reads and disposal.
    /// </summary>
    private readonly object gate = new(); private bool disposed; private long position = 0;
    /// <summary>
    /// CanRead turns false after disposal or when the owner is no longer readable, and CanSeek
    /// follows it.
    /// </summary>
    public override bool CanRead { get { lock (gate) return !disposed && ownerIsReadable(); } }
    public override bool CanSeek => CanRead;
    public override bool CanWrite => false;
    public override long Length { get { lock (gate) { Live(); return length; } } }
    public override long Position { get { lock (gate) { Live(); return position; } } set => Seek(value, SeekOrigin.Begin); }
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer)
    {
        lock (gate)
        {
            Live();
            // Reads are clamped to the reviewed length: with length 100, position 90 and a 64-byte
            // buffer, count is 10; at the end count is 0 and 0 is returned.
            var count = (int)Math.Min(buffer.Length, length - position);
            var read = readAt(position, buffer[..count]);
            // A short source, which returns 0 while bytes remain, counts as a changed file rather
            // than end of stream.
            if (read < 0 || read > count || (read == 0 && count != 0)) throw Changed();
            position += read;
            return read;
        }
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        lock (gate)
        {
            Live();
            var basis = origin switch { SeekOrigin.Begin => 0L, SeekOrigin.Current => position, SeekOrigin.End => length, _ => throw new ArgumentOutOfRangeException(nameof(origin)) };
            // The target must stay within 0 and the length: with length 100 and Current at 40,
            // offsets from -40 to 60 are allowed.
            if (offset < -basis || offset > length - basis) throw new IOException("The retained archive read exceeds its reviewed length.");
            return position = basis + offset;
        }
    }
    private void Live() { ObjectDisposedException.ThrowIf(disposed, this); if (!ownerIsReadable()) throw Changed(); }
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The retained archive read view is no longer available.");
    public override void Flush()
    {
        lock (gate) Live();
    }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Write(ReadOnlySpan<byte> buffer) => throw new NotSupportedException();
    /// <summary>
    /// Once the flag is set, every later access throws ObjectDisposedException.
    /// </summary>
    protected override void Dispose(bool disposing) { lock (gate) disposed = true; base.Dispose(disposing); }
}
