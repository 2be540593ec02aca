/*
 * Exposes one row of the file list to assistive technology as a list item that can be marked,
 * focused and invoked. The constructor snapshots the row's name and kind and seeds cached copies
 * of its selection, status, help, spoken name and bounds. UpdateState later recomputes those five
 * values and raises a property-changed event for each one that differs. Live queries go through
 * Current, which checks the peer against the control's current listing and store, and through Row,
 * which maps the store index to a visible row. Actions pass through TryNativeAction, and marking
 * also goes through TrySelectionAction.
 */
namespace LanteZo.App.Controls;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

// Automation peer for a single row of the file list. It is bound to the listing
// and store it was created for; once either is replaced, or the peer is retired,
// it reports itself as unavailable and ignores actions.
internal sealed class FileListItemAutomationPeer : ControlAutomationPeer, ISelectionItemProvider, IInvokeProvider
{
    private readonly FileListAutomationPeer _parent;
    private readonly FileListControl _list;
    private readonly ListingModel _listing;
    private readonly EntryStore _store;
    /// <summary>
    /// Index into the store, not a visible row; Row translates it on demand.
    /// </summary>
    private readonly int _index;
    /// <summary>
    /// Built from revision and index, so revision 3, index 7 gives "row-3-7".
    /// </summary>
    private readonly string _id;
    private readonly string _name;
    private readonly string _kind;
    private bool _retired;
    /// <summary>
    /// These five fields hold the values last reported to clients; UpdateState compares fresh
    /// values against them.
    /// </summary>
    private bool _selected;
    private string _status;
    private string _help;
    private string? _spokenName;
    private Rect _bounds;

    internal FileListItemAutomationPeer(FileListAutomationPeer parent, FileListControl list, ListingModel listing, EntryStore store, int index, int revision, Control owner) : base(owner)
    {
        _parent = parent;
        _list = list;
        _listing = listing;
        _store = store;
        _index = index;
        _id = $"row-{revision}-{index}";
        EntryData entry = store[index];
        _name = FileListControl.ItemName(in entry);
        _kind = FileListControl.ItemKind(in entry);
        // The fields above must already be assigned: Status, GetHelpTextCore and GetNameCore read
        // _listing, _list and _name.
        _selected = IsSelected;
        _status = Status;
        _help = GetHelpTextCore();
        _spokenName = GetNameCore();
        _bounds = Bounds;
    }

    internal void Retire()
    {
        _retired = true;
    }

    /// <summary>
    /// ReferenceEquals means a replacement listing or store makes the peer stale even if its
    /// contents are equal.
    /// </summary>
    private bool Current =>
        !_retired
        && !_listing.IsDisposed
        && ReferenceEquals(_list.AutomationListing, _listing)
        && ReferenceEquals(_listing.Store, _store);

    /// <summary>
    /// Status and Bounds treat any negative row as not shown.
    /// </summary>
    private int Row => Current ? _listing.GetVisibleIndex(_index) : -1;

    public bool IsSelected => Current && _listing.IsMarked(_index);

    public ISelectionProvider SelectionContainer => _parent;

    private string Status
    {
        get
        {
            if (!Current)
            {
                return "Item no longer available";
            }
            int row = Row;
            // Row is zero-based, so a marked, focused row at index 4 of 20 visible reads "Marked.
            // Focused. 5 of 20."
            return (IsSelected ? "Marked. " : "Not marked. ")
                + (HasKeyboardFocusCore() ? "Focused. " : "")
                + (row < 0 ? "Hidden by filtering or Show hidden items." : $"{row + 1} of {_listing.VisibleCount}.");
        }
    }

    /// <summary>
    /// Converts the row's list-local rectangle to top-level coordinates; the default Rect stands
    /// for "not on screen".
    /// </summary>
    private Rect Bounds
    {
        get
        {
            int row = Row;
            if (row < 0)
            {
                return default;
            }
            TopLevel? topLevel = TopLevel.GetTopLevel(_list);
            if (topLevel == null)
            {
                return default;
            }
            Rect rowBounds = _list.VisibleRowBounds(row);
            if (rowBounds.Width <= 0 || rowBounds.Height <= 0)
            {
                return default;
            }
            Point? topLeft = _list.TranslatePoint(rowBounds.TopLeft, topLevel);
            if (!topLeft.HasValue)
            {
                return default;
            }
            return new Rect(topLeft.Value, rowBounds.Size);
        }
    }

    private void TryNativeAction(Action action)
    {
        // A disabled list ignores actions as well as a stale peer.
        if (!Current || !_list.IsEffectivelyEnabled)
        {
            return;
        }
        // Only InvalidOperationException is swallowed so an automation call does not fail; other
        // exceptions still propagate.
        try
        {
            action();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void TrySelectionAction(Action action)
    {
        // Parent entries cannot be marked; Current is tested first so the store lookup is skipped
        // for stale peers.
        if (!Current || _store[_index].Kind == EntryKind.Parent)
        {
            return;
        }
        TryNativeAction(action);
    }

    public void AddToSelection() => TrySelectionAction(() => _listing.SetStoreMark(_index, true));

    public void RemoveFromSelection() => TrySelectionAction(() => _listing.SetStoreMark(_index, false));

    public void Select() => TrySelectionAction(() => _listing.SelectStoreMark(_index));

    /// <summary>
    /// Row is evaluated when the action runs, after the Current check; Invoke passes true where
    /// SetFocusCore passes false.
    /// </summary>
    public void Invoke() => TryNativeAction(() => _list.FocusAutomationItem(Row, true));

    protected override void SetFocusCore() => TryNativeAction(() => _list.FocusAutomationItem(Row, false));

    protected override void BringIntoViewCore() => TryNativeAction(() => _list.ScrollToRow(Row));

    protected override bool HasKeyboardFocusCore() =>
        Current && _list.IsFocused && _listing.FocusedStoreIndex == _index;

    protected override bool IsKeyboardFocusableCore() => Current && Row >= 0;

    protected override bool IsEnabledCore() => Current && _list.IsEffectivelyEnabled;

    /// <summary>
    /// Any failure in Bounds, such as a hidden row, no top level, zero size or failed translation,
    /// counts as offscreen.
    /// </summary>
    protected override bool IsOffscreenCore() => Bounds == default || !_list.IsEffectivelyVisible;

    protected override Rect GetBoundingRectangleCore() => Bounds;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ListItem;

    protected override string GetClassNameCore() => "FileListItem";

    protected override string GetAutomationIdCore() => _id;

    // Under AT-SPI on Linux the help text is folded into the spoken name.
    private bool FoldHelpIntoName =>
        OperatingSystem.IsLinux()
        && TopLevel.GetTopLevel(_list) is Window window
        && DescendantFocusWindowAutomationPeer.HasAtSpi(window);

    /// <summary>
    /// When folding, DescribeItem's output becomes the name and help is empty; otherwise the name
    /// stays as given and the description becomes the help.
    /// </summary>
    internal static (string Name, string Help) SpeechParts(FileListControl list, int storeIndex, string safeName, bool foldHelpIntoName)
    {
        if (!foldHelpIntoName)
        {
            return (safeName, list.DescribeItem(storeIndex, false));
        }
        return (list.DescribeItem(storeIndex, true), string.Empty);
    }

    protected override string? GetNameCore()
    {
        // Stale peers and non-folding platforms keep the name captured at construction.
        if (!Current || !FoldHelpIntoName)
        {
            return _name;
        }
        return SpeechParts(_list, _index, _name, true).Name;
    }

    protected override string GetItemTypeCore() => _kind;

    protected override string GetItemStatusCore() => Status;

    protected override object? GetProviderCore(Type providerType)
    {
        // Withholds the selection item pattern on macOS for every row, and for parent navigation
        // rows on platforms other than Linux.
        if (providerType == typeof(ISelectionItemProvider)
            && (OperatingSystem.IsMacOS() || (_kind == "parent navigation" && !OperatingSystem.IsLinux())))
        {
            return null;
        }
        return base.GetProviderCore(providerType);
    }

    protected override string GetHelpTextCore()
    {
        if (!Current)
        {
            return "This item belongs to a previous listing and cannot be acted on.";
        }
        // When help is folded into the name it is reported empty so it is not spoken twice.
        return FoldHelpIntoName ? string.Empty : SpeechParts(_list, _index, _name, false).Help;
    }

    protected override AutomationPeer? GetParentCore() => _parent;

    /// <summary>
    /// Reparenting is accepted only to the parent the peer was created with.
    /// </summary>
    protected override bool TrySetParent(AutomationPeer? parent) => ReferenceEquals(parent, _parent);

    protected override AutomationPeer? GetLabeledByCore() => null;

    /// <summary>
    /// Rows are leaves in the automation tree.
    /// </summary>
    protected override IReadOnlyList<AutomationPeer> GetOrCreateChildrenCore() => Array.Empty<AutomationPeer>();

    protected override string? GetAcceleratorKeyCore() => null;

    protected override string? GetAccessKeyCore() => null;

    protected override bool IsContentElementCore() => true;

    protected override bool IsControlElementCore() => true;

    protected override bool ShowContextMenuCore() => false;

    /// <summary>
    /// All new values are computed before any event is raised; each cache is updated after its
    /// event so the event carries the previous value.
    /// </summary>
    internal void UpdateState()
    {
        bool selected = IsSelected;
        string status = Status;
        string help = GetHelpTextCore();
        string? spokenName = GetNameCore();
        Rect bounds = Bounds;
        if (_selected != selected)
        {
            RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, _selected, selected);
            _selected = selected;
        }
        if (_status != status)
        {
            RaisePropertyChangedEvent(AutomationElementIdentifiers.ItemStatusProperty, _status, status);
            _status = status;
        }
        if (_help != help)
        {
            RaisePropertyChangedEvent(AutomationElementIdentifiers.HelpTextProperty, _help, help);
            _help = help;
        }
        if (_spokenName != spokenName)
        {
            RaisePropertyChangedEvent(AutomationElementIdentifiers.NameProperty, _spokenName, spokenName);
            _spokenName = spokenName;
        }
        if (_bounds != bounds)
        {
            RaisePropertyChangedEvent(AutomationElementIdentifiers.BoundingRectangleProperty, _bounds, bounds);
            _bounds = bounds;
        }
    }
}
