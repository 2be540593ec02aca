using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;



namespace LanteZo.Terminal;

/// <summary>
/// Shell integration: --choosedir writes the current directory after handoff,
/// the pid-to-cwd probe reads another process's working directory, and the
/// xterm title stack lets the emulator restore its own title on exit.
/// </summary>
internal static class TerminalShellIntegration
{
    internal static string? ChooseDirPath { get; set; }

    /// <summary>
    /// Removes the --choosedir option (either as --choosedir=PATH or as
    /// --choosedir PATH) and returns the remaining arguments.
    /// </summary>
    internal static string[] TakeOptions(string[] args)
    {
        var rest = new List<string>(args.Length);
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // An empty or missing value leaves the option among the remaining arguments. When the
            // option repeats, the last value wins.
            if (arg.StartsWith("--choosedir=", StringComparison.Ordinal) && arg.Length > "--choosedir=".Length)
                ChooseDirPath = arg["--choosedir=".Length..];
            else if (arg == "--choosedir" && i + 1 < args.Length && args[i + 1].Length > 0)
                ChooseDirPath = args[++i];
            else
                rest.Add(arg);
        }
        return rest.ToArray();
    }

    /// <summary>
    /// Writes the chosen folder (or an empty file when there is none) to the
    /// --choosedir path. Returns a diagnostic when the path could not be written.
    /// </summary>
    internal static string? WriteChosenDirectory(string path, string? folder)
    {
        try
        {
            // Refuse a link outright: File.WriteAllBytes follows links and
            // truncates, so a symlink here lets a hostile or merely stale
            // --choosedir path redirect the user's current-location receipt or
            // clobber a real file.
            var info = new FileInfo(path);
            if (info.LinkTarget is not null) return "--choosedir names a link; the folder was not written.";
            if (Directory.Exists(path)) return "--choosedir names a folder; the folder was not written.";
            // With no folder, the file is still written but holds zero bytes.
            File.WriteAllBytes(path, folder is null ? [] : new UTF8Encoding(false).GetBytes(folder));
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return "--choosedir could not be written: " + exception.Message;
        }
    }

    // Environment lookup; tests may replace it through TerminalHandoff.EnvironmentForTest.
    private static string? Variable(string name)
        => (TerminalHandoff.EnvironmentForTest.Value ?? Environment.GetEnvironmentVariable)(name);

    /// <summary>
    /// The terminal title is suppressed by default because some emulators choke on
    /// `CSI 2 2 t/23 t` title-stack sequences.
    /// LANTEZO_TITLE=1/on/yes/true opts back in.
    /// </summary>
    internal static bool TitleEnabled
    {
        get
        {
            // An unset variable gives null, which disables the title. Case and surrounding spaces
            // are ignored.
            var value = Variable("LANTEZO_TITLE")?.Trim().ToLowerInvariant();
            return value is "1" or "on" or "yes" or "true";
        }
    }

    /// <summary>
    /// CSI 22;2 t saves the window title on the emulator's stack, and CSI 23;2 t restores it.
    /// </summary>
    internal static readonly string TitlePush = "\x1b[22;2t";
    internal static readonly string TitlePop = "\x1b[23;2t";

    internal static string Title(string? folder)
        => folder is null
            ? "LanteZo"
            : "LanteZo: " + TerminalFrame.GuardControls(TerminalText.TailCell(TerminalText.BarePathEvidence(folder), 200));

    internal static string TitleSequence(string title)
        => "\x1b]2;" + TerminalFrame.GuardControls(title) + "\x07";

    /// <summary>
    /// The process's current directory, read through a bounded pid query only:
    /// it changes no process and forks nothing. Null when the probe is
    /// unavailable or the directory has no usable absolute path.
    /// </summary>
    internal static string? ProcessDirectory(int pid)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // FileInfo reads the link itself (lstat + readlink).  A deleted
                // directory ("... (deleted)") and a relative target have no safe
                // locator and yield null.
                var target = new FileInfo($"/proc/{pid}/cwd").LinkTarget;
                return target is not null && Path.IsPathFullyQualified(target)
                       && !target.EndsWith(" (deleted)", StringComparison.Ordinal)
                    ? target
                    : null;
            }
            if (OperatingSystem.IsMacOS())
            {
                const int procPidVnodePathInfo = 9;
                const int vipPathOffset = 152;       // vnode_info_path.vip_path
                const int vipCapacity = 1024;        // MAXPATHLEN
                // The buffer is 2 × (152 + 1024) = 2352 bytes, with room for two entries. The path
                // is read from the first entry only.
                var buffer = new byte[2 * (vipPathOffset + vipCapacity)];
                // A failed call or a reply too short to reach the path field yields null.
                if (ProcPidInfo(pid, procPidVnodePathInfo, 0, buffer, buffer.Length) < vipPathOffset + 1)
                    return null;
                // The NUL search stays within the 1024-byte field. If no NUL is found, the whole
                // field is taken.
                int end = Array.IndexOf(buffer, (byte)0, vipPathOffset,
                    Math.Min(vipCapacity, buffer.Length - vipPathOffset));
                var path = Encoding.UTF8.GetString(
                    buffer, vipPathOffset, (end < 0 ? vipPathOffset + vipCapacity : end) - vipPathOffset);
                // An empty or relative path is not fully qualified and yields null.
                return Path.IsPathFullyQualified(path) ? path : null;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return null;
    }

    [DllImport("libc", EntryPoint = "proc_pidinfo")]
    private static extern int ProcPidInfo(int pid, int flavor, ulong arg, byte[] buffer, int size);
}
