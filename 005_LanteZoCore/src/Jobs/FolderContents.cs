namespace LanteZo.Core.Jobs;

/// <summary>
/// Everything a folder holds, read completely: each entry by its path under the folder, with its kind, size
/// and time. Two readings are equal only when they hold the same entries alike, so a comparison can tell that
/// a folder is still as it was compared.
/// </summary>
public sealed class FolderContents : IEquatable<FolderContents>
{
    private readonly (string Path, bool IsDirectory, bool IsLink, long Size, long ModifiedTicks)[] _entries;

    private FolderContents((string, bool, bool, long, long)[] entries) => _entries = entries;

    public int Files => _entries.Count(e => !e.IsDirectory);
    public int Folders => _entries.Count(e => e.IsDirectory);
    public long Bytes => _entries.Where(e => !e.IsDirectory).Sum(e => e.Size);

    /// <summary>Reads all a folder holds, links not followed; null when it holds more than <paramref name="limit"/>
    /// entries or any part of it cannot be read.</summary>
    public static FolderContents? Read(string folder, CancellationToken ct, long limit)
    {
        var entries = new List<(string, bool, bool, long, long)>();
        var pending = new Stack<string>();
        pending.Push(folder);
        try
        {
            while (pending.TryPop(out var current))
            {
                foreach (var info in new DirectoryInfo(current).EnumerateFileSystemInfos())
                {
                    ct.ThrowIfCancellationRequested();
                    if (entries.Count >= limit) return null;
                    bool link = info.LinkTarget is not null;
                    bool directory = (info.Attributes & FileAttributes.Directory) != 0;
                    entries.Add((Path.GetRelativePath(folder, info.FullName), directory, link,
                        directory || info is not FileInfo file ? 0 : file.Length, info.LastWriteTimeUtc.Ticks));
                    if (directory && !link) pending.Push(info.FullName);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        entries.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
        return new FolderContents(entries.ToArray());
    }

    /// <summary>"3 files and 1 folder, 12,345 bytes".</summary>
    public string Describe() =>
        $"{Files:N0} {(Files == 1 ? "file" : "files")} and {Folders:N0} {(Folders == 1 ? "folder" : "folders")}, {Bytes:N0} bytes";

    public bool Equals(FolderContents? other) => other is not null && _entries.AsSpan().SequenceEqual(other._entries);
    public override bool Equals(object? obj) => Equals(obj as FolderContents);
    public override int GetHashCode() => HashCode.Combine(_entries.Length, Bytes);
    public static bool operator ==(FolderContents? a, FolderContents? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(FolderContents? a, FolderContents? b) => !(a == b);
}
