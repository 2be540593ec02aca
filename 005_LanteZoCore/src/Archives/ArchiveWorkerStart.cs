using System.Diagnostics;
using System.Globalization;

namespace LanteZo.Core.Archives;

/// <summary>
/// How the Linux and the macOS archive processes start their launcher: no shell or window, the
/// standard streams redirected, an environment of fixed entries only, then the launch argument, the
/// nonce, this process's id, the CPU limit and the worker's own arguments.
/// </summary>
internal static class ArchiveWorkerStart
{
    internal static ProcessStartInfo Info(string executable, string workingDirectory, string launchArgument, Guid nonce,
        TimeSpan cpuLimit, IEnumerable<string> workerArguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The environment starts empty and gets only these fixed entries; PATH names a
        // nonexistent directory, so no command is found by search.
        info.Environment.Clear();
        foreach (var (name, value) in new[]
                 {
                     ("DOTNET_EnableDiagnostics", "0"),
                     ("DOTNET_SYSTEM_GLOBALIZATION_INVARIANT", "1"),
                     ("DOTNET_GCHeapHardLimit", "18000000"),
                     ("TZ", "UTC"), ("LANG", "C"), ("LC_ALL", "C"), ("PATH", "/nonexistent")
                 })
        {
            info.Environment[name] = value;
        }
        info.ArgumentList.Add(launchArgument);
        info.ArgumentList.Add(nonce.ToString("D"));
        info.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        // The CPU limit is passed in whole seconds, rounded up: 1.2 s becomes "2".
        info.ArgumentList.Add(((int)Math.Ceiling(cpuLimit.TotalSeconds))
            .ToString(CultureInfo.InvariantCulture));
        foreach (var argument in workerArguments)
        {
            info.ArgumentList.Add(argument);
        }
        return info;
    }
}
