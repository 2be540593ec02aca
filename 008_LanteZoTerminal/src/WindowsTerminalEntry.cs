using LanteZo.Core.State;

namespace LanteZo.Terminal;

/// <summary>Startup for the Windows console build. On Windows the screen is drawn with
/// virtual terminal sequences that need switching on first.</summary>
internal static class WindowsTerminalEntry
{
    /// <summary>Draws the application and returns its exit code. A terminal that cannot
    /// show virtual terminal sequences at all is refused up front, with the reason,
    /// rather than drawing nothing.</summary>
    internal static int Run(string[] args, WindowsTerminalServices services,
        Action<ITerminalSessionPaths> run)
    {
        if (!InstalledTerminalEntry.TryParse(args, out var parsed))
        {
            Console.Error.WriteLine("lantezo-tui: " + InstalledTerminalEntry.ParseProblem(args));
            Console.Error.WriteLine("usage: lantezo-tui [--left DIR] [--right DIR] [--profile NAME] [--data PRIVATE_DIR]\n                   [--theme NAME] [--colors none|16|256|truecolor] [--choosedir FILE]\n                   [--charset utf-8|ascii]");
            // Usage problems, redirection and missing VT support exit 2; the other refusals and
            // failures exit 65.
            return 2;
        }

        var (left, right, profile, dataRoot) = parsed;

        // Arguments are parsed first, so bad ones are reported the same way on any platform.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("lantezo-tui: this is the Windows console build.");
            return 65;
        }

        // Checked before the console mode so a piped run gets the ssh -t hint rather than the
        // console message.
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            Console.Error.WriteLine("lantezo-tui requires an interactive console. For SSH, allocate a terminal with ssh -t.");
            return 2;
        }

        if (!WindowsConsole.SupportsVirtualTerminal(out var console))
        {
            Console.Error.WriteLine(console);
            return 2;
        }

        // Refused before any state is opened or any admission taken.
        if (ProcessAuthority.IsElevatedOrRoot)
        {
            Console.Error.WriteLine("lantezo-tui: run it as your ordinary account, not as an administrator; elevated sessions keep separate state and are not supported in the terminal yet.");
            return 65;
        }

        var leftPath = left ?? Environment.CurrentDirectory;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The right panel falls back to the profile folder, then to the left panel when there is
        // none.
        var rightPath = right ?? (string.IsNullOrEmpty(home) ? leftPath : home);

        try
        {
            // Open disposes the admission itself when it throws; otherwise disposing paths
            // releases it.
            using var paths = WindowsTerminalPaths.Open(LaunchAdmission.OpenInstalledWindows(services.Census,
                OwnerWait, () =>
                    Console.Error.WriteLine("lantezo-tui: another LanteZo session is changing files for this account; waiting up to 30 seconds (Ctrl+C cancels).")),
                services, dataRoot, leftPath, rightPath, profile);
            // Box-drawing and markers need UTF-8 beyond the console's legacy code page;
            // both directions, and put back what the console had.
            using var utf8 = WindowsConsole.UseUtf8();
            // The using declarations unwind in reverse, so the code pages are restored before the
            // admission is released.
            run(paths);
            return 0;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Console.Error.WriteLine("lantezo-tui: " + TerminalText.Evidence(error.Message));
            return 65;
        }
    }

    /// <summary>How long to wait for another session that is changing files for this
    /// account.</summary>
    private static readonly TimeSpan OwnerWait = TimeSpan.FromSeconds(30);
}
