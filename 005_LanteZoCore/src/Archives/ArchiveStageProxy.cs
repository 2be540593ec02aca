/*
 * Mediates every read, write and resize of a caller-supplied seekable stage stream, holding the
 * stage within a fixed length and charging all IO against a byte allowance. Each call checks
 * bounds and reserves its cost first. Any refusal or stream exception sets a sticky poisoned flag,
 * and from then on every call is refused with a protocol-violation error.
 */
namespace LanteZo.Core.Archives;

public sealed class ArchiveStageProxy
{
    private readonly Stream _stage;
    private readonly long _maximumLength;
    private readonly long _maximumIo;
    private long _io;
    private bool _poisoned;

    public long Length => _stage.Length;

    public ArchiveStageProxy(
        Stream stage,
        long maximumLength,
        long maximumIo)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (!stage.CanSeek || !stage.CanRead || !stage.CanWrite ||
            stage.Length != 0)
            throw new ArgumentException(
                "An empty parent-owned seekable stage is required.",
                nameof(stage));
        // The length cap is 80 GiB. The IO allowance must cover at least one full pass over the
        // stage, but no more than four passes plus 16 MiB.
        if (maximumLength < 0 ||
            maximumLength > 80L * 1024 * 1024 * 1024 ||
            maximumIo < maximumLength ||
            maximumIo > maximumLength * 4L + 16L * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        _stage = stage;
        _maximumLength = maximumLength;
        _maximumIo = maximumIo;
    }

    public void WriteAt(long offset, ReadOnlySpan<byte> data)
    {
        Validate(offset, data.Length);
        try
        {
            _stage.Position = offset;
            _stage.Write(data);
        }
        catch
        {
            _poisoned = true;
            throw;
        }
    }

    public int ReadAt(long offset, Span<byte> buffer)
    {
        Validate(offset, buffer.Length);
        try
        {
            _stage.Position = offset;
            return _stage.Read(buffer);
        }
        catch
        {
            _poisoned = true;
            throw;
        }
    }

    public void SetLength(long length)
    {
        if (_poisoned || length < 0 || length > _maximumLength)
            Refuse();
        // Only growth is charged and shrinking costs nothing; growing a 100-byte stage to 400
        // reserves 300.
        long gap = Math.Max(0, length - _stage.Length);
        ReserveIo(gap);
        try
        {
            _stage.SetLength(length);
        }
        catch
        {
            _poisoned = true;
            throw;
        }
    }

    private void Validate(long offset, int count)
    {
        if (_poisoned || offset < 0 || offset > _maximumLength ||
            count > 64 * 1024 || count > _maximumLength - offset)
            Refuse();
        // Offsets past the current end are charged for the gap as well as the count. Reads are
        // charged the same way as writes. With a 100-byte stage, 10 bytes at offset 150 reserve 50
        // + 10 = 60.
        long gap = Math.Max(0, offset - _stage.Length);
        if (gap > _maximumIo - _io || count > _maximumIo - _io - gap)
            Refuse();
        ReserveIo(gap + count);
    }

    private void ReserveIo(long amount)
    {
        if (amount > _maximumIo - _io) Refuse();
        _io += amount;
    }

    private void Refuse()
    {
        _poisoned = true;
        throw new ArchiveWriteException(
            ArchiveWriteReason.ProtocolViolation,
            "The archive worker exceeded its granted stage or IO allowance.");
    }
}
