using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Controls.DiskSpace;

/// <summary>
/// The analysis table: a list whose rows form a tree. Each row tells assistive technology its
/// position among its siblings and whether it is expanded, and can be expanded or collapsed
/// through it.
/// </summary>
internal sealed class AnalysisTreeTable : ListBox
{
    private Point? _pressedAt;

    public AnalysisTreeTable()
    {
        // Tunnel with handled events included, so a row that handles the press still lets the
        // table see where the interaction started and whether the pointer moved.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.ClickCount != 1) return;
            _pressedAt = e.GetPosition(this);
            MovedDuringLastPointerInteraction = false;
        }, RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (_pressedAt is { } start && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                && e.GetPosition(this) != start)
                MovedDuringLastPointerInteraction = true;
        }, RoutingStrategies.Tunnel, true);
        PointerCaptureLost += (_, _) => _pressedAt = null;
        ContainerPrepared += (_, e) => Describe(e.Container);
        ContainerIndexChanged += (_, e) => Describe(e.Container);
    }

    /// <summary>Keeps the stock ListBox theme, which would not match this subclass type otherwise.</summary>
    protected override Type StyleKeyOverride => typeof(ListBox);

    /// <summary>The tree state of an item's row; null for an item the table does not hold.</summary>
    internal Func<object?, AnalysisTableRow?>? RowState { get; set; }

    /// <summary>Expands (true) or collapses (false) the row of an item.</summary>
    internal Action<object?, bool>? ExpandRow { get; set; }

    /// <summary>The pointer moved while the left button was held during the last press.</summary>
    internal bool MovedDuringLastPointerInteraction { get; private set; }

    protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey) => new Row(this);

    private void Describe(Control container)
    {
        var row = RowState?.Invoke(container.DataContext);
        AutomationProperties.SetPositionInSet(container, row?.Position ?? 0);
        AutomationProperties.SetSizeOfSet(container, row?.Siblings ?? 0);
    }

    private sealed class Row(AnalysisTreeTable table) : ListBoxItem
    {
        internal AnalysisTreeTable Table => table;
        protected override Type StyleKeyOverride => typeof(ListBoxItem);
        protected override AutomationPeer OnCreateAutomationPeer() => new RowPeer(this);
    }

    private sealed class RowPeer(Row owner) : ListItemAutomationPeer(owner), IExpandCollapseProvider
    {
        private AnalysisTableRow? State => owner.Table.RowState?.Invoke(owner.DataContext);

        public ExpandCollapseState ExpandCollapseState => State switch
        {
            { Expandable: false } or null => ExpandCollapseState.LeafNode,
            { Expanded: true } => ExpandCollapseState.Expanded,
            _ => ExpandCollapseState.Collapsed,
        };

        public bool ShowsMenu => false;

        public void Expand() => Change(true);

        public void Collapse() => Change(false);

        private void Change(bool open)
        {
            // A leaf row, or a row already in the requested state, is left alone.
            if (State is not { Expandable: true } row || row.Expanded == open) return;
            owner.Table.ExpandRow?.Invoke(owner.DataContext, open);
        }
    }
}
