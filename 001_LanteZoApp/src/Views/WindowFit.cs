using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;

namespace LanteZo.App.Views;

/// <summary>
/// Keeps a window within the usable working area of the screen it is on, now and whenever that screen's
/// set or scaling changes, and remembers the window size the user chose. Windows on Linux are left untouched.
/// </summary>
internal static class WindowFit
{
    /// <summary>
    /// Applies a remembered size (clamped to the working area, falling back to <paramref name="defaults"/>) to the
    /// window, attaches the fit, and tracks user resizes in Normal state. Resizes caused by a fit, a scaling change
    /// or a window-state change are ignored. On close, the last user-chosen Normal size is passed to
    /// <paramref name="save"/> when it differs from the initial one.
    /// </summary>
    internal static void RememberSize(
        Window window,
        Size defaults,
        Size minimum,
        Func<(double? Width, double? Height)> load,
        Action<Size> save)
    {
        var initial = WindowSize();
        var lastNormal = initial;
        var opened = false; // true once the window has opened
        var userSized = false;
        var restoring = false; // a fit, scaling or window-state change made the reported bounds temporarily unreliable
        // restoring stays true until this interval passes with no further fit, scaling or state
        // change.
        var restoreTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        // Save only once the reported size has stayed unchanged for a full interval.
        var resizeTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = restoreTimer.Interval,
        };
        var pending = false;
        window.Opened += Opened;
        restoreTimer.Tick += RestoreTick;
        resizeTimer.Tick += ResizeTick;
        // The fit reports true before adjusting and false after, and the false starts the quiet
        // period, so a resize caused by a fit is not recorded. Attach does nothing on Linux, but
        // scaling and state tracking still apply there.
        Attach(window, RestoreAfter);
        window.ScalingChanged += (_, _) => RestoreAfter(false);
        window.PropertyChanged += WindowStateChanged;
        window.SizeChanged += Resized;
        // Flushes a resize still waiting for its timer, then saves only when some sample differed
        // from the initial size. userSized is never reset, so a window dragged back to its initial
        // size still saves its last size.
        window.Closed += (_, _) =>
        {
            restoreTimer.Stop();
            resizeTimer.Stop();
            if (pending && !restoring && window.WindowState == WindowState.Normal)
                SaveNormalSize(window.Bounds.Size);
            if (userSized)
                save(lastNormal);
        };

        // Applies the remembered size and a minimum that fits the working area; returns the applied size.
        Size WindowSize()
        {
            var usable = WorkingArea(window);
            var (width, height) = load();
            var size = RestoreSize(width, height, usable, defaults, minimum);
            // The minimum stays at least 24 below the working area and is never under 1: a minimum
            // of 800 on a 700-wide area gives 676.
            window.MinWidth = Math.Min(minimum.Width, Math.Max(1, usable.Width - 24));
            window.MinHeight = Math.Min(minimum.Height, Math.Max(1, usable.Height - 24));
            window.Width = size.Width;
            window.Height = size.Height;
            return size;
        }

        void SaveNormalSize(Size size)
        {
            // A nonfinite or out-of-range bound is not a user's window size.
            if (!ValidDimension(size.Width) || !ValidDimension(size.Height))
                return;
            lastNormal = size;
            if (Math.Abs(size.Width - initial.Width) > 1 || Math.Abs(size.Height - initial.Height) > 1)
                userSized = true;
        }

        // With ongoing true, restoring is held with no timer until a later call with false. Any
        // waiting user sample is dropped.
        void RestoreAfter(bool ongoing)
        {
            resizeTimer.Stop();
            pending = false;
            restoring = true;
            restoreTimer.Stop();
            if (!ongoing)
                restoreTimer.Start();
        }

        void Opened(object? a, EventArgs b)
        {
            // Re-apply the remembered size when the window still has the size applied at creation.
            if (Math.Abs(window.Width - initial.Width) < 1 && Math.Abs(window.Height - initial.Height) < 1)
                WindowSize();
            // initial becomes the size after opening, so only changes made after open count as
            // user sizing.
            lastNormal = initial = new Size(window.Width, window.Height);
            opened = true;
        }
        void RestoreTick(object? a, EventArgs b) { restoreTimer.Stop(); restoring = false; }
        void ResizeTick(object? a, EventArgs b)
        {
            resizeTimer.Stop();
            pending = false;
            if (!restoring && window.WindowState == WindowState.Normal)
                SaveNormalSize(window.Bounds.Size);
        }
        // Bounds are unreliable while the window leaves or returns to Normal state.
        void WindowStateChanged(object? a, AvaloniaPropertyChangedEventArgs change)
        {
            if (!opened || change.Property != Window.WindowStateProperty)
                return;
            // Leaving Normal holds restoring; returning to Normal starts the quiet period.
            RestoreAfter(window.WindowState != WindowState.Normal);
        }
        void Resized(object? a, SizeChangedEventArgs args)
        {
            if (!opened || restoring || window.WindowState != WindowState.Normal || !ValidDimension(args.NewSize.Width) || !ValidDimension(args.NewSize.Height))
                return;
            // Sampled after a short pause so dragging an edge saves the final size rather than every
            // intermediate resize.
            pending = true;
            // The timer restarts on each resize, so it fires only 250 ms after the last one.
            resizeTimer.Stop();
            resizeTimer.Start();
        }
    }

    /// <summary>
    /// Saved values are used only when both width and height are valid; otherwise both defaults
    /// apply. For example, a usable area of 1920x1040 gives maxima of 1896x1016, so a saved
    /// 3000x2000 becomes 1896x1016 and a default 1000x700 stays unchanged.
    /// </summary>
    internal static Size RestoreSize(double? width, double? height, Size usable, Size defaults, Size minimum)
    {
        var limitWidth = double.IsFinite(usable.Width) && usable.Width > 0 ? usable.Width : 3840;
        var limitHeight = double.IsFinite(usable.Height) && usable.Height > 0 ? usable.Height : 2160;
        var maximumWidth = Math.Min(8192, Math.Max(1, limitWidth - 24));
        var maximumHeight = Math.Min(8192, Math.Max(1, limitHeight - 24));
        var valid = width is { } savedWidth && height is { } savedHeight &&
            ValidDimension(savedWidth) && ValidDimension(savedHeight);
        // The lower bound is min(minimum, maximum), which keeps Math.Clamp's min from exceeding
        // its max, a case where it throws.
        return new Size(
            Math.Clamp(valid ? width!.Value : defaults.Width, Math.Min(minimum.Width, maximumWidth), maximumWidth),
            Math.Clamp(valid ? height!.Value : defaults.Height, Math.Min(minimum.Height, maximumHeight), maximumHeight));
    }

    /// <summary>
    /// The upper limit matches the 8192 cap in RestoreSize. Anything under 240 is not treated as a
    /// user's size.
    /// </summary>
    private static bool ValidDimension(double value) => double.IsFinite(value) && value is >= 240 and <= 8192;

    /// <summary>The usable working area of the window's screen in logical units, 3840x2160 when unknown.</summary>
    private static Size WorkingArea(Window window)
    {
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
            return new Size(3840, 2160);
        var scale = double.IsFinite(screen.Scaling) && screen.Scaling > 0 ? screen.Scaling : 1;
        // The working area is in physical pixels, and dividing by scaling gives logical units:
        // 2880x1800 at 2.0 is 1440x900.
        var width = screen.WorkingArea.Width / scale;
        var height = screen.WorkingArea.Height / scale;
        return new Size(
            double.IsFinite(width) && width > 0 ? width : 3840,
            double.IsFinite(height) && height > 0 ? height : 2160);
    }

    /// <summary>
    /// Attaches the fit: it runs after the window opens, whenever its screens change and whenever its scaling
    /// changes, until the window closes. Does nothing on Linux.
    /// </summary>
    internal static void Attach(Window window, Action<bool>? fitting = null)
    {
        if (OperatingSystem.IsLinux())
            return;
        var closed = false;
        Action? detachScreens = null;
        // Screens are subscribed only once the window opens and unsubscribed on close. The closed
        // flag also keeps a late Opened from subscribing.
        window.Opened += (_, _) =>
        {
            if (closed)
                return;
            Schedule();
            var screens = window.Screens;
            screens.Changed += Screens_OnChanged;
            detachScreens = () => screens.Changed -= Screens_OnChanged;
        };
        window.ScalingChanged += (_, _) => Schedule();
        window.Closed += (_, _) =>
        {
            closed = true;
            detachScreens?.Invoke();
            detachScreens = null;
        };

        // Posted at Background so the fit runs after pending layout. A fit queued before close is
        // skipped.
        void Schedule() => Dispatcher.UIThread.Post(() => { if (!closed) Fit(window, fitting); }, DispatcherPriority.Background);
        void Screens_OnChanged(object? a, EventArgs e) => Schedule();
    }

    /// <summary>
    /// Shrinks and/or moves a visible, Normal-state window so its full frame - ClientSize plus the decorations
    /// the platform reports - fits within the working area of the screen it is on. Returns false, leaving the
    /// window untouched, when nothing needs adjusting. <paramref name="fitting"/> is called with true before and
    /// false after the adjustment.
    /// </summary>
    internal static bool Fit(Window window, Action<bool>? fitting = null)
    {
        if (!window.IsVisible || window.WindowState != WindowState.Normal)
            return false;
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
            return false;
        var scale = screen.Scaling;
        var area = screen.WorkingArea;
        var client = window.ClientSize;
        var frame = window.FrameSize ?? client; // no reported frame size: no decorations are counted
        var decorationWidth = Math.Max(0, frame.Width - client.Width);
        var decorationHeight = Math.Max(0, frame.Height - client.Height);
        // The logical client limit is the working area in pixels divided by scaling, minus the
        // decorations.
        var maxClientWidth = area.Width / scale - decorationWidth;
        var maxClientHeight = area.Height / scale - decorationHeight;
        // A working area no larger than the decorations leaves the window untouched.
        if (maxClientWidth < 1 || maxClientHeight < 1)
            return false;
        var newClientWidth = Math.Min(client.Width, maxClientWidth);
        var newClientHeight = Math.Min(client.Height, maxClientHeight);
        // The half-unit tolerance keeps rounding noise from triggering a resize.
        var resize = newClientWidth < client.Width - 0.5 || newClientHeight < client.Height - 0.5;
        // Position in the platform's own units: physical pixels
        var frameWidthPixels = (int)Math.Ceiling((newClientWidth + decorationWidth) * scale);
        var frameHeightPixels = (int)Math.Ceiling((newClientHeight + decorationHeight) * scale);
        // Max is applied after Min, so when the frame is wider than the area, the left edge is
        // kept in view over the right.
        var newX = Math.Max(area.X, Math.Min(window.Position.X, area.Right - frameWidthPixels));
        var newY = Math.Max(area.Y, Math.Min(window.Position.Y, area.Bottom - frameHeightPixels));
        var move = newX != window.Position.X || newY != window.Position.Y;
        if (!resize && !move)
            return false;
        fitting?.Invoke(true);
        try
        {
            if (resize)
            {
                // MinWidth/MinHeight must not exceed the clamped size, or they would hold the window above the fit.
                window.MinWidth = Math.Min(window.MinWidth, newClientWidth);
                window.MinHeight = Math.Min(window.MinHeight, newClientHeight);
                window.Width = newClientWidth;
                window.Height = newClientHeight;
            }
            if (move)
                window.Position = new PixelPoint(newX, newY);
        }
        finally
        {
            fitting?.Invoke(false);
        }
        return true;
    }
}
