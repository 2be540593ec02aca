namespace LanteZo.Remote.Sftp;

/// <summary>
/// Server paths: '/'-separated, absolute ("/srv/x") or relative to the folder the server starts
/// a session in ("" is that folder, "docs/a" is below it). Names are compared ordinally.
/// </summary>
public static class RemotePath
{
    /// <summary>A folder joined with one name: ("/", "a") gives "/a", ("", "a") gives "a".</summary>
    public static string Combine(string folder, string name)
    {
        if (folder.Length == 0) return name;
        return folder.EndsWith('/') ? folder + name : folder + "/" + name;
    }

    /// <summary>The folder holding a path, or null at the top ("/" or the start folder "").</summary>
    public static string? Parent(string path)
    {
        var trimmed = Trim(path);
        if (trimmed is "/" or "") return null;
        var slash = trimmed.LastIndexOf('/');
        return slash < 0 ? "" : slash == 0 ? "/" : trimmed[..slash];
    }

    /// <summary>The last component of a path.</summary>
    public static string Name(string path)
    {
        var trimmed = Trim(path);
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }

    /// <summary>Drops trailing slashes (but keeps the root "/") and repeated slashes.</summary>
    public static string Trim(string path)
    {
        while (path.Contains("//", StringComparison.Ordinal)) path = path.Replace("//", "/", StringComparison.Ordinal);
        return path.Length > 1 ? path.TrimEnd('/') is { Length: > 0 } t ? t : "/" : path;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or lies below it.</summary>
    public static bool IsSameOrUnder(string path, string folder)
    {
        path = Trim(path);
        folder = Trim(folder);
        if (string.Equals(path, folder, StringComparison.Ordinal)) return true;
        if (folder == "/") return path.StartsWith('/');
        if (folder.Length == 0) return !path.StartsWith('/');
        return path.StartsWith(folder + "/", StringComparison.Ordinal);
    }

    /// <summary>Why a name cannot be one literal server path component, or null when it can.</summary>
    public static string? ProblemWithName(string name)
    {
        if (name.Length == 0) return "Enter a name.";
        if (name is "." or "..") return "\".\" and \"..\" cannot be used as server names.";
        if (name.Contains('/')) return "A server name cannot contain \"/\".";
        if (name.Contains('\0')) return "A server name cannot contain a NUL character.";
        if (System.Text.Encoding.UTF8.GetByteCount(name) > 255) return "The name is longer than 255 bytes.";
        return null;
    }
}
