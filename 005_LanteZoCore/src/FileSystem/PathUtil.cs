using System.Globalization;
using System.Text;

namespace LanteZo.Core.FileSystem;

/// <summary>Path rules shared by every job: comparison, containment, names and device keys.</summary>
public static class PathUtil
{
    /// <summary>Windows and macOS volumes fold case by default; Linux compares exactly.</summary>
    public static StringComparison SafetyComparison { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The comparer matching <see cref="SafetyComparison"/>.</summary>
    public static StringComparer SafetyComparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// The key of the device that serves a path, for per-device I/O scheduling: the drive root or
    /// UNC share on Windows, the mount point (or the share of a per-share mount) elsewhere.
    /// </summary>
    public static string GetDeviceKey(string path)
    {
        if (!OperatingSystem.IsWindows()) return MountPoints.KeyOf(path);
        if (IsUncPath(path))
        {
            var parts = path.TrimStart('\\', '/').Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : @"\\" + (parts.Length == 1 ? parts[0] : "");
        }
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        return string.IsNullOrEmpty(root) ? path : WithUpperDrive(root);
    }

    /// <summary>Whether path is root itself or lies below it, compared by <see cref="SafetyComparison"/>.</summary>
    public static bool IsSameOrUnder(string path, string root)
    {
        var p = NormalizeForCompare(path);
        var r = NormalizeForCompare(root);
        if (string.Equals(p, r, SafetyComparison)) return true;
        if (!p.StartsWith(r, SafetyComparison)) return false;
        // A root that already ends with a separator ("/" or "C:\") contains everything after it.
        return IsSeparator(r[^1]) || IsSeparator(p[r.Length]);
    }

    /// <summary>The full path without a trailing separator, so two spellings of one place compare equal.</summary>
    public static string NormalizeForCompare(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Whether the name cannot be told apart from another one by its text: on Unix a name whose
    /// bytes are not valid UTF-8 is read with replacement characters, so it cannot be opened again by
    /// that text.
    /// </summary>
    public static bool HasAmbiguousUnixName(string path)
    {
        if (OperatingSystem.IsWindows()) return false;
        for (var i = 0; i < path.Length; i++)
        {
            var c = path[i];
            if (c == '\uFFFD') return true;
            if (char.IsHighSurrogate(c) && (i + 1 == path.Length || !char.IsLowSurrogate(path[++i]))) return true;
            if (char.IsLowSurrogate(c)) return true;
        }
        return false;
    }

    /// <summary>Throws when <see cref="HasAmbiguousUnixName"/> holds.</summary>
    public static void RefuseAmbiguousUnixName(string path)
    {
        if (HasAmbiguousUnixName(path))
            throw new IOException("The name is not valid UTF-8, so LanteZo cannot address it exactly; rename it with another tool first.");
    }

    /// <summary>Why a new item name cannot be used, or null when it can.</summary>
    public static string? ValidateNewName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Enter a name.";
        if (name is "." or "..") return "\".\" and \"..\" cannot be used as names.";
        if (name.Contains('/') || (OperatingSystem.IsWindows() && name.Contains('\\')))
            return "A name cannot contain a path separator.";
        if (name.Contains('\0')) return "A name cannot contain a NUL character.";
        if (Encoding.UTF8.GetByteCount(name) > 255) return "The name is too long.";
        if (OperatingSystem.IsWindows())
        {
            if (name.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0 || name.Any(c => c < ' '))
                return "Windows names cannot contain < > : \" | ? * or control characters.";
            if (name.EndsWith('.') || name.EndsWith(' ')) return "Windows names cannot end with a dot or a space.";
            if (IsReservedWindowsName(name)) return "This name is reserved by Windows.";
        }
        return null;
    }

    /// <summary>CON, PRN, AUX, NUL, COM1-9 and LPT1-9 (with superscript digits), with or without an extension.</summary>
    public static bool IsReservedWindowsName(string name)
    {
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
            && stem[3] is >= '1' and <= '9' or '\u00B9' or '\u00B2' or '\u00B3';
    }

    /// <summary>
    /// Refuses a Windows path that is not an ordinary drive or UNC file path: device and
    /// namespace prefixes, alternate streams and reserved device names. With allowMissing false
    /// the path must exist. Other systems have no such paths.
    /// </summary>
    public static void RequireOrdinaryWindowsPath(string path, bool allowMissing = false)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || path.StartsWith(@"\??\", StringComparison.Ordinal))
            throw new IOException("Device and namespace paths are not ordinary file paths.");
        if (!Path.IsPathFullyQualified(path)) throw new IOException("The path is not a full drive or network path.");
        var rest = path[(Path.GetPathRoot(path)?.Length ?? 0)..];
        if (rest.Contains(':')) throw new IOException("Alternate data streams are not ordinary file paths.");
        foreach (var part in rest.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
            if (IsReservedWindowsName(part) || part.EndsWith('.') && part is not ("." or "..") || part.EndsWith(' '))
                throw new IOException("The path names a reserved Windows device or an irregular name.");
        if (!allowMissing && !File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException("The path does not exist.", path);
    }

    /// <summary>Whether the path lies on a network file system (UNC share, network drive or network mount).</summary>
    public static bool IsOnNetwork(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (IsUncPath(path)) return true;
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
            }
            return UnixFiles.MountOf(path)?.DriveType == DriveType.Network;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>\\server\share\... (either slash), but not the \\?\ or \\.\ namespaces.</summary>
    public static bool IsUncPath(string path)
        => path.Length > 2 && IsSeparator(path[0]) && IsSeparator(path[1]) && path[2] is not ('?' or '.')
           && !IsSeparator(path[2]);

    /// <summary>\\server or \\server\ with no share named.</summary>
    public static bool IsUncServerRoot(string path)
        => IsUncPath(path) && path[2..].TrimEnd('\\', '/').IndexOfAny(['\\', '/']) < 0;

    /// <summary>"c:\x" becomes "C:\x"; anything else is returned as it is.</summary>
    public static string WithUpperDrive(string path)
        => path.Length >= 2 && path[1] == ':' && char.IsAsciiLetterLower(path[0])
            ? char.ToUpperInvariant(path[0]) + path[1..] : path;

    /// <summary>
    /// Expands a typed path: a leading ~ becomes the home folder and environment variables are
    /// expanded; the result is made absolute.
    /// </summary>
    public static string ExpandUserInput(string text)
    {
        var value = text.Trim();
        if (value == "~" || value.StartsWith("~/", StringComparison.Ordinal) || (OperatingSystem.IsWindows() && value.StartsWith(@"~\", StringComparison.Ordinal)))
            value = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), value[1..]);
        value = Environment.ExpandEnvironmentVariables(value);
        return value.Length == 0 ? value : Path.GetFullPath(value);
    }

    /// <summary>
    /// The first free name of the form "name (2).ext", "name (3).ext" and so on; a folder keeps any
    /// dot in its name. exists tells whether a candidate is taken.
    /// </summary>
    public static string MakeUniqueName(string name, Func<string, bool> exists, bool isDirectory)
    {
        var stem = isDirectory ? name : Path.GetFileNameWithoutExtension(name);
        var extension = isDirectory ? string.Empty : Path.GetExtension(name);
        if (stem.Length == 0) { stem = name; extension = string.Empty; }
        for (var n = 2; n < int.MaxValue; n++)
        {
            var candidate = stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + extension;
            if (!exists(candidate)) return candidate;
        }
        throw new IOException("No free name could be found.");
    }

    private static bool IsSeparator(char c) => c == '/' || (OperatingSystem.IsWindows() && c == '\\');
}
