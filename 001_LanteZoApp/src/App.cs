using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using LanteZo.App.Services;
using LanteZo.App.Views;

namespace LanteZo.App;

/// <summary>The desktop application: the Fluent theme, and the main window over the process's services.</summary>
public sealed class App : Application
{
    private DesktopStart? _start;

    /// <summary>The options the program was started with; set before the app runs.</summary>
    internal static DesktopStartOptions Options { get; set; } = new();

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Name = "LanteZo";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow(Options);
            desktop.Exit += (_, _) => _start?.Dispose();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Builds the services and the main window on them, with the panels on the asked folders (else the home folder).</summary>
    internal MainWindow CreateMainWindow(DesktopStartOptions options)
    {
        _start = DesktopStart.Create(options);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string left = options.Left ?? (Directory.Exists(home) ? home : Environment.CurrentDirectory);
        var window = new MainWindow(_start.Services, _start.Platform, _start.NewListing, left, options.Right ?? left);
        window.Model.RefreshAppearance();
        return window;
    }
}
