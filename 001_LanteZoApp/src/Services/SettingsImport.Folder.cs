using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

internal static partial class SettingsImport
{
    /// <summary>
    /// A folder path from an imported configuration as a local folder location. Environment
    /// variables are expanded and surrounding quotes dropped; only an absolute path of at most
    /// MaxPathLength characters to a folder that exists on this computer is kept. Plugin and
    /// network-protocol paths, commands, relative paths and missing folders give null.
    /// </summary>
    internal static Location? Folder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        if (expanded.Length > MaxPathLength || !Path.IsPathFullyQualified(expanded)) return null;
        try
        {
            string full = Path.GetFullPath(expanded);
            if (!Directory.Exists(full)) return null;
            // A trailing separator would leave the folder without a name; a root keeps its own.
            return Location.FileSystem(Path.TrimEndingDirectorySeparator(full));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
