/*
 * Computes where a window should open from device-pixel display work areas, each with a scaling
 * factor that turns logical sizes into device pixels. Both public methods drop displays with empty
 * size or scaling outside 0.25 to 8, and return null if none remain. FitDefault shrinks and
 * centres an oversized request on the first remaining display, while Restore moves a saved
 * placement onto the display it overlaps most.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

internal readonly record struct DisplayWorkArea(int X, int Y, int Width, int Height, double Scaling);

internal static class WindowPlacementPolicy
{
    /// <summary>
    /// Logical units reserved for the window frame: subtracted from the available space, then added
    /// back when sizing the centred frame.
    /// </summary>
    internal const double FrameAllowanceWidth = 16;
    internal const double FrameAllowanceHeight = 40;

    internal static bool HasRestorableSize(WindowPlacement placement)
        => double.IsFinite(placement.Width) && double.IsFinite(placement.Height)
           && placement.Width >= 200 && placement.Height >= 150;

    public static WindowPlacement? FitDefault(
        double width,
        double height,
        IReadOnlyList<DisplayWorkArea> displays)
    {
        var workAreas = displays
            .Where(d => d.Width > 0 && d.Height > 0 && double.IsFinite(d.Scaling)
                        && d.Scaling is >= 0.25 and <= 8)
            .ToArray();
        if (workAreas.Length == 0)
            return null;
        // The first valid display acts as primary, so the order of the caller's list decides the
        // screen.
        var primary = workAreas[0];
        var maxWidth = primary.Width / primary.Scaling - FrameAllowanceWidth;
        var maxHeight = primary.Height / primary.Scaling - FrameAllowanceHeight;
        // Null means the request already fits and needs no change.
        if (width <= maxWidth && height <= maxHeight)
            return null;

        var fittedWidth = Math.Max(1, Math.Min(width, maxWidth));
        var fittedHeight = Math.Max(1, Math.Min(height, maxHeight));
        // Example: 1920 by 1080 at scaling 1.5 gives limits of 1264 by 680, so a 1400 by 900
        // request becomes 1264 by 680 with a 1920 by 1080 device frame placed at the display
        // origin.
        var frameWidth = (int)Math.Round((fittedWidth + FrameAllowanceWidth) * primary.Scaling);
        var frameHeight = (int)Math.Round((fittedHeight + FrameAllowanceHeight) * primary.Scaling);
        return new WindowPlacement
        {
            X = primary.X + Math.Max(0, (primary.Width - frameWidth) / 2),
            Y = primary.Y + Math.Max(0, (primary.Height - frameHeight) / 2),
            Width = fittedWidth,
            Height = fittedHeight
        };
    }

    public static WindowPlacement? Restore(WindowPlacement? saved, IReadOnlyList<DisplayWorkArea> displays)
    {
        if (saved == null || !HasRestorableSize(saved)) return null;
        var workAreas = displays.Where(d => d.Width > 0 && d.Height > 0 && double.IsFinite(d.Scaling)
                                           && d.Scaling is >= 0.25 and <= 8).ToArray();
        if (workAreas.Length == 0) return null;
        var hasPosition = double.IsFinite(saved.X) && double.IsFinite(saved.Y)
                          && saved.X is >= int.MinValue and <= int.MaxValue
                          && saved.Y is >= int.MinValue and <= int.MaxValue;
        double best = 0;
        var chosen = 0;
        if (hasPosition) for (var i = 0; i < workAreas.Length; i++)
        {
            // Saved X and Y are device pixels but width and height are logical, so each display's
            // scaling converts the size first.
            var area = workAreas[i]; var right = saved.X + saved.Width * area.Scaling;
            var bottom = saved.Y + saved.Height * area.Scaling;
            var overlap = Math.Max(0, Math.Min(right, (double)area.X + area.Width) - Math.Max(saved.X, area.X))
                          * Math.Max(0, Math.Min(bottom, (double)area.Y + area.Height) - Math.Max(saved.Y, area.Y));
            // Only a strictly larger overlap wins, so ties keep the earlier display, and with no
            // overlap the first display is used.
            if (!(overlap <= best)) { best = overlap; chosen = i; }
        }
        var target = workAreas[chosen];
        // The 640 by 420 minimum exceeds the 200 by 150 restorability check, and the size never
        // exceeds the display's logical size.
        var width = Math.Min(Math.Max(640, saved.Width), target.Width / target.Scaling);
        var height = Math.Min(Math.Max(420, saved.Height), target.Height / target.Scaling);
        var deviceWidth = Math.Min(target.Width, (int)Math.Round(width * target.Scaling));
        var deviceHeight = Math.Min(target.Height, (int)Math.Round(height * target.Scaling));
        // An overlapping window is clamped fully onto the display, e.g. X of -100 becomes 0;
        // otherwise it is centred.
        var x = best > 0
            ? (int)Math.Clamp(Math.Round(saved.X), target.X, (double)target.X + target.Width - deviceWidth)
            : target.X + (target.Width - deviceWidth) / 2;
        var y = best > 0
            ? (int)Math.Clamp(Math.Round(saved.Y), target.Y, (double)target.Y + target.Height - deviceHeight)
            : target.Y + (target.Height - deviceHeight) / 2;
        return new WindowPlacement { X = x, Y = y, Width = width, Height = height, Maximized = saved.Maximized };
    }
}
