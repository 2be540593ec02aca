using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;

namespace LanteZo.App.Controls;

/// <summary>Announces the text of controls declared as live regions whenever it changes.</summary>
static class LiveRegions
{
    // Weakly keyed, so a watched control can still be collected.
    static readonly ConditionalWeakTable<Control, Region> s_watched = new();

    /// <summary>
    /// Zero until the text handler is installed, then one. It is swapped atomically, so concurrent
    /// callers install the handler only once.
    /// </summary>
    static int s_emptyNameGuard;

    /// <summary>
    /// Per thread, because only the thread that toggles the live setting re-enters Watch. Calls
    /// from other threads are not skipped.
    /// </summary>
    [ThreadStatic]
    static bool t_silencing;

    /// <summary>
    /// Starts announcing whenever the declared text changes, on controls
    /// that declare it after they are built. Call once at startup.
    /// </summary>
    internal static void Install()
    {
        GuardEmptyNames();
        AutomationProperties.LiveSettingProperty.Changed.AddClassHandler<Control>(
            (control, _) => Watch(control));
    }

    /// <summary>Makes a control's text announce itself, now and from then on.</summary>
    internal static void Watch(Control control)
    {
        // While this class forces or restores the live setting itself, the class handler's call
        // back in must not register or track the control.
        if (t_silencing)
            return;

        // Watch can be reached without Install, so the empty-name handler is ensured here as well.
        GuardEmptyNames();
        // A control gets its region and handlers once. Later calls only track it again.
        if (!s_watched.TryGetValue(control, out var region))
        {
            region = new Region(ControlAutomationPeer.CreatePeerForElement(control));
            s_watched.Add(control, region);

            var watched = region;
            control.AttachedToVisualTree += (_, _) =>
            {
                // On macOS the window's tree is tracked once loading has finished.
                if (NativeLiveRegionBridges.UseMacBridge)
                    Dispatcher.UIThread.Post(() => Track(control, watched.Peer),
                        DispatcherPriority.Loaded);
                else
                    Track(control, watched.Peer);

                // A change held while the control was detached is announced once it is attached
                // and visible.
                if (watched.Deferred && control.IsEffectivelyVisible)
                    Shown(control, watched);
            };
            control.PropertyChanged += (_, e) =>
            {
                // A later change to the property that caused the silence lifts it.
                if (ReferenceEquals(e.Property, watched.SilencedBy))
                    Unsilence(watched);

                if (e.Property == Visual.IsVisibleProperty && control.IsVisible)
                    Shown(control, watched);
            };
            // Name changes on the peer are what lead to an announcement.
            region.Peer.PropertyChanged += (_, e) => OnNameChanged(control, watched, e);
        }

        // Runs on every call, so an already watched control is tracked again in its current
        // window.
        Track(control, region.Peer);
    }

    // Installed once per process: a watched text block whose name is empty is silenced
    // until its text changes again.
    static void GuardEmptyNames()
    {
        // Exchange returns the previous value, so only the first caller in the process sees zero.
        if (Interlocked.Exchange(ref s_emptyNameGuard, 1) != 0)
            return;

        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>(
            (block, change) => SilenceEmptyName(block, change.Property));
    }

    static void SilenceEmptyName(Control control, AvaloniaProperty changed)
    {
        if (!NativeLiveRegionBridges.UseMacBridge
            || !s_watched.TryGetValue(control, out var region))
            return;

        // An earlier silence is lifted first, so the checks below read the declared live setting
        // rather than the forced Off.
        if (region.Silence is not null)
            Unsilence(region);

        // Nothing to silence where the region is off anyway or already has text to say.
        if (region.Peer.GetLiveSetting() == AutomationLiveSetting.Off
            || region.Peer.GetName().Length > 0)
            return;

        // Changing the live setting re-enters Watch through the class handler; keep it out.
        t_silencing = true;
        try
        {
            // Animation priority sits above local values, so the forced Off wins over the declared
            // setting. Disposing the returned handle undoes it.
            region.Silence = control.SetValue(
                AutomationProperties.LiveSettingProperty,
                AutomationLiveSetting.Off,
                BindingPriority.Animation);
        }
        finally
        {
            t_silencing = false;
        }

        // The trigger is recorded only when a silence was applied.
        region.SilencedBy = region.Silence is null ? null : changed;
    }

    static void Unsilence(Region region)
    {
        // Fields are cleared before disposing, because the restore raises property changes that
        // must not find this silence again.
        var silence = region.Silence;

        region.Silence = null;
        region.SilencedBy = null;
        // Restoring the live setting would otherwise re-enter Watch through the class handler.
        t_silencing = true;
        try
        {
            silence?.Dispose();
        }
        finally
        {
            t_silencing = false;
        }
    }

    /// <summary>Announces a text whose value never changes.</summary>
    internal static void Repeat(Control control)
    {
        Watch(control);
        if (!control.IsEffectivelyVisible || !s_watched.TryGetValue(control, out var region))
            return;

        // A show is already pending. Its posted callback makes this announcement, once.
        if (region.Showing)
        {
            region.Deferred = true;
            return;
        }

        // Raising Name from empty to the same text makes an unchanged text announce again.
        if (Text(region) is { } text)
            region.Peer.RaisePropertyChangedEvent(
                AutomationElementIdentifiers.NameProperty, string.Empty, text);
    }

    static void Track(Control control, AutomationPeer peer)
    {
        // Controls whose live setting is off, or that are not in a Window, are not tracked.
        if (control.GetValue(AutomationProperties.LiveSettingProperty)
            == AutomationLiveSetting.Off || TopLevel.GetTopLevel(control) is not Window window)
            return;

        // The macOS bridge is checked first because the flag can be set on any OS. Other platforms
        // get nothing here.
        if (NativeLiveRegionBridges.UseMacBridge)
            NativeLiveRegionBridges.TrackOnMac(
                ControlAutomationPeer.CreatePeerForElement(window), peer);
        else if (OperatingSystem.IsWindows())
            NativeLiveRegionBridges.TrackOnWindows(peer);
    }

    static string? Text(Region region)
    {
        // Null means nothing to say: the region is off or its name is empty.
        if (region.Peer.GetLiveSetting() is not AutomationLiveSetting.Off
            && region.Peer.GetName() is { Length: > 0 } name)
            return name;

        return null;
    }

    static void Shown(Control control, Region region)
    {
        // Several shows before the posted callback runs collapse into one.
        if (region.Showing)
            return;

        // A deferred announcement is made once, after layout, against the settled tree.
        region.Showing = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared first, so a later show can post again even when nothing was deferred.
            region.Showing = false;
            if (!region.Deferred)
                return;

            region.Deferred = false;
            // Visibility is checked again, since it may have changed between posting and running.
            if (control.IsEffectivelyVisible && Text(region) is { } text)
            {
                Link(control, region);
                Track(control, region.Peer);
                region.Peer.RaisePropertyChangedEvent(
                    AutomationElementIdentifiers.NameProperty, string.Empty, text);
            }
        }, DispatcherPriority.Background);
    }

    static void OnNameChanged(Control control, Region region, AutomationPropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Property, AutomationElementIdentifiers.NameProperty)
            || Text(region) is not { } text)
            return;

        // A change on a hidden or detached control is held until the control is shown.
        if (!control.IsEffectivelyVisible || TopLevel.GetTopLevel(control) is not Window)
        {
            // Held rather than dropped; Shown or attaching the control announces it later.
            region.Deferred = true;
            return;
        }

        // The peer is made reachable from the window before the text is passed on.
        Link(control, region);

        if (TopLevel.GetTopLevel(control) is Window window
            && ControlAutomationPeer.CreatePeerForElement(window)
                is DescendantFocusWindowAutomationPeer focus
            && focus.AtSpi is { } atSpi)
            atSpi.Announce(text, region.Peer.GetLiveSetting());
    }

    /// <summary>
    /// Where the control's peer cannot be reached from its window's peer, reads the
    /// children of every peer along the path so the next read of the tree includes it.
    /// </summary>
    static void Link(Control control, Region region)
    {
        if (TopLevel.GetTopLevel(control) is not Window window)
            return;

        var root = ControlAutomationPeer.CreatePeerForElement(window);
        if (AutomationPaths.Reaches(region.Peer, root))
            return;

        // A null path leaves the tree as it is.
        foreach (var grafted in AutomationPaths.FromWindow(root, region.Peer) ?? [])
            grafted.GetChildren();
    }

    sealed class Region
    {
        public Region(AutomationPeer peer)
        {
            Peer = peer;
        }

        public AutomationPeer Peer { get; }

        // An announcement held until the element is shown.
        public bool Deferred;
        /// <summary>
        /// True from the moment a deferred announcement is posted until its callback runs.
        /// </summary>
        public bool Showing;

        // Keeps the live setting off while there is nothing to say yet, until the
        // property in SilencedBy changes again.
        public IDisposable? Silence;
        public AvaloniaProperty? SilencedBy;
    }
}
