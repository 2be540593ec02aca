/*
 * Sets up the disk usage window in one constructor: a two-row grid puts the notice above the
 * analysis tabs, and the dialog overlay spans both rows. Key presses, pointer presses, closing and
 * admission changes are routed to a WindowHandlers helper and to window methods. The overlay
 * dialog service remembers dialog sizes only when settings services exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.Core.Commands;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    /// <summary>
    /// Builds the window: the tab strip of analyses, the notice above it and the overlay that
    /// hosts its dialogs. Without services the window keeps its size and default key bindings
    /// to itself.
    /// </summary>
    internal DiskSpaceWindow(Action? newAnalysis, Func<Keymap>? keymap,
        AnalysisSessionAdmission admission, AppServices? services)
    {
        // The ! only silences the null warning: handlers may hold null services, and LoadSize and
        // SaveSize are called only in the non-null branch below.
        var handlers = new WindowHandlers { services = services!, owner = this };
        var defaults = new KeymapDefaults { defaults = new Keymap(new CommandRegistry(CommandRegistry.Defaults)) };
        _newAnalysis = newAnalysis;
        // Without a keymap provider, the key bindings come from a default registry built once
        // here.
        _keymap = keymap ?? defaults.GetDefaults;
        _admissionPool = admission;
        _items = [];
        _sessions = [];
        _indexedLifetime = new CancellationTokenSource();
        // Continuations run asynchronously, so code awaiting idle does not run inline on the
        // thread that completes the task.
        _indexedIdle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _indexedClosures = [];
        // Ordinal comparison makes tab keys match by exact characters, including case.
        _tabNumbers = new Dictionary<string, int>(StringComparer.Ordinal);
        _tabs = new TabControl { Padding = new Thickness(0) };
        Avalonia.Automation.AutomationProperties.SetName(_tabs, "Analyses");
        _notice = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(10, 6) };
        Avalonia.Automation.AutomationProperties.SetLiveSetting(_notice, Avalonia.Automation.AutomationLiveSetting.Polite);
        _overlay = new Panel();
        _dialogs = new OverlayDialogService(_overlay,
            services is null ? null : new DialogSizeStore(services.Settings, services.SaveSettings));
        Title = "Disk usage";
        MinWidth = 640;
        MinHeight = 420;
        if (services is not null)
        {
            (double? width, double? height) = handlers.LoadSize();
            // Each saved dimension falls back to its default on its own: a saved width with no
            // saved height gives that width by 780.
            Width = width ?? 1180;
            Height = height ?? 780;
            // ClientSize excludes the window frame, so the saved size is the content area.
            Closed += (_, _) => handlers.SaveSize(ClientSize);
        }
        else
        {
            Width = 1180;
            Height = 780;
        }
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.Children.Add(_notice);
        Grid.SetRow(_tabs, 1);
        layout.Children.Add(_tabs);
        // The overlay spans both rows and is added last, so it draws over the notice and the tabs.
        Grid.SetRowSpan(_overlay, 2);
        layout.Children.Add(_overlay);
        Content = layout;
        AddHandler(KeyDownEvent, handlers.OnKeyDown, RoutingStrategies.Bubble);
        // Tunnelling lets the window see pointer presses before child controls can handle them.
        AddHandler(PointerPressedEvent, OnHistoryButtonPressed, RoutingStrategies.Tunnel);
        Closing += handlers.OnClosing;
        Closed += handlers.OnClosed;
        _admissionPool.Changed += AdmissionChanged;
        Opened += (_, _) => handlers.FocusTarget().Focus();
        // Called once here so the notice matches the starting state before any close or admission
        // change.
        RefreshIndexedCloseNotice();
    }
}
