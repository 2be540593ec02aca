using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace LanteZo.Terminal;

/// <summary>
/// Copies the current content's text to a clipboard the person can reach. That is
/// the Windows clipboard, a native clipboard program, or, with LANTEZO_OSC52=1, the
/// clipboard of the terminal that draws the program, including over SSH.
///
/// OSC 52 is off unless the person asks for it. Once it is on, any program that
/// prints to the session can set the clipboard. Nothing here shells out to a URL
/// opener.
/// </summary>
internal static class TerminalClipboard
{
    internal enum Route
    {
        None,
        Windows,
        Pbcopy,
        WlCopy,
        Xclip,
        Xsel,
        Osc52
    }

    /// <summary>
    /// Find compares the end of Resolve's outcome with this text. That tells a program that is
    /// missing from one that was found but refused.
    /// </summary>
    private const string NotFound = "was not found on an absolute PATH entry.";

    // The environment, or the tests' replacement for it.
    private static string? Variable(string name)
        => (TerminalHandoff.EnvironmentForTest.Value ?? Environment.GetEnvironmentVariable)(name);

    /// <summary>
    /// A remote session is marked by one of sshd's own connection variables. The
    /// program then runs on another machine, and only that machine's terminal
    /// (through OSC 52) can reach its clipboard.
    /// </summary>
    internal static bool Remote
    {
        get
        {
            var connection = Variable("SSH_CONNECTION");
            // Either variable marks the session as remote, but an empty value does not count.
            if (connection is { Length: > 0 }) return true;
            var tty = Variable("SSH_TTY");
            return tty is { Length: > 0 };
        }
    }

    /// <summary>
    /// Whether OSC 52 may be used at all, by explicit opt-in and nothing else. The
    /// default is off on every machine: once it is on, a program that can print an
    /// escape sequence owns part of the clipboard.
    /// </summary>
    internal static bool Osc52Allowed
    {
        get
        {
            // Surrounding spaces and letter case are ignored. Any other value, such as "2" or
            // "enabled", leaves OSC 52 off.
            var value = Variable("LANTEZO_OSC52")?.Trim().ToLowerInvariant();
            return value is "1" or "on" or "yes" or "true";
        }
    }

    /// <summary>The route's name as messages report it.</summary>
    internal static string Name(Route route) => route switch
    {
        Route.Windows => "Windows clipboard",
        Route.Pbcopy => "pbcopy",
        Route.WlCopy => "wl-copy",
        Route.Xclip => "xclip",
        Route.Xsel => "xsel",
        Route.Osc52 => "OSC 52",
        _ => "none"
    };

    /// <summary>
    /// The route for this process. <c>Problem</c> names the reason nothing is copied,
    /// with no content in it, and is null when a route exists.
    /// </summary>
    internal static (Route Route, string? Program, string? Problem) Choose()
    {
        // A remote session is checked before the platform, so a Windows process reached over SSH
        // also needs the opt-in and never uses the Windows clipboard.
        if (Remote)
        {
            // The program's machine has no clipboard another program can touch. The
            // only way anywhere is the terminal drawing it, and that needs the opt-in.
            if (!Osc52Allowed)
                return (Route.None, null,
                    "Nothing copied over SSH: LANTEZO_OSC52=1 copies through your terminal with OSC 52.");
            return (Route.Osc52, null, null);
        }

        if (OperatingSystem.IsWindows())
            return (Route.Windows, null, null);

        // The first clipboard program that was found but refused by the path checks is
        // remembered as the reason nothing could be copied. The search goes on.
        string? untrusted = null;
        string? Find(string command)
        {
            var resolved = TerminalHandoff.Resolve(command, out var outcome);
            // A null outcome with no path means nothing is worth reporting, so the search moves on
            // silently.
            if (resolved is not null || outcome is null) return resolved;
            // Only the first refusal is kept. A plain "not found" is never recorded, because the
            // closing message already names the missing programs.
            if (!outcome.EndsWith(NotFound, StringComparison.Ordinal)) untrusted ??= outcome;
            return null;
        }

        // With both WAYLAND_DISPLAY and DISPLAY set, the order tried is wl-copy, then xclip, then
        // xsel.
        var wayland = Variable("WAYLAND_DISPLAY") is { Length: > 0 };
        var display = Variable("DISPLAY") is { Length: > 0 };
        if (OperatingSystem.IsMacOS())
        {
            var path = Find("pbcopy");
            if (path is not null) return (Route.Pbcopy, path, null);
        }
        else
        {
            if (wayland)
            {
                var path = Find("wl-copy");
                if (path is not null) return (Route.WlCopy, path, null);
            }
            if (display)
            {
                var path = Find("xclip");
                if (path is not null) return (Route.Xclip, path, null);
            }
            if (display)
            {
                var path = Find("xsel");
                if (path is not null) return (Route.Xsel, path, null);
            }
        }

        // On the local machine, OSC 52 is the last resort, used only after no native program was
        // found.
        if (Osc52Allowed) return (Route.Osc52, null, null);
        // A clipboard program refused by the path checks is named before the general reason.
        if (untrusted is not null) return (Route.None, null, "Nothing copied: " + untrusted);
        var cause = OperatingSystem.IsMacOS() ? "no pbcopy"
            : (wayland || display) ? "no wl-copy, xclip or xsel" : "no graphical session";
        return (Route.None, null,
            $"Nothing copied: {cause} here; LANTEZO_OSC52=1 copies through your terminal with OSC 52.");
    }

    /// <summary>
    /// Whether the text may not be written to the terminal verbatim. That is the case
    /// when it holds a character that <see cref="TerminalFrame.IsUnsafe"/> refuses, or
    /// a lone surrogate.
    /// </summary>
    internal static bool NeedsEscape(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (TerminalFrame.IsUnsafe(c)) return true;
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                i++;
            else if (char.IsSurrogate(c)) return true;
        }
        return false;
    }

    /// <summary>
    /// The OSC 52 sequence for UTF-8 text. "c" names the system clipboard selection.
    /// </summary>
    internal static string Osc52(string text)
        => "\x1b]52;c;" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\x07";

    /// <summary>
    /// Writes the text with the route's own writer: the Win32 clipboard, or the
    /// chosen program's standard input. Returns null on success, otherwise a short
    /// reason that never includes the content. OSC 52 is not written here; the caller
    /// prints that sequence.
    /// </summary>
    internal static string? Write(Route route, string? program, string text)
    {
        try
        {
            // A route whose program is null, Windows off Windows, OSC 52 and None all fall through
            // to the default reason.
            return route switch
            {
                Route.Windows when OperatingSystem.IsWindows() => WriteWindows(text),
                Route.Pbcopy or Route.WlCopy when program is not null
                    => Run(program, [], text),
                Route.Xclip when program is not null
                    => Run(program, ["-selection", "clipboard", "-in"], text),
                Route.Xsel when program is not null
                    => Run(program, ["--clipboard", "--input"], text),
                _ => "this route does not write locally."
            };
        }
        catch (Exception error)
            when (error is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return error.Message;
        }
    }

    private static string? Run(string program, string[] arguments, string text)
    {
        var info = new ProcessStartInfo(program)
        {
            UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["LC_ALL"] = OperatingSystem.IsMacOS() ? "en_US.UTF-8" : "C.UTF-8";
        // A null process becomes an IOException, which Write turns into its returned reason.
        using var process = Process.Start(info) ?? throw new IOException(Path.GetFileName(program) + " did not start.");
        // Disposing the stream closes standard input, so the program sees end of input. The
        // encoder writes no byte order mark, so none reaches the clipboard.
        using (var input = process.StandardInput.BaseStream)
            input.Write(new UTF8Encoding(false).GetBytes(text));
        if (!process.WaitForExit(3000))
        {
            try { process.Kill(); } catch (InvalidOperationException) { /* exited between the wait and the kill */ }
            // A fixed reason, no output: the program's diagnostic may quote the text.
            return Path.GetFileName(program) + " did not finish within 3 seconds.";
        }
        // Only the exit code is reported, never the program's output.
        return process.ExitCode == 0 ? null : $"{Path.GetFileName(program)} exited with code {process.ExitCode}.";
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(uint exStyle, string className,
        string? windowName, uint style, int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>CF_UNICODETEXT: NUL-terminated UTF-16 in a movable global allocation.</summary>
    [SupportedOSPlatform("windows")]
    private static string? WriteWindows(string text)
    {
        // A HWND_MESSAGE owner rather than NULL, so the clipboard is owned by a window
        // of this process while it is open.
        const uint MemoryMoveable = 0x0002;
        const uint Unicode = 13;
        var owner = CreateWindowExW(0, "STATIC", null, 0, 0, 0, 0, 0, new IntPtr(-3), 0, 0, 0);
        if (owner == 0)
            return $"no clipboard window (error {Marshal.GetLastWin32Error()}).";
        try
        {
            var opened = false;
            // This makes at most ten tries with 20 ms after each failure, about 200 ms in all.
            for (var attempt = 0; attempt < 10 && !(opened = OpenClipboard(owner)); attempt++)
                Thread.Sleep(20); // another program holds it for a moment
            if (!opened) return "another program holds the clipboard.";
            // This is entered only once the clipboard is open, so CloseClipboard never runs after
            // a failed open.
            try
            {
                // Emptying the clipboard makes the owner window its owner before data is set.
                if (!EmptyClipboard())
                    return $"the clipboard could not be emptied (error {Marshal.GetLastWin32Error()}).";
                // The size is UTF-16 code units plus the terminator. For example, "abc" needs (3 +
                // 1) * 2 = 8 bytes.
                var bytes = (UIntPtr)((text.Length + 1) * 2);
                var block = GlobalAlloc(MemoryMoveable, bytes);
                if (block == 0) return "no memory for the clipboard text.";
                var locked = GlobalLock(block);
                if (locked == 0)
                {
                    GlobalFree(block);
                    return "the clipboard text could not be written.";
                }
                try
                {
                    // text.Length chars fill bytes 0 to text.Length * 2 - 1, and the terminator
                    // goes right after them.
                    Marshal.Copy(text.ToCharArray(), 0, locked, text.Length);
                    Marshal.WriteInt16(locked, text.Length * 2, 0); // the terminator
                }
                finally { GlobalUnlock(block); }
                if (SetClipboardData(Unicode, block) == 0)
                {
                    var error = Marshal.GetLastWin32Error();
                    GlobalFree(block); // on success the system owns it, here it never did
                    return $"the clipboard refused the text (error {error}).";
                }
                return null;
            }
            finally { CloseClipboard(); }
        }
        finally { DestroyWindow(owner); }
    }
}
