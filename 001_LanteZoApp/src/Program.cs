using Avalonia;
using LanteZo.App.Services;

namespace LanteZo.App;

/// <summary>The start of the desktop program, and of the archive and picture helper processes it runs as.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A helper process of the archive jobs runs its verb and nothing of the window.
        if (args.Length > 0)
        {
            if (OperatingSystem.IsLinux() && ArchiveWorker.IsLinuxArgument(args[0])) return ArchiveWorker.RunLinux(args);
            if (OperatingSystem.IsMacOS() && ArchiveWorker.IsMacArgument(args[0])) return ArchiveWorker.RunMac(args);
            if (OperatingSystem.IsWindows() && ArchiveWorker.IsArgument(args[0])) return ArchiveWorker.Run(args);
            // The picture helper: the Linux sandbox step execs the worker, which decodes one picture.
            if (args[0] == LinuxPictureSandbox.Argument) return LinuxPictureSandbox.Run(args);
            if (args[0] == PictureWorker.Argument) return PictureWorker.Run();
        }
        if (DesktopStartOptions.Parse(args, out var problem) is not { } options)
        {
            Console.Error.WriteLine("lantezo: " + problem);
            Console.Error.WriteLine("usage: LanteZo.App [--profile NAME] [--data FOLDER] [--left FOLDER] [--right FOLDER]");
            return 2;
        }
        App.Options = options;
        X11ClipboardAtoms.Ensure();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The app as Avalonia builds it: the desktop platform of this system.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
