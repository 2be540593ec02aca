/*
 * Finds the dotnet host executable for the running runtime. It returns the current process path
 * when that process is a dotnet host; otherwise it infers a host from the runtime directory's
 * shared-framework layout, or returns null.
 */
namespace LanteZo.App.Services;

using System;
using System.IO;
using System.Runtime.InteropServices;

internal static class LoadedRuntimeHost
{
    internal static string? Current()
    {
        string? process = Environment.ProcessPath;
        if (process is not null
            && Path.GetFileNameWithoutExtension(process).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            && File.Exists(process))
        {
            return process;
        }
        return FromRuntimeDirectory(RuntimeEnvironment.GetRuntimeDirectory());
    }

    /// <summary>
    /// Example: /r/shared/Microsoft.NETCore.App/v yields /r/dotnet (dotnet.exe on Windows) when
    /// that file exists. Any other layout, such as a self-contained runtime, yields null.
    /// </summary>
    internal static string? FromRuntimeDirectory(string runtimeDirectory)
    {
        var runtime = new DirectoryInfo(runtimeDirectory);
        if (runtime.Parent?.Name != "Microsoft.NETCore.App"
            || runtime.Parent.Parent?.Name != "shared"
            || runtime.Parent.Parent.Parent is not { } root)
        {
            return null;
        }
        string host = Path.Combine(root.FullName, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
        return File.Exists(host) ? host : null;
    }
}
