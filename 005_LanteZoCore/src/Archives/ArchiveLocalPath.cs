using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>Canonical local archive paths for the native writers, which open folders component by component without following links.</summary>
internal static class ArchiveLocalPath
{
    /// <summary>
    /// Resolves links in the folder that holds the archive and keeps the archive's own leaf, which
    /// is never followed. A folder that does not exist yet is only normalised.
    /// </summary>
    internal static string ResolveParent(string archivePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(archivePath);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(archivePath));
        var directory = Path.GetDirectoryName(full);
        var leaf = Path.GetFileName(full);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(leaf)) return full;
        string? resolved = OperatingSystem.IsWindows()
            ? Directory.Exists(directory) ? new DirectoryInfo(directory).ResolveLinkTarget(true)?.FullName ?? directory : null
            : UnixFiles.RealPath(directory);
        return Path.Combine(resolved ?? directory, leaf);
    }
}
