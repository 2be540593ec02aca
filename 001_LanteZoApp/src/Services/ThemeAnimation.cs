/*
 * Drives a shared animation clock: a background dispatcher timer raises Frame about every 83 ms,
 * and a Stopwatch supplies elapsed seconds. Frames run only while animation is allowed, at least
 * one window is active, the current theme effect is Psychedelic, a system reduced-motion read has
 * finished, and SystemMotionPreference.AllowsMotion agrees. Update recomputes this whenever the
 * theme, the allowed flag or the window activity changes. A second timer re-reads the system
 * preference every three seconds, and a version counter discards reads that finish after animation
 * was stopped or restarted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace LanteZo.App.Services;

/// <summary>
/// Central clock for seamless psychedelic animations. Static themes stop the timer, so they have
/// no animation cost.
/// </summary>
public static class ThemeAnimation
{
    private static bool _preferenceReady;
    private static bool _probeInFlight;
    private static bool? _systemReducedMotion;
    /// <summary>
    /// Incremented each time the preference timer starts or stops, so an awaiting read can tell
    /// that its result belongs to an earlier period.
    /// </summary>
    private static int _observationVersion;
    private static readonly DispatcherTimer FrameTimer = new(DispatcherPriority.Background);
    private static readonly DispatcherTimer PreferenceTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    private static readonly Stopwatch Clock = new();
    private static bool _requestedAllowed = true;
    private static bool _active = true;
    private static readonly HashSet<Avalonia.Controls.Window> ActiveWindows = new();

    /// <summary>
    /// A null result is stored the same way as a failed read.
    /// </summary>
    internal static Func<CancellationToken, Task<bool?>> PreferenceReader { get; set; }
        = cancellationToken => SystemMotionPreference.ReadAsync(cancellationToken);

    static ThemeAnimation()
    {
        FrameTimer.Tick += (_, _) => Frame?.Invoke();
        PreferenceTimer.Tick += (_, _) => _ = RefreshPreferenceAsync();
        ThemeManager.ThemeChanged += Update;
    }

    public static double Seconds => Clock.Elapsed.TotalSeconds;

    public static event Action? Frame;
    public static bool IsRunning => FrameTimer.IsEnabled;

    /// <summary>
    /// Returns false until the first read completes, so an unknown preference counts as no
    /// preference.
    /// </summary>
    public static bool SystemPrefersReducedMotion()
        => _preferenceReady && _systemReducedMotion == true;

    public static bool AllowsTransitions
        => _requestedAllowed
           && _preferenceReady
           && _systemReducedMotion != true;

    public static void SetAllowed(bool allowed)
    {
        _requestedAllowed = allowed;
        Update();
    }

    public static void SetActive(bool active)
    {
        _active = active;
        Update();
    }

    internal static void SetWindowActive(Avalonia.Controls.Window window, bool active)
    {
        if (active)
        {
            // HashSet.Add returns false for a duplicate, so each window subscribes to Closed only
            // once.
            if (ActiveWindows.Add(window)) window.Closed += OnWindowClosed;
        }
        else if (ActiveWindows.Remove(window))
        {
            window.Closed -= OnWindowClosed;
        }

        SetActive(ActiveWindows.Count > 0);
    }

    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Avalonia.Controls.Window window) SetWindowActive(window, false);
    }

    private static void Update()
    {
        bool animated = _requestedAllowed
                        && _active
                        && ThemeManager.Current.Effect == ThemeEffect.Psychedelic;
        if (animated && !PreferenceTimer.IsEnabled)
        {
            // Frames stay stopped until the first read of this new period lands.
            _preferenceReady = false;
            _observationVersion++;
            PreferenceTimer.Start();
            _ = RefreshPreferenceAsync();
        }
        else if (!animated && PreferenceTimer.IsEnabled)
        {
            PreferenceTimer.Stop();
            _preferenceReady = false;
            _observationVersion++;
        }

        // When any condition fails, frames stop and the clock pauses without resetting, so Seconds
        // keeps its value. Frame is raised once so that listeners can draw the still state.
        if (!animated
            || !_preferenceReady
            || !SystemMotionPreference.AllowsMotion(
                _requestedAllowed,
                _active,
                applicationReducedMotion: true,
                _systemReducedMotion))
        {
            if (FrameTimer.IsEnabled) FrameTimer.Stop();
            Clock.Stop();
            Frame?.Invoke();
            return;
        }

        // 83 ms gives about 12 frames per second.
        FrameTimer.Interval = TimeSpan.FromMilliseconds(83);
        Clock.Start();
        if (!FrameTimer.IsEnabled) FrameTimer.Start();
    }

    internal static async Task RefreshPreferenceAsync()
    {
        // Only one read runs at a time, and a call made during a read returns at once. The finally
        // block repeats the read if it was needed.
        if (_probeInFlight) return;
        _probeInFlight = true;
        int observationVersion = _observationVersion;

        try
        {
            bool? preference = await PreferenceReader(CancellationToken.None);
            // Drops the result if animation stopped, or stopped and restarted, while the read was
            // awaited.
            if (!PreferenceTimer.IsEnabled || observationVersion != _observationVersion) return;

            _systemReducedMotion = preference;
            _preferenceReady = true;
            Update();
        }
        catch (Exception)
        {
            // A failed read counts as unknown (null), which AllowsTransitions treats as allowing
            // motion.
            if (PreferenceTimer.IsEnabled && observationVersion == _observationVersion)
            {
                _systemReducedMotion = null;
                _preferenceReady = true;
                Update();
            }
        }
        finally
        {
            _probeInFlight = false;
            // The version changed during the read while the timer still runs, so the read is
            // redone for the current period.
            if (PreferenceTimer.IsEnabled && observationVersion != _observationVersion)
            {
                _ = RefreshPreferenceAsync();
            }
        }
    }
}
