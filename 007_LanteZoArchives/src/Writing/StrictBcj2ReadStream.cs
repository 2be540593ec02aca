using System.Buffers.Binary;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Joins BCJ2's four inputs (main bytes, CALL targets, JMP/Jcc targets, range-coded choices) back
/// into exactly <c>length</c> bytes of x86 code. After each branch opcode that is not the last
/// byte, a choice bit (modelled by the byte before E8, or E9, or Jcc) says whether the next four
/// bytes come from a target stream, as an absolute big-endian address turned back into a relative
/// one. Every input must be read exactly to its declared length by the end; the choices may leave
/// only the bytes the range coder's flush wrote past its last normalisation.
/// </summary>
internal sealed class StrictBcj2ReadStream : Stream
{
    private const uint Top = 1u << 24;

    private readonly Input[] inputs;
    private readonly ushort[] probabilities = Enumerable.Repeat((ushort)1024, 258).ToArray();
    private readonly long length;
    private readonly CancellationToken ct;
    private readonly byte[] pending = new byte[4];
    private int pendingStart, pendingCount;
    private long produced;
    private uint range = uint.MaxValue, code;
    private byte previous, opcode;
    private bool choiceDue, finished, failed, disposed;

    internal StrictBcj2ReadStream(Stream[] sources, long[] lengths, long length, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lengths);
        if (sources.Length != 4 || lengths.Length != 4 || length < 0 || lengths.Any(static value => value < 0)
            || lengths[3] < 5)
            throw Invalid();
        ct.ThrowIfCancellationRequested();
        this.length = length;
        this.ct = ct;
        inputs = new Input[4];
        for (int i = 0; i < 4; i++) inputs[i] = new Input(sources[i], lengths[i]);
        // The range coder's first byte is always zero; the next four start the code.
        if (inputs[3].Byte() != 0) throw Invalid();
        for (int i = 0; i < 4; i++) code = code << 8 | inputs[3].Byte();
        if (code == uint.MaxValue) throw Invalid();
    }

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (failed) throw Invalid();
        try
        {
            int written = 0;
            while (written < buffer.Length && produced < length)
            {
                ct.ThrowIfCancellationRequested();
                if (pendingCount > 0)
                {
                    buffer[written++] = pending[pendingStart++];
                    pendingCount--;
                    produced++;
                    continue;
                }
                if (choiceDue)
                {
                    choiceDue = false;
                    Choose();
                    continue;
                }
                byte b = inputs[0].Byte();
                buffer[written++] = b;
                produced++;
                if (StrictBcj2Branch(previous, b) && produced < length)
                {
                    // The choice is decoded with the byte before the opcode still in previous.
                    opcode = b;
                    choiceDue = true;
                }
                else previous = b;
            }
            if (produced == length && !finished) Finish();
            return written;
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    private static bool StrictBcj2Branch(byte previous, byte current) => SevenZipBcj2Encoder.IsBranch(previous, current);

    /// <summary>Decodes the choice after an opcode; a taken branch queues the four relative target bytes.</summary>
    private void Choose()
    {
        int model = opcode == 0xE8 ? previous : opcode == 0xE9 ? 256 : 257;
        if (!Bit(model))
        {
            previous = opcode;
            return;
        }
        if (length - produced < 4) throw Invalid();
        var source = inputs[opcode == 0xE8 ? 1 : 2];
        uint absolute = 0;
        for (int i = 0; i < 4; i++) absolute = absolute << 8 | source.Byte();
        uint relative = absolute - (uint)(produced + 4);
        BinaryPrimitives.WriteUInt32LittleEndian(pending, relative);
        pendingStart = 0;
        pendingCount = 4;
        previous = (byte)(relative >> 24);
    }

    private bool Bit(int model)
    {
        uint probability = probabilities[model];
        uint bound = (range >> 11) * probability;
        bool one;
        if (code < bound)
        {
            range = bound;
            probabilities[model] = (ushort)(probability + ((2048 - probability) >> 5));
            one = false;
        }
        else
        {
            range -= bound;
            code -= bound;
            probabilities[model] = (ushort)(probability - (probability >> 5));
            one = true;
        }
        if (range < Top)
        {
            range <<= 8;
            code = code << 8 | inputs[3].Byte();
        }
        return one;
    }

    /// <summary>At the end, the main and target inputs must be used up; the choices may keep only their flush tail.</summary>
    private void Finish()
    {
        finished = true;
        if (pendingCount != 0 || inputs[0].Left != 0 || inputs[1].Left != 0 || inputs[2].Left != 0 || inputs[3].Left > 4)
            throw Invalid();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override bool CanRead => !disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => length;
    public override long Position { get => produced; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The four inputs belong to the folder decoder that made them.
        disposed = true;
        base.Dispose(disposing);
    }

    private static ArchiveWriteException Invalid() =>
        new(ArchiveWriteReason.InvalidArchive, "The 7z BCJ2 streams are damaged or do not fit their declared sizes.");

    /// <summary>One input read through a buffer, never past its declared length.</summary>
    private sealed class Input(Stream source, long declared)
    {
        private readonly byte[] buffer = new byte[16384];
        private int start, count;
        private long taken;

        internal long Left => declared - taken;

        internal byte Byte()
        {
            if (taken == declared) throw Invalid();
            if (start == count)
            {
                int want = (int)Math.Min(buffer.Length, declared - taken);
                count = source.Read(buffer, 0, want);
                start = 0;
                if (count <= 0) throw Invalid();
            }
            taken++;
            return buffer[start++];
        }
    }
}
