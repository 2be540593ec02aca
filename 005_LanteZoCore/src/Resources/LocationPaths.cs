namespace LanteZo.Core.Resources;

/// <summary>How two locations' paths relate.</summary>
public static class LocationPaths
{
    /// <summary>
    /// True when two local folders are the same or one lies inside the other, so a walk or a copy
    /// between them would meet itself. Case is ignored on Windows and macOS.
    /// </summary>
    public static bool PathsOverlap(this Location left, Location right)
    {
        if (!left.IsFileSystem || !right.IsFileSystem) return left == right;
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(left.Path)) + Path.DirectorySeparatorChar;
        var b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(right.Path)) + Path.DirectorySeparatorChar;
        return a.StartsWith(b, comparison) || b.StartsWith(a, comparison);
    }
}
