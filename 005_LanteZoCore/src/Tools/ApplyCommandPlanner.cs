namespace LanteZo.Core.Tools;

/// <summary>How a command LanteZo runs for the user finds its programs.</summary>
internal static class ApplyCommandPlanner
{
    /// <summary>The PATH with only its absolute folders: an empty or relative entry (".", "bin") would let a
    /// program lying in the working folder run in place of the one meant.</summary>
    internal static string AbsolutePathEntries(string path) =>
        string.Join(Path.PathSeparator, path.Split(Path.PathSeparator)
            .Where(entry => entry.Length > 0 && Path.IsPathFullyQualified(entry)));
}
