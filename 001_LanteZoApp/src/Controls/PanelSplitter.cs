using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using LanteZo.App.Views;

namespace LanteZo.App.Controls;

// A panel boundary: the same drag and double-click handling as the
// GridSplitter it extends, plus an automation peer that reports the
// boundary's share as a 0-100 range value.
internal sealed class PanelSplitter : GridSplitter
{
    /// <summary>
    /// Starts at the middle of the 0-100 range the peer reports.
    /// </summary>
    int _share = 50;

    /// <summary>
    /// Set only once automation asks for a peer; before then share changes raise no event.
    /// </summary>
    PanelSplitterAutomationPeer? _peer;

    protected override Type StyleKeyOverride => typeof(GridSplitter);

    // The share that drags, the arrow keys' presses and the range
    // provider all move together: raising here keeps the UIA value on
    // par with the applied layout on every path.
    internal int Share {
        get => _share;
        set {
            // An unchanged share raises nothing, so repeated sets send no duplicate events.
            if (_share == value)
                return;
            var previous = _share;
            _share = value;
            _peer?.RaiseShareChanged(previous, value);
        }
    }

    /// <summary>
    /// Kept so that Share can raise value changes on this same peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        _peer = new PanelSplitterAutomationPeer(this);
}

internal sealed class PanelSplitterAutomationPeer(PanelSplitter owner)
    : ControlAutomationPeer(owner), IRangeValueProvider
{
    protected override void SetFocusCore()
    {
        if (TopLevel.GetTopLevel(owner) is MainWindow window &&
            window.ShouldRejectRetiredResizeAccessibilityFocus(owner))
            return;

        base.SetFocusCore();
    }

    protected override AutomationControlType GetAutomationControlTypeCore() =>
        AutomationControlType.Slider;

    protected override string GetClassNameCore() => "PanelSplitter";

    // The share moves with its neighbour's width, never by typing.
    public bool IsReadOnly => true;
    public double Minimum => 0;
    public double Maximum => 100;
    public double Value => owner.Share;
    public double SmallChange => 1;
    public double LargeChange => 4;
    /// <summary>
    /// Matches IsReadOnly: the range value is reported, never set, so any set throws.
    /// </summary>
    public void SetValue(double value) =>
        throw new InvalidOperationException("Move the panel boundary with the arrow keys.");

    /// <summary>
    /// Sent as doubles to match the double Value that the range provider reports.
    /// </summary>
    internal void RaiseShareChanged(int previous, int value) =>
        RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)previous, (double)value);
}
