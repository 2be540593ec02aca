/*
 * Chooses how this machine draws web pages and, on Windows, wraps the native WebView2 view behind
 * IPageEngine. Create tests the operating system and then that system's preconditions in order. It
 * returns either an engine or null, with the reason for null left in unavailable.
 * WindowsPageEngine forwards the native view's events as its own: title, blocked and wait changes
 * all become Changed. Key presses are turned into Avalonia keys and modifiers and passed to
 * KeyRequested, whose answer goes back to the view. Find answers are wrapped in PageFindResult,
 * and the other calls pass straight through.
 */
using Avalonia.Input;
using Avalonia.Platform;
using LanteZo.App.Views;
using LanteZo.Core.Content;
using LanteZo.Platform.Windows.Html;

namespace LanteZo.App.Controls;

internal static class PageEngines
{
    /// <summary>
    /// Shared by the Windows and macOS branches, both of which refuse to draw when dataFolder is
    /// null.
    /// </summary>
    internal const string NoDataFolder =
        "Web pages are not drawn while LanteZo runs as administrator or root: the page view would keep its data in the ordinary account's folder, which that account's programs can change. " +
        "Open the page in an ordinary LanteZo window to see it drawn.";

    // The one decision about whether this machine draws pages: the right
    // engine for the system, else none and the reason. dataFolder is the
    // per-account data folder, or null when there is no safe one (elevated).
    public static IPageEngine? Create(
        IPlatformHandle parent, string? dataFolder, out string? unavailable)
    {
        // Cleared first so that the Windows branch, which sets no reason when it returns an
        // engine, leaves unavailable null.
        unavailable = null;
        if (OperatingSystem.IsWindows())
        {
            // The data folder is tested before the runtime, so an elevated session without
            // WebView2 gets the administrator message, not the install one.
            if (dataFolder is null)
            {
                unavailable = NoDataFolder;
                return null;
            }
            if (WebView2Page.RuntimeVersion is null)
            {
                unavailable =
                    "Web pages are drawn by Microsoft Edge WebView2, which is not installed " +
                    "(it comes with Windows 11; for Windows 10 it is a free download from Microsoft).";
                return null;
            }
            return new WindowsPageEngine(parent.Handle, dataFolder);
        }
        if (OperatingSystem.IsLinux())
        {
            // Any parent handle whose descriptor is not exactly "XID" gets the X11 message and no
            // engine.
            if (parent.HandleDescriptor != "XID")
            {
                unavailable = "Web pages are drawn in X11 windows, and this display is not one.";
                return null;
            }
            // dataFolder is not used on Linux. The engine's own Create fills unavailable, whether
            // or not it returns an engine.
            return LinuxPageEngine.Create(privateData: false, out unavailable);
        }
        if (OperatingSystem.IsMacOS())
        {
            // macOS engine with its own per-account data place.
            if (dataFolder is not null)
                return MacPageEngine.Create(dataFolder, out unavailable);
            unavailable = NoDataFolder;
            return null;
        }
        // Reached by any system that is not Windows, Linux or macOS.
        unavailable = "Web pages are not drawn on this system.";
        return null;
    }
}

internal sealed class WindowsPageEngine : IPageEngine
{
    /// <summary>
    /// Owned by this engine and released in Dispose; every member below goes through it.
    /// </summary>
    readonly WebView2Page _view;

    public WindowsPageEngine(nint parent, string dataFolder)
    {
        _view = new WebView2Page(parent, dataFolder);
        // Exposes the native view's window to the host, tagged "HWND".
        Handle = new PlatformHandle(_view.Handle, "HWND");
        _view.FocusGained += () => FocusRequested?.Invoke();
        _view.TitleChanged += _ => Changed?.Invoke();
        _view.Blocked += _ => Changed?.Invoke();
        _view.WaitChanged += () => Changed?.Invoke();
        _view.Loaded += (ok, why) => Loaded?.Invoke(ok, why);
        _view.LinkedMarkdown += (page, target) => LinkedMarkdown?.Invoke(page, target);
        _view.KeyPressed = (virtualKey, ctrl, shift, alt) =>
        {
            // With no handler, or an unmapped key, the callback returns false without calling
            // anything. Mapping is by offset: 0x43 gives Key.A + 2, which is C, and 0x71 gives
            // Key.F1 + 1, which is F2.
            if (KeyRequested is not { } onKey || ToKey(virtualKey) is not { } key)
                return false;
            // Each flag adds its own bit: ctrl and shift together give Control | Shift.
            var modifiers = (ctrl ? KeyModifiers.Control : 0)
                          | (shift ? KeyModifiers.Shift : 0)
                          | (alt ? KeyModifiers.Alt : 0);
            return onKey(key, modifiers);
        };
    }

    public IPlatformHandle Handle { get; }
    public string Title => _view.Title;
    public int BlockedCount => _view.BlockedCount;
    public bool HasKeyboardFocus => _view.HasNativeFocus;
    public bool WaitsForPreviousBrowser => _view.WaitsForPreviousBrowser;
    public void ReportSlowLoad(TimeSpan sinceAsked) => _view.ReportSlowLoad(sinceAsked);

    public event Action? Changed;
    public event Action<bool, string>? Loaded;
    public event Action? FocusRequested;
    public event Action<HtmlPage, LinkedMarkdownTarget>? LinkedMarkdown;
    public Func<Avalonia.Input.Key, KeyModifiers, bool>? KeyRequested { get; set; }

    // Letters, function keys and Escape: the keys passed on from the native page view.
    private static Avalonia.Input.Key? ToKey(uint virtualKey) =>
        virtualKey switch
        {
            >= 0x41 and <= 0x5A => (Avalonia.Input.Key)((int)Avalonia.Input.Key.A + (int)(virtualKey - 0x41)),
            >= 0x70 and <= 0x7B => (Avalonia.Input.Key)((int)Avalonia.Input.Key.F1 + (int)(virtualKey - 0x70)),
            0x1B => Avalonia.Input.Key.Escape,
            _ => null
        };

    public void Show(HtmlPage page) => _view.Show(page);
    public void SetSize(int width, int height) => _view.SetSize(width, height);
    public void Focus() => _view.Focus();
    /// <summary>
    /// The four-argument form searches without wrapping past the end of the page.
    /// </summary>
    public async Task<PageFindResult?> FindAsync(string text, bool matchCase, bool forward, CancellationToken ct) =>
        await FindAsync(text, matchCase, forward, ct, wrap: false);
    /// <summary>
    /// A null from the view stays null. Any other answer fills only Found, leaving MatchCount null
    /// and CountComplete false.
    /// </summary>
    public async Task<PageFindResult?> FindAsync(string text, bool matchCase, bool forward, CancellationToken ct, bool wrap) =>
        await _view.FindAsync(text, matchCase, forward, ct, wrap) is { } found
            ? new PageFindResult(found)
            : null;
    public void ClearFind() => _view.ClearFind();
    public Task<bool> ScrollByPageAsync(int direction) => _view.ScrollByPageAsync(direction);
    public Task<(double Horizontal, double Vertical)?> CaptureScrollPositionAsync(CancellationToken ct) =>
        _view.CaptureScrollPositionAsync(ct);
    public Task<bool> RestoreScrollPositionAsync((double Horizontal, double Vertical) position, CancellationToken ct) =>
        _view.RestoreScrollPositionAsync(position, ct);
    /// <summary>
    /// Disposes the native view; the engine should not be used after this.
    /// </summary>
    public void Dispose() => _view.Dispose();
    public void ReturnFocus(nint window) => _view.ReturnFocus(window);
}
