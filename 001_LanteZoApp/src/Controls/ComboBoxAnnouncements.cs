/*
 * Registers one class-level SelectionChanged handler for every ComboBox; the handler turns a
 * keyboard choice into text through Text and sends it either to UiaValueChanges with the previous
 * and new text, or to the AT-SPI bridge of the window's DescendantFocusWindowAutomationPeer as a
 * polite announcement.
 */
using Avalonia.Automation; using Avalonia.Automation.Peers; using Avalonia.Controls; using Avalonia.Controls.Primitives; using System.Threading;

namespace LanteZo.App.Controls;

/// <summary>Announces combo-box choices made from the keyboard while the drop-down is closed: as a UIA value
/// change on Windows and through the AT-SPI bridge on Linux.</summary>
internal static class ComboBoxAnnouncements
{
    private static int s_installed;
    internal static void Install()
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows()) return;
        // The atomic exchange lets only the first Install call register the handler, even if calls
        // race on several threads.
        if (Interlocked.Exchange(ref s_installed, 1) != 0) return;
        SelectingItemsControl.SelectionChangedEvent.AddClassHandler<ComboBox>((box, e) =>
        {
            if (!box.IsKeyboardFocusWithin || box.IsDropDownOpen || e.AddedItems.Count == 0) return;
            // The box's displayed item is preferred; the first added item is used only when
            // SelectionBoxItem is null.
            object? item = box.SelectionBoxItem ?? e.AddedItems[0];
            string? item_text = Text(item);
            if (item_text is null) return;
            if (OperatingSystem.IsWindows())
            {
                AutomationPeer? object_peer = ControlAutomationPeer.CreatePeerForElement(box);
                UiaValueChanges.Raise(object_peer, e.RemovedItems.Count > 0 ? Text(e.RemovedItems[0]) : null, item_text);
            }
            else if (TopLevel.GetTopLevel(box) is Window window
                     && ControlAutomationPeer.CreatePeerForElement(window) is DescendantFocusWindowAutomationPeer root)
                root.AtSpi?.Announce(item_text, AutomationLiveSetting.Polite);
        });
    }

    /// <summary>
    /// Returns null for null items, for controls, for blank text, and for text equal to the item's
    /// full type name, which is what a type without its own ToString returns, so such items are not
    /// announced.
    /// </summary>
    private static string? Text(object? item) => item is not null and not Control && item.ToString() is { } text
        && !string.IsNullOrWhiteSpace(text) && text != item.GetType().ToString() ? text : null;
}
