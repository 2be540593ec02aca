using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives;

/// <summary>
/// The stream half that the Unix and the Windows held archive files share: reads, writes, seeks and
/// length changes use the held handle at the stream's own position, inside the file's byte bound,
/// and only after the held file has been revalidated, all under the parent folder's gate.
/// </summary>
internal abstract class HeldArchiveStream : Stream
{
    private readonly object gate;
    private readonly string system;
    protected SafeFileHandle held;
    protected readonly long maximum;
    protected bool writable;
    protected long position;

    /// <param name="system">The platform the messages name ("Unix", "Windows").</param>
    protected HeldArchiveStream(object gate, SafeFileHandle held, long maximum, bool writable, string system)
    {
        this.gate = gate;
        this.held = held;
        this.maximum = maximum;
        this.writable = writable;
        this.system = system;
    }

    /// <summary>Throws unless the held object may still be used.</summary>
    protected abstract void Live();

    /// <summary>Throws unless the held object may still be used and written.</summary>
    protected abstract void Writeable();

    /// <summary>Revalidates the held object and returns its length.</summary>
    protected abstract long ValidatedLength();

    /// <summary>Throws unless the held file still stands in its private folder.</summary>
    protected abstract void CheckPrivate();

    /// <summary>Makes what was written to the held file durable.</summary>
    protected abstract void SyncHeld();

    public override bool CanSeek => CanRead;
    /// <summary>
    /// Length goes through Validate, so it throws if the file was replaced, is not regular or
    /// exceeds the maximum.
    /// </summary>
    public override long Length { get { lock (gate) { Live(); return ValidatedLength(); } } }

    public override long Position
    {
        get { lock (gate) { Live(); return position; } }
        // Position may equal the maximum but never go past it or below 0.
        set { lock (gate) { Live(); Range(value, 0); position = value; } }
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        lock (gate)
        {
            Live();
            ValidatedLength();
            // Reads are clipped at the maximum. Example: maximum 100, position 90 and a 64-byte
            // buffer read at most 10 bytes, and at position 100 a read returns 0.
            int count = (int)Math.Min(buffer.Length, maximum - position);
            int read = RandomAccess.Read(held, buffer[..count], position);
            position += read;
            return read;
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
        => Write((ReadOnlySpan<byte>)buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        lock (gate)
        {
            Writeable();
            // Writes must end at or before the maximum. Example: maximum 100, position 90 and 20
            // bytes exceed the budget, and nothing is written.
            Range(position, buffer.Length);
            ValidatedLength();
            CheckPrivate();
            RandomAccess.Write(held, buffer, position);
            position += buffer.Length;
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        lock (gate)
        {
            Live();
            long start = origin switch
            {
                SeekOrigin.Begin => 0,
                SeekOrigin.Current => position,
                SeekOrigin.End => ValidatedLength(),
                _ => throw new ArgumentOutOfRangeException(nameof(origin)),
            };
            long next;
            // Overflow of the sum is reported as a budget error, like any other out-of-range
            // position.
            try { next = checked(start + offset); }
            catch (OverflowException) { throw Budget(); }
            Range(next, 0);
            return position = next;
        }
    }

    public override void SetLength(long value)
    {
        lock (gate)
        {
            Writeable();
            Range(value, 0);
            ValidatedLength();
            CheckPrivate();
            RandomAccess.SetLength(held, value);
        }
    }

    public override void Flush()
    {
        lock (gate)
        {
            Live();
            if (writable) SyncHeld();
        }
    }

    protected void Range(long offset, int count)
    {
        // The check is written as count > maximum - offset so that no sum can overflow. With
        // maximum 100, offset 100 and count 0 pass, while offset 100 and count 1 fail.
        if (offset < 0 || offset > maximum || count < 0 || count > maximum - offset) throw Budget();
    }

    protected ArchiveWriteException Budget()
        => new(ArchiveWriteReason.BudgetExceeded, "The " + system + " archive request exceeds its physical byte bound.");
}
