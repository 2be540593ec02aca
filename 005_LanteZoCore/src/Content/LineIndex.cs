using System.Text;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Content;

/// <summary>
/// Line numbers of a text content, counted by its line feeds in the given encoding (one-based,
/// from <c>startOffset</c>, the first byte after a signature). The content is read once, as far as
/// a question needs, and a line start is remembered about every megabyte, so later questions read
/// only from the nearest remembered place. A changed content needs a new index.
/// </summary>
public sealed class LineIndex
{
    private const int ChunkSize = 256 * 1024;
    private const long Spacing = 1L << 20;

    private readonly IContentSource _source;
    private readonly int _unit;
    private readonly bool _bigEndian;
    private readonly long _start;
    private readonly object _gate = new();
    // Line starts: the line numbered Line begins at Offset. Both grow together.
    private readonly List<(long Offset, long Line)> _checkpoints;
    // Every line feed before _scanned is counted: _scanned lies in line _scannedLine, which begins at _scannedLineStart.
    private long _scanned, _scannedLine, _scannedLineStart;

    public LineIndex(IContentSource source, Encoding encoding, long startOffset)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        ArgumentNullException.ThrowIfNull(encoding);
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
        _unit = TextDecoding.UnitSize(encoding);
        _bigEndian = encoding.CodePage is 1201 or 12001;
        _start = startOffset;
        _checkpoints = [(startOffset, 1)];
        _scanned = _scannedLineStart = startOffset;
        _scannedLine = 1;
    }

    /// <summary>The number of the line that holds the byte at <paramref name="offset"/>.</summary>
    public long LineAt(long offset, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var end = Math.Min(offset, _source.Length);
            if (end <= _start) return 1;
            end = _start + (end - _start) / _unit * _unit;
            var (position, line, lineStart) = Nearest(end);
            return Walk(position, line, lineStart, end, null, progress, ct).Line;
        }
    }

    /// <summary>Where line <paramref name="line"/> begins, or null when the content has fewer lines.</summary>
    public long? FindLineStart(long line, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(line, 1);
        lock (_gate)
        {
            if (line == 1) return _start;
            var index = _checkpoints.FindLastIndex(point => point.Line <= line);
            var (position, at) = _checkpoints[index];
            if (_scannedLine <= line && _scannedLineStart > position) (position, at) = (_scannedLineStart, _scannedLine);
            if (at == line) return position < _source.Length ? position : null;
            var found = Walk(position, at, position, _source.Length, line, progress, ct);
            return found.Line == line && found.Position < _source.Length ? found.Position : null;
        }
    }

    /// <summary>The known place closest before <paramref name="offset"/>, with its line and where that line begins.</summary>
    private (long Position, long Line, long LineStart) Nearest(long offset)
    {
        if (_scanned <= offset) return (_scanned, _scannedLine, _scannedLineStart);
        var low = 0;
        var high = _checkpoints.Count - 1;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            if (_checkpoints[middle].Offset <= offset) low = middle; else high = middle - 1;
        }
        return (_checkpoints[low].Offset, _checkpoints[low].Line, _checkpoints[low].Offset);
    }

    /// <summary>
    /// Counts line feeds from <paramref name="position"/> (in line <paramref name="line"/>, which
    /// begins at <paramref name="lineStart"/>) up to <paramref name="end"/>, or until line
    /// <paramref name="stopLine"/> begins; returns the place reached and its line.
    /// </summary>
    private (long Position, long Line) Walk(long position, long line, long lineStart, long end, long? stopLine,
        IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[ChunkSize / _unit * _unit];
        while (position < end)
        {
            ct.ThrowIfCancellationRequested();
            var wanted = (int)Math.Min(buffer.Length, end - position);
            var read = _source.Read(position, buffer.AsSpan(0, wanted));
            if (read <= 0) throw new IOException("The content ended before its length while lines were counted.");
            read -= read % _unit;
            if (read == 0) throw new IOException("The content ended inside a character while lines were counted.");
            for (var at = NextFeed(buffer, 0, read); at >= 0; at = NextFeed(buffer, at + _unit, read))
            {
                line++;
                lineStart = position + at + _unit;
                if (lineStart > _scanned && lineStart - _checkpoints[^1].Offset >= Spacing) _checkpoints.Add((lineStart, line));
                if (line == stopLine)
                {
                    Advance(lineStart, line, lineStart);
                    return (lineStart, line);
                }
            }
            position += read;
            Advance(position, line, lineStart);
            progress?.Report(position);
        }
        return (position, line);
    }

    private void Advance(long position, long line, long lineStart)
    {
        if (position <= _scanned) return;
        _scanned = position;
        _scannedLine = line;
        _scannedLineStart = lineStart;
    }

    /// <summary>The next line feed at or after <paramref name="from"/>, on a code-unit boundary; -1 when none.</summary>
    private int NextFeed(byte[] bytes, int from, int count)
    {
        if (_unit == 1)
        {
            var found = bytes.AsSpan(from, count - from).IndexOf((byte)'\n');
            return found < 0 ? -1 : from + found;
        }
        for (var at = from; at + _unit <= count; at += _unit)
        {
            var low = _bigEndian ? at + _unit - 1 : at;
            if (bytes[low] != '\n') continue;
            var clean = true;
            for (var part = 0; part < _unit && clean; part++)
                if (at + part != low && bytes[at + part] != 0) clean = false;
            if (clean) return at;
        }
        return -1;
    }
}
