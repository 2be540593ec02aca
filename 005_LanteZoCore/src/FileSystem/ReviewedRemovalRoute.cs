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
}
