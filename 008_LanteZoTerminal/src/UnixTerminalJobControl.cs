using System.Runtime.InteropServices;

namespace LanteZo.Terminal;

/// <summary>Whether the process may suspend itself: it must own the terminal's
/// foreground group, and its parent must be a shell in the same session that leads a
/// group of its own and can resume it.</summary>
internal static class UnixTerminalJobControl
{
    [DllImport("libc", EntryPoint = "getpgrp")]
    private static extern int GetProcessGroup();

    [DllImport("libc", EntryPoint = "tcgetpgrp", SetLastError = true)]
    private static extern int GetForegroundGroup(int descriptor);

    [DllImport("libc", EntryPoint = "getppid")]
    private static extern int GetParentProcess();

    /// <summary>-1 is an error return, not a process: asking for a pid that does not
    /// exist must read as an unknown session.</summary>
    [DllImport("libc", EntryPoint = "getsid", SetLastError = true)]
    private static extern int GetSession(int pid);

    [DllImport("libc", EntryPoint = "getpgid", SetLastError = true)]
    private static extern int GetGroup(int pid);

    internal static bool CanSuspend()
    {
        if (!(OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())) return false;

        var group = GetProcessGroup();
        // tcgetpgrp on standard input answers -1 when it is not a terminal, which never matches a
        // positive group.
        var foreground = GetForegroundGroup(0);
        if (group <= 0 || foreground != group) return false;

        var parent = GetParentProcess();
        // getsid(0) is this process's own session.
        var session = GetSession(0);
        // Parent ids of 1 or below are not looked up and fail the test that follows.
        var parentGroup = parent > 1 ? GetGroup(parent) : -1;

        // The parent shares the session but leads another group, as a job-control shell does.
        return parent > 1 && session > 0 && GetSession(parent) == session
            && parentGroup > 0 && parentGroup != group;
    }
}
