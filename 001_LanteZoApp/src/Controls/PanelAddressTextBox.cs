using Avalonia.Automation.Peers;
using Avalonia.Controls;
using LanteZo.App.Views;

namespace LanteZo.App.Controls;

/// <summary>Panel address text box whose automation focus request the main
/// window may reject when it is stale.</summary>
public sealed class PanelAddressTextBox : TextBox
{
    /// <summary>
    /// Keeps the stock TextBox theme; without it this subclass would look for a style keyed on its
    /// own type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new PanelAddressTextBoxAutomationPeer(this);

    private sealed class PanelAddressTextBoxAutomationPeer(PanelAddressTextBox owner)
        : TextBoxAutomationPeer(owner)
    {
        protected override void SetFocusCore()
        {
            // The main window may drop a stale request. Outside a MainWindow, focus always goes
            // ahead.
            if (TopLevel.GetTopLevel(owner) is MainWindow window &&
                window.ShouldRejectStalePanelAccessibilityFocus(owner))
                return;

            base.SetFocusCore();
        }
    }
}
