namespace LanteZo.Platform.Windows;

/// <summary>Where held-handle file work applies: paths on this computer's own drives.</summary>
internal static class WindowsIcons
{
    /// <summary>
    /// True for a fully qualified path on a local fixed or removable drive (including its \\?\
    /// form); false for network shares, mapped network drives and anything unresolvable.
    /// </summary>
    internal static bool IsLocal(string? path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path)) return false;
        var plain = path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            ? path[4..] : path;
        if (!Path.IsPathFullyQualified(plain) || plain.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        try
        {
            var root = Path.GetPathRoot(plain);
            if (string.IsNullOrEmpty(root)) return false;
            return new DriveInfo(root).DriveType is DriveType.Fixed or DriveType.Removable;
        }
        catch (Exception error) when (error is ArgumentException or IOException)
        {
            return false;
        }
    }
}
