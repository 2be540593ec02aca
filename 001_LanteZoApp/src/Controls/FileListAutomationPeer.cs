/*
 * Exposes the file list to accessibility clients as a list with selection, scroll, value and
 * focused-descendant patterns, and creates item peers on demand for each store index. Item peers
 * are cached up to a fixed count and are all retired when the listing's store instance changes;
 * each holds an automation owner taken from the list and released when the peer goes. Changes are
 * reported through QueueUpdate, which merges flags and posts one background Update. Update
 * compares freshly described values with the last reported ones and raises property, children,
 * focus and selection notifications only for real differences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Threading;
using LanteZo.Core.Listing;

namespace LanteZo.App.Controls
{
    internal sealed class FileListAutomationPeer : ControlAutomationPeer, ISelectionProvider, IScrollProvider, IValueProvider,
        IFocusedDescendantPeer
    {
        /// <summary>
        /// Above this many marks the selection is not returned as an array: GetSelection throws and
        /// the selection snapshot is null.
        /// </summary>
        internal const int DirectSelectionLimit = 512;
        /// <summary>
        /// Most rows exposed as children from the visible window.
        /// </summary>
        internal const int VisiblePeerLimit = 256;
        /// <summary>
        /// Cache size at which Item evicts one peer before making another.
        /// </summary>
        internal const int CachedPeerLimit = 769;
        private readonly FileListControl _list;
        /// <summary>
        /// Store instance the cached peers belong to; EnsureStore compares it by reference.
        /// </summary>
        private EntryStore? _store;
        /// <summary>
        /// Store the selection snapshot was taken against, so a store switch forces a selection
        /// recheck.
        /// </summary>
        private EntryStore? _selectionStore;
        private readonly Dictionary<int, FileListItemAutomationPeer> _items = new();
        /// <summary>
        /// Bumped on every store switch; handed to new item peers and part of the exposed-children
        /// fingerprint.
        /// </summary>
        private int _storeRevision;
        /// <summary>
        /// Together with _changes, merges several QueueUpdate calls into one posted Update.
        /// </summary>
        private bool _queued;
        private ListingChange _changes;
        /// <summary>
        /// Last values reported to clients, used by Update to raise only changes.
        /// </summary>
        private string? _name;
        private string? _help;
        private string? _value;
        private string? _status;
        private double _scrollPercent;
        private double _viewSize;
        private double _horizontalScrollPercent;
        private double _horizontalViewSize;
        private bool _horizontallyScrollable;
        private IReadOnlyList<AutomationPeer>? _selection;
        private AutomationPeer? _focusedDescendant;
        /// <summary>
        /// Fingerprint of the children last returned; a revision of -1 matches nothing, so the next
        /// check reports a change.
        /// </summary>
        private int _exposedRevision = -1;
        private int _exposedExtra = -1;
        private int[] _exposedRows = Array.Empty<int>();

        internal FileListAutomationPeer(FileListControl list) : base(list)
        {
            _list = list;
            _name = list.DescribeListName();
            _help = list.DescribeListHelp();
            _value = list.DescribeFocus();
            _status = list.DescribeListingState();
            // Starting from the current values keeps the first Update from raising events for
            // state that has not changed.
            _scrollPercent = VerticalScrollPercent;
            _viewSize = VerticalViewSize;
            _horizontalScrollPercent = HorizontalScrollPercent;
            _horizontalViewSize = HorizontalViewSize;
            _horizontallyScrollable = HorizontallyScrollable;
            _selection = SnapshotSelection();
            // Taken after the snapshot, which may have called EnsureStore through GetSelection.
            _selectionStore = _store;
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => "FileList";
        protected override string GetNameCore() => _list.DescribeListName();
        protected override string GetHelpTextCore() => _list.DescribeListHelp();
        protected override string? GetItemStatusCore() => _list.DescribeListingState();
        protected override bool IsKeyboardFocusableCore() => _list.AutomationListing is not null;
        protected override bool IsEnabledCore() => _list.AutomationListing is not null && base.IsEnabledCore();

        protected override IReadOnlyList<AutomationPeer>? GetChildrenCore()
        {
            // Syncs the store first so every Item call below works against the current one.
            EnsureStore();
            var children = new List<AutomationPeer>();
            var(revision, rows, extra) = ExposedChildren();
            // The parent row ("..") has no store index and so no item peer.
            foreach (var row in rows.Where(row => row >= 0))
                children.Add(Item(row));
            if (extra >= 0)
                children.Add(Item(extra));
            (_exposedRevision, _exposedRows, _exposedExtra) = (revision, rows, extra);
            var overlays = base.GetChildrenCore();
            if (overlays is not null)
                children.AddRange(overlays.Where(control => !_list.IsAutomationOwnerHost(control)));
            return children;
        }

        /// <summary>
        /// Rows with materialized item peers: the visible drawn rows, at most
        /// <see cref="VisiblePeerLimit"/>, plus the focused row when it lies outside them.
        /// </summary>
        private (int Revision, int[] Rows, int Extra) ExposedChildren()
        {
            var listing = _list.AutomationListing;
            if (listing is null)
                return (_storeRevision, Array.Empty<int>(), -1);
            var first = _list.TopRow;
            // Example: TopRow 100, 30 drawn rows and 120 visible items give end 120 and twenty
            // rows, 100 to 119.
            var end = Math.Min(listing.VisibleCount, first + Math.Min(VisiblePeerLimit, _list.DrawnItemCapacity));
            // The floor at zero covers a top row past the visible count.
            var rows = new int[Math.Max(0, end - first)];
            for (var visible = first; visible < end; ++visible)
                rows[visible - first] = listing.GetStoreIndex(visible);
            var focused = listing.FocusedIndex;
            // A focused row outside that window is still exposed, by its store index.
            var extra = focused >= 0 && (focused < first || focused >= end)
                ? listing.FocusedStoreIndex
                : -1;
            return (_storeRevision, rows, extra);
        }

        private bool ExposedChildrenChanged()
        {
            var (revision, rows, extra) = ExposedChildren();
            // Compares the revision, the extra row and the row order with what GetChildrenCore
            // last returned.
            return revision != _exposedRevision || extra != _exposedExtra
                || !rows.AsSpan().SequenceEqual(_exposedRows);
        }

        public AutomationPeer? FocusedDescendant
        {
            get
            {
                EnsureStore();
                // Reported only while the list itself has keyboard focus; the peer is created if
                // it is not cached.
                return _list.IsFocused && _list.AutomationListing is { FocusedStoreIndex: >= 0 } listing
                    ? Item(listing.FocusedStoreIndex)
                    : null;
            }
        }

        public event EventHandler? FocusedDescendantChanged;

        private void EnsureStore()
        {
            // Reference comparison: a new store instance, or none, drops every cached peer.
            if (_store == _list.AutomationListing?.Store)
                return;
            foreach (var item in _items.Values)
            {
                // Each peer is retired and its owner released before the cache is cleared, so no
                // owner outlives its peer.
                item.Retire();
                _list.RemoveAutomationOwner(item.Owner);
            }
            _store = _list.AutomationListing?.Store;
            // Peers created afterwards carry the new revision.
            ++_storeRevision;
            _items.Clear();
        }

        internal int CachedItemCount => _items.Count;

        internal FileListItemAutomationPeer Item(int storeIndex)
        {
            EnsureStore();
            var listing = _list.AutomationListing;
            // The unsigned cast makes negative indexes fail the range check too.
            if (listing is null || _store is null || (uint)storeIndex >= (uint)_store.Count)
                throw new InvalidOperationException("This listing item is no longer available.");
            if (_items.TryGetValue(storeIndex, out var peer))
                return peer;
            if (_items.Count >= CachedPeerLimit)
            {
                var end = _list.TopRow + Math.Min(VisiblePeerLimit, _list.DrawnItemCapacity);
                // Picks the first cached index that is not focused, not a protected mark and
                // outside the visible window; marks stop being protected once there are more than
                // DirectSelectionLimit of them.
                var evict = _items.Keys.FirstOrDefault(index =>
                    index != listing.FocusedStoreIndex
                    && (listing.MarkedCount > DirectSelectionLimit || !listing.IsMarked(index))
                    && (listing.GetVisibleIndex(index) < _list.TopRow || listing.GetVisibleIndex(index) >= end), -1);
                // Failing that, the first key in the dictionary's enumeration order is evicted.
                if (evict < 0)
                    evict = _items.Keys.First();
                var victim = _items[evict];
                victim.Retire();
                _list.RemoveAutomationOwner(victim.Owner);
                _items.Remove(evict);
                // If the victim was among the exposed children, the fingerprint is reset and an
                // update queued so clients get fresh children.
                if (evict == _exposedExtra || Array.IndexOf(_exposedRows, evict) >= 0)
                {
                    _exposedRevision = -1;
                    QueueUpdate(0);
                }
            }
            // The owner is taken before the peer exists and given back if construction or
            // insertion throws.
            var owner = _list.AddAutomationOwner();
            try
            {
                peer = new FileListItemAutomationPeer(this, _list, listing, _store, storeIndex,
                    _storeRevision, owner);
                _items.Add(storeIndex, peer);
                return peer;
            }
            catch
            {
                _list.RemoveAutomationOwner(owner);
                throw;
            }
        }

        public bool CanSelectMultiple => true;
        public bool IsSelectionRequired => false;

        /// <summary>Snapshot of marked peers, at most <see cref="DirectSelectionLimit"/>.</summary>
        public IReadOnlyList<AutomationPeer> GetSelection()
        {
            EnsureStore();
            var listing = _list.AutomationListing;
            if (listing is null || listing.MarkedCount == 0)
                return Array.Empty<AutomationPeer>();
            // A large selection fails rather than returning a partial array.
            if (listing.MarkedCount > DirectSelectionLimit)
                throw new NotSupportedException(
                    "This selection is too large for one native accessibility array. Use the Review marked items command " +
                    "to review the complete selected set in pages, including hidden marks.");
            // Stack buffer of at most DirectSelectionLimit ints; the result is sized to the count
            // actually copied.
            Span<int> selected = stackalloc int[listing.MarkedCount];
            var copied = listing.CopyMarkedStoreIndices(-1, selected);
            var result = new AutomationPeer[copied];
            for (var slot = 0; slot < copied; ++slot)
                result[slot] = Item(selected[slot]);
            return result;
        }

        /// <summary>
        /// Null when the marks exceed the limit, which Update treats as not comparable.
        /// </summary>
        private IReadOnlyList<AutomationPeer>? SnapshotSelection() =>
            _list.AutomationListing?.MarkedCount > DirectSelectionLimit ? null : GetSelection();

        public bool IsReadOnly => true;
        public string? Value => _list.DescribeFocus();

        public void SetValue(string? value) => throw new InvalidOperationException(
            "Use list navigation and marking actions to change the focused item or selection.");

        private double MaximumHorizontal => Math.Max(0, _list.HorizontalExtent - _list.HorizontalViewport);
        public bool HorizontallyScrollable => MaximumHorizontal > 0;

        /// <summary>
        /// Returns -1 when not scrollable; otherwise offset over maximum, e.g. offset 150 with
        /// maximum 600 gives 25.
        /// </summary>
        public double HorizontalScrollPercent => HorizontallyScrollable
            ? Math.Clamp(_list.HorizontalOffset * 100 / MaximumHorizontal, 0, 100)
            : -1;

        /// <summary>
        /// Viewport share of the extent, e.g. 400 of 1000 gives 40; an empty extent reports 100.
        /// </summary>
        public double HorizontalViewSize => _list.HorizontalExtent > 0
            ? Math.Min(100, _list.HorizontalViewport * 100 / _list.HorizontalExtent)
            : 100;

        private int MaximumTop => _list.MaximumTopRow;
        public bool VerticallyScrollable => MaximumTop > 0;

        /// <summary>
        /// Measured in rows: TopRow 25 with a maximum top row of 100 gives 25, and no scroll range
        /// gives -1.
        /// </summary>
        public double VerticalScrollPercent => MaximumTop > 0 ? _list.TopRow * 100d / MaximumTop : -1d;

        /// <summary>
        /// Row capacity over visible count, e.g. 20 of 200 gives 10, capped at 100, with 100 for an
        /// empty list.
        /// </summary>
        public double VerticalViewSize => _list.AutomationListing is { VisibleCount: > 0 } listing
            ? Math.Min(100, _list.VisibleRowCapacity * 100d / listing.VisibleCount)
            : 100;

        public void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount)
        {
            EnsureEnabled();
            // Any horizontal amount on a list without horizontal overflow is rejected before
            // anything moves.
            if (horizontalAmount != ScrollAmount.NoAmount && !HorizontallyScrollable)
                throw new InvalidOperationException("The file list has no horizontal overflow to scroll.");
            // Small steps move 48 units; large steps move 80% of the viewport, at least 48.
            var deltaX = horizontalAmount switch
            {
                ScrollAmount.NoAmount => 0d,
                ScrollAmount.SmallIncrement => 48d,
                ScrollAmount.SmallDecrement => -48d,
                ScrollAmount.LargeIncrement => Math.Max(48d, _list.HorizontalViewport * .8),
                ScrollAmount.LargeDecrement => -Math.Max(48d, _list.HorizontalViewport * .8),
                _ => throw new ArgumentOutOfRangeException(nameof(horizontalAmount))
            };
            if (deltaX != 0)
                _list.ScrollToHorizontalOffset(_list.HorizontalOffset + deltaX);
            // Vertical steps are rows: a small step uses the list's step size, a large one a page
            // less one row, at least one.
            var deltaRows = verticalAmount switch
            {
                ScrollAmount.NoAmount => 0,
                ScrollAmount.SmallIncrement => _list.VerticalScrollStep,
                ScrollAmount.SmallDecrement => -_list.VerticalScrollStep,
                ScrollAmount.LargeIncrement => Math.Max(1, _list.VisibleRowCapacity - 1),
                ScrollAmount.LargeDecrement => -Math.Max(1, _list.VisibleRowCapacity - 1),
                _ => throw new ArgumentOutOfRangeException(nameof(verticalAmount))
            };
            // Summing as long before clamping to 0..MaximumTop keeps the addition from overflowing
            // int.
            _list.ScrollToTopRow((int)Math.Clamp((long)_list.TopRow + deltaRows, 0, MaximumTop));
        }

        public void SetScrollPercent(double horizontalPercent, double verticalPercent)
        {
            EnsureEnabled();
            // A value of -1 on either axis leaves that axis untouched.
            if (horizontalPercent != -1)
            {
                if (!HorizontallyScrollable)
                    throw new InvalidOperationException("The file list has no horizontal overflow to scroll.");
                if (!double.IsFinite(horizontalPercent) || horizontalPercent < 0 || horizontalPercent > 100)
                    throw new ArgumentOutOfRangeException(nameof(horizontalPercent));
                _list.ScrollToHorizontalOffset(MaximumHorizontal * horizontalPercent / 100);
            }
            if (verticalPercent == -1)
                return;
            if (!double.IsFinite(verticalPercent) || verticalPercent < 0 || verticalPercent > 100)
                throw new ArgumentOutOfRangeException(nameof(verticalPercent));
            // Example: 33 percent of a maximum top row of 90 is 29.7, rounded to row 30.
            _list.ScrollToTopRow((int)Math.Round(MaximumTop * verticalPercent / 100));
        }

        internal void QueueUpdate(ListingChange change)
        {
            // Flags accumulate until Update runs; only the first call of a batch posts it.
            _changes |= change;
            if (_queued)
                return;
            _queued = true;
            Dispatcher.UIThread.Post(Update, DispatcherPriority.Background);
        }

        private void Update()
        {
            // Cleared first, so changes reported during this pass queue another one.
            _queued = false;
            var change = _changes;
            _changes = 0;
            // A store switch here retires the old peers before anything is described.
            EnsureStore();
            var name = _list.DescribeListName();
            var help = _list.DescribeListHelp();
            var value = _list.DescribeFocus();
            var status = _list.DescribeListingState();
            if (_name != name)
            {
                RaisePropertyChangedEvent(AutomationElementIdentifiers.NameProperty, _name, name);
                _name = name;
            }
            if (_help != help)
            {
                RaisePropertyChangedEvent(AutomationElementIdentifiers.HelpTextProperty, _help, help);
                _help = help;
            }
            if (_value != value)
            {
                // The value event is raised only while no item peer is focused; the cached value
                // is refreshed either way.
                if (FocusedDescendant is null)
                    RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, _value, value);
                _value = value;
            }
            if (_status != status)
            {
                RaisePropertyChangedEvent(AutomationElementIdentifiers.ItemStatusProperty, _status, status);
                _status = status;
            }
            var percent = VerticalScrollPercent;
            var size = VerticalViewSize;
            if (_scrollPercent != percent)
            {
                RaisePropertyChangedEvent(ScrollPatternIdentifiers.VerticalScrollPercentProperty, _scrollPercent, percent);
                _scrollPercent = percent;
            }
            if (_viewSize != size)
            {
                RaisePropertyChangedEvent(ScrollPatternIdentifiers.VerticalViewSizeProperty, _viewSize, size);
                _viewSize = size;
            }
            var horizontalPercent = HorizontalScrollPercent;
            var horizontalSize = HorizontalViewSize;
            var horizontallyScrollable = HorizontallyScrollable;
            if (_horizontallyScrollable != horizontallyScrollable)
            {
                RaisePropertyChangedEvent(ScrollPatternIdentifiers.HorizontallyScrollableProperty,
                    _horizontallyScrollable, horizontallyScrollable);
                _horizontallyScrollable = horizontallyScrollable;
            }
            if (_horizontalScrollPercent != horizontalPercent)
            {
                RaisePropertyChangedEvent(ScrollPatternIdentifiers.HorizontalScrollPercentProperty,
                    _horizontalScrollPercent, horizontalPercent);
                _horizontalScrollPercent = horizontalPercent;
            }
            if (_horizontalViewSize != horizontalSize)
            {
                RaisePropertyChangedEvent(ScrollPatternIdentifiers.HorizontalViewSizeProperty,
                    _horizontalViewSize, horizontalSize);
                _horizontalViewSize = horizontalSize;
            }
            // Iterates a copy, so the loop is not disturbed if the cache changes while states
            // update.
            foreach (var item in _items.Values.ToArray())
                item.UpdateState();
            // A structure flag or a changed visible window both rebuild the children.
            if ((change & ListingChange.Structure) != 0 || ExposedChildrenChanged())
                InvalidateChildren();
            var focused = FocusedDescendant;
            if (focused != _focusedDescendant)
            {
                _focusedDescendant = focused;
                FocusedDescendantChanged?.Invoke(this, EventArgs.Empty);
            }
            // Selection is rechecked on state or structure flags, or when the store has changed
            // since the last snapshot.
            if ((change & (ListingChange.State | ListingChange.Structure)) != 0 || _selectionStore != _store)
            {
                var selection = SnapshotSelection();
                if (_selection is not null && selection is not null)
                {
                    // Two array snapshots are compared by automation ID; a null one, meaning too
                    // many marks, falls back to invalidating children.
                    if (!_selection.Select(peer => peer.GetAutomationId())
                        .SequenceEqual(selection.Select(peer => peer.GetAutomationId())))
                        RaisePropertyChangedEvent(SelectionPatternIdentifiers.SelectionProperty, _selection, selection);
                }
                else
                    InvalidateChildren();
                _selection = selection;
                _selectionStore = _store;
            }
        }
    }
}
