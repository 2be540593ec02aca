namespace LanteZo.Terminal;

internal sealed partial class WindowsTerminalPaths
{
    /// <summary>
    /// The Windows twin of the installed Unix check: a path must be fully qualified and valid, and
    /// no existing folder on it may be a reparse point (a junction or a symbolic link), because an
    /// account that can move such a folder could substitute what the panel shows.
    /// <paramref name="shown"/> names the folder for the terminal when one is found.
    /// </summary>
    private static string? RefusePath(string path, out string? shown)
    {
        shown = null;
        if (!Path.IsPathFullyQualified(path))
            return "Use an absolute local path.";
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "The local path is invalid.";
        }
        foreach (var ancestor in TerminalLocalFacts.AncestorsFromRoot(full))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(ancestor); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                shown = TerminalText.PathEvidence(ancestor) + " is a junction or symbolic link; panels open real folders only.";
                return "A folder on this path is a junction or symbolic link; panels open real folders only.";
            }
        }
        return null;
    }
}
