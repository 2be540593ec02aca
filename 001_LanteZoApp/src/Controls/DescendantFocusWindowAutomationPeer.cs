/*
 * A window automation peer that acts as the IRootProvider and reports as focus the
 * FocusedDescendant of a focused IFocusedDescendantPeer, or else the focused peer itself. It
 * follows the focused owner's descendant changes, reports again on control focus changes and,
 * outside macOS, after the window is activated. Each report updates the AT-SPI bridge, relinks
 * native objects when the Mac bridge is used, moves the range-value subscription to the new focus
 * and raises FocusChanged. The bridge comes from whichever handler subscribes to FocusChanged, and
 * a per-window weak table records whether one is attached.
 */
using Avalonia;
using Avalonia.Automation; using Avalonia.Automation.Peers; using Avalonia.Automation.Provider; using Avalonia.Controls; using Avalonia.Input; using Avalonia.Platform; using Avalonia.Threading; using System.Runtime.CompilerServices;

namespace LanteZo.App.Controls;

/// <summary>Reports the focused child of a moving fixed-role container.</summary>
internal sealed class DescendantFocusWindowAutomationPeer : WindowAutomationPeer, IRootProvider
{
    /// <summary>
    /// Keyed weakly by window, so HasAtSpi can be asked without the peer and the flag does not keep
    /// a window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, AtSpiState> NativeAtSpi = new();

    private sealed class AtSpiState { internal bool Attached; }

    private readonly Window _window;
    private EventHandler? _focusChanged;
    private IFocusedDescendantPeer? _owner;
    private AutomationPeer? _reported, _valueSource;
    private AtSpiBridge? _atSpi;

    public DescendantFocusWindowAutomationPeer(Window owner) : base(owner)
    {
        _window = owner;
        FocusChanged += OnControlFocusChanged;
        owner.Activated += OnActivated;
        TrackOwner();
        // Seeding the last reported peer lets a later Report without always skip a focus that has
        // not moved.
        _reported = ResolveFocus();
    }

    internal AtSpiBridge? AtSpi { get => _atSpi; set { _atSpi = value; NativeAtSpi.GetValue(_window, _ => new()).Attached = value is not null; } }

    internal static bool HasAtSpi(Window window) => NativeAtSpi.TryGetValue(window, out AtSpiState? state) && state.Attached;

    AutomationPeer? IRootProvider.GetFocus() => ResolveFocus();
    AutomationPeer? IRootProvider.GetPeerFromPoint(Point p) => GetPeerFromPoint(p);
    ITopLevelImpl? IRootProvider.PlatformImpl => PlatformImpl;

    event EventHandler? IRootProvider.FocusChanged
    {
        add
        {
            _focusChanged += value;
            // A bridge is kept only when TryCreate accepts the subscribing handler.
            if (AtSpiBridge.TryCreate(value) is { } bridge) AtSpi = bridge;
        }
        remove
        {
            _focusChanged -= value;
            // The bridge is cleared only when the handler being removed is the one it was made
            // for.
            if (AtSpi?.IsFor(value) == true) AtSpi = null;
        }
    }
    internal AutomationPeer? ResolveFocus() => GetFocus() is IFocusedDescendantPeer owner && owner.FocusedDescendant is { } peer ? peer : GetFocus();

    private void OnControlFocusChanged(object? sender, EventArgs e) { TrackOwner(); Report(always: true); }
    private void TrackOwner()
    {
        var owner = GetFocus() as IFocusedDescendantPeer;
        // An unchanged owner keeps its single subscription, so the handler is never added twice.
        if (owner == _owner) return;
        if (_owner is not null) _owner.FocusedDescendantChanged -= OnDescendantChanged;
        _owner = owner;
        if (owner is not null) owner.FocusedDescendantChanged += OnDescendantChanged;
    }
    /// <summary>
    /// Events from a previous owner that arrive after the switch are ignored.
    /// </summary>
    private void OnDescendantChanged(object? sender, EventArgs e) { if (sender == _owner) Report(); }
    private void OnActivated(object? sender, EventArgs e)
    {
        if (OperatingSystem.IsMacOS()) return;
        // Activation/focus can change on either side of this peer's explicit change; report the settled child again.
        Dispatcher.UIThread.Post(() => { if (_window.IsActive) Report(always: true); }, DispatcherPriority.Background);
    }
    private void Report(bool always = false)
    {
        AutomationPeer? focus = ResolveFocus();
        // Unless forced, a report of the same peer instance is skipped.
        if (!always && ReferenceEquals(focus, _reported)) return;
        _reported = focus;
        AtSpi?.Attach(this, focus);
        // A descendant peer's QueryInterface does not call back into this window provider; relink native objects whenever the focused child changes.
        if (NativeLiveRegionBridges.UseMacBridge && focus is not null && focus != (AutomationPeer)this) NativeLiveRegionBridges.Relink(this, focus);
        TrackValue(focus);
        _focusChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>Tracks value changes on the currently focused peer and forwards them to the AT-SPI bridge.</summary>
    private void TrackValue(AutomationPeer? focus)
    {
        // The old peer is unsubscribed before the new one is subscribed, so only the current focus
        // forwards value changes.
        if (focus == _valueSource) return;
        if (_valueSource is not null) _valueSource.PropertyChanged -= OnFocusedPropertyChanged;
        _valueSource = focus;
        if (focus is not null) focus.PropertyChanged += OnFocusedPropertyChanged;
    }
    private void OnFocusedPropertyChanged(object? sender, AutomationPropertyChangedEventArgs e)
    {
        // Only range values that arrive as doubles are passed to the bridge.
        if (ReferenceEquals(e.Property, RangeValuePatternIdentifiers.ValueProperty) && e.NewValue is double value && sender is AutomationPeer peer) AtSpi?.ValueChanged(peer, value);
    }
}
