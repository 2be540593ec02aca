namespace LanteZo.Archives.Rar15;

/// <summary>
/// Bits are kept left-aligned in _bits: the next stream bit is bit 63, and _count says how many top
/// bits are real.
/// </summary>
internal sealed class Rar15BitReader
{
    readonly byte[] _buffer = new byte[16 * 1024];
    Stream _source = Stream.Null;
    int _bufferPos, _bufferLength;
    bool _sourceEnded;
    ulong _bits;
    int _count;

    public void Reset(Stream source)
    {
        _source = source;
        _bufferPos = _bufferLength = 0;
        _sourceEnded = false;
        _bits = 0;
        _count = 0;
    }

    public uint Peek(int count)
    {
        // A count of 0 is refused because a 64-bit shift by 64 wraps to a shift of 0 and would
        // return all of _bits.
        if (count is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Read-ahead at the end of the stream is allowed to be 0; a Huffman
        // decoder can peek what is needed to decide a codeword even though
        // only a few bits of it will actually be consumed. Skip is what
        // decides a clean end of stream.
        if (_count < count)
        {
            Fill();
        }
        return (uint)(_bits >> (64 - count));
    }

    public void Skip(int count)
    {
        if (count is < 0 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (_count < count)
        {
            // One refill reaches at least 57 bits unless the source has ended, so a second
            // shortfall means the data really is short.
            Fill();
            if (_count < count)
            {
                throw Rar15Data.Truncated();
            }
        }
        _bits <<= count;
        _count -= count;
    }

    public uint Read(int count)
    {
        var value = Peek(count);
        Skip(count);
        return value;
    }

    public bool ReadBit() => Read(1) != 0;

    void Fill()
    {
        // Stopping above 56 leaves room for a whole byte: at _count 56 the byte lands at shift 0
        // and _count becomes 64.
        while (_count <= 56)
        {
            if (_bufferPos == _bufferLength)
            {
                // Once a read has returned nothing, the source is never asked again.
                if (_sourceEnded)
                {
                    break;
                }
                var read = _source.Read(_buffer, 0, _buffer.Length);
                if (read <= 0)
                {
                    _sourceEnded = true;
                    break;
                }
                if (read > _buffer.Length)
                {
                    throw new InvalidOperationException("The packed data stream returned more bytes than were asked for.");
                }
                _bufferPos = 0;
                _bufferLength = read;
            }
            _bits |= (ulong)_buffer[_bufferPos++] << (56 - _count);
            _count += 8;
        }
    }
}
