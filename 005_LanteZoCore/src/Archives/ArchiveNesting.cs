using LanteZo.Core.Resources;
using System.IO;

namespace LanteZo.Core.Archives;

/// <summary>
/// Bounds archive-in-archive nesting. A chain deeper than
/// <see cref="MaximumDepth"/> layers is refused.
/// </summary>
internal static class ArchiveNesting
{
    /// <summary>A file directly in an archive has depth 1.</summary>
    internal const int MaximumDepth = 8;

    /// <summary>
    /// Counts cabinets above a location and refuses any chain deeper than
    /// <see cref="MaximumDepth"/>, found by walking <c>Container</c> links.
    /// </summary>
    internal static void RequireWithinLimit(Location location, int additionalDepth = 0)
    {
        // additionalDepth counts layers a caller is about to add.
        var depth = additionalDepth;
        // Only archive hosts are counted. A file in an archive inside another archive has depth 2,
        // and a ninth layer throws.
        for (var host = location.Container; host is not null && !host.IsFileSystem; host = host.Container)
            if (++depth > MaximumDepth)
                throw new InvalidDataException($"Archives are nested more than {MaximumDepth} levels deep.");
    }
}
