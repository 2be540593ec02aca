namespace LanteZo.Core.Platform;

/// <summary>Shell helpers that work the same on every Unix.</summary>
public static class PortableShellServices
{
    /// <summary>The system folders a tool is taken from; PATH is never consulted.</summary>
    private static readonly string[] SystemFolders = ["/usr/bin", "/bin", "/usr/sbin", "/sbin"];

    /// <summary>
    /// The full path of a system tool from the fixed system folders, so a program of the same
    /// name earlier on PATH is never started.
    /// </summary>
    public static string ResolveSystemTool(string name)
    {
        if (name.Contains('/') || name is "" or "." or "..")
            throw new ArgumentException("A tool is named without a folder.", nameof(name));
        foreach (var folder in SystemFolders)
        {
            var candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException($"The system tool '{name}' is not installed.", name);
    }
}
