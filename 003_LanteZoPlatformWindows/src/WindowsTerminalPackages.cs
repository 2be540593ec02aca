/*
 * Locates the Windows Terminal executable by trying each known package family and returning the
 * first path found. It returns null when not running on Windows. Lookups go through the kernel32
 * package functions declared below.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows;

internal static partial class WindowsTerminalPackages
{
    /// <summary>
    /// Searched in this order, so the stable package wins when several are installed.
    /// </summary>
    private static readonly string[] Families =
    [
        "Microsoft.WindowsTerminal_8wekyb3d8bbwe",
        "Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe",
        "Microsoft.WindowsTerminalCanary_8wekyb3d8bbwe",
    ];

    internal static string? FindExecutable()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var family in Families)
            if (FindFamilyExecutable(family) is { } path) return path;
        return null;
    }

    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Both functions return a Win32 error code as their result, so SetLastError stays off.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    private static extern unsafe int GetPackagesByPackageFamily(
        string packageFamilyName, ref uint count, nint* packageFullNames, ref uint bufferLength, char* buffer);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    private static extern unsafe int GetPackagePathByFullName(
        string packageFullName, ref uint pathLength, char* path);
}
