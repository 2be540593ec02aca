using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Listing;
using LanteZo.Core.Platform;
using LanteZo.Core.Resources;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.ViewModels;

/// <summary>Whether a command can run now, and why not when it cannot.</summary>
public sealed record CommandAvailability(bool Enabled, string? Reason = null)
{
    public static CommandAvailability Available { get; } = new(true);
}

/// <summary>
/// The main window's model: its services and dialogs, the workspace of file panels, the
/// notifications, and the command dispatcher that runs each command id through the handler the
/// window registered for it.
/// </summary>
public sealed partial class MainViewModel
{
    private const int NotificationLimit = 50;
    private readonly Dictionary<string, (Func<Task> Run, Func<string?>? Refusal)> _handlers = new(StringComparer.Ordinal);
    private readonly IPlatform _platform;
    private long _notificationIds;

    public MainViewModel(AppServices services, IDialogService dialogs, IPlatform platform)
    {
        Services = services;
        Dialogs = dialogs;
        _platform = platform;
    }

    internal AppServices Services { get; }

    internal IDialogService Dialogs { get; }

    internal WorkspaceViewModel Workspace { get; } = new();

    /// <summary>The window this model shows in; its parts are null until the window is open.</summary>
    internal MainViewHost View { get; } = new();

    internal TabViewModel? ActiveTab => Workspace.ActivePanel?.ActiveTab;

    /// <summary>The recent notifications, newest last; repeats are counted, not listed again.</summary>
    internal ObservableCollection<UserNotification> Notifications { get; } = [];

    /// <summary>The last notification, as the status bar shows it.</summary>
    internal UserNotification? LastNotification => Notifications.Count == 0 ? null : Notifications[^1];

    internal event Action? Notified;

    /// <summary>Tells the user something; an error stands out and is announced assertively.</summary>
    internal void Notify(string message, bool isError = false)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        if (LastNotification is { } last && last.Message == message && last.IsError == isError)
        {
            Notifications[^1] = last with { LastAt = now, Occurrences = last.Occurrences + 1 };
        }
        else
        {
            Notifications.Add(new UserNotification(++_notificationIds, message, isError, "", now, now));
            while (Notifications.Count > NotificationLimit) Notifications.RemoveAt(0);
        }
        Notified?.Invoke();
    }

    /// <summary>The native handle of the window, for platform dialogs and the clipboard; 0 without one.</summary>
    internal nint NativeOwner() => View.TopLevel?.TryGetPlatformHandle()?.Handle ?? 0;

    /// <summary>
    /// Applies the appearance settings: the theme and whether it may animate, the density, and
    /// (through <see cref="AppearanceRefreshed"/>) what the window shows of them.
    /// </summary>
    internal void RefreshAppearance()
    {
        ThemeManager.Apply(Services.Settings.Theme);
        ThemeAnimation.SetAllowed(Services.Settings.ThemeAnimations);
        ReadabilityPolicy.ApplyDensity(Services.Settings.RowDensity);
        AppearanceRefreshed?.Invoke();
    }

    /// <summary>Raised after the appearance settings were applied, so the window shows them.</summary>
    internal event Action? AppearanceRefreshed;

    /// <summary>
    /// Makes a command runnable: the window registers a handler for each command it serves, with
    /// the reason it cannot run now when there is one.
    /// </summary>
    internal void Register(string id, Func<Task> run, Func<string?>? refusal = null) =>
        _handlers[id] = (run, refusal);

    internal CommandAvailability GetAvailability(string id)
    {
        if (!_handlers.TryGetValue(id, out var handler))
            return new CommandAvailability(false, (Services.Commands.Get(id)?.Title ?? id) + " is not available in this window.");
        return handler.Refusal?.Invoke() is { } reason ? new CommandAvailability(false, reason) : CommandAvailability.Available;
    }

    /// <summary>Runs a command, or tells why it cannot run. A failure is reported, not thrown.</summary>
    internal void Execute(string id)
    {
        CommandAvailability availability = GetAvailability(id);
        if (!availability.Enabled)
        {
            Notify(availability.Reason ?? "This command is not available now.", false);
            return;
        }
        _ = RunAsync(id, _handlers[id].Run);
    }

    internal async Task RunAsync(string id, Func<Task> run)
    {
        try { await run(); }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            Notify((Services.Commands.Get(id)?.Title ?? id) + " failed: " + Formatters.SafeName(error.Message), true);
        }
    }

    /// <summary>
    /// Runs a command of a location's background menu: the path is copied here; any other command
    /// first makes the panel and tab of that location active, so it acts on what the menu showed.
    /// </summary>
    internal Task ExecuteLocationContextAsync(string id, PanelViewModel panel, TabViewModel tab, Location location)
    {
        if (!panel.Tabs.Contains(tab) || !Equals(tab.Location, location))
        {
            Notify("The location changed. Open its menu again.", false);
            return Task.CompletedTask;
        }
        if (id == "location.copyPath")
        {
            CopyTextToClipboard(location.IsFileSystem ? location.Path : Services.Providers.Display(location));
            return Task.CompletedTask;
        }
        Workspace.ActivePanel = panel;
        panel.ActiveTab = tab;
        Execute(id);
        return Task.CompletedTask;
    }

    /// <summary>Opens the Disk usage window on the given folders.</summary>
    internal void OpenDiskSpace(IReadOnlyList<string> roots, bool startAtOnce) =>
        Services.Windows.OpenFromTools(roots, ActiveTab?.Listing.Filter?.Text, startAtOnce);

    /// <summary>Puts text on the clipboard and says whether that worked.</summary>
    internal async void CopyTextToClipboard(string text)
    {
        if (View.Clipboard is not { } clipboard)
        {
            Notify("The clipboard is not available.", true);
            return;
        }
        try
        {
            await clipboard.SetTextAsync(text);
            Notify("Copied to the clipboard.");
        }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            Notify("The text could not be copied: " + Formatters.SafeName(error.Message), true);
        }
    }

    /// <summary>The focused local file of a tab, which Open With would open; null otherwise.</summary>
    internal static ItemRef? OpenWithTarget(TabViewModel? tab)
    {
        if (tab is null || tab.Listing.IsDisposed || tab.Location is not { IsFileSystem: true } location) return null;
        if (!tab.Listing.TryGetFocused(out var entry) || entry.Kind != EntryKind.File) return null;
        return new ItemRef(location, entry.Name, entry.Kind, entry.Size, entry.Modified);
    }

    internal CommandAvailability OpenWithAvailability(ItemRef target) =>
        _platform.FileApplications is null
            ? new CommandAvailability(false, "Applications cannot be listed on this system.")
            : target.FileSystemPath is null
                ? new CommandAvailability(false, "Only local files can be opened with another application.")
                : CommandAvailability.Available;

    /// <summary>Lets the user choose an application for a local file and opens the file in it.</summary>
    internal async Task OpenWithAsync(ItemRef target)
    {
        if (OpenWithAvailability(target) is { Enabled: false, Reason: var reason })
        {
            Notify(reason ?? "Open With is not available.", true);
            return;
        }
        IFileApplications applications = _platform.FileApplications!;
        string path = target.FileSystemPath!;
        var choice = await OpenWithDialog.ChooseAsync(Dialogs, View.TopLevel, Formatters.SafeName(target.Name),
            () => Task.Run(() => applications.Find(path)));
        if (choice is null) return;
        try { await Task.Run(() => applications.Launch(path, choice.File, choice.ApplicationId)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notify("The file could not be opened: " + Formatters.SafeName(error.Message), true);
        }
    }

    /// <summary>
    /// Why nothing may be written into a location of a tab now; null when writing may go ahead.
    /// </summary>
    internal static string? LocationWriteBlockReason(TabViewModel tab, Location location)
    {
        if (tab.Listing.IsDisposed) return "The tab was closed.";
        if (!Equals(tab.Location, location)) return "The tab now shows another location. Open its menu again.";
        return tab.Listing.State switch
        {
            ListingState.Idle or ListingState.Loading => "The folder is still being read.",
            ListingState.Failed => "The folder could not be read" + (tab.Listing.Error is { } error ? ": " + Formatters.SafeName(error) : "."),
            _ => null,
        };
    }

    /// <summary>The text of the menu entry that looks for deleted items here; null when unavailable.</summary>
    internal string? RecoveryOfferForFocus() =>
        GetAvailability("tools.findDeleted").Enabled && ActiveTab?.Location is { IsFileSystem: true }
            ? Services.Commands.Get("tools.findDeleted")?.Title ?? "Find deleted items…"
            : null;

    internal void RecoverFromFocus() => Execute("tools.findDeleted");
}

/// <summary>The parts of the main window that the model reaches: its top level and clipboard.</summary>
internal sealed class MainViewHost
{
    internal TopLevel? TopLevel { get; set; }

    internal IClipboard? Clipboard => TopLevel?.Clipboard;
}
