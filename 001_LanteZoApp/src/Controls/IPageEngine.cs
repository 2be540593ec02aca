// The platform-neutral host contract behind PageView. Each platform engine
// implements it: Handle, Show, SetSize, Focus, Changed, Loaded and
// KeyRequested; the remaining members have no-op defaults.
using Avalonia.Input;
using Avalonia.Platform;
using LanteZo.Core.Content;

namespace LanteZo.App.Controls;

internal interface IPageEngine : IDisposable
{
    IPlatformHandle? Handle { get; }

    string? Title { get; }

    int BlockedCount { get; }

    event Action Changed;

    // Whether the page loaded, with a reason when it did not.
    event Action<bool, string?> Loaded;

    // Answers true to suppress the key.
    Func<Key, KeyModifiers, bool>? KeyRequested { get; set; }

    void Show(HtmlPage page);

    void SetSize(int width, int height);

    void Focus();

    /// <summary>
    /// Empty accessors let engines without this feature accept subscriptions and never raise the
    /// event.
    /// </summary>
    event Action<HtmlPage, LinkedMarkdownTarget> LinkedMarkdown
    {
        add { }
        remove { }
    }

    bool HasKeyboardFocus => false;

    bool WaitsForPreviousBrowser => false;

    /// <summary>
    /// The default does nothing.
    /// </summary>
    void ReportSlowLoad(TimeSpan sinceAsked) { }

    // Returns whether the document could move.
    Task<bool> ScrollByPageAsync(int direction) => Task.FromResult(false);

    // Null means nothing was captured.
    Task<(double Horizontal, double Vertical)?> CaptureScrollPositionAsync(CancellationToken ct)
        => Task.FromResult<(double, double)?>(null);

    /// <summary>
    /// The default false reports that no restore was applied.
    /// </summary>
    Task<bool> RestoreScrollPositionAsync((double Horizontal, double Vertical) position,
        CancellationToken ct) => Task.FromResult(false);

    void ReturnFocus(nint window) { }

    event Action? FocusRequested
    {
        add { }
        remove { }
    }

    event Action<bool> FocusLeft
    {
        add { }
        remove { }
    }

    /// <summary>
    /// The default answers null, as does any engine without find-in-page.
    /// </summary>
    Task<PageFindResult?> FindAsync(string text, bool matchCase, bool forward,
        CancellationToken ct) => Task.FromResult<PageFindResult?>(null);

    /// <summary>
    /// Unless an engine overrides this, wrap is ignored and the four-argument search runs.
    /// </summary>
    Task<PageFindResult?> FindAsync(string text, bool matchCase, bool forward,
        CancellationToken ct, bool wrap) => FindAsync(text, matchCase, forward, ct);

    void ClearFind() { }
}
