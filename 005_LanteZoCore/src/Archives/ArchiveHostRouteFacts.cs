/*
 * Reports host facts for archive decisions: the runtime identifier, marked when the process runs
 * under a different architecture than the OS, and the file-system format of a folder's volume.
 * Network volumes, volumes that are not ready and lookup errors all yield null.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives;

/// <summary>
/// Value-only host and file-system evidence.
/// </summary>
internal static class ArchiveHostRouteFacts
{
    internal static string RuntimeIdentifier()
    {
        string runtime = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;
        return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            ? runtime : runtime + "-emulated";
    }

    internal static string? FileSystemOf(string folder)
    {
        try
        {
            string full = Path.GetFullPath(folder);
            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var drive = DriveInfo.GetDrives()
                .Where(candidate =>
                {
                    // Matches by root prefix and keeps the longest match. On Linux, "/home/a"
                    // matches both "/" and "/home", and "/home" wins. The last clause covers roots
                    // like "/" that already end in a separator.
                    string root = Path.TrimEndingDirectorySeparator(candidate.Name);
                    return string.Equals(full, root, comparison) ||
                        full.StartsWith(root + Path.DirectorySeparatorChar, comparison) ||
                        (Path.EndsInDirectorySeparator(candidate.Name) && full.StartsWith(candidate.Name, comparison));
                })
                .MaxBy(candidate => candidate.Name.Length);
            return drive is null || OperatingSystem.IsWindows() && drive.DriveType == DriveType.Network ? null
                : drive.IsReady ? LocalFileSystem(drive.DriveType, drive.DriveFormat) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        { return null; }
    }

    internal static string? LocalFileSystem(DriveType type, string format) =>
        type == DriveType.Network ? null : format;
}
