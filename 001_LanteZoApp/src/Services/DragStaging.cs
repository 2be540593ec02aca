using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

/// <summary>
/// Copies dragged items that are not local files (archive members, remote or image entries) into
/// a private folder of their own, so a drop receives real files. Folders of such places are not
/// staged: they are copied or extracted with F5.
/// </summary>
internal static class DragStaging
{
    internal const string Folder = "drag";

    /// <summary>At most this many bytes are staged for one drag.</summary>
    internal const long MaximumBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// The staged path of each item, in selection order, or why none was staged. The copies lie in
    /// one new folder under <paramref name="tempRoot"/>, each in a numbered folder so equal names
    /// stay apart.
    /// </summary>
    internal static (IReadOnlyList<string>? Paths, string? DeclineReason) Stage(IReadOnlyList<ItemRef> selection,
        ProviderRegistry providers, IFileSystemOperations fileOperations, string? tempRoot, CancellationToken cancellationToken)
    {
        if (tempRoot is null) return (null, "There is no private folder to stage the items in.");
        foreach (var item in selection)
        {
            if (item.IsContainer)
                return (null, $"“{Formatters.SafeName(item.Name)}” is a folder in {Formatters.SafeName(providers.Display(item.Parent))}. Copy or extract it with F5 first.");
            if (Path.GetFileName(item.Name) != item.Name || item.Name is "" or "." or "..")
                return (null, $"“{Formatters.SafeName(item.Name)}” has no name that a file can take here.");
        }
        var parent = Path.Combine(tempRoot, Folder);
        Directory.CreateDirectory(parent);
        var directory = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var paths = new List<string>(selection.Count);
        try
        {
            long staged = 0;
            var buffer = new byte[1024 * 1024];
            for (int index = 0; index < selection.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = selection[index];
                using var source = providers.For(item.Parent).OpenContent(item);
                if (source is null)
                {
                    TemporarySweep.RemoveTree(directory);
                    return (null, $"“{Formatters.SafeName(item.Name)}” cannot be read from {Formatters.SafeName(providers.Display(item.Parent))}.");
                }
                if ((staged += Math.Max(0, source.Length)) > MaximumBytes)
                {
                    TemporarySweep.RemoveTree(directory);
                    return (null, "The selection is larger than 4 GiB, the most one drag stages.");
                }
                var folder = Directory.CreateDirectory(Path.Combine(directory, index.ToString(System.Globalization.CultureInfo.InvariantCulture))).FullName;
                var path = Path.Combine(folder, item.Name);
                using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    long offset = 0;
                    for (int read; (read = source.Read(offset, buffer)) > 0; offset += read)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, read);
                    }
                    if (offset != source.Length && source.Length >= 0)
                        throw new IOException($"“{item.Name}” ended before its length while it was staged.");
                }
                paths.Add(path);
            }
            return (paths, null);
        }
        catch
        {
            TemporarySweep.RemoveTree(directory);
            throw;
        }
    }

    /// <summary>Removes the folder of staged copies that holds these paths.</summary>
    internal static void Discard(IReadOnlyList<string> paths, string? tempRoot)
    {
        if (paths.Count == 0 || tempRoot is null) return;
        var parent = Path.GetFullPath(Path.Combine(tempRoot, Folder));
        // paths[0] is <parent>/<drag folder>/<index>/<name>: the drag folder goes as a whole.
        var directory = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(paths[0])));
        if (directory is null || !string.Equals(Path.GetDirectoryName(directory), parent, StringComparison.Ordinal))
            throw new IOException("The staged copies are not in the private drag folder.");
        TemporarySweep.RemoveTree(directory);
    }
}
