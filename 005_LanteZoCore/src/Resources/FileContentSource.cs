using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Resources;

/// <summary>
/// The bytes of a local file, read through the handle opened at construction, so a file renamed or
/// replaced later is not read in its place. <see cref="IsStillNamed"/> tells whether the path still
/// leads to the opened file.
/// </summary>
public sealed class FileContentSource : IHeldContentSource
{
    private readonly SafeFileHandle _file;

    public FileContentSource(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            LocalPath = Path.GetFullPath(path);
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    public string DisplayName => LocalPath;

    public string LocalPath { get; }

    public long Length => RandomAccess.GetLength(_file);

    public bool CanSeek => true;

    public int Read(long offset, Span<byte> buffer)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        return RandomAccess.Read(_file, buffer, offset);
    }

    /// <summary>The held file's revision now: its length and last write time.</summary>
    public ContentRevision? GetRevision() =>
        new ContentRevision(RandomAccess.GetLength(_file), File.GetLastWriteTimeUtc(_file).Ticks, null);

    /// <summary>True while the path names a file with the opened file's length and time.</summary>
    public bool IsStillNamed()
    {
        try
        {
            var info = new FileInfo(LocalPath);
            return info.Exists && info.LinkTarget is null && info.Length == RandomAccess.GetLength(_file)
                && info.LastWriteTimeUtc == File.GetLastWriteTimeUtc(_file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public void Dispose() => _file.Dispose();
}
