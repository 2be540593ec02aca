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
        using var process = Process.Start(start) ?? throw new IOException("The file manager could not be started.");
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
