using Avalonia.Automation.Peers;

namespace LanteZo.App.Controls;

/// <summary>
/// A container peer that keeps keyboard focus itself while one of its item peers is the focus
/// that assistive technology should report.
/// </summary>
internal interface IFocusedDescendantPeer
{
    AutomationPeer? FocusedDescendant { get; }

    event EventHandler? FocusedDescendantChanged;
}
