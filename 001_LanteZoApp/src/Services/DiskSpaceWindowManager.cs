using LanteZo.App.ViewModels;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;

namespace LanteZo.App.Services;

/// <summary>
/// Owns the single Disk usage window. Opening again brings this window forward, and more
/// sessions join it as tabs. All windows share the same session admission.
/// </summary>
public sealed class DiskSpaceWindowManager(AppServices services) : IDisposable
{
    /// <summary>
    /// The open window, or null once it has been closed.
    /// </summary>
    internal DiskSpaceWindow? Window { get; private set; }

    /// <summary>
    /// Whether the window currently holds temporary work.
    /// </summary>
    internal bool HasTemporaryWork => Window?.HasTemporaryWork == true;

    /// <summary>
    /// Tools-menu entry point. A hidden window that still holds sessions is brought back with
    /// them preserved when there are no roots or a session of the roots can be selected;
    /// otherwise a new session is opened.
    /// </summary>
    internal void OpenFromTools(IReadOnlyList<string> roots, string? panelFilter = null,
        bool startAtOnce = false)
    {
        // Only a hidden window that still has sessions is reused here. A visible window, or one
        // without sessions, falls through to Open, which adds a session to it.
        if (Window is { IsVisible: false, HasSessions: true } shown)
        {
            // SelectSessionOf is consulted only when roots are given. If no session of those roots
            // exists, a new one is added instead of just reshowing the old sessions.
            if (roots.Count == 0 || shown.SelectSessionOf(roots))
            {
                BringForward();
                return;
            }
        }

        Open(roots, panelFilter, startAtOnce);
    }

    internal void BringForward()
    {
        if (Window is not { } window) return;
        if (!window.IsVisible) window.Show();
        window.Activate();
    }

    internal void ReviewTemporaryWork()
    {
        Window?.SelectTemporaryWork();
        BringForward();
    }

    /// <summary>
    /// Adds a session of the roots without starting it.
    /// </summary>
    public void Open(IReadOnlyList<string> roots) => Open(roots, null, false);

    /// <param name="startAtOnce">Starts the analysis straight away when there are roots.</param>
    internal void Open(IReadOnlyList<string> roots, string? panelFilter, bool startAtOnce = false)
    {
        // The window is created once and reused. Its Closed handler clears Window, so the next
        // open builds a fresh one.
        DiskSpaceWindow window = Window ??= Create();
        // With no roots, startAtOnce has no effect because there is nothing to measure yet.
        if (window.CanAddSession)
            window.AddSession(new DiskSpaceViewModel(services)
                {
                    OfferedPanelFilter = panelFilter,
                    PanelFolder = services.ActivePanelFolder?.Invoke()
                },
                roots, startAtOnce && roots.Count > 0);
        else
            window.ExplainSessionLimit();
        // An open is always an explicit request, so the window is shown even when the limit
        // was just reported — otherwise the explanation would have nowhere to appear.
        BringForward();
    }

    /// <summary>
    /// Opens a session straight from an analysis snapshot.
    /// </summary>
    public void OpenObservations(AnalysisSnapshot snapshot)
    {
        DiskSpaceWindow window = Window ??= Create();
        if (window.CanAddSession)
            window.AddSession(new DiskSpaceViewModel(snapshot), roots: null, startAtOnce: false);
        else
            window.ExplainSessionLimit();
        BringForward();
    }

    internal async Task OpenHistoryAsync(AnalysisHistoryOpenSource source,
        CancellationToken cancellation)
    {
        DiskSpaceWindow window = Window ??= Create();
        // When refused, the source is disposed here because no session will take it. The window is
        // still shown so the limit explanation is visible before the exception reaches the caller.
        if (!window.CanAddSession)
        {
            await source.DisposeAsync();
            window.ExplainSessionLimit();
            BringForward();
            throw new InvalidOperationException(
                $"Eight analyses are open in the Disk usage window. Close one, then open this history entry again.");
        }

        await window.AddHistorySessionAsync(services, source, cancellation);
        BringForward();
    }

    /// <summary>
    /// Opens a completed analysis from history in a new tab. False when the window has no room,
    /// in which case the caller still owns the source.
    /// </summary>
    internal async Task<bool> TryOpenCompletedAnalysisAsync(AnalysisHistoryOpenSource source,
        CancellationToken cancellation)
    {
        DiskSpaceWindow window = Window ??= Create();
        if (!window.CanAddSession) return false;
        await window.AddHistorySessionAsync(services, source, cancellation);
        BringForward();
        return true;
    }

    /// <summary>
    /// Adds an indexed-preview session of the roots without starting it.
    /// </summary>
    internal void OpenIndexedPreview(IReadOnlyList<string> roots)
    {
        // The indexedPreview flag only matters when this call creates the window. An existing
        // window keeps the kind it was created with.
        DiskSpaceWindow window = Window ??= Create(indexedPreview: true);
        if (window.CanAddSession)
            window.AddSession(new DiskSpaceViewModel(services, true)
                {
                    PanelFolder = services.ActivePanelFolder?.Invoke()
                },
                roots, startAtOnce: false);
        else
            window.ExplainSessionLimit();
        BringForward();
    }

    private DiskSpaceWindow Create(bool indexedPreview = false)
    {
        var window = new DiskSpaceWindow(
            // A new session requested from the window is of the same kind as the window's first.
            () =>
            {
                // The flag is captured once, so the window's own new-session request always adds
                // the kind it was created with, whatever sessions joined later.
                if (indexedPreview) OpenIndexedPreview([]);
                else Open([]);
            },
            () => services.Keymap,
            AnalysisSessionAdmission.Shared,
            services);
        // Dispose also clears Window after ForceClose.
        window.Closed += (_, _) => Window = null;
        return window;
    }

    public void Dispose()
    {
        Window?.ForceClose();
        Window = null;
    }
}
