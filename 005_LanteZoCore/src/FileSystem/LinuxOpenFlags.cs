/*
 * Supplies the directory-only and no-follow open flag values, which differ between x64 and ARM64
 * Linux, plus a close-on-exec flag shared by both.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Core.FileSystem;

internal static class LinuxOpenFlags
{
    internal const int CloseOnExec = 0x00080000;

    /// <summary>
    /// Current is recomputed on each access from the running process's architecture.
    /// </summary>
    internal static (int Directory, int NoFollow) Current =>
        ForArchitecture(RuntimeInformation.ProcessArchitecture);

    internal static (int Directory, int NoFollow) ForArchitecture(Architecture architecture) =>
        architecture switch
        {
            Architecture.X64 => (0x00010000, 0x00020000),
            Architecture.Arm64 => (0x00004000, 0x00008000),
            _ => throw new PlatformNotSupportedException(
                "Linux file-open flags require x64 or ARM64.")
        };
}
