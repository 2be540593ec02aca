using System.Globalization;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Selection;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Listing;

/// <summary>
/// One panel's listing: the entries of a location read through its provider on the location's
/// device queue, the visible rows after hidden items, the filter and the sort, the focused row and
/// the marks. It lives on its owner's thread; every change is announced there through
/// <see cref="Changed"/>. A new location or a refresh raises <see cref="Generation"/>, a mark change
/// <see cref="MarkRevision"/>, so drafts captured earlier can tell whether they are still current.
/// </summary>
public sealed class ListingModel : IDisposable
{
    private static readonly EntryData ParentEntry = new("..", EntryKind.Parent);

    private readonly ProviderRegistry _providers;
    private readonly DeviceIoScheduler _io;
    private readonly IUiDispatcher _owner;
    private readonly string _scratch;
    private readonly long _memoryBudgetBytes;
    private readonly IndexMemoryBudget _budget;
    private readonly List<string> _issues = [];
    private MarkSet _marks = new();
    private DiskView? _view;
    private CancellationTokenSource? _loading;
    private string? _loadingFocus;
    private long _loadSequence;
    private SortSpec _sort;
    private Mask? _filter;
    private bool _showHidden;
    private int _focused = -1;
    private string[] _operationNames = [];
    private Task _work = Task.CompletedTask;

    public ListingModel(ProviderRegistry providers, DeviceIoScheduler io, IUiDispatcher owner, string scratchDirectory,
        long memoryBudgetBytes, IndexMemoryBudget budget)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _io = io ?? throw new ArgumentNullException(nameof(io));
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _scratch = scratchDirectory;
        _memoryBudgetBytes = memoryBudgetBytes;
        _budget = budget ?? throw new ArgumentNullException(nameof(budget));
        Store = new EntryStore(Location.FileSystem(""), []);
    }

    /// <summary>Raised on the owner's thread with what changed.</summary>
    public event EventHandler<ListingChange>? Changed;

    public Location? Location { get; private set; }

    /// <summary>The local path of the location, or null when it is no local folder.</summary>
    public string? Path => Location is { IsFileSystem: true } location ? location.Path : null;

    public ResourceProvider? Provider { get; private set; }

    public ListingState State { get; private set; } = ListingState.Idle;

    /// <summary>True while a refresh of the shown location runs; the old entries stay shown meanwhile.</summary>
    public bool IsRefreshing { get; private set; }

    /// <summary>What the last load could not read; empty when it read everything.</summary>
    public IReadOnlyList<string> Issues => _issues;

    /// <summary>Why the last load failed, or null.</summary>
    public string? Error { get; private set; }

    /// <summary>True when the shown entries are not the whole location (some could not be read).</summary>
    public bool IsPartial => State == ListingState.Partial;

    /// <summary>Why the last refresh failed while the earlier entries stayed shown, or null.</summary>
    public string? LastRefreshError { get; private set; }

    /// <summary>The last progress the provider reported while loading, or null.</summary>
    public string? LoadingProgress { get; private set; }

    public TimeSpan LastLoadDuration { get; private set; }

    /// <summary>Raised each time a load or refresh commits new entries.</summary>
    public int Generation { get; private set; }

    public int Epoch => Generation;

    /// <summary>Raised on every change of the marked set.</summary>
    public long MarkRevision { get; private set; }

    /// <summary>Raised on every change of sort, filter or hidden items.</summary>
    public int ViewSpecVersion { get; private set; }

    /// <summary>The view spec version the visible rows were built with.</summary>
    public int AppliedViewSpecVersion { get; private set; }

    public bool IsDisposed { get; private set; }

    /// <summary>Completes when the listing's background work has ended (wait on it after Dispose).</summary>
    public Task Retirement => _work;

    /// <summary>The committed entries, in the provider's order.</summary>
    public EntryStore Store { get; private set; }

    public int TotalCount => Store.Count;

    /// <summary>True when the first visible row is the ".." row of the parent location.</summary>
    public bool HasParentRow { get; private set; }

    public int VisibleCount => (_view?.Count ?? 0) + (HasParentRow ? 1 : 0);

    public SortSpec Sort
    {
        get => _sort;
        set { if (_sort != value) { _sort = value; ViewChanged(); } }
    }

    public Mask? Filter
    {
        get => _filter;
        set { if (!ReferenceEquals(_filter, value)) { _filter = value; ViewChanged(); } }
    }

    public bool ShowHidden
    {
        get => _showHidden;
        set { if (_showHidden != value) { _showHidden = value; ViewChanged(); } }
    }

    public int MarkedCount => _marks.Count;

    public bool HasMarks => _marks.Count > 0;

    /// <summary>The focused visible row, or -1.</summary>
    public int FocusedIndex => _focused < VisibleCount ? _focused : VisibleCount - 1;

    /// <summary>The store index of the focused row; -1 on the ".." row or with nothing focused.</summary>
    public int FocusedStoreIndex => GetStoreIndex(FocusedIndex);

    /// <summary>Lists <paramref name="location"/>; marks are cleared and <paramref name="preferFileName"/> gets the focus when listed.</summary>
    public void Load(Location location, string? preferFileName = null)
    {
        ArgumentNullException.ThrowIfNull(location);
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var refresh = location == Location && State != ListingState.Idle;
        Start(location, preferFileName, refresh);
    }

    /// <summary>Lists the shown location again, keeping focus and marks by name.</summary>
    public void Refresh()
    {
        if (IsDisposed || Location is null) return;
        Start(Location, null, refresh: true);
    }

    /// <summary>Stops a running load; what was shown before stays.</summary>
    public void CancelLoading()
    {
        var loading = Interlocked.Exchange(ref _loading, null);
        if (loading is null) return;
        loading.Cancel();
        _loadSequence++;
        var was = State;
        IsRefreshing = false;
        if (State == ListingState.Loading) { State = ListingState.Partial; _issues.Add("Listing was stopped before it finished."); }
        LoadingProgress = null;
        Raise(was != State ? ListingChange.State : ListingChange.None);
    }

    private void Start(Location location, string? preferFileName, bool refresh)
    {
        _loading?.Cancel();
        var stop = _loading = new CancellationTokenSource();
        var sequence = ++_loadSequence;
        if (!_providers.TryGet(location.Scheme, out var provider))
        {
            Commit(sequence, location, null, null, [], [], $"No provider serves \"{location.Scheme}\" locations.", refresh, preferFileName, TimeSpan.Zero);
            return;
        }
        // A listing still on its first load has no focus to keep: a refresh then starts that load again,
        // with the name it was to focus (an archive reader that became ready refreshes it so).
        if (refresh && State == ListingState.Loading) { refresh = false; preferFileName ??= _loadingFocus; }
        var focusName = _loadingFocus = preferFileName ?? (refresh && TryGetFocused(out var focused) ? Key(focused) : null);
        if (refresh) IsRefreshing = true;
        else
        {
            Location = location;
            Provider = provider;
            State = ListingState.Loading;
            LoadingProgress = null;
            _issues.Clear();
            Error = null;
            // The old location's entries and marks leave at once; the new ones arrive with the load.
            Replace(location, [], []);
            _focused = -1;
        }
        Raise(refresh ? ListingChange.State : ListingChange.State | ListingChange.Contents | ListingChange.Structure);
        var sink = new LoadSink(this, sequence);
        var started = DateTime.UtcNow;
        // The hand-over runs on its own thread, not the pool: Dispose waits for it synchronously.
        _work = _io.Run(provider.GetDeviceKey(location), IoPriority.UserNavigation, ct =>
            {
                provider.EnumerateAsync(location, sink, ct).GetAwaiter().GetResult();
                return true;
            }, stop.Token)
            .ContinueWith(task =>
            {
                string? error = task.IsCanceled ? null
                    : task.Exception?.InnerException is { } failure and not TruncatedException ? failure.Message : null;
                var entries = sink.Take();
                _owner.Post(() =>
                {
                    if (task.IsCanceled) return;
                    Commit(sequence, location, provider, sink, entries, sink.Issues, error, refresh, focusName, DateTime.UtcNow - started);
                });
            }, CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
    }

    private void Commit(long sequence, Location location, ResourceProvider? provider, LoadSink? sink, EntryData[] entries,
        List<string> issues, string? error, bool refresh, string? focusName, TimeSpan duration)
    {
        if (IsDisposed || sequence != _loadSequence) return;
        _loading?.Dispose();
        _loading = null;
        IsRefreshing = false;
        LoadingProgress = null;
        LastLoadDuration = duration;
        Location = location;
        Provider = provider;
        _issues.Clear();
        _issues.AddRange(issues);
        Error = error;
        LastRefreshError = refresh ? error : null;
        var change = ListingChange.State;
        if (error is not null && (!refresh || entries.Length == 0))
        {
            State = ListingState.Failed;
            if (!refresh) Replace(location, [], marked: []);
            change |= ListingChange.Contents | ListingChange.Structure;
        }
        else
        {
            // A refresh keeps the marks of entries whose names (a reference's path) are still listed.
            var marked = refresh ? MarkedNames() : [];
            Replace(location, entries, marked);
            State = error is null && _issues.Count == 0 ? ListingState.Ready : ListingState.Partial;
            if (error is not null) _issues.Add(error);
            change |= ListingChange.Contents | ListingChange.Structure | (refresh ? ListingChange.Reloaded : ListingChange.None);
        }
        if (focusName is null || !FocusKey(focusName)) _focused = VisibleCount > 0 ? (refresh ? Math.Min(_focused, VisibleCount - 1) : 0) : -1;
        Raise(change);
    }

    private HashSet<string> MarkedNames()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < Store.Count; i++) if (_marks.Get(i)) names.Add(Key(Store[i]));
        return names;
    }

    private void Replace(Location location, EntryData[] entries, HashSet<string> marked)
    {
        var hadMarks = _marks.Count > 0 || marked.Count > 0;
        Store = new EntryStore(location, entries);
        Generation++;
        _marks = new MarkSet();
        for (var i = 0; i < entries.Length; i++) if (marked.Contains(Key(entries[i]))) _marks.Set(i, true);
        if (hadMarks) MarkRevision++;
        HasParentRow = Provider?.GetParent(location) is not null;
        RebuildView();
    }

    private void ViewChanged()
    {
        ViewSpecVersion++;
        var focus = TryGetFocused(out var focused) ? Key(focused) : null;
        RebuildView();
        if (focus is null || !FocusKey(focus)) _focused = Math.Min(_focused, VisibleCount - 1);
        Raise(ListingChange.Structure);
    }

    /// <summary>Builds the visible rows: hidden items and the filter leave rows out; the sort orders the rest.</summary>
    private void RebuildView()
    {
        var rows = new List<int>(Store.Count);
        for (var i = 0; i < Store.Count; i++)
        {
            var entry = Store[i];
            if (!_showHidden && entry.Has(EntryFlags.Hidden)) continue;
            if (_filter is not null && !_filter.Shows(entry.Name, entry.IsContainer)) continue;
            rows.Add(i);
        }
        if (_sort.Field != SortField.Unsorted || _sort.DirectoriesFirst) rows.Sort(Compare);
        var visible = DiskIntIndex.Create(_budget, _scratch, rows.Count);
        DiskIntIndex? positions = null;
        try
        {
            positions = DiskIntIndex.Create(_budget, _scratch, Store.Count);
            for (var row = 0; row < rows.Count; row++)
            {
                visible.Write(row, rows[row]);
                positions.Write(rows[row], row + 1);
            }
        }
        catch
        {
            visible.Dispose();
            positions?.Dispose();
            throw;
        }
        _view?.Dispose();
        _view = new DiskView(visible, positions, rows.Count);
        AppliedViewSpecVersion = ViewSpecVersion;
    }

    private int Compare(int left, int right)
    {
        var a = Store[left];
        var b = Store[right];
        if (_sort.DirectoriesFirst && a.IsContainer != b.IsContainer) return a.IsContainer ? -1 : 1;
        var order = _sort.Field switch
        {
            SortField.Unsorted => left.CompareTo(right),
            SortField.Extension => CompareNames(a.Extension, b.Extension),
            SortField.Size => a.Size.CompareTo(b.Size),
            SortField.Modified => a.Modified.CompareTo(b.Modified),
            SortField.Created => a.Created.CompareTo(b.Created),
            SortField.Type => a.IsContainer == b.IsContainer ? CompareNames(a.Extension, b.Extension) : a.IsContainer ? -1 : 1,
            SortField.Attributes => a.Attributes.CompareTo(b.Attributes),
            _ => 0,
        };
        if (order == 0 && _sort.Field != SortField.Unsorted) order = CompareNames(a.Name, b.Name);
        if (order == 0) order = left.CompareTo(right);
        return _sort.Descending && _sort.Field != SortField.Unsorted ? -order : order;
    }

    /// <summary>Names compare ignoring case; natural order reads runs of digits as numbers ("a2" before "a10").</summary>
    private int CompareNames(string a, string b)
    {
        if (_sort.Ordinal) return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var x = a.AsSpan(si, i - si).TrimStart('0');
                var y = b.AsSpan(sj, j - sj).TrimStart('0');
                var digits = x.Length != y.Length ? x.Length.CompareTo(y.Length) : x.SequenceCompareTo(y);
                if (digits != 0) return digits;
                continue;
            }
            var c = CultureInfo.CurrentCulture.CompareInfo.Compare(a, i, 1, b, j, 1, CompareOptions.IgnoreCase);
            if (c != 0) return c;
            i++;
            j++;
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>The entry of a visible row; row 0 is ".." when <see cref="HasParentRow"/>.</summary>
    public EntryData GetVisible(int visibleIndex)
    {
        var store = GetStoreIndex(visibleIndex);
        if (store >= 0) return Store[store];
        if (HasParentRow && visibleIndex == 0) return ParentEntry;
        throw new ArgumentOutOfRangeException(nameof(visibleIndex));
    }

    /// <summary>The store index of a visible row, or -1 for the ".." row and rows out of range.</summary>
    public int GetStoreIndex(int visibleIndex)
    {
        var row = visibleIndex - (HasParentRow ? 1 : 0);
        return _view is { } view && row >= 0 && row < view.Count ? view.GetStoreIndex(row) : -1;
    }

    /// <summary>The visible row of a store index, or -1 when the entry is not shown.</summary>
    public int GetVisibleIndex(int storeIndex)
    {
        var row = _view?.GetVisibleIndex(storeIndex) ?? -1;
        return row < 0 ? -1 : row + (HasParentRow ? 1 : 0);
    }

    public int FindStoreIndex(string name) => Store.IndexOf(name);

    public int FindStoreIndexIgnoringCase(string name)
    {
        var exact = Store.IndexOf(name);
        if (exact >= 0) return exact;
        for (var i = 0; i < Store.Count; i++)
            if (string.Equals(Store[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    public bool TryGetFocused(out EntryData entry)
    {
        var index = FocusedIndex;
        if (index < 0) { entry = default; return false; }
        entry = GetVisible(index);
        return true;
    }

    public void SetFocus(int visibleIndex)
    {
        var focus = VisibleCount == 0 ? -1 : Math.Clamp(visibleIndex, 0, VisibleCount - 1);
        if (focus == _focused) return;
        _focused = focus;
        Raise(ListingChange.Focus);
    }

    /// <summary>Focuses the visible entry named <paramref name="name"/>; false when none is shown.</summary>
    public bool FocusName(string name)
    {
        var row = GetVisibleIndex(FindStoreIndex(name));
        if (row < 0) row = GetVisibleIndex(FindStoreIndexIgnoringCase(name));
        if (row < 0) return false;
        SetFocus(row);
        return true;
    }

    /// <summary>
    /// What a refresh keeps a row's focus and mark by: its name, or for a result-set reference, whose names
    /// repeat (a.txt of two folders), the path it stands for.
    /// </summary>
    private static string Key(in EntryData entry) => entry.Tag is ResultTag tag ? tag.Path : entry.Name;

    /// <summary>Focuses the shown reference whose path is <paramref name="key"/>, else the entry so named.</summary>
    private bool FocusKey(string key)
    {
        for (var i = 0; i < Store.Count; i++)
            if (Store[i].Tag is ResultTag tag && tag.Path == key && GetVisibleIndex(i) is var row and >= 0) { SetFocus(row); return true; }
        return FocusName(key);
    }

    /// <summary>Focuses the entry <paramref name="item"/> names when it is listed here and shown.</summary>
    public bool FocusItem(ItemRef item) => item.Parent == Location && FocusName(item.Name);

    public ItemRef GetItemRef(int storeIndex)
    {
        var location = Location ?? throw new InvalidOperationException("Nothing is listed.");
        var entry = Store[storeIndex];
        return Provider is { } provider ? provider.GetItemRef(location, entry) : ItemRef.FromEntry(location, entry);
    }

    /// <summary>The marked items, or the focused one when nothing is marked (never the ".." row).</summary>
    public SelectionSnapshot GetSelection()
    {
        if (_marks.Count > 0) return new SelectionSnapshot(MarkedIndices().Select(GetItemRef), Store);
        var focused = FocusedStoreIndex;
        return new SelectionSnapshot(focused < 0 ? [] : [GetItemRef(focused)], Store);
    }

    private IEnumerable<int> MarkedIndices()
    {
        for (var i = 0; i < Store.Count; i++) if (_marks.Get(i)) yield return i;
    }

    /// <summary>The marked roots, visible ones first, with how many are visible; null when nothing is marked or focused.</summary>
    public (SelectionSnapshot Roots, int VisibleRoots)? CaptureTransferRoots()
    {
        if (Location is null) return null;
        if (_marks.Count == 0) return CaptureFocusedRoot();
        var marked = MarkedIndices().ToList();
        var visible = marked.Where(index => GetVisibleIndex(index) >= 0).ToList();
        var ordered = visible.Concat(marked.Where(index => GetVisibleIndex(index) < 0));
        return (new SelectionSnapshot(ordered.Select(GetItemRef), Store), visible.Count);
    }

    /// <summary>The focused entry as the only root; null on the ".." row or with nothing focused.</summary>
    public (SelectionSnapshot Roots, int VisibleRoots)? CaptureFocusedRoot()
    {
        var focused = FocusedStoreIndex;
        if (Location is null || focused < 0) return null;
        return (new SelectionSnapshot([GetItemRef(focused)], Store), 1);
    }

    /// <summary>As <see cref="CaptureTransferRoots"/>, off the owner's thread for a large marked set.</summary>
    public async Task<TransferRootCapture?> CaptureTransferRootsAsync(CancellationToken ct)
    {
        var location = Location;
        if (location is null) return null;
        var generation = Generation;
        var markRevision = MarkRevision;
        var view = AppliedViewSpecVersion;
        var store = Store;
        var marks = _marks.Snapshot();
        var provider = Provider;
        var visibleRows = _view;
        if (marks.Count == 0)
        {
            var focused = FocusedStoreIndex;
            return focused < 0 ? null
                : new TransferRootCapture(this, location, new SelectionSnapshot([GetItemRef(focused)], store), 1,
                    generation, markRevision, view, focused);
        }
        var lease = visibleRows?.Lease();
        try
        {
            var captured = await Task.Run(() =>
            {
                List<ItemRef> shown = [], hidden = [];
                for (var i = 0; i < store.Count; i++)
                {
                    if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                    if (!marks.Get(i)) continue;
                    var item = provider?.GetItemRef(location, store[i]) ?? ItemRef.FromEntry(location, store[i]);
                    (visibleRows?.GetVisibleIndex(i) >= 0 ? shown : hidden).Add(item);
                }
                return (Items: shown.Concat(hidden).ToList(), Visible: shown.Count);
            }, ct).ConfigureAwait(false);
            if (captured.Items.Count == 0) return null;
            return new TransferRootCapture(this, location, new SelectionSnapshot(captured.Items, store), captured.Visible,
                generation, markRevision, view, -1);
        }
        finally { lease?.Dispose(); }
    }

    public bool IsMarked(int storeIndex) => _marks.Get(storeIndex);

    /// <summary>Whether the entry of a visible row is marked (the ".." row never is).</summary>
    public bool IsVisibleMarked(int visibleIndex) => GetStoreIndex(visibleIndex) is var index and >= 0 && _marks.Get(index);

    /// <summary>Marks (or unmarks) the entries with these exact names; returns how many changed.</summary>
    public int MarkNames(IEnumerable<string> names, bool mark)
    {
        var changed = 0;
        foreach (var name in names)
            if (FindStoreIndex(name) is var index and >= 0 && _marks.Set(index, mark)) changed++;
        if (changed == 0) return 0;
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
        return changed;
    }

    /// <summary>Marks (or unmarks) <paramref name="items"/> at <paramref name="indices"/> that this listing shows; returns how many changed.</summary>
    public int MarkItems(IReadOnlyList<ItemRef> items, IEnumerable<int> indices, bool mark)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var location = Location;
        return MarkNames(indices.Where(index => index >= 0 && index < items.Count && items[index].Parent == location)
            .Select(index => items[index].Name), mark);
    }

    /// <summary>Remembers the items an operation took from this listing, so their marks can be restored.</summary>
    public void RememberOperation(IEnumerable<ItemRef> sources)
    {
        var location = Location;
        _operationNames = [.. sources.Where(item => item.Parent == location).Select(item => item.Name)];
    }

    /// <summary>Marks again the items the last operation took from this listing; returns how many.</summary>
    public int RestoreOperationMarks() => MarkNames(_operationNames, true);

    /// <summary>Marks or unmarks a store entry; returns whether anything changed.</summary>
    public bool SetStoreMark(int storeIndex, bool marked)
    {
        if (storeIndex < 0 || storeIndex >= Store.Count || !_marks.Set(storeIndex, marked)) return false;
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
        return true;
    }

    /// <summary>Makes the store entry the only marked one.</summary>
    public void SelectStoreMark(int storeIndex)
    {
        if (storeIndex < 0 || storeIndex >= Store.Count) return;
        if (_marks.Count == 1 && _marks.Get(storeIndex)) return;
        _marks = new MarkSet();
        _marks.Set(storeIndex, true);
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
    }

    /// <summary>Toggles the mark of a visible row (not the ".." row).</summary>
    public void ToggleMark(int visibleIndex)
    {
        var store = GetStoreIndex(visibleIndex);
        if (store >= 0) SetStoreMark(store, !_marks.Get(store));
    }

    /// <summary>Marks (or unmarks) every visible entry; folders only when <paramref name="folders"/>.</summary>
    public void MarkAll(bool mark, bool folders)
    {
        var changed = false;
        for (var row = 0; row < (_view?.Count ?? 0); row++)
        {
            var index = _view!.GetStoreIndex(row);
            if (!folders && Store[index].IsContainer) continue;
            changed |= _marks.Set(index, mark);
        }
        if (!changed) return;
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
    }

    /// <summary>Clears every mark, hidden ones included.</summary>
    public void UnmarkEverything()
    {
        if (_marks.Count == 0) return;
        _marks = new MarkSet();
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
    }

    /// <summary>Inverts the marks of the visible entries; folders only when <paramref name="folders"/>.</summary>
    public void InvertMarks(bool folders)
    {
        var changed = false;
        for (var row = 0; row < (_view?.Count ?? 0); row++)
        {
            var index = _view!.GetStoreIndex(row);
            if (!folders && Store[index].IsContainer) continue;
            changed |= _marks.Set(index, !_marks.Get(index));
        }
        if (!changed) return;
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
    }

    /// <summary>Marks (or unmarks) the visible files whose names the mask shows; returns how many changed.</summary>
    public int MarkByMask(Mask mask, bool select)
    {
        var changed = 0;
        for (var row = 0; row < (_view?.Count ?? 0); row++)
        {
            var index = _view!.GetStoreIndex(row);
            var entry = Store[index];
            if (entry.IsContainer || !mask.Shows(entry.Name, false)) continue;
            if (_marks.Set(index, select)) changed++;
        }
        if (changed == 0) return 0;
        MarkRevision++;
        Raise(ListingChange.SelectionMembership);
        return changed;
    }

    /// <summary>
    /// Copies the store indices of marked entries after <paramref name="afterStoreIndex"/> into
    /// <paramref name="into"/>, in store order; returns how many were copied.
    /// </summary>
    public int CopyMarkedStoreIndices(int afterStoreIndex, Span<int> into)
    {
        var copied = 0;
        for (var i = Math.Max(0, afterStoreIndex + 1); i < Store.Count && copied < into.Length; i++)
            if (_marks.Get(i)) into[copied++] = i;
        return copied;
    }

    public int CopyMarkedStoreIndices(int afterStoreIndex, int[] into) => CopyMarkedStoreIndices(afterStoreIndex, into.AsSpan());

    /// <summary>Counts and sizes of the marked set.</summary>
    public MarkStats GetMarkStats()
    {
        int files = 0, folders = 0, hidden = 0, unsized = 0, lowerBound = 0;
        long bytes = 0;
        foreach (var index in MarkedIndices())
        {
            var entry = Store[index];
            if (GetVisibleIndex(index) < 0) hidden++;
            if (entry.IsContainer)
            {
                folders++;
                // A link to a folder is not followed, so it is never counted and not waiting for a count.
                if (entry.Size < 0) unsized += entry.Has(EntryFlags.SymbolicLink) ? 0 : 1;
                else if (entry.Has(EntryFlags.Unavailable)) lowerBound++;
            }
            else files++;
            if (entry.Size > 0) bytes += entry.Size;
        }
        return new MarkStats(_marks.Count, files, folders, bytes, hidden, unsized > 0 || lowerBound > 0, unsized, lowerBound);
    }

    /// <summary>The store indices of marked folders whose size is not known yet; links are not followed.</summary>
    public List<int> MarkedUnsizedFolders() =>
        MarkedIndices().Where(index => Store[index].IsContainer && !Store[index].Has(EntryFlags.SymbolicLink) && Store[index].Size < 0).ToList();

    /// <summary>
    /// Records a folder size counted after the listing. <paramref name="complete"/> false leaves the
    /// folder unsized; <paramref name="foldersIncomplete"/> marks the figure a lower bound.
    /// </summary>
    public void SetComputedSize(string name, long bytes, bool complete, bool includes = true, bool foldersIncomplete = false)
    {
        var index = FindStoreIndex(name);
        if (index < 0 || !Store[index].IsContainer) return;
        Store.SetSize(index, complete && includes ? bytes : -1,
            complete && foldersIncomplete ? EntryFlags.Unavailable : EntryFlags.None, EntryFlags.Unavailable);
        if (_sort.Field == SortField.Size) ViewChanged();
        Raise(ListingChange.Sizes);
    }

    /// <summary>
    /// Looks for the nearest visible row, from <paramref name="start"/> on, forward or backward and
    /// round past the end, whose name <paramref name="match"/> accepts, off the owner's thread. The
    /// result is not current when the listing changed meanwhile.
    /// </summary>
    public Task<VisibleSearchResult> FindVisibleAsync(int start, bool forward, NameMatch match, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(match);
        var view = _view;
        var store = Store;
        var offset = HasParentRow ? 1 : 0;
        var generation = Generation;
        var applied = AppliedViewSpecVersion;
        var lease = view?.Lease();
        return Task.Run(() =>
        {
            try
            {
                var count = view?.Count ?? 0;
                var row = -1;
                for (var step = 0; step < count; step++)
                {
                    if ((step & 1023) == 0) ct.ThrowIfCancellationRequested();
                    var candidate = forward ? start - offset + step : start - offset - step;
                    candidate = ((candidate % count) + count) % count;
                    if (match(store[view!.GetStoreIndex(candidate)].Name.AsSpan())) { row = candidate + offset; break; }
                }
                return new VisibleSearchResult(this, row, generation, applied);
            }
            finally { lease?.Dispose(); }
        }, ct);
    }

    /// <summary>Tests one name without copying it.</summary>
    public delegate bool NameMatch(ReadOnlySpan<char> name);

    /// <summary>A visible-row search's answer: the row (-1 when none matched) and whether the listing is still the one searched.</summary>
    public sealed class VisibleSearchResult(ListingModel listing, int row, int generation, int view)
    {
        public int Row { get; } = row;

        public bool IsCurrent => !listing.IsDisposed && listing.Generation == generation && listing.AppliedViewSpecVersion == view;
    }

    /// <summary>Marked roots captured off the owner's thread; current while the listing, its marks and its view are unchanged.</summary>
    public sealed class TransferRootCapture : IDisposable
    {
        private readonly ListingModel _listing;
        private readonly int _generation, _view;
        private readonly long _marks;
        private SelectionSnapshot? _roots;

        internal TransferRootCapture(ListingModel listing, Location location, SelectionSnapshot roots, int visibleRoots,
            int generation, long marks, int view, int focusedStore)
        {
            FocusedStore = focusedStore;
            _listing = listing;
            Location = location;
            _roots = roots;
            VisibleRoots = visibleRoots;
            _generation = generation;
            _marks = marks;
            _view = view;
        }

        public Location Location { get; }

        public int Generation => _generation;

        public long MarkRevision => _marks;

        public int AppliedView => _view;

        /// <summary>The focused store index when the focused entry was captured, -1 when marks were.</summary>
        public int FocusedStore { get; }

        public SelectionSnapshot? Roots => _roots;

        public int VisibleRoots { get; }

        public bool IsCurrent => !_listing.IsDisposed && _listing.Location == Location && _listing.Generation == _generation
            && _listing.MarkRevision == _marks && _listing.AppliedViewSpecVersion == _view;

        /// <summary>Hands the roots over; the capture no longer releases them.</summary>
        public SelectionSnapshot? TakeRoots() => Interlocked.Exchange(ref _roots, null);

        public void Dispose() => Interlocked.Exchange(ref _roots, null)?.Release();
    }

    private void Raise(ListingChange change)
    {
        if (change != ListingChange.None && !IsDisposed) Changed?.Invoke(this, change);
    }

    /// <summary>Ends a listing that reached the memory limit; the entries read so far are kept.</summary>
    private sealed class TruncatedException() : IOException("The listing reached its memory limit.");

    /// <summary>Receives the provider's batches on the device worker; progress goes to the owner.</summary>
    private sealed class LoadSink(ListingModel owner, long sequence) : IEnumerationSink
    {
        private readonly object _gate = new();
        private List<EntryData>? _entries = [];
        private long _bytes;

        public List<string> Issues { get; } = [];

        public bool Whole => true;

        public void AddBatch(ReadOnlySpan<EntryData> entries)
        {
            lock (_gate)
            {
                if (_entries is null) return;
                foreach (var entry in entries) _bytes += 64 + entry.Name.Length * 2L;
                if (_bytes > owner._memoryBudgetBytes)
                {
                    Issues.Add("This folder holds more entries than the listing memory limit allows; the rest are not shown.");
                    throw new TruncatedException();
                }
                _entries.AddRange(entries);
                var count = _entries.Count;
                owner._owner.Post(() =>
                {
                    if (owner._loadSequence != sequence || owner.IsDisposed) return;
                    owner.LoadingProgress = $"{count:N0} items read";
                    owner.Raise(ListingChange.State);
                });
            }
        }

        public void ReportIssue(string message)
        {
            lock (_gate) Issues.Add(message);
        }

        public void ReportNamesLeftOut(int count, string message) => ReportIssue(message);

        public void ReportProgress(string text) =>
            owner._owner.Post(() =>
            {
                if (owner._loadSequence != sequence || owner.IsDisposed) return;
                owner.LoadingProgress = text;
                owner.Raise(ListingChange.State);
            });

        public EntryData[] Take()
        {
            lock (_gate)
            {
                var taken = _entries?.ToArray() ?? [];
                _entries = null;
                return taken;
            }
        }
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        _loading?.Cancel();
        _loading = null;
        _view?.Dispose();
        _view = null;
    }
}
