using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.App.Views;
using LanteZo.Core.State;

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
        Styles.Add(AppStyles());
        Name = "LanteZo";
    }

    /// <summary>
    /// The classes the code-built screens use: the dialog card and its title, and the muted,
    /// small, error and warning texts. Colours come from the theme's resources, so they follow it.
    /// </summary>
    private static Styles AppStyles()
    {
        static Style Of<T>(string @class, params Setter[] setters) where T : Control
        {
            var style = new Style(s => s.OfType<T>().Class(@class));
            foreach (var setter in setters) style.Setters.Add(setter);
            return style;
        }
        static DynamicResourceExtension Resource(string key) => new(key);
        return new Styles
        {
            Of<Border>("card",
                new Setter(Border.BackgroundProperty, Resource("SystemControlBackgroundAltHighBrush")),
                new Setter(Border.BorderBrushProperty, Resource("SystemControlForegroundBaseMediumLowBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Border.PaddingProperty, new Thickness(16)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 4 16 0 #40000000"))),
            Of<TextBlock>("dialogTitle", new Setter(TextBlock.FontSizeProperty, 16.0), new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)),
            Of<TextBlock>("muted", new Setter(TextBlock.ForegroundProperty, Resource("SystemControlForegroundBaseMediumBrush"))),
            Of<TextBlock>("small", new Setter(TextBlock.FontSizeProperty, 12.0)),
            Of<TextBlock>("error", new Setter(TextBlock.ForegroundProperty, Brushes.Firebrick)),
            Of<TextBlock>("warning", new Setter(TextBlock.ForegroundProperty, Brushes.DarkOrange)),
        };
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

    /// <summary>
    /// Builds the services and the main window on them, with the panels on the asked folders, else as this
    /// session's autosave slot kept them at the last close, else on the home folder.
    /// </summary>
    internal MainWindow CreateMainWindow(DesktopStartOptions options)
    {
        _start = DesktopStart.Create(options);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string left = options.Left ?? (Directory.Exists(home) ? home : Environment.CurrentDirectory);
        var window = new MainWindow(_start.Services, _start.Platform, _start.NewListing, left, options.Right ?? left);
        window.Model.RefreshAppearance();
        KeepWorkspace(window, restore: options.Left is null && options.Right is null);
        return window;
    }

    /// <summary>
    /// Claims the workspace autosave slot (the profile's workspace file, or a session file of its own while
    /// another session holds that), opens what it kept when <paramref name="restore"/>, and saves the panels
    /// in it when the window closes. A slot the state folder refuses leaves the panels unkept.
    /// </summary>
    private static void KeepWorkspace(MainWindow window, bool restore)
    {
        WorkspaceAutosaveSlot slot;
        try { slot = WorkspaceAutosaveSlot.Open(window.Model.Services.Paths); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            window.Model.Notify("The panels are not kept for the next start: " + Formatters.SafeName(error.Message), true);
            return;
        }
        if (restore && JsonFileStore.Load(slot.WorkspacePath, AppWorkspaceJsonContext.Default.WorkspaceState, 0, () => new WorkspaceState(),
            out var status) is { Panels.Count: > 0 } kept && status is StateLoadStatus.Loaded or StateLoadStatus.RecoveredFromBackup)
            window.Model.ApplyWorkspace(kept);
        // Saved before the window's own Closed handler disposes the tabs.
        window.Closing += (_, _) =>
        {
            try { slot.Verify(); JsonFileStore.Save(slot.WorkspacePath, window.Model.CaptureWorkspace(), AppWorkspaceJsonContext.Default.WorkspaceState); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        };
        window.Closed += (_, _) => slot.Dispose();
    }
}
