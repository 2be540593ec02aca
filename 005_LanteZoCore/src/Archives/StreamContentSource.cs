using LanteZo.Core.Resources;

namespace LanteZo.Core.Archives;

/// <summary>
/// An <see cref="IContentSource"/> that lets an archive engine expand an archive stored in a <see cref="FileStream"/>.
/// Reads serialize on an internal lock, because each read moves the shared stream position before reading.
/// </summary>
public sealed class StreamContentSource : IContentSource
{
    private readonly FileStream _stream;
    private readonly object _lock = new();

    public StreamContentSource(string displayName, FileStream stream)
    {
        _stream = stream;
        DisplayName = displayName;
    }

    public string DisplayName { get; }

    public long Length => _stream.Length;

    public bool CanSeek => true;

    public string? LocalPath => null;

    public int Read(long offset, Span<byte> buffer)
    {
        lock (_lock)
        {
            // An offset at or past the end returns 0 without moving the stream, which the caller
            // reads as end of data.
            if (offset >= _stream.Length)
            {
                return 0;
            }

            // Seek and read stay under one lock, so no other reader can move the position between
            // them.
            _stream.Position = offset;
            // This may fill less than the buffer, so callers loop until they have enough.
            return _stream.Read(buffer);
        }
    }

    public ContentRevision? GetRevision()
    {
        return new ContentRevision(_stream.Length, 0, null);
    }

    public void Dispose() => _stream.Dispose();
}
