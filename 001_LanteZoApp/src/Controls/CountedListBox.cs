/*
 * A ListBox that, when NativeLiveRegionBridges.UseMacBridge is set, uses its own list and row
 * automation peers and otherwise keeps the ListBox defaults. The list peer reports as children
 * only realized, visible containers in index order, and rebuilds them after containers are
 * prepared, reindexed or cleared; each row peer names the owning list's peer as its parent.
 */
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Threading;

namespace LanteZo.App.Controls;

/// <summary>Keeps its native list population current without blocking list readers.</summary>
internal class CountedListBox : ListBox
{
    /// <summary>
    /// Styles are looked up by the style key, so the ListBox theme still applies to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ListBox);
    protected override AutomationPeer OnCreateAutomationPeer() => NativeLiveRegionBridges.UseMacBridge ? new ListPeer(this) : base.OnCreateAutomationPeer();
    protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey) => new Row();

    private sealed class Row : ListBoxItem
    {
        protected override Type StyleKeyOverride => typeof(ListBoxItem);
        protected override AutomationPeer OnCreateAutomationPeer() => NativeLiveRegionBridges.UseMacBridge ? new RowPeer(this) : base.OnCreateAutomationPeer();
    }

    private sealed class ListPeer : SelectingItemsControlAutomationPeer
    {
        private bool _queued;
        public ListPeer(CountedListBox owner) : base(owner)
        {
            owner.ContainerPrepared += (_, _) => RowsChanged();
            owner.ContainerIndexChanged += (_, _) => RowsChanged();
            owner.ContainerClearing += (_, _) => RowsChanged();
        }

        private void RowsChanged()
        {
            // Many container events in one layout pass post a single InvalidateChildren at Loaded
            // priority instead of one per event.
            if (_queued) return;
            _queued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _queued = false;
                InvalidateChildren();
            }, DispatcherPriority.Loaded);
        }

        protected override IReadOnlyList<AutomationPeer> GetChildrenCore()
        {
            var list = (CountedListBox)Owner;
            var children = new List<AutomationPeer>(list.ItemCount);
            // ContainerFromIndex gives no container for rows that are not realized, so virtualized
            // items are left out of the children.
            for (int row = 0; row < list.ItemCount; row++)
                if (list.ContainerFromIndex(row) is { IsVisible: true } container) children.Add(GetOrCreate(container));
            return children;
        }
    }

    private sealed class RowPeer : ListItemAutomationPeer
    {
        public RowPeer(ListBoxItem owner) : base(owner) { }
        /// <summary>
        /// The parent is the peer of the items control that owns this container, falling back to
        /// the base lookup when there is none.
        /// </summary>
        protected override AutomationPeer? GetParentCore() => ItemsControl.ItemsControlFromItemContainer(Owner) is { } owner ? CreatePeerForElement(owner) : base.GetParentCore();
    }
}
