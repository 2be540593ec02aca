using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Paths handed to the elevated helper: a drive path becomes the volume GUID path of its drive
/// ("C:\a\b" becomes "\\?\Volume{…}\a\b"), so a drive letter mapped differently in the
/// administrator session cannot redirect it, and no link in the path is resolved on the way.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class ElevationPaths
{
    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetVolumeName(string mountPoint, char* volume, uint length);

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetVolumePathNames(string volume, char* names, uint length, out uint returned);

    /// <summary>
    /// The volume GUID path of an ordinary local drive path. Only the drive root is resolved to
    /// its volume; every later component is kept as typed. Other paths are refused.
    /// </summary>
    public static unsafe string ToVolumePathWithoutFollowing(string path)
    {
        var full = Path.GetFullPath(path);
        if (full.Length < 3 || full[1] != ':' || !char.IsAsciiLetter(full[0]) || full[2] != '\\' || PathUtil.IsUncPath(full))
            throw new IOException("The elevated helper takes ordinary local drive paths only.");
        var volume = stackalloc char[64];
        if (!GetVolumeName(char.ToUpperInvariant(full[0]) + @":\", volume, 64))
            throw new IOException($"The volume of {full[..2]} could not be named (error {Marshal.GetLastPInvokeError()}).");
        var name = new string(volume);
        return name + full[3..];
    }

    /// <summary>The same as <see cref="ToVolumePathWithoutFollowing"/>; a bound operation starts from the volume path.</summary>
    public static string ToVolumePathForBoundOperation(string path) => ToVolumePathWithoutFollowing(path);

    /// <summary>
    /// A volume GUID path shown as the drive path it is mounted at; a path of an unmounted volume,
    /// or any other path, is shown as it is.
    /// </summary>
    public static unsafe string ToDisplayPath(string path)
    {
        const string Prefix = @"\\?\Volume{";
        var end = path.IndexOf('\\', Prefix.Length);
        if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || end < 0) return path;
        var volume = path[..(end + 1)];
        var names = stackalloc char[1024];
        if (!GetVolumePathNames(volume, names, 1024, out _) || names[0] == '\0') return path;
        return new string(names) + path[(end + 1)..];
    }
}
