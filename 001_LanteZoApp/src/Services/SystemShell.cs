using System.Diagnostics;

namespace LanteZo.App.Services;

/// <summary>What the desktop's own file manager is asked to do for the app.</summary>
internal sealed class SystemShell
{
    /// <summary>
    /// Shows a local item in the system file manager, selected where the system can select it
    /// (Explorer, Finder, a freedesktop file manager); otherwise its folder opens.
    /// </summary>
    internal void Reveal(string path)
    {
        var start = new ProcessStartInfo { UseShellExecute = false };
        if (OperatingSystem.IsWindows())
        {
            start.FileName = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            start.Arguments = "/select,\"" + path + "\"";
        }
        else if (OperatingSystem.IsMacOS())
        {
            start.FileName = "/usr/bin/open";
            start.ArgumentList.Add("-R");
            start.ArgumentList.Add(path);
        }
        else
        {
            // The freedesktop file-manager interface selects the item; without a file manager
            // that serves it, the item's folder opens.
            string uri = new Uri(path).AbsoluteUri;
            start.FileName = "dbus-send";
            foreach (var argument in new[] { "--session", "--print-reply", "--dest=org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                         "org.freedesktop.FileManager1.ShowItems", "array:string:" + uri, "string:" })
                start.ArgumentList.Add(argument);
            if (TryRun(start)) return;
            start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            start.ArgumentList.Add(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);
        }
        try { using var process = Process.Start(start) ?? throw new IOException("The file manager could not be started."); }
        catch (System.ComponentModel.Win32Exception error)
        {
            throw new IOException(Path.GetFileName(start.FileName) + " could not be started: " + error.Message, error);
        }
    }

    /// <summary>Opens a local file in the program the system opens it with.</summary>
    internal void Open(string path) => Start(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open", path);

    /// <summary>Opens a local file in the system's text editor (its default program outside macOS).</summary>
    internal void Edit(string path)
    {
        if (OperatingSystem.IsMacOS()) Start("/usr/bin/open", "-t", path);
        else Open(path);
    }

    /// <summary>Opens the system's terminal in a local folder.</summary>
    internal void OpenTerminal(string folder)
    {
        if (OperatingSystem.IsWindows()) { Start("cmd.exe", folder, "/k"); return; }
        if (OperatingSystem.IsMacOS()) { Start("/usr/bin/open", "-a", "Terminal", folder); return; }
        // The freedesktop terminal chooser first, then the Debian alternative, then xterm.
        foreach (var terminal in new[] { "xdg-terminal-exec", "x-terminal-emulator", "xterm" })
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(terminal) { UseShellExecute = false, WorkingDirectory = folder });
                return;
            }
            catch (System.ComponentModel.Win32Exception) { }
        }
        throw new IOException("No terminal program was found (xdg-terminal-exec, x-terminal-emulator or xterm).");
    }

    /// <summary>Starts a program on a file; on Windows, the file itself through the shell.</summary>
    private static void Start(string program, params string[] arguments)
    {
        ProcessStartInfo start;
        if (OperatingSystem.IsWindows())
        {
            start = program == "cmd.exe"
                ? new ProcessStartInfo(program, arguments[1]) { UseShellExecute = false, WorkingDirectory = arguments[0] }
                : new ProcessStartInfo(arguments[^1]) { UseShellExecute = true };
        }
        else
        {
            start = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
        }
        try
        {
            using var process = Process.Start(start);
            // The launcher hands the file on and ends, or stays while the program runs; one that ends at once
            // with an error (xdg-open finding no program for the file) opened nothing.
            if (!OperatingSystem.IsWindows() && process is not null && process.WaitForExit(3000) && process.ExitCode != 0)
                throw new IOException(Path.GetFileName(program) + " could not open “" + Formatters.SafeName(Path.GetFileName(arguments[^1]))
                    + "”" + (process.ExitCode == 3 ? ": no program to open it with was found." : $" (it ended with code {process.ExitCode})."));
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            throw new IOException(Path.GetFileName(program) + " could not be started: " + error.Message, error);
        }
    }

    private static bool TryRun(ProcessStartInfo start)
    {
        try
        {
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            using var process = Process.Start(start);
            if (process is null || !process.WaitForExit(3000)) return false;
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
