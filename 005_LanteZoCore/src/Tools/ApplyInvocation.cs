using System.Diagnostics;
using System.Runtime.CompilerServices;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Tools;

/// <summary>
/// One pending invocation: the process that would be started, and nothing else.
/// </summary>
public sealed record ApplyInvocation(
    ItemRef? Item, string Executable, IReadOnlyList<string> Arguments,
    string WorkingDirectory, string Display, string Problem)
{
    /// <summary>
    /// When set, passed as the whole argument string instead of
    /// <see cref="Arguments" />.
    /// </summary>
    public string? RawArguments { get; init; }

    /// <summary>
    /// The start info for this invocation, run in <see cref="WorkingDirectory" />
    /// without the shell.
    /// </summary>
    public ProcessStartInfo StartInfo()
    {
        // The shell must stay off, since Process.Start rejects environment changes when
        // UseShellExecute is true.
        var start = new ProcessStartInfo(Executable)
        {
            UseShellExecute = false,
            WorkingDirectory = WorkingDirectory
        };
        // Arguments and ArgumentList must not both be set, so the raw string wins and the list is
        // ignored.
        if (RawArguments is not null)
            start.Arguments = RawArguments;                 // already valid Windows quoting
        else
            foreach (var a in Arguments)
                start.ArgumentList.Add(a);
        KeepProgramsOutOfTheFolder(start);
        return start;
    }

    /// <summary>
    /// Keeps the current directory out of the executable search on Windows and
    /// leaves only absolute entries on the child's PATH.
    /// </summary>
    internal static void KeepProgramsOutOfTheFolder(ProcessStartInfo start)
    {
        // This is set in the child's environment, so it governs the programs the child itself
        // starts.
        if (OperatingSystem.IsWindows())
            start.Environment["NoDefaultCurrentDirectoryInExePath"] = "1";
        // A missing or null PATH is left as it is.
        if (start.Environment.TryGetValue("PATH", out var path) && path is not null)
            start.Environment["PATH"] = ApplyCommandPlanner.AbsolutePathEntries(path);
    }

    /// <summary>Length of the command line this invocation would build.</summary>
    internal int CommandLineLength => RawArguments is null
        ? ToolLauncher.CommandLineLength(Executable, Arguments)
        : Executable.Length + 4 + RawArguments.Length;
}
