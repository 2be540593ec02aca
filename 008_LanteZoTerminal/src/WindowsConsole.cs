using System.Runtime.InteropServices;

namespace LanteZo.Terminal;

/// <summary>Console setup and queries for the Windows console build.</summary>
internal static class WindowsConsole
{
    /// <summary>
    /// The Win32 STD_INPUT_HANDLE and STD_OUTPUT_HANDLE values.
    /// </summary>
    private const int StdInput = -10;
    private const int StdOutput = -11;

    /// <summary>Terminal.Gui enables it itself, but that needs Windows 10 1809 or later and
    /// tells the user so only afterwards. Say it up front.</summary>
    private const uint VirtualTerminalProcessing = 0x4u;

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int which);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(nint handle, out uint mode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(nint handle, uint mode);

    [DllImport("kernel32.dll")]
    private static extern uint GetConsoleCP();

    [DllImport("kernel32.dll")]
    private static extern uint GetConsoleOutputCP();

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleCP(uint codePage);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleOutputCP(uint codePage);

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    /// <summary>Win32's CONSOLE_SCREEN_BUFFER_INFOEX.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenBufferInfoEx
    {
        public uint Size;
        public short SizeX, SizeY, CursorX, CursorY;
        public ushort Attributes;
        public short Left, Top, Right, Bottom, MaximumX, MaximumY;
        public ushort PopupAttributes;
        public int FullscreenSupported;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] ColorTable;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleScreenBufferInfoEx(nint handle, ref ScreenBufferInfoEx info);

    internal static bool SupportsVirtualTerminal(out string? problem)
    {
        problem = null;
        if (!OperatingSystem.IsWindows()) return true;

        var output = GetStdHandle(StdOutput);
        var input = GetStdHandle(StdInput);
        // GetConsoleMode fails on a handle that is not a console, such as a redirected one.
        if (!GetConsoleMode(output, out var outputMode) || !GetConsoleMode(input, out var inputMode))
        {
            problem = "lantezo-tui requires an interactive console (Windows Terminal, a console window or an SSH session with a terminal).";
            return false;
        }

        // Already on: nothing to probe or change.
        if ((outputMode & VirtualTerminalProcessing) != 0) return true;

        // Only a probe: the flag is set to see whether the console accepts it.
        if (!SetConsoleMode(output, outputMode | VirtualTerminalProcessing))
        {
            problem = "This console cannot show virtual terminal sequences; lantezo-tui needs Windows 10 version 1809 or later.";
            return false;
        }

        // Puts the mode back, leaving the console as found; the return value is ignored.
        SetConsoleMode(output, outputMode);
        return true;
    }

    /// <summary>Whether this is a Windows console that can show virtual terminal sequences.</summary>
    internal static bool AcceptsVirtualTerminal() =>
        OperatingSystem.IsWindows() && SupportsVirtualTerminal(out _);

    /// <summary>The legacy console host on this machine: no Windows Terminal session, no
    /// terminal program named, not over SSH, and a console window that is visible.</summary>
    internal static bool IsLocalConhost(Func<string, string?> env) =>
        OperatingSystem.IsWindows() && string.IsNullOrEmpty(env("WT_SESSION"))
        && string.IsNullOrEmpty(env("TERM_PROGRAM")) && !ColorDepthDetector.InsideSsh(env)
        && ConsoleWindowVisible() == true;

    /// <summary>A pseudoconsole such as Windows Terminal's: no terminal program named,
    /// not over SSH, and a console window that is hidden.</summary>
    internal static bool IsHiddenPseudoConsole(Func<string, string?> env) =>
        OperatingSystem.IsWindows() && string.IsNullOrEmpty(env("TERM_PROGRAM"))
        && !ColorDepthDetector.InsideSsh(env) && ConsoleWindowVisible() == false;

    /// <summary>Null when it could not be asked, which is "not a console" everywhere else.</summary>
    internal static bool? ConsoleWindowVisible()
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            var window = GetConsoleWindow();
            // A process with no console window answers null.
            return window == 0 ? null : IsWindowVisible(window);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The console's sixteen rendered colours and its startup attributes,
    /// converted from COLORREF.</summary>
    internal static (int[] Colors, int Foreground, int Background)? ReadColorTable()
    {
        // COLORREF is 0x00BBGGRR; this swaps to 0xRRGGBB. Example: 0x00FF8000 becomes 0x0080FF.
        static int Rgb(uint colorRef) =>
            ((int)colorRef & 0xFF) << 16 | ((int)colorRef & 0xFF00) | (int)(colorRef >> 16 & 0xFF);

        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            // The call requires Size to match the structure, and the by-value array needs sixteen
            // slots before marshalling.
            var info = new ScreenBufferInfoEx { Size = (uint)Marshal.SizeOf<ScreenBufferInfoEx>() };
            info.ColorTable = new uint[16];
            if (!GetConsoleScreenBufferInfoEx(GetStdHandle(StdOutput), ref info)
                || info.ColorTable is not { Length: 16 }) return null;

            var colors = new int[16];
            for (var index = 0; index < 16; index++)
                colors[index] = Rgb(info.ColorTable[ConsoleIndex(index)]);

            // Attributes keep the foreground in the low nibble and the background in the next one:
            // 0x1F gives foreground 15, background 1.
            return (colors, Rgb(info.ColorTable[info.Attributes & 0xF]),
                Rgb(info.ColorTable[info.Attributes >> 4 & 0xF]));
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Console colour indices run blue before red; ANSI runs red before blue.</summary>
    internal static int ConsoleIndex(int ansi)
    {
        var bright = ansi & 8;
        var hue = ansi & 7;
        // The swap is its own inverse, so it maps either way. Example: ANSI 1 (red) gives console
        // 4, ANSI 11 gives 14.
        var mapped = hue switch { 1 => 4, 3 => 6, 4 => 1, 6 => 3, _ => hue };
        return bright | mapped;
    }

    /// <summary>Switches the console's input and output to UTF-8 for the session and
    /// puts back what was there.</summary>
    internal static IDisposable UseUtf8()
    {
        // Zero code pages make Dispose do nothing.
        if (!OperatingSystem.IsWindows()) return new Restore(input: 0, output: 0);

        var input = GetConsoleCP();
        var output = GetConsoleOutputCP();
        // 65001 is the UTF-8 code page.
        SetConsoleCP(65001);
        SetConsoleOutputCP(65001);

        return new Restore(input, output);
    }

    /// <summary>Only restores what was there when the console had one: redirected runs
    /// have none, and their defaults are whatever the pipe expects.</summary>
    private sealed class Restore(uint input, uint output) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Interlocked makes a second Dispose a no-op, even from another thread.
            if (Interlocked.Exchange(ref _done, 1) != 0 || input == 0 || output == 0) return;

            SetConsoleCP(input);
            SetConsoleOutputCP(output);
        }
    }
}
