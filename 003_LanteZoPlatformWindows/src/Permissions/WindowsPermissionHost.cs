namespace LanteZo.Platform.Windows.Permissions;
using System.Runtime.InteropServices;
using LanteZo.Core.Permissions;

/// Fails with one message when the requested Windows permissions provider cannot apply.
internal static class WindowsPermissionHost
{
    /// Returns null only when this process can provide the OS-owned Windows translation.
    internal static string? Refusal(string route) => Refusal(route, OperatingSystem.IsWindows(),
        RuntimeInformation.ProcessArchitecture, RuntimeInformation.OSArchitecture);

    internal static string? Refusal(string route, bool windows, Architecture process,
        Architecture os)
    {
        if (!windows)
        {
            return $"This {route} requires Windows.";
        }

        // Only a native x64 or Arm64 process qualifies; x86, or any mismatch with the OS
        // architecture, is refused.
        if (process == os && process is Architecture.X64 or Architecture.Arm64)
        {
            return null;
        }

        // A mismatch on an Arm64 OS means this process runs under emulation.
        return os == Architecture.Arm64
            ? $"On Windows on Arm, this {route} needs the Arm64 build of LanteZo; this copy runs emulated."
            : $"This {route} requires Windows x64 or Arm64.";
    }
}
