using System.Globalization;
using System.Text;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// The trash of the XDG trash specification (Linux) and the user's ~/.Trash (macOS, which keeps
/// no info records).
/// </summary>
public static class UnixTrash
{
    /// <summary>
    /// One trash: the files folder, the info folder of .trashinfo records (null on macOS) and, for
    /// a trash at the top of a mount, that top folder, against which recorded paths are relative.
    /// </summary>
    public sealed record Location(string Files, string? Info, string? TopDirectory);

    /// <summary>
    /// The trash an item at path goes to: the home trash when it is on the same device, otherwise
    /// $topdir/.Trash/$uid (when .Trash is a sticky, unlinked folder) or $topdir/.Trash-$uid.
    /// Null when there is none.
    /// </summary>
    public static Location? For(string path)
    {
        if (OperatingSystem.IsWindows()) return null;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return string.IsNullOrEmpty(home) ? null : new Location(Path.Join(home, ".Trash"), null, null);
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data) || !Path.IsPathFullyQualified(data))
            data = string.IsNullOrEmpty(home) ? null : Path.Join(home, ".local", "share");
        var item = UnixFiles.Stat(path, followLinks: false) ?? UnixFiles.Stat(Path.GetDirectoryName(path) ?? path);
        if (item is null) return null;
        if (data is not null && UnixFiles.Stat(NearestExisting(data)) is { } dataStat && dataStat.Device == item.Value.Device)
        {
            var trash = Path.Join(data, "Trash");
            return new Location(Path.Join(trash, "files"), Path.Join(trash, "info"), null);
        }
        var top = MountPoints.Containing(path);
        if (top is null) return null;
        var uid = UnixPermissions.CurrentUserId.ToString(CultureInfo.InvariantCulture);
        var shared = Path.Join(top, ".Trash");
        // The shared .Trash is used only when it is a real folder with the sticky bit.
        if (UnixFiles.Stat(shared, followLinks: false) is { IsDirectory: true, IsLink: false } sharedStat
            && (sharedStat.Mode & 0x200) != 0)
        {
            var own = Path.Join(shared, uid);
            return new Location(Path.Join(own, "files"), Path.Join(own, "info"), top);
        }
        var personal = Path.Join(top, ".Trash-" + uid);
        return new Location(Path.Join(personal, "files"), Path.Join(personal, "info"), top);
    }

    /// <summary>Creates the trash folders that are missing, private to the user (0700).</summary>
    public static void Prepare(Location trash)
    {
        const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(trash.Files, Private);
        if (trash.Info is not null) Directory.CreateDirectory(trash.Info, Private);
    }

    /// <summary>
    /// Percent-encodes a recorded path as the specification asks (RFC 2396 escaping of each UTF-8
    /// byte, with '/' kept): "a b/ü" becomes "a%20b/%C3%BC".
    /// </summary>
    public static string Escape(string path)
    {
        var text = new StringBuilder(path.Length);
        foreach (var b in Encoding.UTF8.GetBytes(path))
        {
            var c = (char)b;
            if (char.IsAsciiLetterOrDigit(c) || c is '/' or '-' or '_' or '.' or '!' or '~' or '*' or '\'' or '(' or ')')
                text.Append(c);
            else
                text.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    private static string NearestExisting(string path)
    {
        var current = path;
        while (!Directory.Exists(current) && Path.GetDirectoryName(current) is { } parent && parent != current)
            current = parent;
        return current;
    }
}
