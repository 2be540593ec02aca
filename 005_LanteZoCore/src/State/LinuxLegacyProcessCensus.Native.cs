using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.State;

public static partial class LinuxLegacyProcessCensus
{
    /// <summary>
    /// Whether another LanteZo of any account is running, with no guard to tell cooperating peers:
    /// every match counts. <paramref name="excludedProcessId"/> (the asking process) is left out.
    /// Null when the process list could not be read.
    /// </summary>
    internal static bool? OtherLanteZoRunning(IReadOnlyList<CensusProcess>? processes = null, int? excludedProcessId = null,
        uint? user = null, Action<int, string, string>? diagnostic = null)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("The Linux process census is Linux-only.");
        processes ??= Collect(diagnostic);
        if (processes is null) return null;
        var others = processes.Where(process => process.Pid != excludedProcessId).ToList();
        return Decide(others, new HashSet<int>(), user ?? UnixPermissions.CurrentUserId, diagnostic);
    }

    /// <summary>open(2) with the path as UTF-8; the error is kept for Marshal.GetLastPInvokeError.</summary>
    private static unsafe int OpenNative(string path, int flags)
    {
        var bytes = Encoding.UTF8.GetBytes(path + "\0");
        fixed (byte* native = bytes)
        {
            Marshal.SetLastSystemError(0);
            var result = open(native, flags);
            Marshal.SetLastPInvokeError(Marshal.GetLastSystemError());
            return result;
        }
    }

    /// <summary>openat(2) with the leaf as UTF-8; the error is kept for Marshal.GetLastPInvokeError.</summary>
    private static unsafe int OpenAtNative(int directory, string leaf, int flags, uint mode)
    {
        var bytes = Encoding.UTF8.GetBytes(leaf + "\0");
        fixed (byte* native = bytes)
        {
            Marshal.SetLastSystemError(0);
            var result = openat(directory, native, flags, mode);
            Marshal.SetLastPInvokeError(Marshal.GetLastSystemError());
            return result;
        }
    }
}
