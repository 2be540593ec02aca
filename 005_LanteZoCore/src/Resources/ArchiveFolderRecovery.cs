/*
 * Finds the nearest ancestor folder of a location's path that appears among the listed children's
 * keys, or null when the path itself is listed.
 */
namespace LanteZo.Core.Resources;

internal static class ArchiveFolderRecovery
{
    internal static Location? Nearest<T>(
        Location location,
        IReadOnlyDictionary<string, List<T>> children)
    {
        if (children.ContainsKey(location.Path))
            return null;
        var path = location.Path;
        do
        {
            var parent = path.LastIndexOf('/');
            // For "a/b/c" this tries "a/b", then "a", then the empty root path.
            path = parent < 0 ? string.Empty : path[..parent];
            if (children.ContainsKey(path))
                return location.WithPath(path);
        } while (path.Length > 0);

        return null;
    }
}
