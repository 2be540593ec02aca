/*
 * Finds the terminal executable inside an installed package of a family, using the Windows package
 * queries in two calls each: the first asks for the counts and lengths, the second fills buffers
 * of that size.
 */
namespace LanteZo.Platform.Windows;

internal static partial class WindowsTerminalPackages
{
    /// <summary>
    /// The terminal executable of the first installed package of <paramref name="family"/>: its
    /// wt.exe, or WindowsTerminal.exe, in the package folder. Null when none is installed.
    /// </summary>
    private static unsafe string? FindFamilyExecutable(string family)
    {
        uint count = 0, length = 0;
        var status = GetPackagesByPackageFamily(family, ref count, null, ref length, null);
        // The size query must report a too-small buffer and at least one package; any other
        // outcome is treated as nothing installed.
        if (status != ErrorInsufficientBuffer || count == 0) return null;
        var names = new nint[count];
        var buffer = new char[length];
        fixed (nint* namePointers = names)
        fixed (char* text = buffer)
        {
            if (GetPackagesByPackageFamily(family, ref count, namePointers, ref length, text) != ErrorSuccess) return null;
            for (var i = 0; i < count; i++)
            {
                // Each pointer points into buffer at one NUL-terminated full package name.
                var fullName = new string((char*)names[i]);
                uint pathLength = 0;
                // The package path is fetched in the same two steps; a package whose path cannot
                // be read is skipped and the next one is tried.
                if (GetPackagePathByFullName(fullName, ref pathLength, null) != ErrorInsufficientBuffer || pathLength == 0) continue;
                var path = new char[pathLength];
                fixed (char* pathText = path)
                {
                    if (GetPackagePathByFullName(fullName, ref pathLength, pathText) != ErrorSuccess) continue;
                    var folder = new string(pathText);
                    // wt.exe is tried before WindowsTerminal.exe, and the first package that holds
                    // either one wins.
                    foreach (var executable in new[] { "wt.exe", "WindowsTerminal.exe" })
                    {
                        var candidate = Path.Combine(folder, executable);
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
        }
        return null;
    }
}
