using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows;

/// <summary>How Windows reads a process command line.</summary>
internal static class ProcessIdentity
{
    /// <summary>Splits a command line as Windows does for a new process (CommandLineToArgvW); null
    /// when Windows refuses it.</summary>
    internal static string[]? Arguments(string commandLine)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var list = CommandLineToArgv(commandLine, out var count);
        if (list == 0) return null;
        try
        {
            var arguments = new string[count];
            for (var i = 0; i < count; i++)
                arguments[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(list, i * IntPtr.Size)) ?? "";
            return arguments;
        }
        finally
        {
            LocalFree(list);
        }
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CommandLineToArgvW")]
    private static extern nint CommandLineToArgv(string commandLine, out int count);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);
}
