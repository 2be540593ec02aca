namespace LanteZo.Core.FileSystem;

// Whether the reviewed removal route may take a path: each platform gives
// its own reason to refuse.
public static partial class ReviewedRemovalRoute
{
    // Why the reviewed route refuses this path, or null when it does not.
    public static string? Refusal(string path)
    {
        // A null answer lets the route take the path; each platform keeps its own rules.
        if (!OperatingSystem.IsWindows())
            return UnixIdentifiedRemoval.RouteRefusal(path);
        return WindowsRefusal(path);
    }

    // The reviewed route on Windows takes only an ordinary local drive path below a folder; a
    // share, a device or namespace path, or a drive root is refused.
    private static string? WindowsRefusal(string path)
    {
        if (PathUtil.IsUncPath(path))
            return "The reviewed route does not remove items on a network share.";
        try { PathUtil.RequireOrdinaryWindowsPath(path, allowMissing: true); }
        catch (IOException error) { return error.Message; }
        var full = Path.GetFullPath(path);
        return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(full)) is null
            ? "A drive root cannot be removed." : null;
    }
}
